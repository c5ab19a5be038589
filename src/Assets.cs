/*
 * Serves files embedded in the assembly as manifest resources, throwing FileNotFoundException for
 * a missing name instead of returning null. It also builds the application icon at a requested
 * size from the embedded icon file.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TinySnap;

static class Assets
{
    static readonly Assembly Assembly = typeof(Assets).Assembly;

    public static IEnumerable<string> Names => Assembly.GetManifestResourceNames();
    public static Stream Open(string name) => Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Missing embedded file " + name);
    public static Icon AppIcon(Size size) { using var stream = Open("app.ico"); return new Icon(stream, size); }
}

/*
 * Two GlobalHotkeys instances compete for one key combination: the first holds Shift+PrtSc, so the
 * second is refused it.
 */
using System.Windows.Forms;
using Xunit;

namespace TinySnap.Tests;

// UnregisterAll instead of Dispose: Mono's driver throws when it destroys the hidden window.
public sealed class GlobalHotkeysTests
{
    [Fact]
    public void RegisteringOnlyModifiersClearsTheIdsBinding()
    {
        var hotkeys = new GlobalHotkeys();
        var other = new GlobalHotkeys();
        try
        {
            Assert.True(hotkeys.Register(1, Keys.Shift | Keys.Snapshot));
            Assert.False(other.Register(1, Keys.Shift | Keys.Snapshot));

            // Rebinding id 1 to modifiers alone gives up Shift+PrtSc, which the other instance can
            // then take.
            Assert.True(hotkeys.Register(1, Keys.Shift));
            Assert.True(other.Register(1, Keys.Shift | Keys.Snapshot));
        }
        finally { hotkeys.UnregisterAll(); other.UnregisterAll(); }
    }
}

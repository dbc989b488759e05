using MotionHost.Desktop.Windows.HotKey;
using MotionHost.ViewModels;

namespace MotionHost.Tests.Modules;

/// <summary>
/// The global hot keys: the main window forwards WM_HOTKEY to the service, which names the key
/// by the id it registered it under (the user32 registration itself runs only on Windows).
/// </summary>
public class HotKeyTests
{
    [Fact]
    public void AForwardedHotKeyMessageRaisesDescendOrRunByItsIdAndIgnoresOtherIds()
    {
        using var service = new Win32GlobalHotKeyService();
        IGlobalHotKeyService hotKeys = service;
        var pressed = new List<GlobalHotKey>();
        hotKeys.HotKeyPressed += (_, key) => pressed.Add(key);

        hotKeys.OnWmHotKey(2);
        hotKeys.OnWmHotKey(0);
        hotKeys.OnWmHotKey(1);

        Assert.Equal([GlobalHotKey.Run, GlobalHotKey.Descend], pressed);
    }
}

/*
 * Registers system-wide hot keys for a window through user32 RegisterHotKey, which posts WM_HOTKEY
 * to that window when the combination is pressed. The public overloads take either three
 * checkbox-style flags or a ModifierKeys value, plus an EKey, and turn them into the native
 * modifier mask and key code. UnregisterHotKey releases a registration made with the same window
 * and id.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace ValteNo.CommonModule;

public class HotKeyManager
{
    public const int WM_HOTKEY = 0x312;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, int vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern short GlobalAddAtom(string lpString);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern short GlobalFindAtom(string lpString);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern short GlobalDeleteAtom(short nAtom);

    public static bool RegisterHotKey(nint hWnd, int id, bool isSelectCtrl, bool isSelectShift, bool isSelectAlt, EKey key)
    {
        var modifierKeys = GetModifierKeys(isSelectCtrl, isSelectShift, isSelectAlt);
        // WPF ModifierKeys values match the native modifier flags numerically (Alt 1, Control 2,
        // Shift 4), so the cast passes them through. The key is cast to int and passed as the
        // virtual-key code.
        return RegisterHotKey(hWnd, id, (uint)modifierKeys, (int)key);
    }

    private static ModifierKeys GetModifierKeys(bool isSelectCtrl, bool isSelectShift, bool isSelectAlt)
    {
        // The branches amount to OR-ing each selected modifier: Ctrl with Shift gives 2 | 4 = 6,
        // and no selection gives None.
        var modifierKeys = ModifierKeys.None;

        if (isSelectCtrl)
        {
            if (isSelectShift && !isSelectAlt)
            {
                modifierKeys = ModifierKeys.Control | ModifierKeys.Shift;
            }
            else if (!isSelectShift && isSelectAlt)
            {
                modifierKeys = ModifierKeys.Control | ModifierKeys.Alt;
            }
            else if (isSelectShift && isSelectAlt)
            {
                modifierKeys = ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt;
            }
            else
            {
                modifierKeys = ModifierKeys.Control;
            }
        }
        else if (isSelectShift && !isSelectAlt)
        {
            modifierKeys = ModifierKeys.Shift;
        }
        else if (!isSelectShift && isSelectAlt)
        {
            modifierKeys = ModifierKeys.Alt;
        }
        else if (isSelectShift && isSelectAlt)
        {
            modifierKeys = ModifierKeys.Shift | ModifierKeys.Alt;
        }

        return modifierKeys;
    }

    public static bool RegisterHotKey(nint hWnd, int id, ModifierKeys fsModifiers, EKey key)
    {
        return RegisterHotKey(hWnd, id, (uint)fsModifiers, (int)key);
    }
}

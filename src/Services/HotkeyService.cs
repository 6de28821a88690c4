/*
 * A system-wide hotkey, Ctrl+Shift+Q, that brings the main window forward from anywhere. It is
 * registered on the UI thread with no window, so Windows posts WM_HOTKEY to that thread's queue.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace QuanoNix.Services;

public static class HotkeyService
{
    private const int Id = 0x5158;
    private const int WmHotkey = 0x0312;
    private const uint ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000, KeyQ = 0x51;
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = RegisterHotKey(IntPtr.Zero, Id, ModControl | ModShift | ModNoRepeat, KeyQ);
        if (_registered) ComponentDispatcher.ThreadFilterMessage += OnMessage;
    }

    public static void Unregister()
    {
        if (!_registered) return;
        ComponentDispatcher.ThreadFilterMessage -= OnMessage;
        UnregisterHotKey(IntPtr.Zero, Id);
        _registered = false;
    }

    private static void OnMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message != WmHotkey || (int)msg.wParam != Id) return;
        MainWindow.Instance?.ShowFromTray();
        handled = true;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}

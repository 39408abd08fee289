/*
 * Win32 helper around one overlay window: makes it click-through and keeps it out of Alt+Tab,
 * registers global key combinations on it and reports WM_HOTKEY, and brings it back to the top of
 * the always-on-top windows without taking the focus.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Ets2Overlay;

/// <summary>Fenster-Hilfe für ein Overlay-Fenster (Win32).</summary>
public class OverlayFenster
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000,
                      WS_EX_NOACTIVATE = 0x08000000;
    private const int WM_HOTKEY = 0x0312;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly IntPtr hwnd;
    private readonly List<int> tasten = [];

    /// <summary>Meldet die Id einer gedrückten Tastenkombination.</summary>
    public event Action<int>? TasteGedrueckt;

    /// <summary>Legt das Fenster-Handle an, bevor das Fenster gezeigt wird.</summary>
    public OverlayFenster(Window fenster)
    {
        hwnd = new WindowInteropHelper(fenster).EnsureHandle();
    }

    /// <summary>Klickdurchlässig und nicht in Alt+Tab.</summary>
    public void Durchklickbar() =>
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE)
            | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);

    /// <summary>Registriert eine globale Tastenkombination (modifiers: 2 = Strg, 4 = Umschalt).</summary>
    public void Taste(int id, uint modifiers, uint key)
    {
        if (tasten.Count == 0) HwndSource.FromHwnd(hwnd).AddHook(Haken);
        if (RegisterHotKey(hwnd, id, modifiers, key)) tasten.Add(id);
    }

    private IntPtr Haken(IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            TasteGedrueckt?.Invoke(wParam.ToInt32());
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>Wieder ganz nach oben, ohne den Fokus zu nehmen.</summary>
    public void NachVorne() =>
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>Gibt die Tastenkombinationen frei.</summary>
    public void Freigeben()
    {
        foreach (int id in tasten) UnregisterHotKey(hwnd, id);
        if (tasten.Count > 0) HwndSource.FromHwnd(hwnd)?.RemoveHook(Haken);
        tasten.Clear();
    }
}

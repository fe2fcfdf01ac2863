/*
 * Lets a WPF window hide to a notification-area icon and return, calling the shell and menu APIs
 * directly. Attach hooks the window's message loop. MinimizeToTray adds the icon, hides the window
 * and shows a balloon. Hook turns icon clicks and popup menu choices into restore, minimize or
 * application shutdown. Restore and Dispose remove the icon and free its handle, with _visible
 * recording whether the icon is currently registered.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ObvaVia.UI;

namespace ObvaVia.Services;

internal sealed class TrayChrome : IDisposable
{
    /// <summary>
    /// Message id the shell posts to the window for icon events, matched in Hook.
    /// </summary>
    private const int CallbackMessage = 0x0500;
    private const int WmCommand = 0x0111;
    private const int WmLButtonUp = 0x0202;
    private const int WmLButtonDblClk = 0x0203;
    private const int WmRButtonUp = 0x0205;
    private const int MenuRestore = 0x0601;
    private const int MenuMinimize = 0x0602;
    private const int MenuQuit = 0x0603;
    private const int NimAdd = 0;
    private const int NimModify = 1;
    private const int NimDelete = 2;
    private const int NifMessage = 0x0001;
    private const int NifIcon = 0x0002;
    private const int NifTip = 0x0004;
    private const int NifInfo = 0x0010;

    private Window window;
    private readonly string exePath;
    private HwndSource? _source;
    private NotifyIconData _data;
    private bool _visible;
    private bool _disposed;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractIcon(IntPtr hInst, string exeFileName, int iconIndex);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, int uIdNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hWnd, IntPtr lptpm);

    public TrayChrome(Window window, string exePath)
    {
        this.window = window;
        this.exePath = exePath;
    }

    public void Attach()
    {
        // EnsureHandle creates the handle if needed, so Attach works before the window is first
        // shown.
        _source = HwndSource.FromHwnd(new WindowInteropHelper(this.window).EnsureHandle());
        _source.AddHook(Hook);
        // Closing the window removes the icon along with it.
        this.window.Closed += (_, _) => Dispose();
    }

    public void MinimizeToTray()
    {
        if (!_visible)
        {
            // On failure no icon exists, so the extracted handle is freed here and the window
            // minimizes normally instead.
            if (!AddIcon())
            {
                DestroyIcon(_data.hIcon);
                this.window.WindowState = WindowState.Minimized;
                return;
            }
            _visible = true;
        }
        this.window.Hide();
        // Works on a copy so the info flag and balloon text go only into this modify call, while
        // _data keeps its original flags for the later delete.
        var notification = _data;
        notification.uFlags = NifInfo;
        notification.szInfoTitle = Loc.Get("Background_Running_Title");
        notification.szInfo = Loc.Get("Background_Running_Text");
        notification.dwInfoFlags = 1; // NIIF_INFO
        Shell_NotifyIcon(NimModify, ref notification);
    }

    public void Restore()
    {
        // If the icon was never added, the window is only shown and activated.
        if (_visible)
        {
            Shell_NotifyIcon(NimDelete, ref _data);
            DestroyIcon(_data.hIcon);
            _visible = false;
        }
        this.window.Show();
        this.window.WindowState = WindowState.Normal;
        this.window.Activate();
    }

    /// <summary>
    /// Builds the icon record once per show. The same uID and hWnd must be passed again to modify
    /// or delete this icon, and the extracted icon is destroyed when the icon is removed.
    /// </summary>
    private bool AddIcon()
    {
        // Each call builds a fresh record, and this class owns the icon from ExtractIcon until
        // Restore or Dispose destroys it.
        _data = new NotifyIconData
        {
            cbSize      = Marshal.SizeOf<NotifyIconData>(),
            hWnd        = new WindowInteropHelper(this.window).Handle,
            uID         = 0x0801,
            uFlags      = NifMessage | NifIcon | NifTip,
            uCallbackMessage = CallbackMessage,
            hIcon       = ExtractIcon(IntPtr.Zero, this.exePath, 0),
            szTip       = "ZalroNo Launcher",
            szInfo      = string.Empty,
            szInfoTitle = string.Empty
        };
        return Shell_NotifyIcon(NimAdd, ref _data);
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == CallbackMessage)
        {
            // With the default icon version, lParam carries the mouse message that happened over
            // the icon.
            switch ((int)lParam)
            {
                case WmLButtonUp:
                case WmLButtonDblClk:
                    Restore();
                    handled = true;
                    break;
                case WmRButtonUp:
                    ShowMenu();
                    handled = true;
                    break;
            }
        }
        else if (msg == WmCommand)
        {
            // The low word of wParam is the id of the chosen popup menu item.
            switch ((int)wParam & 0xFFFF)
            {
                case MenuRestore:
                    Restore();
                    handled = true;
                    break;
                case MenuMinimize:
                    this.window.WindowState = WindowState.Minimized;
                    handled = true;
                    break;
                case MenuQuit:
                    System.Windows.Application.Current.Shutdown();
                    handled = true;
                    break;
            }
        }
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        if (menu == IntPtr.Zero)
            return;
        try
        {
            // Flag 0 adds a text item, and 0x0800 with null text adds a separator.
            AppendMenu(menu, 0x0000, MenuRestore,  Loc.Get("ReShow"));
            AppendMenu(menu, 0x0000, MenuMinimize, Loc.Get("Minimize"));
            AppendMenu(menu, 0x0800, 0, null);
            AppendMenu(menu, 0x0000, MenuQuit,     Loc.Get("QuitApp"));
            GetCursorPos(out var cursor);
            var owner = new WindowInteropHelper(this.window).Handle;
            // The owner is brought to the foreground first so the menu closes when the user clicks
            // elsewhere.
            SetForegroundWindow(owner);
            // Returns once the menu closes, with the choice arriving as WM_COMMAND in Hook, and
            // the menu is destroyed in finally.
            TrackPopupMenuEx(menu, 0x0002, cursor.X, cursor.Y, owner, IntPtr.Zero);
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    public void Dispose()
    {
        // Repeated calls return at once, since both the Closed handler and other callers can reach
        // here.
        if (_disposed)
            return;
        _disposed = true;
        if (_visible)
        {
            Shell_NotifyIcon(NimDelete, ref _data);
            DestroyIcon(_data.hIcon);
            _visible = false;
        }
        _source?.RemoveHook(Hook);
    }

    /// <summary>
    /// Sequential Unicode layout that follows the shell's notify-icon record up to the balloon
    /// flags, with cbSize reporting its marshalled size. Strings are cut to 128, 256 and 64
    /// characters including the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string? szInfoTitle;
        public int dwInfoFlags;
    }

    private struct Point
    {
        public int X;
        public int Y;
    }
}

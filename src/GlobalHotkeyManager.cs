/*
 * Registers system-wide hotkeys for a window and runs a stored action when Windows reports one. A
 * text spec such as "Ctrl+Shift+Up" is split into modifier flags and a virtual-key code, and the
 * pair is registered with RegisterHotKey under a caller-chosen id. The id-to-action dictionary is
 * filled only after registration succeeds. The hook added in the constructor looks up WM_HOTKEY
 * ids in that dictionary. Pausing suppresses the actions but keeps the keys registered, and
 * Dispose unregisters every stored id and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace FightScoreboard;

public class GlobalHotkeyManager : IDisposable
{
    private readonly IntPtr _handle;
    private readonly HwndSource _source;
    /// <summary>
    /// Maps hotkey id to its action; only ids whose RegisterHotKey call succeeded are stored, so
    /// UnregisterAll walks exactly these.
    /// </summary>
    private readonly Dictionary<int, Action> _actions = new();
    private bool _paused;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    private const uint MOD_NOREPEAT = 0x4000;

    public bool IsPaused => _paused;

    public GlobalHotkeyManager(IntPtr hwnd)
    {
        _handle = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source.AddHook(WndProc);
    }

    /// <summary>把按键名转换成虚拟键代码</summary>
    private static uint KeyToVk(string keyName)
    {
        // Lookup order is the table first, then a bare A–Z or 0–9 whose character code equals its
        // virtual-key code, then WPF's key-name parsing. An unknown name yields 0, which Register
        // treats as failure.
        if (VkMap.TryGetValue(keyName, out uint vk)) return vk;
        if (keyName.Length == 1 && keyName[0] >= 'A' && keyName[0] <= 'Z') return keyName[0];
        if (keyName.Length == 1 && keyName[0] >= '0' && keyName[0] <= '9') return keyName[0];
        try { return (uint)KeyInterop.VirtualKeyFromKey((Key)new KeyConverter().ConvertFromString(keyName)!); }
        catch { return 0; }
    }

    /// <summary>虚拟键码映射表</summary>
    private static readonly Dictionary<string, uint> VkMap = BuildVkMap();

    /// <summary>构建虚拟键码映射表</summary>
    private static Dictionary<string, uint> BuildVkMap()
    {
        // Keys are case-insensitive, so "space" and "SPACE" both match.
        var m = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        // 数字键 (0-9)
        for (int i = 0; i <= 9; i++)
            m[$"D{i}"] = (uint)(0x30 + i);

        // 小键盘数字键 (NumPad 0-9)
        for (int i = 0; i <= 9; i++)
            m[$"NumPad{i}"] = (uint)(0x60 + i);

        // 功能键 (F1-F24)
        for (int i = 1; i <= 24; i++)
            m[$"F{i}"] = (uint)(0x70 + i - 1);

        // 字母键 (A, B, ..., Z)
        for (char c = 'A'; c <= 'Z'; c++)
            m[c.ToString()] = c;

        // 功能键和符号
        m["Multiply"] = 0x6A;    // *
        m["Add"] = 0x6B;         // +
        m["Separator"] = 0x6C;   // 分隔
        m["Subtract"] = 0x6D;    // -
        m["Decimal"] = 0x6E;     // .
        m["Divide"] = 0x6F;      // /

        m["OemSemicolon"] = 0xBA;     // ;
        m["OemPlus"] = 0xBB;          // =
        m["OemComma"] = 0xBC;         // ,
        m["OemMinus"] = 0xBD;         // -
        m["OemPeriod"] = 0xBE;        // .
        m["OemQuestion"] = 0xBF;      // ?
        m["OemTilde"] = 0xC0;         // ~
        m["OemOpenBrackets"] = 0xDB;  // [
        m["OemPipe"] = 0xDC;          // |
        m["OemCloseBrackets"] = 0xDD; // ]
        m["OemQuotes"] = 0xDE;        // '

        // 方向键
        m["Up"] = 0x26;      // ↑
        m["Down"] = 0x28;    // ↓
        m["Left"] = 0x25;    // ←
        m["Right"] = 0x27;   // →

        // 其他常用键
        m["Space"] = 0x20;
        m["Enter"] = 0x0D;
        m["Return"] = 0x0D;
        m["Tab"] = 0x09;
        m["Back"] = 0x08;
        m["Escape"] = 0x1B;
        m["Delete"] = 0x2E;
        m["Insert"] = 0x2D;
        m["Home"] = 0x24;
        m["End"] = 0x23;
        m["PageUp"] = 0x21;
        m["PageDown"] = 0x22;

        return m;
    }

    /// <summary>解析按键规格（如 "Ctrl+Shift+Up"）为修饰符和虚拟键</summary>
    private static (uint modifiers, uint vk) ParseKeySpec(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return (0, 0);
        var parts = spec.Split('+');
        uint mod = 0;
        // Every part but the last is read as a modifier and unknown words are ignored, while the
        // last part is always the key; "Ctrl+Shift+Up" gives MOD_CONTROL|MOD_SHIFT = 0x0006 with
        // VK 0x26.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].Trim().ToLowerInvariant())
            {
                case "ctrl" or "control": mod |= MOD_CONTROL; break;
                case "shift": mod |= MOD_SHIFT; break;
                case "alt": mod |= MOD_ALT; break;
                case "win" or "windows": mod |= MOD_WIN; break;
            }
        }
        var vk = KeyToVk(parts[^1].Trim());
        return (mod, vk);
    }

    /// <summary>注册全局热键</summary>
    public bool Register(int id, string? keySpec, Action action)
    {
        var (mod, vk) = ParseKeySpec(keySpec);
        if (vk == 0) return false;
        // MOD_NOREPEAT is added only when some modifier is present; "Ctrl+A" registers with flags
        // 0x4002 while a bare "A" registers with 0.
        uint flags = mod == 0 ? mod : mod | MOD_NOREPEAT;
        // If Windows refuses the combination, false is returned and no action is stored for the
        // id.
        if (!RegisterHotKey(_handle, id, flags, vk)) return false;
        _actions[id] = action;
        return true;
    }

    /// <summary>注销所有已注册的热键</summary>
    public void UnregisterAll()
    {
        // The return value of UnregisterHotKey is ignored, and the dictionary is cleared
        // regardless.
        foreach (var id in _actions.Keys.ToList()) UnregisterHotKey(_handle, id);
        _actions.Clear();
    }

    public void SetPaused(bool paused)
    {
        _paused = paused;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            // wParam carries the id passed to RegisterHotKey. When paused or for an unknown id the
            // action is skipped, but the message is still marked handled.
            if (!_paused && _actions.TryGetValue(id, out var action)) action();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source.RemoveHook(WndProc);
    }
}

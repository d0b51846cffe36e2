/*
 * Registers system-wide hotkeys on a WPF window's native handle and runs a binding's callback when
 * Windows reports its key press. Each binding is stored under a generated integer id, which the
 * message hook uses to find the callback, and its name maps to that id, so Register and Unregister
 * can work by name. The handle and hook are set up at construction if the window is loaded,
 * otherwise when its source is initialized, and Register also sets them up if no handle exists
 * yet. Dispose releases every registered id and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace StarCraftMinimapRadar.App.Interop;

[SupportedOSPlatform("windows6.1")]
internal sealed class HotkeyManager : IDisposable
{
    public sealed record HotkeyBinding(string Name, ModifierKeys Modifiers, Key Key, Action Callback);

    private readonly Window _host;
    private HwndSource? _source;
    private IntPtr _hwnd;
    /// <summary>
    /// Ids start at 1 and only increase; a failed registration still uses up its id.
    /// </summary>
    private int _nextId = 1;
    private readonly Dictionary<int, HotkeyBinding> _byId = new();
    private readonly Dictionary<string, int> _idByName = [];

    public HotkeyManager(Window host)
    {
        _host = host;
        if (host.IsLoaded)
        {
            Attach();
        }
        else
        {
            host.SourceInitialized += (_, _) => Attach();
        }
    }

    private void Attach()
    {
        var helper = new WindowInteropHelper(_host);
        _hwnd = helper.EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
    }

    public bool Register(HotkeyBinding binding)
    {
        // Registering a name that is already bound first releases the old hotkey, so the new
        // binding replaces it.
        Unregister(binding.Name);
        if (_hwnd == IntPtr.Zero) Attach();

        // MOD_NOREPEAT stops keyboard auto-repeat from firing the hotkey again while the keys are
        // held.
        uint mods = ToWinModifiers(binding.Modifiers) | NativeMethods.MOD_NOREPEAT;
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(binding.Key);
        int id = _nextId++;
        if (!NativeMethods.RegisterHotKey(_hwnd, id, mods, vk)) return false;

        _byId[id] = binding;
        _idByName[binding.Name] = id;
        return true;
    }

    public void Unregister(string name)
    {
        if (!_idByName.TryGetValue(name, out int id)) return;
        NativeMethods.UnregisterHotKey(_hwnd, id);
        _byId.Remove(id);
        _idByName.Remove(name);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        if (msg == WM_HOTKEY)
        {
            // For WM_HOTKEY, wParam carries the id that was passed to RegisterHotKey.
            int id = wParam.ToInt32();
            if (_byId.TryGetValue(id, out var binding))
            {
                // Exceptions from a callback are swallowed so they do not escape the window
                // procedure.
                try { binding.Callback(); } catch { }
                handled = true;
            }
        }
        return IntPtr.Zero;
    }

    private static uint ToWinModifiers(ModifierKeys keys)
    {
        uint m = 0;
        if (keys.HasFlag(ModifierKeys.Alt))     m |= NativeMethods.MOD_ALT;
        if (keys.HasFlag(ModifierKeys.Control)) m |= NativeMethods.MOD_CONTROL;
        if (keys.HasFlag(ModifierKeys.Shift))   m |= NativeMethods.MOD_SHIFT;
        if (keys.HasFlag(ModifierKeys.Windows)) m |= NativeMethods.MOD_WIN;
        return m;
    }

    public void Dispose()
    {
        foreach (var id in _byId.Keys.ToList())
            NativeMethods.UnregisterHotKey(_hwnd, id);
        _byId.Clear();
        _idByName.Clear();
        _source?.RemoveHook(WndProc);
    }
}

/*
 * Intercepts Escape on the current UI thread with a keyboard hook and passes it to a
 * caller-supplied callback. The constructor installs the hook and Dispose removes it. A press
 * counts only while the given window is in the foreground and no Ctrl, Shift or Alt is held. When
 * the callback returns true, the key and its auto-repeats are swallowed until it is released.
 */
namespace Babe.Services;

using System;
using System.Runtime.InteropServices;
using Windows.System;
using WinRT;

// Escape, caught by a thread keyboard hook before anything else sees it.
public sealed class KeyboardRouter : IDisposable
{
  private const int WH_KEYBOARD = 2;
  private const int VK_ESCAPE = 0x1B;

  /// <summary>
  /// Kept in a field so the delegate handed to native code stays alive as long as the hook does.
  /// </summary>
  private readonly HookProc callback;
  private readonly IntPtr hook;

  public KeyboardRouter(IntPtr window, Func<bool> handleEscape)
  {
    // Shared across calls; true from a handled press until the matching release.
    bool consumed = false;

    this.callback = (code, key, flags) =>
    {
      if (code >= 0 && key == VK_ESCAPE)
      {
        // Bit 31 of the key flags is the transition bit, which is set on release.
        bool released = (flags.ToInt64() & 0x80000000) != 0;

        // A held key repeats with the previous-state bit set.
        bool repeated = ((uint)flags.ToInt64() & 0x4000_0000u) != 0;

        if (released)
        {
          consumed = false;
        }
        else if (GetForegroundWindow() == window)
        {
          if (repeated && consumed)
          {
            return 1; // swallow the repeats of a key already handled
          }

          if (!IsDown(VirtualKey.Control) && !IsDown(VirtualKey.Shift) && !IsDown(VirtualKey.Menu) && handleEscape())
          {
            consumed = true;
            return 1;
          }
        }
      }

      // Keys not handled here pass unchanged to the next hook.
      return CallNextHookEx(0, code, key, flags);
    };

    this.hook = SetWindowsHookEx(WH_KEYBOARD, this.callback, 0, GetCurrentThreadId());
  }

  public void Dispose()
  {
    if (this.hook != 0)
    {
      _ = UnhookWindowsHookEx(this.hook);
    }
  }

  private static bool IsDown(VirtualKey key) => (GetKeyState((int)key) & 0x8000) != 0;

  private delegate nint HookProc(int code, nuint wparam, nint lparam);

  [DllImport("user32.dll")]
  private static extern nint SetWindowsHookEx(int kind, HookProc proc, nint module, uint thread);

  [DllImport("user32.dll")]
  private static extern bool UnhookWindowsHookEx(nint hook);

  [DllImport("user32.dll")]
  private static extern nint CallNextHookEx(nint hook, int code, nuint wparam, nint lparam);

  [DllImport("user32.dll")]
  private static extern short GetKeyState(int key);

  [DllImport("user32.dll")]
  private static extern nint GetForegroundWindow();

  [DllImport("kernel32.dll")]
  private static extern uint GetCurrentThreadId();
}

/*
 * Manages an AppWindow's frame in physical pixels. It subclasses the native window to enforce a
 * 600×332 DIP minimum drag size, and Move clamps each frame into the work area of the nearest
 * display. It widens or narrows the window by a 301 DIP sidebar and tracks fullscreen that it
 * entered itself. A sidebar toggle records its before and after frames, so an immediate reverse
 * toggle returns to the exact earlier frame. Dispose removes the subclass.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;

namespace Babe.Services;

/// <summary>The window frame in physical screen pixels, with location first.</summary>
public sealed record SavedBounds(int X, int Y, int Width, int Height);

/// <summary>Keeps the WinUI window usable at 600x332 DIP.</summary>
public sealed class WindowPlacement : IDisposable
{
    readonly AppWindow window;
    readonly nint handle;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable while the subclass is
    /// installed.
    /// </summary>
    readonly SubclassProc callback;
    SavedBounds? beforeFullscreen;
    (SavedBounds Before, SavedBounds After, bool OnRight, Windows.Graphics.RectInt32 WorkArea)? sidebarToggle;
    public bool OwnsFullscreen { get; private set; }
    public bool IsFullscreen => window.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    /// <summary>
    /// GetDpiForWindow reports 96 at 100% scaling, so a value of 144 gives 1.5.
    /// </summary>
    public double Scale => GetDpiForWindow(handle) / 96.0;

    public WindowPlacement(AppWindow window, nint handle)
    {
        this.window = window;
        this.handle = handle;
        this.callback = WindowProc;
        SetWindowSubclass(handle, callback, 1, 0);
    }

    public SavedBounds Bounds => new(window.Position.X, window.Position.Y, window.Size.Width, window.Size.Height);
    static Windows.Graphics.RectInt32 Rect(SavedBounds b) => new(b.X, b.Y, b.Width, b.Height);

    public void Restore(SavedBounds? bounds)
    {
        var area = DisplayArea.GetFromWindowId(window.Id, DisplayAreaFallback.Primary).WorkArea;
        // With no saved bounds, the window opens 40 pixels inside the work area at 1200×800 DIP.
        Move(bounds ?? new(area.X + 40, area.Y + 40, (int)(1200 * Scale), (int)(800 * Scale)));
    }

    public void Move(SavedBounds bounds)
    {
        var area = DisplayArea.GetFromRect(Rect(bounds), DisplayAreaFallback.Nearest).WorkArea;
        // The minimum is 600 DIP unless the work area is narrower. An oversized width is cut to
        // the work area, and X is then clamped so the right edge stays inside.
        int width = Math.Clamp(bounds.Width, (int)Math.Min(600 * Scale, area.Width), area.Width);
        int height = Math.Clamp(bounds.Height, (int)Math.Min(332 * Scale, area.Height), area.Height);
        window.MoveAndResize(new(Math.Clamp(bounds.X, area.X, area.X + area.Width - width),
            Math.Clamp(bounds.Y, area.Y, area.Y + area.Height - height), width, height));
    }

    public void ToggleSidebar(bool show, bool onRight)
    {
        if (IsFullscreen) return;
        var before = Bounds;
        var area = DisplayArea.GetFromWindowId(window.Id, DisplayAreaFallback.Nearest).WorkArea;
        // Reverses the last toggle only if the window has not moved or resized since, the side is
        // the same and the display's work area is unchanged.
        if (sidebarToggle is { } recorded && recorded.After == before && recorded.OnRight == onRight
                                          && recorded.WorkArea.Equals(area))
        {
            Move(recorded.Before);
            sidebarToggle = null;
            return;
        }
        // A maximized window is left at its size.
        if (window.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized }) return;
        // Example: at Scale 1.5 this gives 452 pixels, because 451.5 rounds to even; hiding uses
        // -452.
        int width = (int)Math.Round(301 * Scale) * (show ? 1 : -1);
        // A left-side sidebar grows the window leftward, so X shifts by the same amount to keep
        // the right edge fixed.
        Move(before with { X = onRight ? before.X : before.X - width, Width = before.Width + width });
        sidebarToggle = (before, Bounds, onRight, area);
    }

    public SavedBounds? NormalizedBounds(bool listVisible, bool onRight)
    {
        // Returns null for fullscreen, minimized or maximized frames, so only a restored frame is
        // reported.
        if (IsFullscreen || OwnsFullscreen || window.Presenter is OverlappedPresenter
                { State: not OverlappedPresenterState.Restored }) return null;
        var bounds = Bounds;
        if (listVisible) return bounds;
        int width = (int)Math.Round(301 * Scale);
        // With the list hidden, reports the frame as if the sidebar were shown, using the same
        // arithmetic as ToggleSidebar.
        return bounds with { X = onRight ? bounds.X : bounds.X - width, Width = bounds.Width + width };
    }

    public void Expand(bool expanded)
    {
        if (window.Presenter is OverlappedPresenter presenter)
        {
            // Expanded mode hides the title bar but keeps the border.
            presenter.SetBorderAndTitleBar(true, !expanded);
        }
    }

    public void EnterFullscreen()
    {
        if (IsFullscreen) return;
        beforeFullscreen = Bounds;
        OwnsFullscreen = true;
        window.SetPresenter(AppWindowPresenterKind.FullScreen);
    }

    public void ExitFullscreen()
    {
        // Fullscreen entered by anything other than EnterFullscreen is left alone.
        if (!OwnsFullscreen) return;
        OwnsFullscreen = false;
        window.SetPresenter(AppWindowPresenterKind.Overlapped);
        if (beforeFullscreen is { } bounds) Move(bounds);
        beforeFullscreen = null;
    }

    nint WindowProc(nint hwnd, uint message, nuint wparam, nint lparam, nuint id, nuint data)
    {
        if (message == 0x24) // WM_GETMINMAXINFO
        {
            var info = Marshal.PtrToStructure<MinMaxInfo>(lparam);
            // Sets the minimum track size in the MINMAXINFO the system passes, in physical pixels
            // for the current DPI, so dragging cannot shrink the window below 600×332 DIP.
            info.MinTrackSize = new() { X = (int)(600 * Scale), Y = (int)(332 * Scale) };
            Marshal.StructureToPtr(info, lparam, false);
        }
        // Every message, including the rewritten one, goes on to the next handler.
        return DefSubclassProc(hwnd, message, wparam, lparam);
    }

    public void Dispose() => RemoveWindowSubclass(handle, callback, 1);
    delegate nint SubclassProc(nint hwnd, uint message, nuint wparam, nint lparam, nuint id, nuint data);
    struct MinMaxInfo { public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
    struct Point { public int X, Y; }

    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("comctl32.dll")] static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);
    [DllImport("comctl32.dll")] static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);
    [DllImport("comctl32.dll")] static extern nint DefSubclassProc(nint hwnd, uint message, nuint wparam, nint lparam);
}

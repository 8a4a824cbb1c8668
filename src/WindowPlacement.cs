using System;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace NorleTec;

/// <summary>
/// Remembers where the window was and how big, and puts it back - never on a screen
/// that's gone, and never so small you can't see it.
///
/// Position/size go through <see cref="AppWindow"/>, which works in physical pixels and
/// is unaffected by DPI - so there is no conversion to get wrong between launches at
/// different scale.
/// </summary>
internal sealed class WindowPlacement
{
    private readonly AppWindow _appWindow;
    private readonly DispatcherQueue _queue;
    private readonly string _path;
    private readonly DispatcherQueueTimer _saveTimer;

    // The bounds to write. Kept current from change events while the window is in its
    // normal state, so a maximized window still saves the rectangle it restores to.
    private RectInt32 _normal;

    // True while Restore is applying, so the changes it causes are not written back.
    private bool _restoring;

    private WindowPlacement(Microsoft.UI.Xaml.Window window, string path, SizeInt32 fallbackSize)
    {
        _appWindow = window.AppWindow;
        _queue = window.DispatcherQueue;
        _path = path;

        _saveTimer = _queue.CreateTimer();
        // Moves and resizes come in bursts; each change restarts this 500 ms timer, so one write
        // follows the last change in a drag.
        _saveTimer.Interval = TimeSpan.FromMilliseconds(500);
        _saveTimer.IsRepeating = false;
        _saveTimer.Tick += (_, _) => Save();

        // Runs before Changed is subscribed, so the moves Restore makes never reach OnChanged on
        // this path.
        Restore(fallbackSize);

        _appWindow.Changed += OnChanged;
        // Stops any pending timed save and writes at once, since the timer cannot fire after the
        // window closes.
        window.Closed += (_, _) => { _saveTimer.Stop(); Save(); };
    }

    /// <summary>A placement failure must not abort activation - the window would stay invisible.</summary>
    public static WindowPlacement? Attach(Microsoft.UI.Xaml.Window window, string path, SizeInt32 fallbackSize)
    {
        try { return new WindowPlacement(window, path, fallbackSize); }
        catch (Exception)
        {
            // Best effort only; a second failure here is ignored so the caller can still activate
            // the window.
            try { window.AppWindow.Resize(fallbackSize); } catch { }
            return null;
        }
    }

    /// <summary>The saved bounds, if there are any and they still describe a visible window.</summary>
    public static RectInt32? SavedBounds(string path)
    {
        var saved = Read(path);
        if (saved is null) return null;
        var rect = new RectInt32(saved.X, saved.Y, saved.Width, saved.Height);
        return IsUsable(rect) ? rect : null;
    }

    private OverlappedPresenter? Presenter => _appWindow.Presenter as OverlappedPresenter;

    private void OnChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (_restoring) return;
        // Other changes, such as visibility or z-order, do not affect what gets saved.
        if (!args.DidPositionChange && !args.DidSizeChange && !args.DidPresenterChange) return;

        // A minimized window is ignored - its position is not one to come back to.
        var state = Presenter?.State;
        // Minimized also returns before restarting the timer, so no save is scheduled for it.
        if (state == OverlappedPresenterState.Minimized) return;

        // Only the normal state updates the bounds; a maximize is still saved as a flag.
        if (state == OverlappedPresenterState.Restored)
            _normal = new RectInt32(_appWindow.Position.X, _appWindow.Position.Y,
                                       _appWindow.Size.Width, _appWindow.Size.Height);

        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Restore(SizeInt32 fallbackSize)
    {
        var saved = Read(_path);
        // Set only after reading the file, so a read failure never leaves it stuck true.
        _restoring = true;

        try
        {
            if (saved is null) { _appWindow.Resize(fallbackSize); return; }

            // Validate against the monitors that exist right now. The remembered position
            // can be for a second display that is no longer plugged in, in which case the
            // window is open but nowhere the user can see it.
            var rect = new RectInt32(saved.X, saved.Y, saved.Width, saved.Height);
            if (!IsUsable(rect)) { _appWindow.Resize(fallbackSize); return; }

            _normal = rect;
            // The normal rectangle is applied before maximizing, so un-maximizing later returns to
            // the saved bounds.
            _appWindow.MoveAndResize(rect);
            if (saved.Maximized) Presenter?.Maximize();
        }
        finally
        {
            // Without usable saved bounds, start from where the window is now.
            if (_normal.Width <= 0)
                _normal = new RectInt32(_appWindow.Position.X, _appWindow.Position.Y,
                                           _appWindow.Size.Width, _appWindow.Size.Height);

            // After this batch of changes has been delivered.
            _queue.TryEnqueue(() => _restoring = false);
        }
    }

    /// <summary>
    /// True if a reasonable part of the window sits on a monitor that still exists and is
    /// big enough to work with. "Reasonable" rather than "all of it" - a window hanging
    /// half off the right edge is fine and the user will tug it.
    /// </summary>
    private static bool IsUsable(RectInt32 r)
    {
        // Smaller than 320 by 240 is treated as unusable, whatever monitor it is on.
        if (r.Width < 320 || r.Height < 240) return false;

        // Nearest fallback returns the closest display even for a rectangle that is wholly
        // off-screen, so the overlap test below is what rejects it.
        DisplayArea? area = DisplayArea.GetFromRect(r, DisplayAreaFallback.Nearest);
        if (area is null) return false;       // no display near it - it's gone

        var work = area.WorkArea;

        // Overlap with the work area; for example a window at X 1800, width 800, on a work area
        // from 0 to 1920 gives 120, under 200, so it is rejected.
        int overlapX = Math.Min(r.X + r.Width, work.X + work.Width) - Math.Max(r.X, work.X);
        int overlapY = Math.Min(r.Y + r.Height, work.Y + work.Height) - Math.Max(r.Y, work.Y);

        return overlapX >= 200 && overlapY >= 80;   // enough visible to grab the titlebar
    }

    private void Save()
    {
        // Skips a save before any bounds are known, so the file never holds a zero-sized
        // rectangle.
        if (_normal.Width <= 0 || _normal.Height <= 0) return;

        var s = new Saved
        {
            X = _normal.X,
            Y = _normal.Y,
            Width = _normal.Width,
            Height = _normal.Height,
            Maximized = Presenter?.State == OverlappedPresenterState.Maximized,
        };

        // GetDirectoryName is assumed non-null, so the path must include a directory.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, JsonSerializer.Serialize(s)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static Saved? Read(string path)
    {
        // A missing, unreadable or malformed file all mean no saved placement, never an exception.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private sealed class Saved
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Maximized { get; set; }
    }
}

using System;
using System.Diagnostics;
using System.Threading;

namespace NorleTec;

/// <summary>
/// Keeps the shell to one copy at a time. A second launch finds the first and brings it
/// forward rather than opening another. The named mutex arbitrates; the other copy's
/// main window is what gets raised.
/// </summary>
internal static class SingleInstance
{
    // Local, not Global - this is one copy per user session.
    private const string MutexName = "Local\\NorleTec.SingleInstance";
    /// <summary>
    /// Total time to wait for the running copy's window before giving up and running anyway; at 100
    /// ms steps that is about 50 polls.
    /// </summary>
    private const int WaitMs = 5000;
    private const int StepMs = 100;

    // Held so the mutex lives for the life of the process.
    private static Mutex? _held;

    /// <returns>False once another copy's window has been brought forward.</returns>
    public static bool Claim()
    {
        Mutex mutex;
        // The mutex is kept in _held even when another copy owns it, so the handle stays open
        // while polling with WaitOne.
        try { mutex = new Mutex(initiallyOwned: true, MutexName, out bool mine); _held = mutex;
            if (mine) return true; }
        catch (Exception) { return true; }    // couldn't arbitrate this way; run anyway

        // Another copy owns the mutex. Its window can be slow to appear, so keep polling
        // for it until the budget is spent, and take the mutex if the owner goes away.
        var sw = Stopwatch.StartNew();
        do
        {
            // A zero timeout only tests ownership; WaitOne never blocks here.
            try { if (mutex.WaitOne(0)) return true; }            // owner exited; this copy is the one
            catch (AbandonedMutexException) { return true; }      // owner died; it's free

            // The window is looked up by process name in this session, not through the mutex, so
            // any same-named process here can be the one raised.
            var other = OtherWindow();
            if (other != IntPtr.Zero) { BringForward(other); return false; }
            // Checked after the window lookup, so the last poll still gets a chance to find it
            // before giving up.
            if (sw.ElapsedMilliseconds >= WaitMs) break;
            Thread.Sleep(StepMs);                                 // foreign owner, no window yet
        }
        while (true);

        // No window to hand off to; run rather than leave the user with nothing.
        return true;
    }

    /// <summary>The main window of another copy in this session, or zero if there is none.</summary>
    private static IntPtr OtherWindow()
    {
        using var self = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName(self.ProcessName))
        {
            using (process)
            {
                try
                {
                    // Skips this process and copies in other sessions; reading SessionId can throw
                    // for a process that has just exited, which the catch absorbs.
                    if (process.Id == self.Id || process.SessionId != self.SessionId) continue;
                    var handle = process.MainWindowHandle;
                    if (handle != IntPtr.Zero) return handle;
                }
                catch (Exception) { }    // exited or not accessible; look at the next one
            }
        }
        return IntPtr.Zero;
    }

    private static void BringForward(IntPtr hwnd)
    {
        // SetForegroundWindow does not un-minimize, so an iconic window is restored first.
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        SetForegroundWindow(hwnd);
    }

    private const int SW_RESTORE = 9;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Another copy's window was brought forward; this launch has nothing left to do.
        if (!SingleInstance.Claim()) return;

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}

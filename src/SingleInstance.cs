/*
 * Keeps one windowed launcher per Windows user with a named mutex whose name comes from a hash of
 * the user's key. Claim lets windowless starts through untouched, then tries to create the mutex.
 * If the name is already taken, a restart handover waits for the old holder to let go. Any other
 * start looks for a visible launcher window in the same session, brings it to the front and
 * returns false so the caller can quit. The created mutex stays in _held until Release disposes
 * it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// One launcher window per Windows user: a second start brings the open window to the front and closes,
/// a restart by the launcher itself waits for the old one to let go first.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The Local\ prefix puts the mutex in the per-session namespace.
    /// </summary>
    public const string NamePrefix = "Local\\MidgardPlusLauncher-single-instance-";

    const int SW_SHOW = 5;
    const int SW_RESTORE = 9;

    /// <summary>
    /// Holds the mutex this process created, so the name stays taken for as long as this launcher
    /// runs.
    /// </summary>
    static Mutex? _held;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int dwProcessId);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] static extern bool FlashWindow(nint hWnd, bool bInvert);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

    // Starts that do their work without a window.
    static readonly string[] QuietModes = ["--install-app", "--uninstall-app", "--update-launcher"];

    // Starts by a launcher that is handing over to this one.
    static readonly string[] RestartHandovers = ["--updated-from", "--moved-from"];

    /// <summary>
    /// Flags are trimmed and compared without case, so " --Install-App" also counts as a quiet
    /// start.
    /// </summary>
    public static bool OpensAWindow(string[] args) => !Has(args, QuietModes);

    public static bool IsRestartHandover(string[] args) => Has(args, RestartHandovers);

    static bool Has(string[]? args, string[] flags) =>
        args != null && args.Any(a => flags.Any(f => f.Equals(a?.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// With nothing else running, or with a quiet flag such as --update-launcher, the start opens
    /// its own window. With --moved-from and another launcher running it waits, and a plain second
    /// start hands over.
    /// </summary>
    public static StartDecision Decide(string[] args, bool anotherIsRunning)
    {
        if (!anotherIsRunning || !OpensAWindow(args)) return StartDecision.Open;
        return IsRestartHandover(args) ? StartDecision.WaitThenOpen : StartDecision.HandOver;
    }

    /// <summary>The user's SID, else the account name.</summary>
    public static string UserKey()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            string? sid = identity.User?.Value;
            if (!string.IsNullOrWhiteSpace(sid)) return sid;
            if (!string.IsNullOrWhiteSpace(identity.Name)) return identity.Name;
        }
        catch { }
        // Reached only when neither the SID nor the identity name could be read.
        return Environment.UserDomainName + "\\" + Environment.UserName;
    }

    public static string MutexName(string userKey)
    {
        // Upper-casing the key before hashing makes keys that differ only in case share one mutex.
        // The first 8 hash bytes become 16 lowercase hex characters after the prefix.
        string key = (userKey ?? "").Trim();
        if (key.Length == 0) key = "unknown-user";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant()));
        return NamePrefix + Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>True when this start should open its window, false when it handed over to a launcher already open.</summary>
    public static bool Claim(string[] args, int waitMs = 6000, int findMs = 3000)
    {
        if (!OpensAWindow(args)) return true;
        try
        {
            string name = MutexName(UserKey());
            if (Hold(name)) return true;
            // Hold failed, so another launcher holds the name, and Decide is asked with that as a
            // given.
            if (Decide(args, true) == StartDecision.WaitThenOpen)
            {
                // The window opens even when the deadline passes before the old launcher lets go.
                WaitForFree(name, waitMs);
                return true;
            }
            if (Activate(findMs))
            {
                SelfUpdate.Log("single instance: brought the launcher that was already open to the front");
                return false;
            }
            // A holder with no visible window would otherwise leave the user with nothing on
            // screen.
            SelfUpdate.Log("single instance: another launcher holds the name but showed no window, opening this one");
            return true;
        }
        catch (Exception ex)
        {
            SelfUpdate.Log("single instance: check failed (" + ex.Message + "), opening this one");
            return true;
        }
    }

    public static void Release()
    {
        try { _held?.Dispose(); }
        catch { }
        _held = null;
    }

    static bool Hold(string name)
    {
        // createdNew is false when another process already made the name. This handle is disposed
        // so it does not keep the name alive.
        var mutex = new Mutex(false, name, out bool createdNew);
        if (createdNew)
        {
            _held = mutex;
            return true;
        }
        mutex.Dispose();
        return false;
    }

    static void WaitForFree(string name, int waitMs)
    {
        // Polls Hold every 200 ms, and TickCount64 does not wrap around while it waits.
        long deadline = Environment.TickCount64 + waitMs;
        while (!Hold(name))
        {
            if (Environment.TickCount64 >= deadline) return;
            Thread.Sleep(200);
        }
    }

    static bool Activate(int findMs)
    {
        using var self = Process.GetCurrentProcess();
        long deadline = Environment.TickCount64 + findMs;
        while (true)
        {
            // Only processes with the same name in the same session count, and this process is
            // skipped. A process without a visible main window is passed over and looked for again
            // until findMs runs out.
            var others = Process.GetProcessesByName(self.ProcessName);
            foreach (var other in others)
            {
                try
                {
                    if (other.Id == self.Id || other.SessionId != self.SessionId) continue;
                    nint window = other.MainWindowHandle;
                    if (window != 0 && IsWindowVisible(window)) { int pid = other.Id; foreach (var rest in others) rest.Dispose(); return Bring(window, pid); }
                }
                catch { }
                finally { other.Dispose(); }
            }
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(200);
        }
    }

    static bool Bring(nint window, int pid)
    {
        // Lets the other process take the foreground as well.
        AllowSetForegroundWindow(pid);
        // SW_RESTORE brings a minimised window back, while SW_SHOW shows one that is not
        // minimised.
        ShowWindow(window, IsIconic(window) ? SW_RESTORE : SW_SHOW);
        SetForegroundWindow(window);
        if (GetForegroundWindow() == window) return true;

        // Windows only hands the foreground over to a thread that shares input with the current one.
        uint ours = GetCurrentThreadId();
        uint target = GetWindowThreadProcessId(window, out _);
        uint front = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        // Input is attached to the target's thread and the foreground thread when they differ from
        // ours, and detached again afterwards in reverse order.
        bool attachedTarget = target != 0 && target != ours && AttachThreadInput(ours, target, true);
        bool attachedFront = front != 0 && front != ours && front != target && AttachThreadInput(ours, front, true);
        BringWindowToTop(window);
        SetForegroundWindow(window);
        if (attachedFront) AttachThreadInput(ours, front, false);
        if (attachedTarget) AttachThreadInput(ours, target, false);
        // Flashes the taskbar button when the window still is not in front, and returns true
        // anyway because the window was found.
        if (GetForegroundWindow() != window) FlashWindow(window, true);
        return true;
    }
}

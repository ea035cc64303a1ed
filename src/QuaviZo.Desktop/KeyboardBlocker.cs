/*
 * Installs a low-level Windows keyboard hook on its own background thread, which runs a message
 * loop, and while blocking is on it swallows the Windows keys, Alt+Tab, Alt+Esc, Alt+F4 and
 * Ctrl+Esc. The constructor waits up to five seconds for that thread to install the hook and
 * rethrows any install error. The hook callback runs on the same thread and tracks held Ctrl and
 * Alt keys in a set that starts with the keys already down at startup. Dispose posts a quit
 * message to the thread, which ends the loop and removes the hook.
 */
using System.Runtime.InteropServices;

namespace QuaviZo.Desktop;

/// <summary>Polite kiosk keyboard blocker. It blocks obvious Windows, Alt and app-close shortcuts, but deliberately does not claim to stop determined users from using Task Manager.</summary>
internal sealed class KeyboardBlocker : IDisposable
{
    private delegate nint HookProcedure(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardData
    {
        public uint Key;
        public uint Scan;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, HookProcedure procedure, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Message message, nint window, uint min, uint max);
    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessage(out Message message, nint window, uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern nint DispatchMessage(ref Message message);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint message, nuint wparam, nint lparam);

    private readonly Thread thread;
    /// <summary>
    /// The delegate is kept in a field so it stays reachable for as long as native code may call
    /// it; passing OnKey straight to the hook would let the garbage collector reclaim it.
    /// </summary>
    private readonly HookProcedure callback;
    private readonly ManualResetEventSlim ready = new();
    private readonly Action<Exception> report;
    /// <summary>
    /// This set is only touched on the hook thread: Run fills it before the hook exists, and OnKey
    /// updates it afterwards.
    /// </summary>
    private readonly HashSet<uint> modifiers = [];
    /// <summary>
    /// Written by the caller's thread and read by the hook thread, hence volatile.
    /// </summary>
    private volatile bool blocked;
    private uint threadId;
    private nint hook;
    private Exception? startupError;

    public KeyboardBlocker(Action<Exception> report)
    {
        this.report = report;
        callback = OnKey;
        thread = new Thread(Run) { IsBackground = true, Name = "QuaviZo keyboard" };
        thread.Start();
        // If the wait times out, the hook thread keeps running even though the constructor throws.
        if (!ready.Wait(TimeSpan.FromSeconds(5)))
            throw new TimeoutException("Keyboard hook did not start.");
        if (startupError is not null)
            throw startupError;
    }

    public void SetBlocked(bool value) => blocked = value;

    private void Run()
    {
        threadId = GetCurrentThreadId();
        // These are the left and right Ctrl and Alt virtual keys. A set high bit (0x8000) means
        // the key is down now, so a modifier held before the hook started is still counted.
        foreach (var key in new uint[] { 0xA2, 0xA3, 0xA4, 0xA5 })
            if ((GetAsyncKeyState((int)key) & 0x8000) != 0)
                modifiers.Add(key);

        // Peeking without removing anything makes Windows create this thread's message queue, so
        // the quit message that Dispose posts has somewhere to go.
        PeekMessage(out _, 0, 0, 0, 0);
        // 13 is WH_KEYBOARD_LL, and thread 0 makes the hook global. Windows calls it on this
        // thread, which is why the message loop below must keep running.
        hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
        if (hook == 0)
            startupError = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // startupError is set before the signal, so the waiting constructor sees it.
        ready.Set();
        if (hook == 0)
            return;

        try
        {
            // GetMessage returns 0 for WM_QUIT and -1 on error; either ends the loop, and the hook
            // is removed on the same thread that installed it.
            while (GetMessage(out var message, 0, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
        }
    }
    private nint OnKey(int code, nint message, nint data)
    {
        try
        {
            // Negative codes must be passed straight on without being examined.
            if (code < 0)
                return CallNextHookEx(hook, code, message, data);
            var info = Marshal.PtrToStructure<KeyboardData>(data);
            // Only WM_KEYDOWN and WM_SYSKEYDOWN count as presses (with Alt held, keys arrive as
            // the system variant); every other message counts as a release.
            var down = message is 0x100 or 0x104;
            // 17 and 18 are the generic Ctrl and Alt codes and 162 to 165 their left and right
            // forms. Example: a left Alt press (164) adds it, so alt becomes true until the
            // matching release removes it.
            if (info.Key is 17 or 18 or 162 or 163 or 164 or 165)
            {
                if (down) modifiers.Add(info.Key);
                else modifiers.Remove(info.Key);
            }
            var control = modifiers.Contains(0x11) || modifiers.Contains(0xA2) || modifiers.Contains(0xA3);
            var alt = modifiers.Contains(0x12) || modifiers.Contains(0xA4) || modifiers.Contains(0xA5);
            // Returning 1 stops the key from reaching other hooks and the focused window. 0x5B and
            // 0x5C are the Windows keys; 9, 27 and 0x73 are Tab, Esc and F4. Releases of these
            // keys are swallowed too, and the modifier set is updated even while unblocked so its
            // state stays current.
            if (blocked && (info.Key is 0x5B or 0x5C || (alt && info.Key is 9 or 27 or 0x73)
                || (control && info.Key == 27)))
                return 1;
        }
        catch (Exception exception)
        {
            // The reporter runs on the thread pool rather than inside the hook callback, and the
            // key is then passed on.
            ThreadPool.QueueUserWorkItem(_ => report(exception));
        }
        return CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        blocked = false;
        // 0x12 is WM_QUIT. Blocking is switched off first so keys pass while the thread shuts
        // down; the join gives up after two seconds.
        PostThreadMessage(threadId, 0x12, 0, 0);
        thread.Join(TimeSpan.FromSeconds(2));
        ready.Dispose();
    }
}

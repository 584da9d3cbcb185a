using System.Runtime.InteropServices;

namespace ASE;

/// <summary>
/// Is the calling thread's Core Foundation run loop currently in its default mode,
/// i.e. NOT sitting inside a native modal/tracking loop?
/// </summary>
internal static class MacRunLoop
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private static readonly IntPtr DefaultMode;

    static MacRunLoop()
    {
        IntPtr lib = NativeLibrary.Load(CoreFoundation);
        // kCFRunLoopDefaultMode is a *static CFStringRef variable* inside the framework
        // (an extern `const CFStringRef`), so dlsym returns its ADDRESS — the symbol
        // itself is not the string pointer. ReadIntPtr dereferences it to get the real
        // CFStringRef, which then compares equal to the run loop's current mode.
        IntPtr symbol = NativeLibrary.GetExport(lib, "kCFRunLoopDefaultMode");
        DefaultMode = Marshal.ReadIntPtr(symbol);
    }

    [DllImport(CoreFoundation)] private static extern IntPtr CFRunLoopGetCurrent();
    [DllImport(CoreFoundation)] private static extern IntPtr CFRunLoopCopyCurrentMode(IntPtr runLoop);
    /// <summary>
    /// CFEqual returns a one-byte Boolean, and the default four-byte bool marshalling would read
    /// stray upper bytes.
    /// </summary>
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFEqual(IntPtr a, IntPtr b);
    [DllImport(CoreFoundation)] private static extern void CFRelease(IntPtr obj);

    /// <summary>True if the current run loop mode is Default — normal app event dispatch,
    /// not a window-management modal. Any mode that isn't Default is treated as unsafe.</summary>
    public static bool InDefaultMode()
    {
        IntPtr mode = CFRunLoopCopyCurrentMode(CFRunLoopGetCurrent());
        if (mode == IntPtr.Zero) return true;      // unknown → don't block legitimate input
        // CFEqual compares by value rather than by pointer, so an equal mode string at another
        // address still counts as Default.
        bool isDefault = CFEqual(mode, DefaultMode);
        // The mode comes from a "Copy" call, so the caller owns it and must release it on every
        // call or it leaks.
        CFRelease(mode);
        return isDefault;
    }
}

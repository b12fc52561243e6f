/*
 * Declares the native structures and flags used by the server's message loop and class
 * registration. GetMessage fills MSG and POINT, which are then passed to TranslateMessage and
 * DispatchMessage, so their fields keep the native sequential order. REGCLS holds the options for
 * CoRegisterClassObject. The server combines MULTIPLEUSE and SUSPENDED, giving 1 | 4 = 5.
 * SINGLEUSE is 0, so a bit test can never detect it and it only means that no other flag is set.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// The thread and message functions of kernel32 and user32 that the server's message loop calls.
/// </summary>
internal static class NativeMethod
{
    /// <summary>
    /// Posted to the main thread to end the message loop.
    /// </summary>
    public const int WM_QUIT = 0x0012;

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    public static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage([In] ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern IntPtr DispatchMessage([In] ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern bool PostThreadMessage(uint idThread, uint Msg, UIntPtr wParam, IntPtr lParam);
}

/// <summary>
/// Contains message information from a thread's message queue.
/// </summary>
internal struct MSG
{
    /// <summary>
    /// A handle to the window whose window procedure receives the message.
    /// </summary>
    public IntPtr hWnd;

    /// <summary>
    /// The message identifier. Applications can only use the low word; the high word is reserved by the system.
    /// </summary>
    public uint message;

    /// <summary>
    /// Additional information about the message. The exact meaning depends on the value of the message member.
    /// </summary>
    public IntPtr wParam;
    /// <summary>
    /// Additional information about the message. The exact meaning depends on the value of the message member.
    /// </summary>
    public IntPtr lParam;

    /// <summary>
    /// The time at which the message was posted.
    /// </summary>
    public uint time;

    /// <summary>
    /// The cursor position, in screen coordinates, when the message was posted.
    /// </summary>
    public POINT pt;
}

/// <summary>
/// Defines the x- and y-coordinates of a point.
/// </summary>
internal struct POINT
{
    /// <summary>
    /// Specifies the x-coordinate of the point.
    /// </summary>
    public int X;

    /// <summary>
    /// Specifies the y-coordinate of the point.
    /// </summary>
    public int Y;

    /// <summary>
    /// Sets both coordinates at once; the default value of the struct is (0, 0).
    /// </summary>
    public POINT(int x, int y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>
/// Specifies how class objects are registered. These values are used by the CoRegisterClassObject function.
/// </summary>
[Flags]
internal enum REGCLS : uint
{
    /// <summary>
    /// Once an application is connected to the class object, it is removed from public view, so a new process must be instantiated for each call to CoGetClassObject with the same CLSID and class context.
    /// </summary>
    SINGLEUSE = 0,
    /// <summary>
    /// A single instance of the class object is registered with the SCM,
    /// but multiple instances of the object that it is associated with may be running.
    /// </summary>
    MULTIPLEUSE = 1,
    /// <summary>
    /// Registers separate class factories for the local server and the in-process server contexts.
    /// </summary>
    MULTI_SEPARATE = 2,
    /// <summary>
    /// Registration and activation requests are suspended until CoResumeClassObjects is called.
    /// </summary>
    SUSPENDED = 4,
    /// <summary>
    /// Indicates that any copy of the application registered as a surrogate will suffice. 
    /// A surrogate process loads components requested by other processes. Objects registered with the REGCLS_SURROGATE flag are intended to be loaded by a COM surrogate process (DLLHOST.EXE), when requested by a remote client. 
    /// To run the object locally, for example when aggregating or if you pass CLSCTX_LOCAL_SERVER, the REGCLS_SURROGATE flag is ignored, and the executable is not launched.
    /// </summary>
    SURROGATE = 8,
}

/*
 * Declares the ole32 functions that ExeCOMServer uses to publish its class factories: register
 * each one, resume them together, and revoke them when the message loop has ended.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The class object registration functions of ole32.
/// </summary>
internal static class COMNative
{
    /// <summary>
    /// Registers a class factory under a class ID and returns a cookie for revoking it.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CoRegisterClassObject(ref Guid rclsid,
        [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk, CLSCTX dwClsContext, REGCLS flags, out uint lpdwRegister);

    /// <summary>
    /// Lets activation requests reach the class objects registered as suspended.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CoResumeClassObjects();

    /// <summary>
    /// Removes the registration that the cookie names.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CoRevokeClassObject(uint dwRegister);
}

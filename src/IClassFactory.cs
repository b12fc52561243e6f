/*
 * Declares the COM class factory contract that ExeCOMServer passes to CoRegisterClassObject.
 * Because of PreserveSig, both methods return their HRESULT as an int instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// A generic CLR-to-COM implementation of the IClassFactory interface
/// </summary>
[ComVisible(false)]
[ComImport]
[Guid("00000001-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IClassFactory
{
    /// <summary>
    /// Creates an instance of the class this factory is registered for.
    /// </summary>
    /// <param name="pUnkOuter"></param>
    /// <param name="riid"></param>
    /// <param name="ppvObject"></param>
    /// <returns></returns>
    [return: MarshalAs(UnmanagedType.U4)]
    [PreserveSig]
    int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

    /// <summary>
    /// Keep the methods in the declared order: a ComImport interface maps its members to vtable
    /// slots in order.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U4)]
    [PreserveSig]
    int LockServer(bool fLock);
}

/*
 * Hands out _3DMLCreator objects to COM clients. ExeCOMServer registers one instance of this
 * factory under the creator's class ID, and COM then calls CreateInstance once for each activation
 * request. Every call builds a new creator and returns it through its I3DMLCreator interface.
 */
using System;
using System.Runtime.InteropServices;

namespace _3DML.Api
{
    // ClassFactory for CreateInstance-ing _3DMLCreator.
    internal class _3DMLCreatorClassFactory : IClassFactory
    {
        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // A non-zero outer pointer is a request to aggregate the object, which is refused by
            // throwing that HRESULT as an exception.
            if (pUnkOuter != IntPtr.Zero)
            {
                Marshal.ThrowExceptionForHR(unchecked((int)0x80040110));
            }

            // Create the instance of the .NET object.
            if (riid == new Guid(GUIDS._3DMLCreator)  ||
                riid == new Guid(GUIDS.I3DMLCreator)                  ||
                riid == new Guid("00020400-0000-0000-C000-000000000046")  ||
                riid == new Guid("00000000-0000-0000-C000-000000000046"))
            {
                ppvObject = Marshal.GetComInterfaceForObject(new _3DMLCreator(), typeof(I3DMLCreator));
            }
            else
            {
                Marshal.ThrowExceptionForHR(unchecked((int)0x80004002)); // E_NOINTERFACE
            }

            return 0;
        }

        /// <summary>
        /// Lock requests are ignored and always report success.
        /// </summary>
        public int LockServer(bool fLock)
        {
            return 0;
        }
    }
}

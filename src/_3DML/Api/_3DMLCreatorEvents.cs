/*
 * Lets managed code raise the creator's events on a native C/C++ sink that arrives only as a raw
 * object pointer. The constructor reads the object's vtable and wraps its first four slots in
 * delegates. Each public method then calls the matching slot and passes the object pointer as the
 * first argument.
 */
using System;
using System.Runtime.InteropServices;

namespace _3DML.Api
{
    /// <summary>
    /// Offers access to the events of the 3DML creator via C/C++.
    /// </summary>
    internal class _3DMLCreatorEvents : I3DMLCreatorEvents
    {
        /// <summary>
        /// A native implementor
        /// </summary>
        IntPtr @this { get; set; }
        OnProgressDelegate OnProgressImpl { get; set; }
        OnFinishDelegate OnFinishImpl { get; set; }
        OnErrorDelegate OnErrorImpl { get; set; }
        OnErrorDelegate OnWarningImpl { get; set; }

        public _3DMLCreatorEvents(IntPtr implementor)
        {
            this.@this = implementor;
            // The first pointer-sized value stored at the object is its vtable address. Slot i is
            // read at vtable + IntPtr.Size * i, so in a 64-bit process the progress slot (index 2)
            // lies 16 bytes in.
            var lpVtbl = Marshal.ReadIntPtr(implementor).ToInt64();

            // Pick the functions from the correct xxxVTbl
            var errOffset = 0;
            // Slots are read from index 0 with none skipped, so the native vtable must begin with
            // exactly the error, finished, progress and warning functions, in that order.
            var errFunc = Marshal.ReadIntPtr(new IntPtr((lpVtbl + IntPtr.Size * errOffset)));
            OnErrorImpl = (OnErrorDelegate)Marshal.GetDelegateForFunctionPointer(errFunc, typeof(OnErrorDelegate));

            var finOffset = errOffset + 1;
            var finFunc = Marshal.ReadIntPtr(new IntPtr((lpVtbl + IntPtr.Size * (finOffset))));
            OnFinishImpl = (OnFinishDelegate)Marshal.GetDelegateForFunctionPointer(finFunc, typeof(OnFinishDelegate));

            var progOffset = finOffset + 1;
            var progFunc = Marshal.ReadIntPtr(new IntPtr(lpVtbl + IntPtr.Size * (progOffset)));
            OnProgressImpl = (OnProgressDelegate)Marshal.GetDelegateForFunctionPointer(progFunc, typeof(OnProgressDelegate));

            var warnOffset = progOffset + 1;
            var warnFunc = Marshal.ReadIntPtr(new IntPtr(lpVtbl + IntPtr.Size * (warnOffset)));
            // The warning slot reuses the error delegate type because both take the object pointer
            // and one string.
            OnWarningImpl = (OnErrorDelegate)Marshal.GetDelegateForFunctionPointer(warnFunc, typeof(OnErrorDelegate));
        }

        public void OnError(string errorMessage)
        {
            OnErrorImpl(this.@this, errorMessage);
        }

        public void OnFinished()
        {
            OnFinishImpl(this.@this);
        }

        public void OnProgress(double progress)
        {
            OnProgressImpl(this.@this, progress);
        }

        public void OnWarning(string warning)
        {
            OnWarningImpl(this.@this, warning);
        }

        /// <summary>
        /// Calls use stdcall, and strings are passed as BSTR.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate void OnErrorDelegate(IntPtr @this, [MarshalAs(UnmanagedType.BStr)] string error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnFinishDelegate(IntPtr @this);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnProgressDelegate(IntPtr @this, double progress);
    }
}

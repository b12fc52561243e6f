/*
 * Lets the extractor raise its error, finished and progress events on a native sink given as a raw
 * object pointer. The constructor reads the object's vtable once and wraps slots 0, 1 and 2 in
 * stdcall delegates. Each method forwards to its slot, passing the object pointer as the first
 * argument.
 */
using System;
using System.Runtime.InteropServices;

namespace _3DML.Api
{
    /// <summary>
    /// Offers access to the events of the 3DML extractor via C/C++.
    /// </summary>
    internal class _3DMLExtractorEvents : I3DMLExtractorEvents
    {
        /// <summary>
        /// A native implementor
        /// </summary>
        IntPtr @this { get; set; }
        OnProgressDelegate OnProgressImpl { get; set; }
        OnFinishDelegate OnFinishImpl { get; set; }
        OnErrorDelegate OnErrorImpl { get; set; }

        public _3DMLExtractorEvents(IntPtr implementor)
        {
            this.@this = implementor;
            // Reads the vtable address stored at the start of the object. Each slot is IntPtr.Size
            // bytes wide, so in a 32-bit process slot 2 is read at vtable + 8.
            var lpVtbl = Marshal.ReadIntPtr(implementor).ToInt64();

            // Pick the functions from the correct xxxVTbl
            var errOffset = 0;
            // No slots are skipped, so the native vtable must begin with the error, finished and
            // progress functions, in exactly that order.
            var errFunc = Marshal.ReadIntPtr(new IntPtr((lpVtbl + IntPtr.Size * errOffset)));
            OnErrorImpl = (OnErrorDelegate)Marshal.GetDelegateForFunctionPointer(errFunc, typeof(OnErrorDelegate));

            var finOffset = errOffset + 1;
            var finFunc = Marshal.ReadIntPtr(new IntPtr((lpVtbl + IntPtr.Size * (finOffset))));
            OnFinishImpl = (OnFinishDelegate)Marshal.GetDelegateForFunctionPointer(finFunc, typeof(OnFinishDelegate));

            var progOffset = finOffset + 1;
            var progFunc = Marshal.ReadIntPtr(new IntPtr(lpVtbl + IntPtr.Size * (progOffset)));
            OnProgressImpl = (OnProgressDelegate)Marshal.GetDelegateForFunctionPointer(progFunc, typeof(OnProgressDelegate));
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
        /// <summary>
        /// The error text is passed across as a BSTR.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate void OnErrorDelegate(IntPtr @this, [MarshalAs(UnmanagedType.BStr)] string error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnFinishDelegate(IntPtr @this);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnProgressDelegate(IntPtr @this, double progress);
    }
}

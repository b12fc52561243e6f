/*
 * Finds the object that a running program has registered as the active object of its class.
 */
using System;
using System.Runtime.InteropServices;

namespace ThreeDML
{
    /// <summary>
    /// Reads the table of running objects.
    /// </summary>
    public static class ROTHelper
    {
        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, out IntPtr ppunk);

        /// <summary>
        /// The active object of the class, through the interface; null when none runs or it lacks
        /// the interface.
        /// </summary>
        public static object GetSGWorldFromROT(Guid iid, Guid clsid)
        {
            IntPtr unknown, sgworld;
            if (GetActiveObject(ref clsid, IntPtr.Zero, out unknown) != 0)
                return null;
            var hr = Marshal.QueryInterface(unknown, ref iid, out sgworld);
            Marshal.Release(unknown);
            if (hr != 0)
                return null;
            var result = Marshal.GetObjectForIUnknown(sgworld);
            Marshal.Release(sgworld);
            return result;
        }
    }
}

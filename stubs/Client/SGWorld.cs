/*
 * Stand-in for the globe host that the creator reads terrain heights from; it is not the real
 * host. An SGWorld object has just the Terrain member that TEAltitudeService calls, with a ground
 * height from a sloped plane: height + slopeX * x + slopeY * y. Register makes it the active object
 * of the SGWorld class ID, so that ROTHelper finds it; Revoke undoes that.
 */
using System;
using System.Runtime.InteropServices;

namespace Stubs
{
    [ComVisible(true)]
    [Guid("01F65968-A33F-4806-8300-A3DDB6B03A45")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISGWorld
    {
        Terrain Terrain { get; }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SGWorld : ISGWorld
    {
        private static Guid Clsid = new Guid("3A4F9199-65A8-11D5-85C1-0001023952C1");
        private uint _cookie;

        public SGWorld(double height, double slopeX, double slopeY)
        {
            Terrain = new Terrain { Height = height, SlopeX = slopeX, SlopeY = slopeY };
        }

        public Terrain Terrain { get; }

        public void Register()
        {
            var unknown = Marshal.GetIUnknownForObject(this);
            RegisterActiveObject(unknown, ref Clsid, 0, out _cookie);
            Marshal.Release(unknown);
        }

        public void Revoke()
        {
            RevokeActiveObject(_cookie, IntPtr.Zero);
        }

        [DllImport("oleaut32.dll")]
        private static extern int RegisterActiveObject(IntPtr punk, ref Guid rclsid, uint dwFlags, out uint pdwRegister);

        [DllImport("oleaut32.dll")]
        private static extern int RevokeActiveObject(uint dwRegister, IntPtr pvReserved);
    }

    [ComVisible(true)]
    public class Terrain
    {
        public double Height, SlopeX, SlopeY;

        public double GetGroundHeight(double x, double y)
        {
            return Height + SlopeX * x + SlopeY * y;
        }
    }
}

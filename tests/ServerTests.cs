/*
 * The server's lifetime and its factories, through ExeCOMServer on the COM runtime stand-in, with
 * a client in the same process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using _3DML.Api;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Standard COM interface identifiers for IDispatch and IUnknown, requested alongside the
        /// server's own interfaces.
        /// </summary>
        const string IDispatch = "00020400-0000-0000-C000-000000000046", IUnknown = "00000000-0000-0000-C000-000000000046";

        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, out IntPtr ppv);

        /// <summary>
        /// Returns the HRESULT of one activation and releases any pointer it gets back, so the test
        /// never holds a reference that would keep the server running.
        /// </summary>
        static int Create(string clsid, string iid, IntPtr outer = default(IntPtr))
        {
            Guid cls = new Guid(clsid), itf = new Guid(iid);
            IntPtr unknown;
            try
            {
                // Context 4 is CLSCTX_LOCAL_SERVER, so activation goes through the server's
                // registered class factories.
                var hr = CoCreateInstance(ref cls, outer, 4, ref itf, out unknown);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
                return hr;
            }
            catch (COMException ex)
            {
                return ex.ErrorCode;
            }
        }

        [Fact]
        public void ServerHandsOutEachClassAndExitsAfterTheLastRelease()
        {
            // Collecting first clears objects left by earlier tests that could still count against
            // the server's lifetime.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var server = new Thread(() => ExeCOMServer.Instance.Run()) { IsBackground = true };
            server.Start();
            var results = new List<int>();
            // The objects live on a thread of their own, so that no stale slot of this stack keeps
            // one alive once it is released.
            var client = new Thread(() =>
            {
                // Polls until the server has registered its factories; this first result is not
                // recorded.
                while (Create(GUIDS._3DMLCreator, IUnknown) != 0)
                    Thread.Sleep(50);
                foreach (var iid in new[] { GUIDS.I3DMLCreator, GUIDS._3DMLCreator, IDispatch })
                    results.Add(Create(GUIDS._3DMLCreator, iid));
                foreach (var iid in new[] { GUIDS.I3DMLExtractor, GUIDS._3DMLExtractor, IDispatch, IUnknown })
                    results.Add(Create(GUIDS._3DMLExtractor, iid));
                // The creator class does not expose the extractor interface, so E_NOINTERFACE is
                // expected.
                results.Add(Create(GUIDS._3DMLCreator, GUIDS.I3DMLExtractor));
                // A non-null outer pointer asks for aggregation, which the factory refuses with
                // CLASS_E_NOAGGREGATION.
                results.Add(Create(GUIDS._3DMLExtractor, IUnknown, new IntPtr(1)));
            });
            client.Start();
            client.Join();
            // Waits up to 100 rounds of 100 ms, collecting each round, so that objects freed only
            // by finalization can let the server exit.
            for (int i = 0; i < 100 && server.IsAlive; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                server.Join(100);
            }

            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, unchecked((int)0x80004002), unchecked((int)0x80040110) }, results);
            Assert.False(server.IsAlive);
        }
    }
}

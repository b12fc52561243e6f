/*
 * Runs the process as an out-of-process COM server that exits once no client needs it. Run works
 * through three steps on the calling thread. It registers the creator and extractor class
 * factories, pumps Windows messages until WM_QUIT arrives, then revokes the registrations and
 * frees the timers. Lock and Unlock keep a shared count. Either Unlock reaching zero, or a
 * one-minute check that finds zero, posts WM_QUIT to the saved main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using _3DML.Api;

/// <summary>
/// Implements a COM server running as unattended background service.
/// </summary>
internal sealed class ExeCOMServer
{
    private static readonly ExeCOMServer _instance = new ExeCOMServer();
    private object syncRoot = new Object();

    private ExeCOMServer()
    {
    }

    public static ExeCOMServer Instance
    {
        get
        {
            return _instance;
        }
    }

    

    private bool _bRunning;
    /// <summary>
    /// Set only after registration succeeds. While it is 0, neither Unlock nor the die timer posts
    /// WM_QUIT.
    /// </summary>
    private uint _nMainThreadID;
    private int _nLockCnt;
    private System.Threading.Timer _gcTimer;    // GC trigeer timer
    private System.Threading.Timer _dieTimer;   // auto-die timer (autodie after 1 minute if server has no more instances)
    private uint[] _cookies;                    // registration cookies for revoking class object registration.

    private static void GarbageCollect(object stateInfo)
    {
        GC.Collect();
    }

    private void PreMessageLoop()
    {
        // Register every class objects - by registering one by one, it allows us flexibility to catch
        // problematic registration - particularly for local interfaces.
        var clsIds = new Dictionary<Guid, Type>
        {
            {new Guid(GUIDS._3DMLCreator), typeof(_3DML.Api._3DMLCreatorClassFactory)},
            {new Guid(GUIDS._3DMLExtractor), typeof(_3DML.Api._3DMLExtractorClassFactory)}
        };

        _cookies = new uint[clsIds.Count];

        int count = 0;
        foreach (var kv in clsIds)
        {
            var clsId = kv.Key;
            var classFactory = kv.Value;
            // Each factory is registered as multiple-use and suspended, so no activation reaches
            // it until CoResumeClassObjects releases all of them together. The cookie is kept for
            // revoking later.
            var hr = COMNative.CoRegisterClassObject(ref clsId,
                (IClassFactory)Activator.CreateInstance(classFactory), CLSCTX.LOCAL_SERVER,
                REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out _cookies[count++]);

            if (hr != 0)
                throw new ApplicationException("CoRegisterClassObject failed w/err 0x" + hr.ToString("X"));
        }

        // The global server lock count. If it drops to zero, it means that all server instances
        // are dead and no client has reference to us anymore - so we're eligible to exit completely.
        // It is reset before the class objects are resumed, so no activation's Lock is wiped.
        _nLockCnt = 0;

        // Tell OLE we're ready to roll!
        var hr2 = COMNative.CoResumeClassObjects();
        // If resuming fails, every non-zero cookie is revoked before the error is thrown.
        if (hr2 != 0)
        {
            // cleanup:
            foreach (var cookie in _cookies)
            {
                if (cookie != 0)
                    COMNative.CoRevokeClassObject(cookie);
            }

            throw new ApplicationException("CoResumeClassObjects failed w/err 0x" + hr2.ToString("X"));
        }

        // Save main thread ID, so we could exit our program wherever we are later.
        _nMainThreadID = NativeMethod.GetCurrentThreadId();

        // Forces a garbage collection every 5 s, with the first after 5 s.
        _gcTimer = new Timer(GarbageCollect, null, 5000, 5000);
        // One-shot check after 60 s. If the lock count is zero then, the server quits, so a server
        // that no client ever locked still shuts down.
        _dieTimer = new Timer(_ =>
        {
            if (_nLockCnt == 0 && _nMainThreadID != 0)
                NativeMethod.PostThreadMessage(_nMainThreadID, NativeMethod.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
        }, null, 60 * 1000, Timeout.Infinite);
    }

    private void RunMessageLoop()
    {
        MSG msg;
        // GetMessage returns false once it takes WM_QUIT, which is how Unlock and the die timer
        // end this loop.
        while (NativeMethod.GetMessage(out msg, IntPtr.Zero, 0, 0))
        {
            NativeMethod.TranslateMessage(ref msg);
            NativeMethod.DispatchMessage(ref msg);
        }
    }

    private void PostMessageLoop()
    {
        // Clean up, in case we're running as an EXE
        // First, revoke our class registration so we would reject latecoming connect requests.
        foreach (var cookie in _cookies)
        {
            if (cookie != 0)
                COMNative.CoRevokeClassObject(cookie);
        }


        if (_gcTimer != null)
            _gcTimer.Dispose();

        if (_dieTimer != null)
            _dieTimer.Dispose();

        // We still need to wait for all server instances to go away.
        Thread.Sleep(1000);
    }

    public void Run()
    {
        var lockTaken = false;
        try
        {
            // The flag is checked and set under the lock, so only the first concurrent caller goes
            // on and the others return at once.
            Monitor.Enter(syncRoot, ref lockTaken);

            // Avoid multiple invocation
            if (_bRunning)
                return;

            _bRunning = true;
        }
        finally
        {
            if (lockTaken) Monitor.Exit(syncRoot);
        }

        try
        {
            PreMessageLoop();
            RunMessageLoop();
            PostMessageLoop();
        }
        finally
        {
            // Clearing the flag in finally lets Run be called again after the loop ends or a
            // registration step throws.
            _bRunning = false;
        }
    }

    public int Lock()
    {
        return Interlocked.Increment(ref _nLockCnt);
    }

    public int Unlock()
    {
        var lockcnt = Interlocked.Decrement(ref _nLockCnt);
        // Posting WM_QUIT when the count reaches zero needs the main thread ID to be known.
        if (lockcnt == 0)
        {
            if (_nMainThreadID != 0)
                NativeMethod.PostThreadMessage(_nMainThreadID, NativeMethod.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
        }
        return lockcnt;
    }

    public int GetLockCount()
    {
        return _nLockCnt;
    }
}

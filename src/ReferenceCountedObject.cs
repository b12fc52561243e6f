/*
 * Base of the objects that COM clients create. Each live object holds one lock on the server, so
 * the server exits once the last of them has been released and finalized.
 */

/// <summary>
/// Locks the server for the lifetime of the object.
/// </summary>
public class ReferenceCountedObject
{
    public ReferenceCountedObject()
    {
        ExeCOMServer.Instance.Lock();
    }

    ~ReferenceCountedObject()
    {
        ExeCOMServer.Instance.Unlock();
    }
}

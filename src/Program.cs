/*
 * Starts the COM server on the main thread. Main returns only after the message loop has ended and
 * cleanup is done.
 */
using _3DML.Api;
using ThreeDML;

/// <summary>
/// Serves as the entry point for the COM server
/// </summary>
class Program
{
    /// <summary>
    /// Main entry point. Launches the server.
    /// </summary>
    static void Main(string[] args)
    {
        ExeCOMServer.Instance.Run();
    }
}

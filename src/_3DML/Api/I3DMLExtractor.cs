using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace _3DML.Api
{
    [Guid(GUIDS.I3DMLExtractor)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface I3DMLExtractor
    {

        /// <summary>
        /// Location of the data that generated this 3DML.
        /// </summary>
        string Source3DML
        {
            get;
            set;
        }

        /// <summary>
        /// Target directory for the creation of the 3DML tileset.
        /// </summary>
        string Target3DML
        {
            get;
            set;
        }

        /// <summary>
        /// An implementer of the extraction interface
        /// </summary>
        long EventsInterface
        {
            set;
        }

        /// <summary>
        /// Sets the area that will be extracted from the input 3DML tileset.
        /// </summary>
        /// <param name="minx">Minimum longitude in geographical coordinates (decimal degrees) </param>
        /// <param name="miny">Minimum latitude in geographical coordinates (decimal degrees)</param>
        /// <param name="maxx">Maximum longitude in geographical coordinates (decimal degrees)</param>
        /// <param name="maxy">Maximum latitude in geographical coordinates (decimal degrees)</param>
        void SetExtractionArea(Double minx, Double miny, Double maxx, Double maxy);

        /// <summary>
        /// The extraction process is started. The call is asynchronous.
        /// </summary>
        void BeginExtraction();
        /// <summary>
        /// Requests the abort of an ongoing process.
        /// </summary>
        void RequestAbort();

        /// <summary>
        /// Returns the size in bytes that would be forcibly extracted for the given area, even if all of the
        /// 3DML objects wouldn't fit it.
        /// </summary>
        long GetSizeEstimation();
    }
    /// <summary>
    /// Event interface of the 3DML extractor.
    /// It informs of the progress and other events in the execution of the selected area extraction.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    [Guid(GUIDS.I3DMLExtractorEvents)]
    public interface I3DMLExtractorEvents
    {
        /// <summary>
        ///  This event is raised when an error occours during the extraction.
        /// </summary>
        /// <param name="errorMessage">String that contains the error message. </param>
        [DispId(1)]
        void OnError(String errorMessage);

        /// <summary>
        /// This event is raised when the extraction of the selected area finishes.
        /// </summary>
        [DispId(2)]
        void OnFinished();

        /// <summary>
        /// This event is raised when there's a progress in the extraction.
        /// Can be used e.g. to update a progress bar.
        /// </summary>
        /// <param name="progress">The progress can be between 0.0 (not started) and 1.0 (complete).</param>
        [DispId(3)]
        void OnProgress(double progress);
    }
}

using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace _3DML.Api
{
    [Guid(GUIDS.I3DMLCreator)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface I3DMLCreator
    {


        // Holds the WKT projection.
        string ProjectionWKT
        {
            get;
            set;
        }
        /// <summary>
        /// Optional description (to be written into the tile property list)
        /// </summary>
        string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Optional project name (to be written into the tile property list)
        /// </summary>
        string ProjectName
        {
            get;
            set;
        }
        /// <summary>
        /// Adds a new data source entry
        /// </summary>
        /// <param name="title">Optional name that a identifies the added file.</param>
        /// <param name="path">The file.</param>
        /// <param name="modelPath">The model path.</param>
        int AddDataSource(string title, string path, string modelPath, string projectionWKT = null, string altitudeOffset = null,
            string scaleX = null, string scaleY = null, string scaleZ = null,
            string yaw = null, string pitch = null, string roll = null,
            object sgworldForTerrainRelativeAltitude = null, bool useZValue = false, AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters);
        /// <summary>
        /// Removes the contained file from the builder.
        /// </summary>
        /// <param name="index"></param>
        void RemoveDataSource(int index);
        /// <summary>
        /// Requests the abort of the tile set generation.
        /// </summary>
        void RequestAbort();
        /// <summary>
        /// Start the creation of a new 3DML. Asynchronous call.
        /// </summary>
        void BeginCreation(String targetFile);

        long EventsInterface
        {
            set;
        }

        [ComVisible(false)]
        int AddDataSourceEx(string title, string path, string modelPath,
            string projectionWKT = null,
            string xOffset = null, // Offset of the whole dataset along the X direction in model units.
            string yOffset = null, // Offset of the whole dataset along the Y direction in model units.
            string altitudeOffset = null, // Offset of the whole dataset along the Z direction in model units
            string scaleX = null, string scaleY = null, string scaleZ = null,
            string yaw = null, string pitch = null, string roll = null,
            object sgworldForTerrainRelativeAltitude = null, bool useZValue = false, AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters,
            object[] additionalParameters = null);
    }
    /// <summary>
    /// Event interface of the 3DML creator.
    /// It informs of the progress and other events in the execution of the 3DML creation.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    [Guid(GUIDS.I3DMLCreatorEvents)]
    public interface I3DMLCreatorEvents
    {
        /// <summary>
        ///  This event is raised when an error occours during the creation.
        /// </summary>
        /// <param name="errorMessage">String that contains the error message. </param>
        [DispId(1)]
        void OnError(String errorMessage);

        /// <summary>
        /// This event is raised when the creation finishes.
        /// </summary>
        [DispId(2)]
        void OnFinished();

        /// <summary>
        /// This event is raised when there's a progress in the creation.
        /// Can be used e.g. to update a progress bar.
        /// </summary>
        /// <param name="progress">The progress can be between 0.0 (not started) and 1.0 (complete).</param>
        [DispId(3)]
        void OnProgress(double progress);


        /// <summary>
        ///  This event is raised when a warning occours during the creation.
        /// </summary>
        /// <param name="errorMessage">String that contains the message. </param>
        [DispId(4)]
        void OnWarning(String errorMessage);
    }
}

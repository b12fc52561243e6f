/*
 * Exposes a COM-visible builder that collects model, BIM and mesh data sources into a Create3DML
 * job and runs it asynchronously to write a target file. Callers first set the properties and add
 * sources, then call BeginCreation, which validates the job, installs a SynchronizationToken
 * shared with the job, and starts a one-second polling timer that reports progress. When the job
 * task ends, a continuation stops the timer, reports any error and final progress, clears the
 * token and raises the finished event. Events go either to a native sink set through
 * EventsInterface or, when none is set, to ordinary .NET events.
 */
using System.Runtime.InteropServices;
using System.Linq;
using ThreeDML;
using UIBase;
using System.Timers;
using System.Globalization;
using System;
using log4net.Appender;

namespace _3DML.Api
{
    [Guid(GUIDS._3DMLCreator)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(I3DMLCreatorEvents))]
    [ComDefaultInterface(typeof(I3DMLCreator))]
    [ComVisible(true)]
    public class _3DMLCreator : ReferenceCountedObject, I3DMLCreator
    {
        /// <summary>
        /// Holds all settings and sources for the one job; the public members only read and write
        /// this object.
        /// </summary>
        private Create3DML CreatorJob = new ThreeDML.Create3DML();
        /// <summary>
        /// Native event sink; while non-null it receives every event in place of the .NET events
        /// below.
        /// </summary>
        private _3DMLCreatorEvents _events;
        //Events
        [ComVisible(false)]
        public delegate void OnErrorDelegate(string error);
        [ComVisible(false)]
        public delegate void OnProgressDelegate(double progress);

        /// <summary>
        /// Runs once before first use and adds the warning appender only if the root logger has
        /// none of that type, so warnings are not raised twice.
        /// </summary>
        static _3DMLCreator()
        {
            UIBase.Logger.ConfigureLog4Net();
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            if (!hierarchy.Root.Appenders.Cast<IAppender>().Any(a => a is _3DMLLoggerAppender))
            {
                var appender = new _3DMLLoggerAppender();
                appender.ActivateOptions();
                hierarchy.Root.AddAppender(appender);
            }
        }

        //-----------------------------------------------------------------------
        #region Properties 

        public string ProjectionWKT
        {
            get { return CreatorJob.Projection.WKT; }
            // Every set builds a new Projection from the WKT text; the getter returns that
            // projection's WKT.
            set { CreatorJob.Projection = new Projection(value); }
        }

        public string Description
        {
            get { return CreatorJob.Description; }
            set { CreatorJob.Description = value; }
        }

        public string ProjectName
        {
            get { return CreatorJob.ProjectName; }
            set { CreatorJob.ProjectName = value; }
        }
        /// <summary>
        /// Non-null only while a creation is running; ValidateAndPrepare uses it to refuse a second
        /// concurrent run.
        /// </summary>
        private SynchronizationToken SynchronizationToken { get; set; }

        #endregion Properties 

        //-----------------------------------------------------------------------
        #region Methods 

        public int AddDataSource(
            string title, 
            string path,
            string modelPath,
            string projectionWKT = null,
            string altitudeOffset = null, 
            string scaleX = null, 
            string scaleY = null,
            string scaleZ = null,
            string yaw = null,
            string pitch = null,
            string roll = null, 
            dynamic sgworldForTerrainRelativeAltitude = null, 
            bool useZValue = false,
            AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters)
        {
            // Same as AddDataSourceEx but with no X/Y offsets and no additional parameters.
            return AddModelsDataSource(title, path, modelPath, projectionWKT, null, null, altitudeOffset, scaleX, scaleY, scaleZ,
                yaw, pitch, roll, sgworldForTerrainRelativeAltitude, useZValue, zValueUnitsCode);
        }

        public int AddDataSourceEx(
            string title,
            string path,
            string modelPath,
            string projectionWKT = null,
            string xOffset = null,
            string yOffset = null,
            string altitudeOffset = null,
            string scaleX = null,
            string scaleY = null,
            string scaleZ = null,
            string yaw = null,
            string pitch = null,
            string roll = null,
            dynamic sgworldForTerrainRelativeAltitude = null,
            bool useZValue = false,
            AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters,
            object[] additionalParameters = null)
        {
            return AddModelsDataSource(title, path, modelPath, projectionWKT, xOffset, yOffset, altitudeOffset, scaleX, scaleY, scaleZ,
                yaw, pitch, roll, sgworldForTerrainRelativeAltitude, useZValue, zValueUnitsCode, additionalParameters);
        }
        
        /// <summary>
        /// Resolves the terrain argument, wraps all settings in a DataSourceModels, appends it, and
        /// returns its position in ModelsLayersSources.
        /// </summary>
        private int AddModelsDataSource(
            string title,
            string path,
            string modelPath,
            string projectionWKT = null,
            string xOffset = null, 
            string yOffset = null,
            string altitudeOffset = null,
            string scaleX = null,
            string scaleY = null,
            string scaleZ = null,
            string yaw = null,
            string pitch = null,
            string roll = null,
            dynamic sgworldForTerrainRelativeAltitude = null,
            bool useZValue = false,
            AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters,
            object[] additionalParameters = null)
        {
            if (sgworldForTerrainRelativeAltitude != null)
            {
                // An int -1 asks for the SGWorld object to be fetched through ROTHelper; an int 0
                // means no terrain; any other value is used as the SGWorld object itself.
                if (sgworldForTerrainRelativeAltitude.GetType() == typeof(int) && sgworldForTerrainRelativeAltitude == -1)
                {
                    Guid iidSGWorld = new Guid("01F65968-A33F-4806-8300-A3DDB6B03A45"); //IID of interface ISGWorld
                    Guid clsidSGWorld = new Guid("3A4F9199-65A8-11D5-85C1-0001023952C1");//CLSID of SGWorld.ApplicationGlobe Object
                    sgworldForTerrainRelativeAltitude = ROTHelper.GetSGWorldFromROT(iidSGWorld, clsidSGWorld);
                }
                else if (sgworldForTerrainRelativeAltitude.GetType() == typeof(int) && sgworldForTerrainRelativeAltitude == 0)
                {
                    sgworldForTerrainRelativeAltitude = null;
                }
            }

            // Without an SGWorld object no altitude service is created and the source gets null.
            ThreeDML.IAltitudeService terrainService = null;
            if (sgworldForTerrainRelativeAltitude != null)
                terrainService = new ThreeDML.TEAltitudeService(sgworldForTerrainRelativeAltitude);

            // An empty or whitespace WKT becomes a null projection.
            CreatorJob.ModelsLayersSources.Add(new DataSourceModels(
                title,
                path,
                string.IsNullOrWhiteSpace(projectionWKT) ? null : new Projection(projectionWKT),
                modelPath,
                altitudeOffset,
                xOffset,
                yOffset,
                scaleX,
                scaleY,
                scaleZ,
                yaw,
                pitch,
                roll,
                terrainService,
                useZValue,
                zValueUnitsCode,
                additionalParameters));
            // The new entry is last, so Count - 1 is its index; RemoveDataSource takes this value.
            return CreatorJob.ModelsLayersSources.Count - 1;
        }

        public void AddMeshDataSource(string title, string path, string projectionWKT = null)
        {
            // Mesh sources return no index and RemoveDataSource cannot remove them.
            CreatorJob.MeshLayerSources.Add(new DataSourceMesh(path, title, string.IsNullOrWhiteSpace(projectionWKT) ? null : new Projection(projectionWKT)));
        }


        /// <summary>
        /// Converts the numeric offsets and scale to strings and forwards them, using the literal
        /// "[ModelPath]" as the model path and one scale for X, Y and Z.
        /// </summary>
        public int AddBIMDataSource(string title, string path, string CsWKT, double xOffset = 0, double yOffset = 0, double altitudeOffset = 0,
                                     double scale = 1, dynamic sgworldForTerrainRelativeAltitude = null, AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters, string palettePath = null)
        {
            // Invariant culture keeps the decimal point, so 1.5 becomes "1.5" and not "1,5" on a
            // comma-decimal locale.
            string scaleAsString = scale.ToString(CultureInfo.InvariantCulture);
            string xOffsetAsString = xOffset.ToString(CultureInfo.InvariantCulture);
            string yOffsetAsString = yOffset.ToString(CultureInfo.InvariantCulture);
            object[] additionalParameters = null;
            if (!String.IsNullOrEmpty(palettePath))
            {
                // A palette path, when given, is the only additional parameter; otherwise none is
                // passed.
                additionalParameters = new object[]{palettePath};
            }
            return AddModelsDataSource(title, path, "[ModelPath]", CsWKT, xOffsetAsString, yOffsetAsString, altitudeOffset.ToString(CultureInfo.InvariantCulture),
                                        scaleAsString, scaleAsString, scaleAsString, sgworldForTerrainRelativeAltitude: sgworldForTerrainRelativeAltitude, zValueUnitsCode: zValueUnitsCode, additionalParameters: additionalParameters);
        }

        public void RemoveDataSource(int index)
        {
            CreatorJob.ModelsLayersSources.RemoveAt(index);
        }

        /// <summary>
        /// Throws if a run is active, if no target file is set, or if there are no model or mesh
        /// sources; otherwise it defaults an unknown projection to 4326 and installs a fresh token.
        /// </summary>
        private void ValidateAndPrepare()
        {
            if (SynchronizationToken != null)
                throw new NotSupportedException("Creation in progress");
            if (string.IsNullOrEmpty(CreatorJob.TargetFile) || ((CreatorJob.ModelsLayersSources.Count + CreatorJob.MeshLayerSources.Count) == 0))
                throw new InvalidOperationException("Creation parameters are invalid");
            if (CreatorJob.Projection == Projection.Unknown)
                CreatorJob.Projection = new Projection(4326);

            // The same token object is shared with the job so progress and abort requests go
            // through it.
            SynchronizationToken = new SynchronizationToken();
            CreatorJob.SynchronizationToken = SynchronizationToken;
        }

        public void BeginCreation(string targetFile)
        {
            // Subscribed before validation so warnings logged during the run are forwarded; the
            // catch below removes it again when validation throws.
            _3DMLLoggerAppender.OnWarning += _3DMLLoggerAppender_OnWarning;
            CreatorJob.TargetFile = targetFile;
            try
            {
                ValidateAndPrepare();
            }
            catch
            {
                _3DMLLoggerAppender.OnWarning -= _3DMLLoggerAppender_OnWarning;
                throw;
            }
            // AutoReset is false, so the timer fires once per start and the handler restarts it,
            // giving one tick per second.
            var progressTimer = new Timer(1000) { Enabled = true, AutoReset = false };
            var finished = false;
            progressTimer.Elapsed += (s, e) =>
            {
                // The lock and the finished flag keep a tick that races with completion from
                // reporting or restarting a timer that is disposed.
                lock (progressTimer)
                {
                    if (finished)
                        return;
                    InvokeOnProgress(GetProgress());
                    progressTimer.Start();
                }
            };
            progressTimer.Start();
            // The continuation runs whether the job succeeded, faulted or was cancelled.
            CreatorJob.ExecuteAsync().ContinueWith((t) =>
            {
                lock (progressTimer)
                {
                    finished = true;
                    progressTimer.Stop();
                    progressTimer.Dispose();
                }
                if (t.IsFaulted)
                {
                    // Only the first inner exception's message of the flattened AggregateException
                    // is reported.
                    InvokeOnError(t.Exception.Flatten().InnerException.Message);
                }
                // Progress 1 is sent even after an error, so listeners always see a final value.
                InvokeOnProgress(1);
                _3DMLLoggerAppender.OnWarning -= _3DMLLoggerAppender_OnWarning;
                // The token is cleared before the finished event so a finished handler can call
                // BeginCreation again.
                SynchronizationToken = null;
                InvokeOnFinished();
            });
        }

        /// <summary>
        /// Bridges the logger appender's warnings to this object's OnWarning path.
        /// </summary>
        void _3DMLLoggerAppender_OnWarning(string warning)
        {
            InvokeOnWarning(warning);
        }

        /// <summary>
        /// Only sets a flag on the shared token and returns at once; nothing happens if no run is
        /// active.
        /// </summary>
        public void RequestAbort()
        {
            var token = SynchronizationToken;
            if (token != null)
                token.CancelationRequested = true;
        }

        #endregion Methods 

        //-----------------------------------------------------------------------
        #region Events Implementation 

        public event OnErrorDelegate OnError = (error) => { };
        /// <summary>
        /// Each event starts with an empty handler so raising it never meets a null delegate.
        /// </summary>
        public event Action OnFinished = () => { };
        public event OnProgressDelegate OnProgress = (progress) => { };
        public event OnErrorDelegate OnWarning = (warning) => { };
        /// <summary>
        /// The value is treated as a native pointer; 0 removes the sink and sends events back to
        /// the .NET events.
        /// </summary>
        public long EventsInterface
        {
            set
            {
                _events = (value == 0) ? null : new _3DMLCreatorEvents(new IntPtr(value));
            }
        }
        //-----------------------------------------------------------------------
        private double GetProgress()
        {
            // Copied to a local so a run finishing between the check and the use cannot null it
            // out.
            var token = SynchronizationToken;
            if (token == null)
                return 0;
            var eta = token.BuildProgressStatus.GetEstimatedTimeLeft();
            // Returns 0 while no estimate exists or the build has not recorded a start time.
            if (eta == TimeSpan.MaxValue || token.BuildProgressStatus.StartTime == DateTime.MinValue)
                return 0d;
            // Progress is elapsed / (elapsed + estimated remaining), clamped to 0..1; for example
            // 30 s elapsed and 90 s left gives 30 / 120 = 0.25.
            var elapsedTime = DateTime.Now.Subtract(token.BuildProgressStatus.StartTime);
            var total = eta.TotalSeconds + elapsedTime.TotalSeconds;
            return Math.Max(0, Math.Min(elapsedTime.TotalSeconds / total, 1));
        }
        //-----------------------------------------------------------------------
        private void InvokeOnError(string error)
        {
            // Each Invoke method reads _events once into a local so a concurrent change of
            // EventsInterface cannot null it between the check and the call.
            var evt = _events;
            if (evt != null)
            {
                evt.OnError(error);
            }
            else
            {
                OnError(error);
            }
        }
        //-----------------------------------------------------------------------
        private void InvokeOnFinished()
        {
            var evt = _events;
            if (evt != null)
            {
                evt.OnFinished();
            }
            else
            {
                OnFinished();
            }
        }
        //-----------------------------------------------------------------------
        private void InvokeOnProgress(double val)
        {
            var evt = _events;
            if (evt != null)
            {
                evt.OnProgress(val);
            }
            else
            {
                OnProgress(val);
            }
        }
        //-----------------------------------------------------------------------
        private void InvokeOnWarning(string warning)
        {
            var evt = _events;
            if (evt != null)
            {
                evt.OnWarning(warning);
            }
            else
            {
                OnWarning(warning);
            }
        }
        #endregion Events Implementation
    }
}

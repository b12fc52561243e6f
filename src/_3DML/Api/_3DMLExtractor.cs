/*
 * Copies the part of a 3D model database that lies inside one rectangle into a new SQLite file, on
 * a background task. A caller sets Source3DML and Target3DML, calls SetExtractionArea, then calls
 * BeginExtraction. A SynchronizationToken tracks the run: GetProgress polls it, RequestAbort flags
 * it, and the finishing continuation clears it. Progress, errors and completion go to a native
 * sink set through EventsInterface, or to the .NET events when no sink is set.
 */
using System;
using System.Linq;
using System.Threading;
using ThreeDML;
using ThreeDML.Db;
using System.Runtime.InteropServices;
using System.Timers;

namespace _3DML.Api
{
    /// <summary>
    /// Use the 3D Meta Language Extractor to extract some part of a 3DML file into a new one.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(GUIDS._3DMLExtractor)]
    [ComDefaultInterface(typeof(I3DMLExtractor))]
    [ComSourceInterfaces(typeof(I3DMLExtractorEvents))]
    [ComVisible(true)]
    public class _3DMLExtractor : ReferenceCountedObject, I3DMLExtractor
    {
        // As a custom event with the events interface is not yet supported by RegAsm (.NET 3.5), we have to implement our own event implementation.
        // To not bloat the public interface I'm doing it this way. Otherwise I would have put the OnSomething members into the I3DMLExtractorEvents interface.
        [ComVisible(false)]
        public delegate void OnErrorDelegate(String error);
        [ComVisible(false)]
        public delegate void OnProgressDelegate(Double progress);
        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event OnErrorDelegate OnError = delegate { };
        public event Action OnFinished = delegate { };
        public event OnProgressDelegate OnProgress = delegate { };

        /// <summary>
        /// Native event sink built from the pointer passed to EventsInterface. Passing 0 clears it,
        /// and while it is null every notification falls back to the .NET events above.
        /// </summary>
        private _3DMLExtractorEvents _events;

        /// <summary>
        /// Set/Retrieve the source for the extraction process.
        /// </summary>
        public String Source3DML { get; set; }

        /// <summary>
        /// Set/Retrieve the target for the extraction process.
        /// </summary>
        public String Target3DML { get; set; }

        /// <summary>
        /// Retrieve the IUnknown pointer of the events interface of our COM implementation.
        /// </summary>
        public Int64 EventsInterface { set { this._events = value == 0 ? null : new _3DMLExtractorEvents(new IntPtr(value)); } }

        /// <summary>
        /// Get/Set the extraction area in absolute UTM coordinates.
        /// </summary>
        Box2D ExtractionArea { get; set; }

        /// <summary>
        /// Non-null only while an extraction runs. BeginExtraction sets it and the continuation
        /// resets it, which blocks a second concurrent start but allows a later one.
        /// </summary>
        SynchronizationToken SynchronizationToken { get; set; }

        /// <summary>
        /// Set parameters for the extraction process. Absolute UTM coordinates are required.
        /// </summary>
        /// <param name="minx"></param>
        /// <param name="miny"></param>
        /// <param name="maxx"></param>
        /// <param name="maxy"></param>
        public void SetExtractionArea(double minx, double miny, double maxx, double maxy)
        {
            // Save the setting in a field and start the processing once BeginExtraction is called.
            this.ExtractionArea = new Box2D()
            {
                MinX = minx,
                MinY = miny,
                MaxX = maxx,
                MaxY = maxy
            };
        }

        /// <summary>
        /// Start the extraction process. This is an asynchronous operation.
        /// </summary>
        public void BeginExtraction()
        {
            // Check the parameters
            if (String.IsNullOrEmpty(this.Source3DML) || String.IsNullOrEmpty(this.Target3DML) || this.ExtractionArea == null)
            {
                throw new InvalidOperationException("Extraction parameters are invalid");
            }

            // We can not start the process twice
            if (this.SynchronizationToken != null)
                throw new NotSupportedException();

            this.SynchronizationToken = new SynchronizationToken();
            // Invoke the extraction process in another task.

            // Setup the DB drivers
            DbDriver srcDriver = null;
            // A source that begins with "http" is read through the SFS driver, and anything else
            // is opened as a local SQLite file. The target is always SQLite.
            if(this.Source3DML.StartsWith("http"))
            {
                srcDriver = DbDriver.SFS(this.Source3DML);
            }
            else
            {
                srcDriver = DbDriver.SQLite(this.Source3DML);
            }
            var destDriver = DbDriver.SQLite(this.Target3DML, false);

            // Start a timer in a dedicated thread.
            System.Timers.Timer timer = new System.Timers.Timer(100) { Enabled = true, AutoReset = false };
            // With AutoReset off, each tick restarts the timer only after it has reported.
            // Progress is therefore pushed about every 100 ms from a thread-pool thread, and ticks
            // never overlap. A tick that runs once the continuation has stopped the timer reports
            // nothing.
            var finished = false;
            timer.Elapsed += (s, e) =>
            {
                lock (timer)
                {
                    if (finished)
                        return;
                    InvokeOnProgress(GetProgress());
                    timer.Start();
                }
            };
            timer.Start();

            // Setup the process.
            var proc = new Extract3DML(srcDriver, destDriver, this.ExtractionArea, null, this.SynchronizationToken);
            // The continuation runs after success, failure or cancellation alike. It stops the
            // progress timer and reports the first inner exception message of a failure. It then
            // clears the token and always raises OnFinished, so OnFinished also follows an error,
            // and a handler of OnFinished may start the next extraction.
            proc.ExecuteAsync().ContinueWith((t) =>
            {
                lock (timer)
                {
                    finished = true;
                    timer.Stop();
                    timer.Dispose();
                }

                if (t.IsFaulted)
                {
                    // Something wrong happend while extracting the project. :(
                    InvokeOnError(t.Exception.Flatten().InnerException.Message);
                }

                // Delete the synchronization token
                this.SynchronizationToken = null;

                // Notify the system that the task is finished.
                InvokeOnFinished();
            });
        }

        /// <summary>
        /// Each Invoke method copies _events into a local first, so a concurrent change through
        /// EventsInterface cannot make it null between the check and the call.
        /// </summary>
        void InvokeOnError(String error)
        {
            var evts = this._events;
            if(evts != null)
            {
                evts.OnError(error);
            }
            else
            {
                this.OnError(error);
            }
        }

        void InvokeOnFinished()
        {
            var evts = this._events;
            if (evts != null)
            {
                evts.OnFinished();
            }
            else
            {
                this.OnFinished();
            }
        }

        void InvokeOnProgress(Double val)
        {
            var evts = this._events;
            if (evts != null)
            {
                evts.OnProgress(val);
            }
            else
            {
                this.OnProgress(val);
            }
        }

        /// <summary>
        /// Calculates the progress in [0..1].
        /// </summary>
        /// <returns></returns>
        double GetProgress()
        {
            // Read once, as the continuation may clear the token at any moment.
            var token = SynchronizationToken;
            if (token == null)
                return 0;

            var endEstimation = token.BuildProgressStatus.GetEstimatedTimeLeft();
            // A remaining-time estimate of TimeSpan.MaxValue, or an unset StartTime, is treated as
            // having no estimate yet, so progress reads 0.
            if (endEstimation == TimeSpan.MaxValue || token.BuildProgressStatus.StartTime == DateTime.MinValue)
                return 0;

            // Progress is elapsed / (elapsed + remaining). For example, 30 s elapsed with 90 s
            // estimated left gives 30 / 120 = 0.25, and the result is clamped to [0, 1].
            var elapsedTime = DateTime.Now.Subtract(token.BuildProgressStatus.StartTime);
            var totalTime = endEstimation.TotalSeconds + elapsedTime.TotalSeconds;
            return Math.Max(0, Math.Min(elapsedTime.TotalSeconds / totalTime, 1.0));
        }

        /// <summary>
        /// Request that the extraction process should be halted as soon as possible.
        /// </summary>
        public void RequestAbort()
        {
            // The token is read once into a local because the continuation may set the property to
            // null at any moment. When no extraction is running the call does nothing.
            var token = this.SynchronizationToken;
            if (token != null)
                token.CancelationRequested = true;
        }

        /// <summary>
        /// Get a rough estimate in bytes how large the extracted data will be.
        /// Does not take the target into account (unsupported)
        /// </summary>
        /// <returns></returns>
        public long GetSizeEstimation()
        {
            // Runs independently of BeginExtraction but needs Source3DML and the extraction area
            // to be set, since a null value for either throws. Only the first project in the
            // source is measured.
            DbDriver drv = null;
            if (this.Source3DML.StartsWith("http"))
            {
                drv = DbDriver.SFS(this.Source3DML);
            }
            else
            {
                drv = DbDriver.SQLite(this.Source3DML);
            }

            var project = new Project3DMLRepository(drv).GetProjects().First();
            var reader = new MeshAndIndexDbReader(drv, project);
            return reader.GetMeshSizes(this.ExtractionArea.ToBox3D());
        }
    }
}

/*
 * Shared between a caller and a running job. The caller sets CancelationRequested to stop the job
 * before its next item; the job counts its items in BuildProgressStatus, from which the caller
 * estimates how long the rest will take.
 */
using System;

namespace ThreeDML
{
    /// <summary>
    /// Links a running creation or extraction to the object that started it.
    /// </summary>
    public class SynchronizationToken
    {
        /// <summary>
        /// Checked by the job before each item; once set, the job ends with an error.
        /// </summary>
        public volatile bool CancelationRequested;

        /// <summary>
        /// How far the job has come.
        /// </summary>
        public BuildProgressStatus BuildProgressStatus { get; } = new BuildProgressStatus();

        /// <summary>
        /// Throws when an abort was requested; jobs call it before each item.
        /// </summary>
        public void ThrowIfCancelationRequested()
        {
            if (CancelationRequested)
                throw new OperationCanceledException("The operation was aborted");
        }
    }

    /// <summary>
    /// Counts the items of a job and estimates the time it still needs.
    /// </summary>
    public class BuildProgressStatus
    {
        private int _total, _done;

        /// <summary>
        /// When the job started; DateTime.MinValue until then.
        /// </summary>
        public DateTime StartTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Starts the clock for a job of the given number of items.
        /// </summary>
        public void Start(int total)
        {
            _total = total;
            _done = 0;
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Counts one more item as done.
        /// </summary>
        public void ItemDone()
        {
            System.Threading.Interlocked.Increment(ref _done);
        }

        /// <summary>
        /// TimeSpan.MaxValue until an item is done, then elapsed * (total - done) / done.
        /// </summary>
        public TimeSpan GetEstimatedTimeLeft()
        {
            var done = _done;
            if (done == 0)
                return TimeSpan.MaxValue;
            return TimeSpan.FromTicks(DateTime.Now.Subtract(StartTime).Ticks * (_total - done) / done);
        }
    }
}

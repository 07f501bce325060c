using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreZa.Core
{
    /// <summary>
    /// Holds logged CAN frames sorted by their timestamp in seconds.
    /// </summary>
    public class CanDataLog
    {
        private string _filePath;
        private readonly object _framesLock = new object();
        /// <summary>
        /// Frames are keyed by timestamp in seconds and kept in ascending order, so at most one
        /// frame can exist per timestamp. LoggedFrames returns this live dictionary, not a copy.
        /// </summary>
        private readonly SortedDictionary<double, ILoggedCanFrame> _loggedFrames = new SortedDictionary<double, ILoggedCanFrame>();

        /// <summary>
        /// Gets the logged frames keyed by timestamp in seconds.
        /// </summary>
        public SortedDictionary<double, ILoggedCanFrame> LoggedFrames => _loggedFrames;

        /// <summary>
        /// Gets or sets the file path the log belongs to.
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        /// <summary>
        /// Gets the number of logged frames.
        /// </summary>
        public int Count => _loggedFrames.Count;

        /// <summary>
        /// Gets the timestamp of the first logged frame in seconds (0 if empty).
        /// </summary>
        public double StartTime
        {
            get
            {
                lock (_framesLock)
                {
                    // An empty log reports 0, which looks the same as a log whose first frame is at 0
                    // s.
                    if (_loggedFrames.Count == 0)
                    {
                        return 0;
                    }
                    // Keys of a SortedDictionary enumerate in ascending order, so the first key is the
                    // earliest frame.
                    return _loggedFrames.Keys.First();
                }
            }
        }

        /// <summary>
        /// Gets the timestamp of the last logged frame in seconds (0 if empty).
        /// </summary>
        public double EndTime
        {
            get
            {
                lock (_framesLock)
                {
                    if (_loggedFrames.Count == 0)
                    {
                        return 0;
                    }
                    return _loggedFrames.Keys.Last();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time offset of the log.
        /// </summary>
        public TimeSpan TimeOffset { get; set; }

        /// <summary>
        /// Initializes a new empty CanDataLog.
        /// </summary>
        public CanDataLog()
        {

        }

        /// <summary>
        /// Adds a frame to the log, keyed by its timestamp.
        /// </summary>
        /// <param name="loggedFrame">The frame to add.</param>
        /// <returns>True if added; false if a frame with the same timestamp already exists.</returns>
        public bool AddFrame(ILoggedCanFrame loggedFrame)
        {
            bool added = false;
            lock (_framesLock)
            {
                // TryAdd keeps the existing frame on a duplicate key. For example, a second frame
                // at 1.5 s is rejected and false is returned.
                added = _loggedFrames.TryAdd(loggedFrame.TimeStamp.TotalSeconds, loggedFrame);
            }
            return added;
        }

        /// <summary>
        /// Removes all frames from the log.
        /// </summary>
        /// <returns>True if frames were cleared; false if the log was already empty.</returns>
        public bool ClearFrames()
        {
            // An empty log returns false without taking the lock.
            if (_loggedFrames.Count < 1)
            {
                return false;
            }
            lock (_framesLock)
            {
                _loggedFrames.Clear();
            }
            return true;
        }
    }
}

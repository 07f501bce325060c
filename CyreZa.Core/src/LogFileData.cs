using Valvario.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace CyreZa.Core
{
    /// <summary>
    /// This class supports product logging capabilities. It stores options
    /// and data related to a particular instance of logging.
    /// </summary>
    public class LogFileData
    {
        public string FileVersion { get; set; }

        private string _timeStamp;
        public string TimeStamp
        {
            get => (_timeStamp == null) ? DateTime.Now.ToString("G") : _timeStamp;
            set => _timeStamp = value;
        }

        public string FilePath { get; set; }
        public string FileName => Path.GetFileName(FilePath);

        public byte DataType { get; set; } = 0;

        public byte DataSize { get; set; } = 0;

        /// <summary>
        /// Gets the span in seconds between the earliest and latest sample.
        /// </summary>
        public float Duration
        {
            // The sentinels mean no sample has been seen yet. In that case zero is returned, not
            // the span between the extreme float values.
            get => StartTime == float.MaxValue || EndTime == float.MinValue ? 0 : EndTime - StartTime;
        }
        /// <summary>
        /// MaxValue and MinValue are starting values, so the first sample always lowers StartTime
        /// and raises EndTime.
        /// </summary>
        public float StartTime { get; set; } = float.MaxValue;
        public float EndTime { get; set; } = float.MinValue;

        public int Items { get; set; } = 0;

        public long Lines { get; set; } = 0;

        private readonly object _seriesLock = new object();
        /// <summary>
        /// The series are keyed by runtime abbreviation and sorted by it, so any enumeration
        /// follows key order.
        /// </summary>
        private readonly SortedDictionary<string, ILoggingDataSeries> _seriesCollection;
        public LogFileMetaData MetaData { get; set; }

        private readonly object _markersLock = new object();
        private readonly List<LogMarker> _logMarkers;
        public CsvImportOptions CsvImportOptions { get; set; }

        /// <summary>
        /// The list of data series loaded from a logging file.
        /// </summary>
        public SortedDictionary<string, ILoggingDataSeries> DataSeriesCollection
        {
            get => _seriesCollection;
        }

        /// <summary>
        /// The list of markers of a logging file.
        /// </summary>
        public List<LogMarker> LogMarkers
        {
            get => _logMarkers;
        }

        public LogFileData()
        {
            this._seriesCollection = new SortedDictionary<string, ILoggingDataSeries>();
            this._logMarkers = new List<LogMarker>();
            this.MetaData = new LogFileMetaData();
        }

        /// <summary>
        /// Add a data series to the data set collection.
        /// </summary>
        /// <param name="series"></param>
        public void AddSeries(ILoggingDataSeries series)
        {
            if (series == null) { return; }
            // TryAdd keeps the first series for an abbreviation, and a later duplicate is silently
            // ignored.
            _ = _seriesCollection.TryAdd(series.TargetRuntimeAbbreviation, series);
        }

        /// <summary>
        /// Remove a data series from the data set collection.
        /// </summary>
        /// <param name="series"></param>
        public void RemoveSeries(ILoggingDataSeries series)
        {
            if (series == null) { return; }
            // The series is removed by its abbreviation, so any series stored under the same key
            // is dropped.
            _ = _seriesCollection.Remove(series.TargetRuntimeAbbreviation, out ILoggingDataSeries _);
        }

        /// <summary>
        /// Clear all data series that had been added to the data set.
        /// </summary>
        public void ClearSeries()
        {
            _seriesCollection.Clear();
        }

        /// <summary>
        /// Add a marker to the marker collection.
        /// </summary>
        /// <param name="marker"></param>
        public void AddMarker(LogMarker marker)
        {
            if (marker == null) { return; }
            // Marker changes take this lock, but the series collection is changed without one.
            lock (_markersLock)
            {
                // The check makes adding idempotent, so a marker is never listed twice.
                if (!_logMarkers.Contains(marker)) { _logMarkers.Add(marker); }
            }
        }

        /// <summary>
        /// Remove a marker from the marker collection
        /// </summary>
        /// <param name="marker"></param>
        public void RemoveMarker(LogMarker marker)
        {
            if (marker == null) { return; }
            lock (_markersLock)
            {
                if (_logMarkers.Contains(marker)) { _ = _logMarkers.Remove(marker); }
            }
        }

        /// <summary>
        /// Clear all markers
        /// </summary>
        public void ClearMarkers()
        {
            lock (_markersLock)
            {
                _logMarkers.Clear();
            }
        }

        /// <summary>
        /// Find and return a data series in the log data set.
        /// </summary>
        /// <param name="key">The runtime abbreviation key.</param>
        /// <returns></returns>
        public ILoggingDataSeries TryGetDataSeries(string key)
        {
            // An empty or null key returns null without a lookup.
            if (!key.HasData()) { return null; }
            _ = _seriesCollection.TryGetValue(key, out ILoggingDataSeries series);
            return series;
        }
    }
}

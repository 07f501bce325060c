using System;
using System.Timers;
using Timer = System.Timers.Timer;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// Feeds a chart series from a runtime's logged data: the whole log on request, and while
    /// updates run, the points logged since the last push every <see cref="UpdateInterval"/> ms.
    /// Values are handed out in display units.
    /// </summary>
    public class SeriesDataProvider : ISeriesDataProvider
    {
        /// <summary>
        /// Time between two pushes of new points, in milliseconds.
        /// </summary>
        public const int UpdateInterval = 100;

        private readonly IRuntime _runtime;
        private readonly Timer _timer;
        private readonly object _pushLock = new();
        private Action<XyValues>? _onDataUpdated;
        private int _pointsSent;

        private ValvarioRenderableLineSeries? _parentSeries;

        /// <summary>
        /// The chart line this provider feeds; the line clears it when disposed, which stops the
        /// updates.
        /// </summary>
        public ValvarioRenderableLineSeries? ParentSeries
        {
            get => _parentSeries;
            set
            {
                _parentSeries = value;
                if (value == null)
                {
                    PauseUpdates();
                }
            }
        }

        public SeriesDataProvider(IRuntime runtime)
        {
            _runtime = runtime;
            _timer = new Timer(UpdateInterval) { AutoReset = true };
            _timer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// All points the runtime has logged.
        /// </summary>
        public XyValues GetHistoricalData()
        {
            return ReadPoints(0, out _);
        }

        /// <summary>
        /// Sets the callback that receives each batch of new points.
        /// </summary>
        public void SubscribeUpdates(Action<XyValues> onDataUpdated)
        {
            _onDataUpdated = onDataUpdated;
        }

        public void PauseUpdates()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Starts pushing from the first logged point, the caller having cleared its series.
        /// </summary>
        public void ResumeUpdates()
        {
            lock (_pushLock)
            {
                _pointsSent = 0;
            }
            _timer.Start();
        }

        private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            lock (_pushLock)
            {
                var newPoints = ReadPoints(_pointsSent, out _pointsSent);
                if (newPoints.XValues.Count > 0)
                {
                    _onDataUpdated?.Invoke(newPoints);
                }
            }
        }

        /// <summary>
        /// Reads the logged points from index <paramref name="first"/> on, leaving out NaN samples
        /// and converting stored raw or base values to display units; <paramref name="end"/> gets the
        /// index after the last point read.
        /// </summary>
        private XyValues ReadPoints(int first, out int end)
        {
            end = first;
            var values = new XyValues { XValues = new List<float>(), YValues = new List<float>() };
            var series = _runtime?.LoggedSeries;
            if (series == null)
            {
                return values;
            }

            var xPoints = series.GetAllXPoints();
            var yPoints = series.GetAllYPoints();
            var length = Math.Min(xPoints.Length, yPoints.Length);
            end = Math.Max(first, length);
            for (int i = first; i < length; i++)
            {
                if (float.IsNaN(yPoints[i]))
                {
                    continue;
                }

                var y = yPoints[i];
                if (series.StoredDataType == LoggedDataTypes.BaseValues)
                {
                    y = (float)_runtime.GetDisplayValueFromBase(y);
                }
                else if (series.StoredDataType == LoggedDataTypes.RawValues)
                {
                    y = (float)_runtime.GetDisplayValueFromRaw(y);
                }

                values.XValues.Add(xPoints[i]);
                values.YValues.Add(y);
            }

            return values;
        }
    }
}

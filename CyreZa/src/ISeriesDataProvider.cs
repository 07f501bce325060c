/*
 * Contract for a source of float x/y series data: fetch the historical data, register a callback
 * for pushed updates, and pause or resume them. XyValues carries the two value lists.
 */
using System;
using System.Collections.Generic;
using CyreZa.Core;

namespace CyreZa
{
    public interface ISeriesDataProvider
    {
        XyValues GetHistoricalData();
        void SubscribeUpdates(Action<XyValues> onDataUpdated);
        void PauseUpdates();
        void ResumeUpdates();
    }

    public struct XyValues
    {
        public IList<float> XValues;
        public IList<float> YValues;
    }
}

using CyreZa.Core;
using Prism.Mvvm;

namespace CyreZa
{
    /// <summary>
    /// Metadata of one scatter point: when it was logged and its colour-axis (Z) value.
    /// </summary>
    public class ScatterPointMetaData : BindableBase, IScatterPointMetaData
    {
        private bool _isSelected;
        private bool _isWithinVisibleRange = true;

        /// <summary>
        /// Log time of the point, in seconds.
        /// </summary>
        public float Time { get; set; }

        public float ZValue { get; set; }

        /// <summary>
        /// Runtime of the colour axis; null when the plot has none.
        /// </summary>
        public IRuntime RuntimeZ { get; set; }

        public string ZUnits => RuntimeZ?.UnitsString ?? "";

        public string ZValueString => RuntimeZ == null ? "" : ZValue.ToString("F" + RuntimeZ.Decimals);

        public bool IsWithinVisibleRange
        {
            get => _isWithinVisibleRange;
            set => SetProperty(ref _isWithinVisibleRange, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}

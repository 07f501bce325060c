using System;
using CyreZa.Core;
using Prism.Mvvm;

namespace CyreZa
{
    /// <summary>
    /// One legend entry of a strip chart: the runtime's label and a visibility switch for its line.
    /// </summary>
    public class ChartLegendItem : BindableBase, IDisposable
    {
        private RuntimeReference _runtimeReference;
        private bool _isVisible;

        /// <summary>
        /// Raised with the runtime and the new visibility when the entry is switched.
        /// </summary>
        public event Action<IRuntime, bool>? VisibilityChanged;

        public string? Label => _runtimeReference?.LabelWithUnits;

        /// <summary>
        /// When set, the entry refers to logged values rather than live ones.
        /// </summary>
        public bool ShowLoggedValues { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (SetProperty(ref _isVisible, value))
                {
                    VisibilityChanged?.Invoke(_runtimeReference?.Runtime, value);
                }
            }
        }

        /// <param name="runtimeReference">The runtime the entry stands for.</param>
        /// <param name="isHidden">Starts the entry switched off.</param>
        public ChartLegendItem(RuntimeReference runtimeReference, bool isHidden)
        {
            _runtimeReference = runtimeReference;
            _isVisible = !isHidden;
        }

        public void Dispose()
        {
            VisibilityChanged = null;
            _runtimeReference = null;
        }
    }
}

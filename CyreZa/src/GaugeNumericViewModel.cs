/*
 * Binds one runtime reference from a numeric-gauge configuration to text and colour properties,
 * with label size and warning limits read straight from the configuration. InitGauge resets the
 * held reference and every configured one, takes the first configured entry, and raises change
 * notifications. While no reference is held, the runtime-derived properties return the no-data
 * label, an empty string or a fixed colour.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;

namespace CyreZa
{
    public class GaugeNumericViewModel : GaugeBaseViewModel
    {
        private RuntimeReference _runtimeRef;

        /// <summary>
        /// Null when the configuration is not a NumericGauge; LabelTextSize and the warning limits
        /// dereference it.
        /// </summary>
        private NumericGauge NumericGaugeConfig
        {
            get { return _gaugeConfig as NumericGauge; }
        }

        public string RuntimeValueString
        {
            get { return _runtimeRef?.DisplayValueString ?? ""; }
        }

        public string RuntimeLabel
        {
            get { return _runtimeRef?.LabelWithUnits ?? StringsGeneral.NoData; }
        }

        public string RuntimeLabelColour
        {
            get { return _runtimeRef?.Colour ?? "#FFA9A9A9"; }
        }

        public string RuntimeValueColour
        {
            get 
            { 
                return _runtimeRef?.ValueColour ?? "#FFA9A9A9"; 
            }
        }

        public int LabelTextSize
        {
            get { return NumericGaugeConfig.LabelTextSize; }
        }

        /// <summary>
        /// The warning limits are returned as configured, with no range limiting.
        /// </summary>
        public double WarningMin
        {
            get { return NumericGaugeConfig.WarningMin; }
        }

        public double WarningMax
        {
            get { return NumericGaugeConfig.WarningMax; }
        }

        public GaugeNumericViewModel(NumericGauge gaugeConfig) : base(gaugeConfig)
        {
        }

        public override void InitGauge()
        {
            // The held reference is reset before the list is scanned, in case it is no longer
            // configured.
            _runtimeRef?.Reset();

            if (_gaugeConfig != null)
            {
                if (_gaugeConfig.Runtimes != null)
                {
                    foreach (var runtimeRef in _gaugeConfig.Runtimes)
                    {
                        runtimeRef.Reset();
                    }
                }

                // When the list is null or empty, _runtimeRef keeps whatever it held before.
                if (_gaugeConfig.Runtimes?.Count > 0)
                {
                    _runtimeRef = _gaugeConfig.Runtimes[0];
                }
            }

            // The value string and value colour are not announced here.
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(TitleIsVisible));
            RaisePropertyChanged(nameof(RuntimeLabel));
            RaisePropertyChanged(nameof(RuntimeLabelColour));
            RaisePropertyChanged(nameof(LabelTextSize));
            RaisePropertyChanged(nameof(WarningMin));
            RaisePropertyChanged(nameof(WarningMax));

            _initRequired = false;
        }

        /// <summary>
        /// Only the reference is cleared; the configuration stays assigned.
        /// </summary>
        public override void OnDispose()
        {
            _runtimeRef = null;
        }
    }
}

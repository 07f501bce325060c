/*
 * Exposes up to two runtime references from a target-gauge configuration as bindable labels,
 * values and colours. It also exposes the configuration's scale and warning limits, limited so
 * that each minimum stays below its maximum. InitGauge resets the previously held references and
 * every configured reference, takes the first and second configured entries as the two displayed
 * runtimes, and then raises change notifications so bound views re-read them. Each runtime-derived
 * property returns a placeholder (no-data label, fixed colour, zero or empty string) while its
 * slot is empty, so views can bind before InitGauge runs or when fewer than two runtimes are
 * configured.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa
{
    public class GaugeLinearTargetViewModel : GaugeBaseViewModel
    {
        /// <summary>
        /// Holds Runtimes[0] of the configuration, or null when that entry does not exist or the
        /// configuration is null.
        /// </summary>
        private RuntimeReference _runtime1;
        /// <summary>
        /// Holds Runtimes[1], or null under the same conditions as _runtime1.
        /// </summary>
        private RuntimeReference _runtime2;

        /// <summary>
        /// Null when the base configuration is not a TargetGauge or has been cleared by OnDispose;
        /// every member below that reads it needs it set.
        /// </summary>
        private TargetGauge TargetGaugeConfig
        {
            get { return _gaugeConfig as TargetGauge; }
        }

        public string RuntimeLabel1
        {
            get
            {
                return _runtime1 != null ? _runtime1?.LabelWithUnits : StringsGeneral.NoData;
            }
        }

        public string RuntimeLabel2
        {
            get
            {
                return _runtime2 != null ? _runtime2?.LabelWithUnits : StringsGeneral.NoData;
            }
        }

        /// <summary>
        /// Colour strings are ARGB hex, and "#FFA9A9A9" is the fixed fallback used by all four
        /// colour properties.
        /// </summary>
        public string RuntimeLabelColour1
        {
            get
            {
                return _runtime1 != null ? _runtime1.Colour : "#FFA9A9A9";
            }
        }

        public string RuntimeLabelColour2
        {
            get
            {
                return _runtime2 != null ? _runtime2.Colour : "#FFA9A9A9";
            }
        }

        public double RuntimeValue1
        {
            get
            {
                return _runtime1 != null ? _runtime1.DisplayValue : 0;
            }
        }

        public double RuntimeValue2
        {
            get
            {
                return _runtime2 != null ? _runtime2.DisplayValue : 0;
            }
        }

        public string RuntimeValueString1
        {
            get
            {
                return _runtime1 != null ? _runtime1.DisplayValueString : "";
            }
        }

        public string RuntimeValueString2
        {
            get
            {
                return _runtime2 != null ? _runtime2.DisplayValueString : "";
            }
        }

        public string RuntimeValueColour1
        {
            get
            {
                return _runtime1 != null ? _runtime1.ValueColour : "#FFA9A9A9";
            }
        }

        public string RuntimeValueColour2
        {
            get
            {
                return _runtime2 != null ? _runtime2.ValueColour : "#FFA9A9A9";
            }
        }

        public string TargetColour
        {
            get
            {
                return TargetGaugeConfig.TargetColour;
            }
        }

        /// <summary>
        /// Runtime text takes the configuration's LabelTextSize, while LabelTextSize below takes
        /// ScaleTextSize.
        /// </summary>
        public int RuntimeTextSize
        {
            get { return TargetGaugeConfig.LabelTextSize; }
        }

        public int LabelTextSize
        {
            get { return TargetGaugeConfig.ScaleTextSize; }
        }

        /// <summary>
        /// LimitToRange keeps the minimum at least 0.001 below the raw DisplayMax; e.g. DisplayMin
        /// 100 with DisplayMax 50 gives 49.999.
        /// </summary>
        public double ScaleDisplayMin
        {
            get { return TargetGaugeConfig.DisplayMin.LimitToRange(-255000, TargetGaugeConfig.DisplayMax - 0.001); }
        }

        /// <summary>
        /// Bounded by the raw DisplayMin rather than ScaleDisplayMin; e.g. DisplayMax 300000 gives
        /// 255000.
        /// </summary>
        public double ScaleDisplayMax
        {
            get { return TargetGaugeConfig.DisplayMax.LimitToRange(TargetGaugeConfig.DisplayMin + 0.001, 255000); }
        }

        /// <summary>
        /// The lower bound is the limited ScaleDisplayMin; e.g. display 0..100 with WarningMin -10
        /// and WarningMax 80 gives 0.
        /// </summary>
        public double ScaleWarningMin
        {
            get { return TargetGaugeConfig.WarningMin.LimitToRange(ScaleDisplayMin, TargetGaugeConfig.WarningMax - 0.001); }
        }

        /// <summary>
        /// The upper bound is the limited ScaleDisplayMax; e.g. display 0..100 with WarningMax 120
        /// gives 100.
        /// </summary>
        public double ScaleWarningMax
        {
            get { return TargetGaugeConfig.WarningMax.LimitToRange(TargetGaugeConfig.WarningMin + 0.001, ScaleDisplayMax); }
        }

        public GaugeLinearTargetViewModel(TargetGauge gaugeConfig) : base(gaugeConfig)
        {
        }

        public override void InitGauge()
        {
            // Old references are reset first, which covers references that are no longer in the
            // configured list.
            _runtime1?.Reset();
            _runtime2?.Reset();

            if (_gaugeConfig != null)
            {
                // The empty collection expression makes a null Runtimes list skip the loop.
                foreach (var runtimeRef in _gaugeConfig.Runtimes ?? [])
                {
                    runtimeRef.Reset();
                }

                // With a null list, the lifted comparison is false, so the slot is cleared.
                if (_gaugeConfig.Runtimes?.Count > 0)
                {
                    _runtime1 = _gaugeConfig.Runtimes[0];
                }
                else
                {
                    _runtime1 = null;
                }

                if (_gaugeConfig.Runtimes?.Count > 1)
                {
                    _runtime2 = _gaugeConfig.Runtimes[1];
                }
                else
                {
                    _runtime2 = null;
                }
            }
            else
            {
                _runtime1 = null;
                _runtime2 = null;
            }

            // Only titles, labels, colours, sizes and scale limits are announced here; the value
            // and value-string properties are not in this list.
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(TitleIsVisible));
            RaisePropertyChanged(nameof(RuntimeLabel1));
            RaisePropertyChanged(nameof(RuntimeLabel2));
            RaisePropertyChanged(nameof(RuntimeLabelColour1));
            RaisePropertyChanged(nameof(RuntimeLabelColour2));
            RaisePropertyChanged(nameof(RuntimeValueColour1));
            RaisePropertyChanged(nameof(RuntimeValueColour2));
            RaisePropertyChanged(nameof(TargetColour));
            RaisePropertyChanged(nameof(RuntimeTextSize));
            RaisePropertyChanged(nameof(LabelTextSize));
            RaisePropertyChanged(nameof(ScaleDisplayMin));
            RaisePropertyChanged(nameof(ScaleDisplayMax));
            RaisePropertyChanged(nameof(ScaleWarningMin));
            RaisePropertyChanged(nameof(ScaleWarningMax));

            // This is cleared only after the slots and notifications are in place.
            _initRequired = false;
        }

        public override void OnDispose()
        {
            _runtime1 = null;
            _runtime2 = null;
            // Dropping the configuration makes TargetGaugeConfig null from here on.
            _gaugeConfig = null;
        }
    }
}

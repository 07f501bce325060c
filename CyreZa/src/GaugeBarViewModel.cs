/*
 * Presents one bar gauge built from a BarGauge configuration, showing the first runtime reference
 * of that configuration together with its scale and warning limits. InitGauge resets every
 * configured runtime, picks the first one to display and then signals that all bindings changed.
 * The properties fall back to fixed defaults such as "#FFA9A9A9", 0 or NoData whenever no runtime
 * or configuration is present, which is also the state after OnDispose.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa
{
    public class GaugeBarViewModel : GaugeBaseViewModel
    {
        private RuntimeReference? _runtime1;
        private BarGauge? BarGaugeConfig { get => _gaugeConfig as BarGauge; }

        public string RuntimeLabel1 { get => _runtime1?.LabelWithUnits ?? StringsGeneral.NoData; }
        public string RuntimeLabelColour1 { get => _runtime1?.Colour ?? "#FFA9A9A9"; }
        public double RuntimeValue1 { get => _runtime1?.DisplayValue ?? 0; }
        public string RuntimeValueString1 { get => _runtime1?.DisplayValueString ?? ""; }
        public string RuntimeValueColour1 { get => _runtime1?.ValueColour ?? "#FFA9A9A9"; }

        public string TargetColour { get => BarGaugeConfig?.TargetColour ?? "#FFA9A9A9"; }

        public int RuntimeTextSize { get => BarGaugeConfig?.LabelTextSize ?? 10; }
        public int LabelTextSize { get => BarGaugeConfig?.ScaleTextSize ?? 10; }

        /// <summary>
        /// Each limit gives LimitToRange bounds that keep it 0.001 clear of its partner; for
        /// DisplayMin 50 and DisplayMax 20, DisplayMin gets bounds of -255000 and 19.999.
        /// </summary>
        public double ScaleDisplayMin { get => BarGaugeConfig?.DisplayMin.LimitToRange(-255000, BarGaugeConfig.DisplayMax - 0.001) ?? 0; }
        public double ScaleDisplayMax { get => BarGaugeConfig?.DisplayMax.LimitToRange(BarGaugeConfig.DisplayMin + 0.001, 255000) ?? 100; }
        public double ScaleWarningMin { get => BarGaugeConfig?.WarningMin.LimitToRange(ScaleDisplayMin, BarGaugeConfig.WarningMax - 0.001) ?? 0; }
        public double ScaleWarningMax { get => BarGaugeConfig?.WarningMax.LimitToRange(BarGaugeConfig.WarningMin + 0.001, ScaleDisplayMax) ?? 100; }

        public GaugeBarViewModel(BarGauge gaugeConfig) : base(gaugeConfig)
        {

        }

        public override void InitGauge()
        {
            _runtime1?.Reset();

            if (_gaugeConfig != null)
            {
                foreach (var runtime in _gaugeConfig.Runtimes ?? [])
                {
                    runtime.Reset();
                }

                if (_gaugeConfig.Runtimes?.Count > 0)
                {
                    _runtime1 = _gaugeConfig.Runtimes[0];
                }
                else
                {
                    _runtime1 = null;
                }
            }
            else
            {
                _runtime1 = null;
            }

            // An empty property name tells WPF bindings that every property changed, which covers
            // all the getters above in one notification.
            RaisePropertyChanged(string.Empty);
            _initRequired = false;
        }

        public override void OnDispose()
        {
            _runtime1 = null;
            _gaugeConfig = null;
        }
    }
}

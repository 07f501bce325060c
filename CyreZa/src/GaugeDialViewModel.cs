/*
 * Presents a dial gauge that can show up to two runtime references from a DialGauge configuration:
 * the first drives the main pointer and the second, when present, a second pointer. InitGauge
 * resets all configured runtimes, takes the first two entries of the list and raises change
 * notifications for the labels, colours, sizes, limits and pointer visibility. When a runtime is
 * missing, the value and label getters fall back to 0, an empty string, NoData or "#FFA9A9A9". The
 * same fallbacks apply after OnDispose clears the references.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa
{
    public class GaugeDialViewModel : GaugeBaseViewModel
    {
        DialGauge _dialGaugeConfig;

        RuntimeReference? _runtime1;
        RuntimeReference? _runtime2;

        public double RuntimeValue1 { get => _runtime1?.DisplayValue ?? 0; }
        public double RuntimeValue2 { get => _runtime2?.DisplayValue ?? 0; }
        public string RuntimeValueString1 { get => _runtime1?.DisplayValueString ?? ""; }
        public string RuntimeValueString2 { get => _runtime2?.DisplayValueString ?? ""; }
        /// <summary>
        /// The first label is read without units, which Runtime1Units exposes separately; the
        /// second uses LabelWithUnits.
        /// </summary>
        public string RuntimeLabel1 { get => _runtime1?.Label ?? StringsGeneral.NoData; }
        public string RuntimeLabel2 { get => _runtime2?.LabelWithUnits ?? StringsGeneral.NoData; }
        public string RuntimeLabelColour1 { get => _runtime1?.Colour ?? "#FFA9A9A9"; }
        public string RuntimeLabelColour2 { get => _runtime2?.Colour ?? "#FFA9A9A9"; }
        public string RuntimeValueColour1 { get => _runtime1?.ValueColour ?? "#FFA9A9A9"; }
        public string RuntimeValueColour2 { get => _runtime2?.ValueColour ?? "#FFA9A9A9"; }
        public string DialColour { get => _dialGaugeConfig.DialColour; }
        public string Runtime1Units { get => _runtime1?.UnitsString ?? ""; }


        public int RuntimeTextSize { get => _dialGaugeConfig.LabelTextSize; }
        public int LabelTextSize { get => _dialGaugeConfig.ScaleTextSize; }

        public bool Pointer2IsVisible
        {
            get
            {
                if (_runtime2 != null) return true;
                return false;
            }
        }

        /// <summary>
        /// The bounds given to LimitToRange keep each limit 0.001 clear of its partner, and the
        /// warning limits also take the display limits as their outer bounds. With display 0 to 100
        /// and warning 80 to 90, WarningMin gets bounds of 0 to 89.999 and WarningMax gets 80.001
        /// to 100.
        /// </summary>
        public double DisplayMin { get => _dialGaugeConfig.DisplayMin.LimitToRange(-255000, _dialGaugeConfig.DisplayMax - 0.001); }
        public double DisplayMax { get => _dialGaugeConfig.DisplayMax.LimitToRange(_dialGaugeConfig.DisplayMin + 0.001, 255000); }
        public double WarningMin { get => _dialGaugeConfig.WarningMin.LimitToRange(DisplayMin, _dialGaugeConfig.WarningMax - 0.001); }
        public double WarningMax { get => _dialGaugeConfig.WarningMax.LimitToRange(_dialGaugeConfig.WarningMin + 0.001, DisplayMax); }

        public GaugeDialViewModel(DialGauge gaugeConfig) : base(gaugeConfig)
        {
            _dialGaugeConfig = gaugeConfig;
        }

        public override void InitGauge()
        {
            // References from the previous binding are reset before they are replaced, in case
            // they are no longer in the list.
            _runtime1?.Reset();
            _runtime2?.Reset();

            if (_dialGaugeConfig != null)
            {
                foreach (var runtime in _gaugeConfig.Runtimes ?? [])
                {
                    runtime.Reset();
                }


                if (_dialGaugeConfig.Runtimes?.Count > 0)
                {
                    _runtime1 = _dialGaugeConfig.Runtimes[0];
                }
                else
                {
                    _runtime1 = null;
                }

                // With a single runtime the second pointer has no source, so Pointer2IsVisible
                // turns false after the notification below.
                if (_dialGaugeConfig.Runtimes?.Count > 1)
                {
                    _runtime2 = _dialGaugeConfig.Runtimes[1];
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


            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(TitleIsVisible));
            RaisePropertyChanged(nameof(RuntimeLabel1));
            RaisePropertyChanged(nameof(RuntimeLabel2));
            RaisePropertyChanged(nameof(RuntimeLabelColour1));
            RaisePropertyChanged(nameof(RuntimeLabelColour2));
            RaisePropertyChanged(nameof(RuntimeValueColour1));
            RaisePropertyChanged(nameof(RuntimeValueColour2));
            RaisePropertyChanged(nameof(DialColour));
            RaisePropertyChanged(nameof(RuntimeTextSize));
            RaisePropertyChanged(nameof(LabelTextSize));
            RaisePropertyChanged(nameof(DisplayMin));
            RaisePropertyChanged(nameof(DisplayMax));
            RaisePropertyChanged(nameof(WarningMin));
            RaisePropertyChanged(nameof(WarningMax));
            RaisePropertyChanged(nameof(Runtime1Units));
            RaisePropertyChanged(nameof(Pointer2IsVisible));
            // Clearing the flag stops OnLoaded from running this again on a later load.
            _initRequired = false;
        }

        public override void OnDispose()
        {
            _runtime1 = null;
            _runtime2 = null;
            _dialGaugeConfig = null;
        }
    }
}

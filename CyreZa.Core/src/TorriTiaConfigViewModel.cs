/*
 * Settings view model for the CAN interface. The constructor loads a saved CanInterfaceConfig, and
 * each bound property reads and writes that object directly. Apply builds a separate config from
 * the current values, saves it, and sends it to the application's CAN interface. LoadSettings must
 * have run before any property is read, because every getter dereferences _config.
 */
using Valvario.CAN;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class TorriTiaConfigViewModel : BindableBase
{
    ApplicationController _appController;
    ICanInterface _interface;
    CanInterfaceConfig? _config;

    public DelegateCommand CommandApply { get; }
    public string TitleText { get; } = StringsGeneral.CANConfig;

    public CanDataRateModes SelectedDataRateMode
    {
        get => _config!.DataRateMode;
        set
        {
            _config!.DataRateMode = value;
            RaisePropertyChanged(nameof(SelectedDataRateMode));
            // UsingFD is derived from the mode, so it is raised together with it.
            RaisePropertyChanged(nameof(UsingFD));
        }
    }

    public CanBitRatesNominal SelectedBitRateNominal
    {
        get => _config!.BitRateNominal;
        set
        {
            _config!.BitRateNominal = value;
            RaisePropertyChanged(nameof(SelectedBitRateNominal));
        }
    }

    public CanBitRatesFast SelectedBitRateFast
    {
        get => _config!.BitRateFast;
        set
        {
            _config!.BitRateFast = value;
            RaisePropertyChanged(nameof(SelectedBitRateFast));
        }
    }

    public bool SilentOnBus
    {
        get => _config!.SilentOnBus;
        set
        {
            _config!.SilentOnBus = value;
            RaisePropertyChanged(nameof(SilentOnBus));
        }
    }

    public bool TerminationResistor
    {
        // Reads false whenever the interface isn't a ValvarioCanFd, whatever was saved, and Apply
        // then saves and sends that false.
        get => HasTerminationResistor && _config!.TerminationResistor;
        set
        {
            _config!.TerminationResistor = value;
            RaisePropertyChanged(nameof(TerminationResistor));
        }
    }

    public bool HasTerminationResistor => (_appController.CanInterface is ValvarioCanFd);

    public bool UsingFD
    {
        get
        {
            if (SelectedDataRateMode == CanDataRateModes.FlexibleDataRate)
            {
                return true;
            }
            return false;
        }
    }

    public TorriTiaConfigViewModel()
    {
        _appController = Factory.AppController!;
        _interface = _appController.CanInterface!;

        CommandApply = new DelegateCommand(Apply);

        LoadSettings();
    }

    public void LoadSettings()
    {
        //Load the saved settings
        _config = CanConfig.Read();

        // An empty property name tells bindings that every property changed, so all fields refresh
        // from the newly read config.
        RaisePropertyChanged(string.Empty);
    }

    public void Apply()
    {
        //Save it and send it over to the adapter
        CanInterfaceConfig config = new CanInterfaceConfig
        {
            DataRateMode = SelectedDataRateMode,
            BitRateNominal = SelectedBitRateNominal,
            BitRateFast = SelectedBitRateFast,
            SilentOnBus = SilentOnBus,
            TerminationResistor = TerminationResistor,
        };

        // The config is saved before it is sent to the adapter; the object sent is the one built
        // here, not the _config instance the properties edit.
        CanConfig.Write(config);
        _appController.CanInterface!.SetConfig(config);
    }

}

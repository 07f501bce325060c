/*
 * Lists the application builds a connected device may use and writes activation keys for them.
 * OnLoaded stores the device serial in the static ApplicationBuild.SerialNumber, asks EmNet which
 * build ids are enabled for that serial, marks each entry of the shared build list, and publishes
 * the list. The enable command then fetches a key for each available build and writes it to the
 * firmware variable that the build names. OnUnloaded clears the serial again, so OnLoaded has to
 * run before enabling.
 */
using System.Collections.ObjectModel;
using Valvario.Common.MVVM;
using Prism.Commands;

namespace CyreZa.Core;

public class BuildManagerViewModel : BindableBase
{
    /// <summary>
    /// This list is static, so every instance shares these build objects and the IsAvailable flags
    /// that OnLoaded sets on them.
    /// </summary>
    private static List<ApplicationBuild> ALL_BUILDS = new()
    {
        new ApplicationBuild("Nissan R35 TCM Build", 181321384, 1210, "BuildKeyNissanGtrTcm"),
    };

    private IValvarioDevice _device;

    private string? _infoText;

    public string? InfoText
    {
        get => _infoText;
        set => SetProperty(ref _infoText, value);
    }

    public ObservableCollection<ApplicationBuild>? _availableBuilds;

    public ObservableCollection<ApplicationBuild>? AvailableBuilds
    {
        get => _availableBuilds;
        set => SetProperty(ref _availableBuilds, value);
    }
    
    public DelegateCommand CommandEnable { get; }
    
    public BuildManagerViewModel(IValvarioDevice device)
    {
        _device = device;
        CommandEnable = new DelegateCommand(EnableBuilds);
    }

    /// <summary>
    /// Asks the build server for the activation key of each build it reports enabled for the
    /// serial, and writes the key into the build's key variable. Without a key nothing is written.
    /// </summary>
    private async void EnableBuilds()
    {
        // ToList takes a snapshot before the first await, so a later OnLoaded that changes
        // IsAvailable does not alter this pass. Keys are then requested one build at a time, in
        // list order.
        foreach (var build in ALL_BUILDS.Where(b => b.IsAvailable).ToList())
        {
            var key = await EmNet.GetBuildActivationKey("TCM", ApplicationBuild.SerialNumber, build.BuildId, true);
            if (key == 0)
                continue;

            _device?.ValvarioFirmware?.FindVariableByName(build.KeyVariableName)?.UpdateRawValue(key);
        }
    }

    public async Task OnLoaded()
    {
        // A missing device gives serial 0, and that 0 goes unchanged into the server requests that
        // follow.
        ApplicationBuild.SerialNumber = (uint)(((IDevice)_device)?.SerialNumber ?? 0);

        var enabledBuilds = await EmNet.GetEnabledBuilds(ApplicationBuild.SerialNumber);

        // When the server returns null, the flags keep their values from any earlier load instead
        // of being cleared.
        if (enabledBuilds != null)
        {
            foreach (var build in ALL_BUILDS)
            {
                build.IsAvailable = enabledBuilds?.Contains(build.BuildId) ?? false;
            }
        }

        AvailableBuilds = new ObservableCollection<ApplicationBuild>(ALL_BUILDS);

        InfoText = $"Showing builds for {((IDevice)_device)?.Name} serial number: {ApplicationBuild.SerialNumber}.";
    }

    public void OnUnloaded()
    {
        ApplicationBuild.SerialNumber = 0;
    }
}

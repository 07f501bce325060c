namespace CyreZa;

using Core;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

/// <summary>
/// Main module - wires the pieces together.
/// </summary>
public class MainModule : IModule
{
  /// <inheritdoc/>
  public void OnInitialized (IContainerProvider containerProvider)
  {
    // Views registered with a region are created when that region is shown. The region name
    // strings must match the names used in XAML exactly.
    IRegionManager regionManager = containerProvider.Resolve<IRegionManager> ();

    //Provide views instead of ViewModel. Prism "knows" behind the scenes to get the
    //view model from the view model locator.

    // EVENT LOG
    regionManager.RegisterViewWithRegion ("RegionEventLog", typeof (EventLogView));

    //WelcomeView is the default view shown and doesn't need navigation
    regionManager.RegisterViewWithRegion ("RegionMain", typeof (WelcomeView));

    // The gauges panel and the tuning navigation tree are filled on start-up without any
    // navigation request.
    regionManager.RegisterViewWithRegion ("RegionGaugesPanel", typeof (GaugesView));
    regionManager.RegisterViewWithRegion ("RegionTuningNavTree1", typeof (TuningTreeView));
  }

  /// <summary>
  /// Registers the types - tell Prism where the view model goes.
  /// </summary>
  /// <param name="containerRegistry"></param>
  public void RegisterTypes (IContainerRegistry containerRegistry)
  {
    // Each pair registers the view for region navigation under its type name and ties it to its
    // view model. A view used as a navigation target must appear here, or navigating to it fails
    // to resolve.
    containerRegistry.RegisterForNavigation<EventLogView, EventLogViewModel> ();
    containerRegistry.RegisterForNavigation<MainWindowView, MainWindowViewModel> ();
    containerRegistry.RegisterForNavigation<WelcomeView, WelcomeViewModel> ();
    containerRegistry.RegisterForNavigation<LoadingView, LoadingViewModel> ();
    containerRegistry.RegisterForNavigation<RuntimeListFastView, RuntimeListFastViewModel> ();
    containerRegistry.RegisterForNavigation<LoggingManagerView, LoggingManagerViewModel> ();
    containerRegistry.RegisterForNavigation<TuningView, TuningViewModel> ();
    containerRegistry.RegisterForNavigation<TuningTreeView, TuningTreeViewModel> ();
    containerRegistry.RegisterForNavigation<Table4DView, Table4DViewModel> ();
    containerRegistry.RegisterForNavigation<TuningSettingsView, TuningSettingsViewModel> ();
    containerRegistry.RegisterForNavigation<HelpView, HelpViewModel> ();

    containerRegistry.RegisterForNavigation<LoggingMainView, LoggingMainViewModel> ();
    containerRegistry.RegisterForNavigation<DeviceListView, DeviceListViewModel> ();
    containerRegistry.RegisterForNavigation<FirmwareUpdateView, FirmwareUpdateViewModel> ();
    containerRegistry.RegisterForNavigation<CANStreamView, CANStreamViewModel> ();
    containerRegistry.RegisterForNavigation<CanStreamAdvView, CanStreamAdvViewModel> ();

    // Some view model names differ in casing from their views, such as CANSnifferView and
    // CanSnifferViewModel. The generic pairing fixes the binding, so naming conventions are not
    // relied on.
    containerRegistry.RegisterForNavigation<CANSnifferView, CanSnifferViewModel> ();
    // CanStudio is the CAN Studio view model; it is a singleton, so the container hands out that instance.
    containerRegistry.RegisterInstance (typeof (CanStudio), Factory.CanStudio);
    containerRegistry.RegisterForNavigation<CANStudioView, CanStudio> ();
    containerRegistry.RegisterForNavigation<CANNetworkTreeView, CanNetworkTreeViewModel> ();
    containerRegistry.RegisterForNavigation<CanMessageEditView, CanMessageEditViewModel> ();
    containerRegistry.RegisterForNavigation<CanNetworkEditView, CanNetworkItemEditViewModel<CanNetwork>> ();
    containerRegistry.RegisterForNavigation<CanNodeEditView, CanNetworkItemEditViewModel<CanNetworkNode>> ();
    containerRegistry.RegisterForNavigation<CanSignalEditView, CanNetworkItemEditViewModel<CanNetworkSignal>> ();

    containerRegistry.RegisterForNavigation<InputOutputConfigView, InputOutputConfigViewModel> ();
    containerRegistry.RegisterForNavigation<InputConfigView, InputConfigViewModel> ();
    containerRegistry.RegisterForNavigation<GpLogicView, GpLogicViewModel> ();

    containerRegistry.RegisterForNavigation<CodeEditorView, CodeEditorViewModel> ();
    containerRegistry.RegisterForNavigation<ScriptManagementView, ScriptManagementViewModel> ();

    // Dialogs shown through IDialogService by name.
    containerRegistry.RegisterDialog<ObjectListView, ObjectListViewModel> ();
    containerRegistry.RegisterDialog<VariablePropertiesView, VariablePropertiesViewModel> ();
  }
}

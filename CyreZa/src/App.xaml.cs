/*
 * Sets up the desktop application's startup, runs on the Prism framework with the Unity container,
 * and keeps the process alive after UI-thread exceptions. The constructor runs first: it shows the
 * splash window, preloads assemblies, registers chart and control licences and runs StartupTasks,
 * all before Prism's OnStartup. StartupTasks installs the UI factory, marks a second running copy
 * as secondary, loads dependencies, pins menu drop alignment and sets up the chart render engine.
 * Prism then calls the overrides here to map views to view models, register the dialog service,
 * add the main module and resolve the shell window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Unity;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Read from the running assembly, so the value follows the assembly's version attribute.
        /// </summary>
        public static Version AppVersion => Assembly.GetExecutingAssembly().GetName().Version;

        public static string VersionString
        {
            get
            {
                var version = AppVersion;
                // Reads Build as days since 1 Jan 2000 and Revision as two-second steps since
                // midnight; a Revision of 21600 adds 43200 seconds, so the time part is 12:00:00.
                var buildDate = new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2);
                return $"{version}    ({buildDate})";
            }
        }

        public App()
        {
            // Subscribed before anything else in the constructor, so exceptions thrown on the UI
            // thread during the remaining startup steps reach the handler.
            DispatcherUnhandledException += OnAppDispatcherUnhandledException;

            new SplashView().Show();

            PreloadAssemblies();

            SciChart.Charting.Visuals.SciChartSurface.SetRuntimeLicenseKey("YOUR-SCICHART-RUNTIME-LICENSE-KEY");

            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            // Runs inside the constructor, before Prism's OnStartup, so the UI factory and the
            // secondary-instance flag are set before any module or shell is created.
            StartupTasks();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Factory.Logger.Log("CyreZa", LogLevel.Informative);
            Factory.Logger.Log($"Application starting up...", LogLevel.Informative);

            if (e.Args.Length > 0)
            {
                // Starts with a newline so each argument lands on its own line in the log entry.
                string inputs = Environment.NewLine;
                foreach (var arg in e.Args)
                {
                    inputs += arg + Environment.NewLine;
                }
                Factory.Logger.Log($"Opened with arguments: " + inputs, LogLevel.Informative);
                // Stored before base.OnStartup, which runs Prism's initialisation, so the
                // arguments are there once the shell and modules are built.
                ApplicationController.StartupArgs = e.Args;
            }

            base.OnStartup(e);
        }

        private static void OnAppDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // A DisplayableException is marked handled without being logged.
            if (e.Exception is DisplayableException)
            {
                // Never exit the app just because of DisplayableException
                e.Handled = true;
                return;
            }

            Factory.Logger.Log($"Exception: {e.Exception} [{e.Exception.StackTrace}]", LogLevel.Error);
            Factory.Logger.Log($"UNHANDLED EXCEPTION! {sender}: {e.Exception.Source}: {e.Exception.Message}", LogLevel.Error);

            // Every other exception is logged twice, once with the stack trace and once with
            // sender and source, then also marked handled, so no dispatcher exception ends the
            // process.
            e.Handled = true;
        }

        /// <summary>
        /// I'm not sure why this is the only way I can force MenuDropAlignment to be left aligned
        /// </summary>
        private static void SetDropDownMenuToBeRightAligned()
        {
            // Looks up the private static field behind SystemParameters.MenuDropAlignment; if the
            // lookup finds nothing, the local function below does nothing.
            var menuDropAlignmentProperty = typeof(SystemParameters).GetField("_menuDropAlignment", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            EnforceMenuDropAlignment();

            // SystemParameters can raise StaticPropertyChanged later, for example when system
            // settings change, so the field is forced back to false each time this fires.
            SystemParameters.StaticPropertyChanged += (_, _) => EnforceMenuDropAlignment();

            void EnforceMenuDropAlignment()
            {
                // Only writes when the public value is true, so the field ends up false and menus
                // open left-aligned.
                if (SystemParameters.MenuDropAlignment && menuDropAlignmentProperty != null)
                {
                    menuDropAlignmentProperty.SetValue(null, false);
                }
            }
        }

        protected override void ConfigureViewModelLocator()
        {
            base.ConfigureViewModelLocator();

            ViewModelLocationProvider.SetDefaultViewTypeToViewModelTypeResolver((viewType) =>
            {
                var baseNamespace = "CyreZa";
                var coreNamespace = $"{baseNamespace}.Core";

                var viewName = viewType.FullName;
                // A view name ending in "View" only needs "Model" appended, so "FooView" becomes
                // "FooViewModel", while "Settings" becomes "SettingsViewModel".
                var viewModelSuffix = viewName.EndsWith("View") ? "Model" : "ViewModel";

                // Strip the View namespace - we don't need it. Replace the name of the assembly with the other assembly.
                var viewModelName = viewName.Replace("Views", "ViewModels") + viewModelSuffix;
                // Every "CyreZa" in the name is replaced, so "CyreZa.Views.FooView" becomes
                // "CyreZa.Core.ViewModels.FooViewModel".
                viewModelName = viewModelName.Replace(baseNamespace, coreNamespace);

                // Make sure we're up to date with the move of the ViewModels module.
                var assemblyQualifiedName = $"{viewModelName}, {coreNamespace}";

                // Returns null when the type is not found in the CyreZa.Core assembly.
                return Type.GetType(assemblyQualifiedName);
            });
        }

        protected override void ConfigureDefaultRegionBehaviors(IRegionBehaviorFactory regionBehaviors)
        {
            base.ConfigureDefaultRegionBehaviors(regionBehaviors);
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            base.ConfigureModuleCatalog(moduleCatalog);

            moduleCatalog.AddModule<MainModule>();
        }

        /// <summary>
        /// One dialog service for the whole program: the shell, its view model and the tuning and
        /// device list view models take it in their constructors.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton(typeof(IDialogs), typeof(Dialogs));
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<ShellView>();
        }

        void StartupTasks()
        {
            // The UI factory takes the application's dispatcher; Application.Current is already
            // set inside the App constructor, where this runs.
            var uiFactory = new UiFactory();
            uiFactory.SetUIDispatcher(System.Windows.Application.Current.Dispatcher);
            CyreZa.Core.Factory.SetUiFactory(uiFactory);

            Factory.Logger.Log("Performing initial startup tasks...");

            ThemeSettings.Instance.FontSizeNormal = CyreZa.Core.AppConfig.FontSizeNormal;

            var appController = CyreZa.Core.Factory.AppController;
            var currentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            foreach (var appName in new string[] { "CyreZa", "TMtune" })
            {
                // The running process is left out of the count only when its own name matches, so
                // a copy running under the same name needs two matches to count as another
                // instance, and one match under the other name is enough.
                var count = (appName == currentProcessName) ? 1 : 0;
                if (System.Diagnostics.Process.GetProcessesByName(appName).Count() > count)
                {
                    // The first match is enough: the controller is flagged as secondary and no
                    // further names are checked.
                    Factory.Logger.Log(StringsGeneral.AppInOfflineMode, LogLevel.Warning);
                    appController.IsSecondaryInstance = true;
                    break;
                }
            }

            appController.LoadDependencies();

            SetDropDownMenuToBeRightAligned();

            Factory.Logger.Log("Enabling SciChart Threaded render timer");

            // With these constants the engine always runs on DirectX 11 with MSAA anti-aliasing.
            const bool isDirectX12Enabled = false;
            const bool enableAntialiasing = true;

            var settings = new SciChart.Drawing.VisualXcceleratorRasterizer.VxRenderSettings
            {
                DirectXMode = isDirectX12Enabled ? SciChart.Drawing.VisualXcceleratorRasterizer.DirectXMode.DirectX12 : SciChart.Drawing.VisualXcceleratorRasterizer.DirectXMode.DirectX11,
                FullScreenAntiAliasingMode = enableAntialiasing ? SciChart.Drawing.VisualXcceleratorRasterizer.FullScreenAntiAliasingMode.MSAA : SciChart.Drawing.VisualXcceleratorRasterizer.FullScreenAntiAliasingMode.None,
            };

            // The rebuilt settings only take effect once the engine is restarted with them.
            SciChart.Charting.VisualXcceleratorEngine.RestartEngine(settings);
            // Set after the engine restart, as the last startup step.
            SciChart.Drawing.Common.RenderSurfaceBase.UseThreadedRenderTimer = true;
        }

        static void PreloadAssemblies()
        {
            Factory.Logger.Log("Preloading assemblies...");

            var assemblies = new List<Assembly>();

            // Assembly.Load throws if a named assembly can't be found, and that exception leaves
            // the App constructor.
            assemblies.Add(Assembly.Load("Valvario.Common"));

            assemblies.Add(Assembly.Load("Prism"));
            assemblies.Add(Assembly.Load("Prism.Unity.Wpf"));
            assemblies.Add(Assembly.Load("Prism.Wpf"));
            assemblies.Add(Assembly.Load("Unity.Container"));

            assemblies.Add(Assembly.Load("SciChart.Core"));

            assemblies.Add(Assembly.Load("FolderBrowserEx"));
            assemblies.Add(Assembly.Load("Microsoft.Win32.Registry"));

            assemblies.Add(Assembly.Load("Crc32.NET"));

            assemblies.Add(Assembly.Load("Syncfusion.Licensing"));
            assemblies.Add(Assembly.Load("Syncfusion.Shared.WPF"));
            assemblies.Add(Assembly.Load("Syncfusion.Shared.WPF.Classic"));
            assemblies.Add(Assembly.Load("Syncfusion.Tools.WPF"));
            assemblies.Add(Assembly.Load("Syncfusion.Data.WPF"));
            assemblies.Add(Assembly.Load("Syncfusion.Grid.WPF"));
            assemblies.Add(Assembly.Load("Syncfusion.GridCommon.WPF"));
            assemblies.Add(Assembly.Load("Syncfusion.Linq.Base"));
            assemblies.Add(Assembly.Load("Syncfusion.SfGauge.WPF"));
            assemblies.Add(Assembly.Load("Syncfusion.SfInput.WPF"));

            assemblies.Add(Assembly.Load("SciChart.Core"));
            assemblies.Add(Assembly.Load("SciChart.Data"));
            assemblies.Add(Assembly.Load("SciChart.Drawing"));
            assemblies.Add(Assembly.Load("SciChart.Charting"));
            assemblies.Add(Assembly.Load("SciChart.Charting.DrawingTools"));

            assemblies.Add(Assembly.Load("Valvario.CAN"));

            assemblies.Add(Assembly.Load("CyreZa.Core"));

            foreach (var assembly in assemblies)
            {
                // Walks every type and every method declared on it, including non-public and
                // static ones.
                foreach (var type in assembly.GetTypes())
                {
                    foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        // Abstract methods are skipped; for the rest the ContainsGenericParameters
                        // value is read and thrown away, so this pass does nothing beyond the
                        // reflection walk.
                        if ((method.Attributes & MethodAttributes.Abstract) != MethodAttributes.Abstract)
                        {
                            _ = method.ContainsGenericParameters;
                        }
                    }
                }
                Factory.Logger.Log($"Loaded: {assembly.GetName()}", LogLevel.Debug);
            }

            Factory.Logger.Log("Done loading assemblies.");
        }
    }
}

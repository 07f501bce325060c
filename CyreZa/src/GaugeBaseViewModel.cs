/*
 * Provides the shared behaviour of the gauge view models: layout properties that write straight
 * through to the GaugeBase configuration, a live/logged toggle, commands for properties and
 * deletion, and permissions driven by the lock flags. The constructor subscribes to the
 * application controller's NewDeviceLoaded event and to the static
 * GaugeBase.GaugePropertiesChanged event. Dispose removes both subscriptions once and then hands
 * cleanup to the subclass's OnDispose. Subclasses implement InitGauge to bind their runtime
 * references. It runs from OnLoaded while InitRequired is set, after the properties dialog is
 * confirmed, when a device is loaded and whenever ShowLoggedValues is assigned.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;

namespace CyreZa
{
    public abstract class GaugeBaseViewModel : BindableBase, IDisposable
    {
        #region Members
        /// <summary>
        /// Stays true until a subclass's InitGauge clears it, so OnLoaded initialises the gauge
        /// only the first time.
        /// </summary>
        protected bool _initRequired = true;
        public bool InitRequired { get { return _initRequired; } }

        protected ApplicationController _appController;
        protected IDialogs _dialogs;
        protected GaugeBase _gaugeConfig;

        public string Title
        {
            get { return _gaugeConfig.Title; }
            set
            {
                _gaugeConfig.Title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }
        public bool TitleIsVisible
        {
            get
            {
                if (Title.HasData()) return true;
                return false;
            }
        }

        protected bool _showLoggedValues;
        public string LiveLoggedText
        {
            get
            {
                if (ShowLoggedValues)
                {
                    return StringsGeneral.LoggedValues;
                }
                return StringsGeneral.LiveValues;
            }
        }
        public bool ShowLoggedValues
        {
            get { return _showLoggedValues; }
            // The dependent text and ShowLiveValues are raised and InitGauge runs on every
            // assignment, even when SetProperty finds the value unchanged.
            set
            {
                SetProperty(ref _showLoggedValues, value);
                RaisePropertyChanged(nameof(LiveLoggedText));
                RaisePropertyChanged(nameof(ShowLiveValues));
                InitGauge();
            }
        }
        public bool ShowLiveValues { get { return !ShowLoggedValues; } }
        public bool DeveloperMode { get { return AppConfig.DeveloperMode; } }

        public double Height
        {
            get { return _gaugeConfig.Height; }
            set
            {
                _gaugeConfig.Height = value;
                RaisePropertyChanged(nameof(Height));
            }
        }
        public double Width
        {
            get { return _gaugeConfig.Width; }
            set
            {
                _gaugeConfig.Width = value;
                RaisePropertyChanged(nameof(Width));
            }
        }
        public double Top
        {
            get { return _gaugeConfig.Top; }
            set
            {
                _gaugeConfig.Top = value;
                RaisePropertyChanged(nameof(Top));
            }
        }
        public double Left
        {
            get { return _gaugeConfig.Left; }
            set
            {
                _gaugeConfig.Left = value;
                RaisePropertyChanged(nameof(Left));
            }
        }
        public bool IsLocked
        {
            get { return _gaugeConfig.IsLocked; }
            // CanDelete, CanResize and CanMove all derive from IsLocked, so each change has to be
            // announced for them as well.
            set
            {
                _gaugeConfig.IsLocked = value;
                RaisePropertyChanged(nameof(IsLocked));
                RaisePropertyChanged(nameof(CanDelete));
                RaisePropertyChanged(nameof(CanResize));
                RaisePropertyChanged(nameof(CanMove));
            }
        }
        public bool CanDelete { get { return !IsLocked; } }
        public bool CanResize { get { return !IsLocked; } }
        public bool CanMove { get { return !IsLocked; } }
        /// <summary>
        /// Unlike the three above, this reads the layout-wide lock rather than the gauge's own
        /// IsLocked flag.
        /// </summary>
        public bool CanEdit { get { return !_gaugeConfig.LayoutIsLocked; } }
        
        private bool disposed;
        #endregion Members

        #region Commands
        public DelegateCommand CommandGaugeProperties { get; }
        public DelegateCommand CommandToggleLiveLogged { get; }
        public DelegateCommand CommandDeleteGauge { get; }
        #endregion Commands

        #region Construtors
        public GaugeBaseViewModel(GaugeBase gaugeConfig)
        {
            _gaugeConfig = gaugeConfig;
            
            _appController = ApplicationController.GetInstance();
            _dialogs = Factory.Dialogs;

            CommandToggleLiveLogged = new DelegateCommand(ToggleLiveLogged);
            CommandGaugeProperties = new DelegateCommand(ShowProperties);
            CommandDeleteGauge = new DelegateCommand(DeleteGauge);


            _appController.NewDeviceLoaded += Master_NewDeviceLoaded;
            // The event is static and raised for any gauge, so the handler compares the gauge in
            // the arguments with its own configuration before refreshing.
            GaugeBase.GaugePropertiesChanged += GaugeBase_GaugePropertiesChanged;
        }

        ~GaugeBaseViewModel()
        {
            Dispose();
        }

        private void GaugeBase_GaugePropertiesChanged(object? sender, GaugeEventArgs e)
        {
            if (e.Gauge == _gaugeConfig)
            {
                Refresh();
            }
        }
        #endregion Constructors

        #region Functions

        /// <summary>
        /// Both subclasses shown reset their runtime references, raise the affected property
        /// changes and clear _initRequired here.
        /// </summary>
        public abstract void InitGauge();

        public virtual void ToggleLiveLogged()
        {
            ShowLoggedValues = !ShowLoggedValues;
        }

        public virtual void DeleteGauge()
        {
            if (_gaugeConfig == null)
            {
                return;
            }

            if (_gaugeConfig.LayoutIsLocked)
            {
                return;
            }

            // Nothing is removed unless the question is confirmed.
            if (_dialogs.AskQuestion("Delete Gauge", $"{StringsGeneral.DeleteGauge}: {_gaugeConfig.GaugeType}", "OK", "Cancel"))
            {
                _gaugeConfig?.ParentTab?.RemoveGauge(_gaugeConfig);
                _gaugeConfig?.ParentTab?.RaiseGaugeRemovedEvent(_gaugeConfig);
                _gaugeConfig?.ParentTab?.ShowGauges();
                _gaugeConfig?.ParentTab?.ParentLayout?.MarkAsUnsaved();
                // Dispose comes last because it runs OnDispose, where subclasses clear the
                // configuration that the preceding calls still need; it also unsubscribes this
                // view model from both events.
                Dispose();
            }
        }

        public virtual void ShowProperties()
        {
            if (_gaugeConfig == null)
            {
                return;
            }

            if (_gaugeConfig.LayoutIsLocked)
            {
                return;
            }

            if (_dialogs.ShowGaugeProperties(_gaugeConfig))
            {
                // InitGauge rebinds the runtimes the dialog may have changed before other gauges
                // hear of the change. The static event also reaches this instance's own handler,
                // so Refresh runs once from there and once here.
                InitGauge();
                _gaugeConfig?.RaiseGaugePropertiesChangedEvent();
                Refresh();
            }
        }

        public virtual void Refresh()
        {
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(TitleIsVisible));
            RaisePropertyChanged(nameof(Top));
            RaisePropertyChanged(nameof(Left));
            RaisePropertyChanged(nameof(Height));
            RaisePropertyChanged(nameof(Width));
            RaisePropertyChanged(nameof(IsLocked));
            RaisePropertyChanged(nameof(CanDelete));
            RaisePropertyChanged(nameof(CanMove));
            RaisePropertyChanged(nameof(CanResize));
        }

        public virtual void UpdateLiveData()
        {

        }

        void Master_NewDeviceLoaded(object? sender, DeviceEventArgs e)
        {
            // A null device is ignored; otherwise re-initialisation and the layout refresh run
            // inside Factory.RunDispatcherAction.
            if (e.Device == null) return;
            Factory.RunDispatcherAction(() =>
            {
                InitGauge();
                Refresh();
            });
        }

        public virtual void OnLoaded()
        {
            if (InitRequired)
            {
                InitGauge();
            }
            // CanEdit is not among the properties Refresh raises, so it is announced here when the
            // view loads.
            RaisePropertyChanged(nameof(CanEdit));
        }

        public virtual void OnUnloaded()
        {

        }

        public void Dispose()
        {
            // The flag makes a second call do nothing, for example when the finaliser runs after
            // DeleteGauge has already disposed.
            if (disposed == false)
            {
                _appController.NewDeviceLoaded -= Master_NewDeviceLoaded;
                GaugeBase.GaugePropertiesChanged -= GaugeBase_GaugePropertiesChanged;
                OnDispose();
                disposed = true;
            }
        }

        /// <summary>
        /// Called once from Dispose after both event handlers are removed; the subclasses shown
        /// null their runtime and configuration references here.
        /// </summary>
        public abstract void OnDispose();

        #endregion Functions
    }
}

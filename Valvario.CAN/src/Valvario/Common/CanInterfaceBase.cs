using System;
using System.Timers;
using Valvario.CAN;
using Valvario.Common.MVVM;
using Valvario.Common.Utils;

namespace Valvario.Common;

/// <summary>
/// Shared base for CAN hardware adapters. Derived classes supply Init, Connect, Disconnect and
/// SendCanMessage, and override OnHardwareScanInterval to do the actual hardware search while
/// scanning.
/// </summary>
public abstract class CanInterfaceBase : BindableBase, ICanInterface
{
	#region Events

	public event EventHandler<CanInterfaceEventArgs> InterfaceFound;
	public event EventHandler<CanInterfaceEventArgs> InterfaceLost;

	public event EventHandler<CanInterfaceEventArgs> InterfaceConnected;
	public event EventHandler<CanInterfaceEventArgs> InterfaceDisconnected;
	public event EventHandler<CanInterfaceEventArgs> ConfigChanged;
	public event EventHandler<CanInterfaceEventArgs> StatusChanged;
	public event EventHandler<CanInterfaceEventArgs> ErrorDetected;
	
	public event EventHandler<ICanData> NewCanMessageReceived;
	public event EventHandler<ICanData> NewCanMessageTransmitted;

	#endregion

	#region Private/protected

	/// <summary>
	/// Hardware scan timer. The constructor sets it to fire once after one second, and
	/// StartScanningForHardware switches it to repeat at the requested interval.
	/// </summary>
	protected readonly System.Timers.Timer pCanCheckTimer;

	/// <summary>
	/// This guy will be held in a pool for reuse by CAN tx and rx handling code, so that we don't need to re-allocate for every new comms message. For HW that doesn't support CAN-FD, plain Standard msg is good enough
	/// </summary>
	protected readonly ObjectPool<CanDataStd> pCanPoolStd;
	/// <summary>
	/// Both pools come from ObjectPool.GetInstance, so every adapter gets the same pool objects
	/// that CanDataStd.Rent and RentAndFill use.
	/// </summary>
	protected readonly ObjectPool<CanDataFd> pCanPoolFd;

	/// <summary>
	/// Override this one with real CAN hardware configuration
	/// </summary>
	protected CanInterfaceConfig pConfig;

	private IAppLoggerFactory _appLoggerFactory;
	protected CanInterfaceStatus pStatus;
	protected int pRxCount;
	protected int pTxCount;
	protected int pRxError;
	protected int pTxError;

	#endregion

	#region Properties

	internal IAppLoggerFactory Logger => _appLoggerFactory;

	public virtual CanInterfaceTypes InterfaceType => CanInterfaceTypes.None;

	public abstract bool SupportsCanFd { get; }

	public CanInterfaceConfig Config
	{
		get => pConfig;
		protected set => pConfig = value;
	}

	/// <summary>
	/// Current status of the Interface
	/// </summary>
	public virtual CanInterfaceStatus Status
	{
		get => pStatus;
		// SetProperty raises PropertyChanged, but it does not raise the StatusChanged event.
		// Derived classes must call RaiseStatusChanged themselves.
		set => SetProperty(ref pStatus, value);
	}

	/// <summary>
	/// Status of CAN drivers on the computer (if applicable)
	/// </summary>
	public virtual CanDriverStatus DriverStatus { get; protected set; }

	/// <summary>
	/// Returns true, if the Interface is operating, so that CAN Filter Masks, etc., can be re-programmed.
	/// </summary>
	public virtual bool CanSetHardware => Status >= CanInterfaceStatus.Connected;

	/// <summary>
	/// Gets or sets the CAN data rate mode.
	/// If the hardware doesn't support CanFD, then this property will instantly change back to CanSlow.
	/// If CanFD is supported, the calling code must check the <see cref="CanInterfaceBase.DataRateMode"/> property if it has changed.
	/// </summary>
	public virtual CanDataRateModes DataRateMode => SupportsCanFd ? pConfig.DataRateMode : CanDataRateModes.Normal;

	/// <summary>
	/// Gets or sets the actual CAN bit rate.
	/// </summary>
	public virtual CanBitRatesNominal BitRateNominal => pConfig.BitRateNominal;

	/// <summary>
	/// Gets or sets the actual CAN bit rate.
	/// </summary>
	public virtual CanBitRatesFast BitRateFast => pConfig.BitRateFast;

	/// <summary>
	/// Gets or sets the CAN device mode.
	/// </summary>
	public virtual CanDeviceModes DeviceMode { get; protected set; }

	/// <summary>
	/// Gets information whether the device is in silent mode or not on the CAN Bus
	/// </summary>
	public virtual bool IsSilent => pConfig.SilentOnBus;
	
	public int RxCount
	{
		get => pRxCount;
		protected set => SetProperty(ref pRxCount, value);
	}

	public int TxCount
	{
		get => pTxCount;
		protected set => SetProperty(ref pTxCount, value);
	}

	public int RxError
	{
		get => pRxError;
		protected set => SetProperty(ref pRxError, value);
	}

	public int TxError
	{
		get => pTxError;
		protected set => SetProperty(ref pTxError, value);
	}

	#endregion

	/// <summary>
	/// The timer is created here, so it is never null after construction. The null-conditional
	/// calls on it are only defensive.
	/// </summary>
	protected CanInterfaceBase()
	{
		pCanCheckTimer = new System.Timers.Timer();
		pCanCheckTimer.AutoReset = false;
		pCanCheckTimer.Interval = 1000;
		pCanCheckTimer.Elapsed += OnHardwareScanInterval;

		pConfig = new CanInterfaceConfig();

		pCanPoolStd = ObjectPool<CanDataStd>.GetInstance();
		pCanPoolFd = ObjectPool<CanDataFd>.GetInstance();
		
		// Each adapter pre-loads 32 more objects into the shared pools, so the pool size grows
		// with every adapter that is constructed.
		pCanPoolStd.Load(32);
		pCanPoolFd.Load(32);
	}

	#region Public functions

	public void SetAppLogger(IAppLoggerFactory appLoggerFactory)
	{
		_appLoggerFactory = appLoggerFactory;
	}

	public abstract bool Init();

	public abstract bool Connect(int channel = -1, bool useFd = false);

	public abstract bool Disconnect();

	public virtual void StartScanningForHardware(int interval = 1000)
	{
		// A scan is never started while the adapter is Active. This keeps the scan timer from
		// running alongside a live connection.
		if (Status == CanInterfaceStatus.Connected) return;
		
		// Scanning repeats on every interval until StopScanningForHardware is called. This differs
		// from the one-shot timer set up in the constructor.
		pCanCheckTimer.AutoReset = true;
		pCanCheckTimer.Interval = interval;
		pCanCheckTimer?.Start();

		Status = CanInterfaceStatus.Searching;
	}

	public virtual void StopScanningForHardware()
	{
		pCanCheckTimer?.Stop();

		// Only the Scanning status is dropped back to Idle. A status set by a derived class, such
		// as Operational, is left as it is.
		if (Status == CanInterfaceStatus.Searching) Status = CanInterfaceStatus.NoInterface;
	}

	public abstract bool SendCanMessage(ICanData message);

	/// <summary>
	/// Resets both Rx and Tx counts
	/// </summary>
	protected virtual void ResetCounters()
	{
		// The fields are written directly and the notifications are raised afterwards. RxError and
		// TxError are not reset here.
		pRxCount = 0;
		pTxCount = 0;
		
		RaisePropertyChanged(nameof(RxCount));
		RaisePropertyChanged(nameof(TxCount));
		Logger?.Log("CAN Counters Reset");
	}

	/// <summary>
	/// This timer fires only when no interfaces were found yet, and it will try to find one after a delay, periodically.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	protected virtual void OnHardwareScanInterval(object? sender, ElapsedEventArgs e)
	{
	}

	public virtual int CheckInterfaceIsAvailable() => 0;
	
	public virtual void Shutdown()
	{
		// Scanning is stopped before Disconnect, so a scan tick cannot run against an interface
		// that is being torn down.
		StopScanningForHardware();

		Disconnect();
	}

	/// <summary>
	/// The base implementation always rejects the config. Adapters that can apply settings must
	/// override this method.
	/// </summary>
	public virtual bool SetConfig(CanInterfaceConfig config)
	{
		return false;
	}
	#endregion

	#region Event raising
	
	protected void RaiseInterfaceConnected() => InterfaceConnected?.Invoke(this, new CanInterfaceEventArgs((this)));

	protected void RaiseInterfaceDisconnected() => InterfaceDisconnected?.Invoke(this, new CanInterfaceEventArgs((this)));

	protected void RaiseInterfaceFound() => InterfaceFound?.Invoke(this, new CanInterfaceEventArgs((this)));

	protected void RaiseInterfaceLost() => InterfaceLost?.Invoke(this, new CanInterfaceEventArgs((this)));

	protected void RaiseConfigChanged() => ConfigChanged?.Invoke(this, new CanInterfaceEventArgs(this));

	protected void RaiseStatusChanged() => StatusChanged?.Invoke(this, new CanInterfaceEventArgs(this));

	/// <summary>
	/// This guy could be called asynchronously when an rx interrupt occurs on the CAN bus.
	/// </summary>
	/// <param name="message"></param>
	protected void RaiseNewCanMessageReceived(ICanData message) => NewCanMessageReceived?.Invoke(this, message);
	
	protected void RaiseNewCanMessageTransmitted(ICanData message) => NewCanMessageTransmitted?.Invoke(this, message);

	protected void RaiseErrorDetected(string errorMessage) =>
		ErrorDetected?.Invoke(this, new CanInterfaceEventArgs(this){Message = errorMessage});

	#endregion
}

/// <summary>
/// Event payload that identifies the interface raising the event. For ErrorDetected it also carries
/// a message.
/// </summary>
public class CanInterfaceEventArgs : EventArgs
{
	public ICanInterface? CanInterface { get; set; }
	public string? Message { get; set; }

	public CanInterfaceEventArgs()
	{
	}

	public CanInterfaceEventArgs(ICanInterface canInterface)
	{
		this.CanInterface = canInterface;
	}
}

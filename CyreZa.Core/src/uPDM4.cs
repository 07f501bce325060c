/*
 * Drives one uPDM4 power module over CAN: it recognises the module's broadcast frames, sends
 * checksummed command frames and reads or writes calibration variables one frame at a time. Every
 * request frame sits at the base address plus a per-revision offset, and each reply is matched by
 * ID against the same base, so changing CanBaseAddress retargets all the listeners at once.
 * Connecting runs OpenDevice, then the firmware definition load, then ConnectComms, then
 * DownloadCalData. The download queue is drained one variable per request-and-reply cycle, after
 * which serial, boot code and update counter are requested and the status becomes Connected.
 * Variable writes are then sent only while Connected, with one write outstanding at a time.
 */
using System;
using System.Timers;
using Valvario.CAN;
using Valvario.Common;
using CyreZa.Core;
using static CyreZa.Core.Bootloader;
using CyreZa.Core.Languages;
using System.Threading;

namespace CyreZa.Core;

public abstract class uPDM4 : ValvarioDeviceBase
{
	// Enum used in indexing commands within the device
	protected enum Commands
	{
		/// <summary>
		/// Command codes go out in byte 0 of a command frame and come back in byte 0 of the reply,
		/// which is how OnCommandResponse picks a case; unnumbered members continue from the
		/// previous value, so StatisticsReset is 2 and SetSerialNumber is 5.
		/// </summary>
		FaultReset = 1,
		StatisticsReset,
		GetBootCodeVersion,
		GetSerialNumber,
		SetSerialNumber,

		Store = 40,
		GetUpdateCounter = 41,

		RebootDevice = 100,
		EnableBootloader,
		EnterBootloader,
		DisableBootloader,

		ResetToDefault = 200,
		CalibrateADC,
		Calibrate5V0,
		CalibrateSupply
	}

	#region Constants

	protected const byte VENDOR_ID_VALVARIO = 0xDE; // 222
	protected const byte DEVICE_ID_UPDM4 = 0x96; // 150

	/// <summary>
	/// Compared in DetectDevice against the time since the last message this device accepted, and
	/// used as the ID frame timeout once a download completes.
	/// </summary>
	protected const int DISCOVERY_TIMEOUT = 3000; // ms
	protected const int COMMAND_TIMEOUT = 1000; // ms

	/// <summary>
	/// Revision 1 modules sit at 0x1A0 plus multiples of 0x20; revision 2 modules sit at 0x4000
	/// plus multiples of 0x10. ReadDetectFrameRev1 and ReadDetectFrameRev2 use these to tell the
	/// two layouts apart by frame ID.
	/// </summary>
	public const int BASE_ADDRESS_DEFAULT_V1 = 0x1A0;
	public const int BASE_ADDRESS_SPACING_V1 = 0x20; // 32
	public const int BASE_ADDRESS_DEFAULT_V2 = 0x4000;
	public const int BASE_ADDRESS_SPACING_V2 = 0x10;

	protected const int COMMAND_REQUEST_FRAME_V0 = -3;
	protected const int CONFIG_READ_REQUEST_FRAME_V0 = -2;
	protected const int CONFIG_WRITE_REQUEST_FRAME_V0 = -1;

	/// <summary>
	/// Called from the base constructor through CanBaseAddress, so a derived implementation runs
	/// before its own constructor body and must not depend on state set there.
	/// </summary>
	public abstract int BaseAddressDefault { get; }
	public abstract int BaseAddressSpacing { get; }

	#endregion

	#region Variables

	/// <summary>
	/// Commands go out through this channel while config reads and writes go through Comms; it must
	/// be set, because OnNewCommsMessageReceived drops every message while it is null.
	/// </summary>
	protected CommsCAN _can;
	protected int _baseAddress;

	// Event listeners
	protected ICanMessage _idFrame;
	protected ICanMessage _rxConfigRead;
	protected ICanMessage _rxCommandResponce;
	protected ICanMessage _rxConfigWrite;

	#endregion

	#region Properties

	/// <summary>
	/// Default timeout to wait for a response from
	/// the device.
	/// </summary>
	public override int DiscoveryTimeout => DISCOVERY_TIMEOUT;

	/// <summary>
	/// Selects the frame type on outgoing command and config write frames.
	/// </summary>
	protected virtual bool UsesCanExtendedId { get; } = false;

	/// <summary>
	/// Each offset is added to the base address to form a frame ID, so one set of overrides defines
	/// the whole frame map for a revision.
	/// </summary>
	protected virtual int IdFrameOffset { get; }
	protected virtual int CommandResponseFrameOffset { get; }
	protected virtual int ConfigReadResponseFrameOffset { get; }
	protected virtual int ConfigWriteResponseFrameOffset { get; }
	protected virtual int CommandRequestFrameOffset { get; }
	protected virtual int ConfigReadRequestFrameOffset { get; }
	protected virtual int ConfigWriteRequestFrameOffset { get; }

	public virtual int CanBaseAddress
	{
		get
		{
			return _baseAddress;
		}
		set
		{
			// Every listener is rebuilt from the new base here; the constructor assigns the
			// address before SetupCanMessages runs, so the listeners can still be null on that
			// first assignment, hence the checks.
			_baseAddress = value.LimitTo_29Bit();

			if (_idFrame is not null)
			{
				_idFrame.ID = _baseAddress + IdFrameOffset;
			}

			if (_rxConfigRead is not null)
			{
				_rxConfigRead.ID = _baseAddress + ConfigReadResponseFrameOffset;
			}

			if (_rxCommandResponce is not null)
			{
				_rxCommandResponce.ID = _baseAddress + CommandResponseFrameOffset;
			}

			if (_rxConfigWrite is not null)
			{
				_rxConfigWrite.ID = _baseAddress + ConfigWriteResponseFrameOffset;
			}
			RaisePropertyChanged(nameof(Address));
			RaisePropertyChanged(nameof(BaseAddress));
		}
	}

	/// <summary>
	/// The address is shown in decimal, so a base of 0x4000 reads as "CAN: 16384".
	/// </summary>
	public override string Address => $"CAN: {CanBaseAddress}";
	public override int BaseAddress => CanBaseAddress;

	public override string FirmwareString
	{
		get 
		{
			// While disconnected the loaded definition's version is shown if there is one; in
			// every other case the version read from the device is used.
			if (!IsConnected && Firmware is not null)
			{
				return Firmware?.VersionString;
			}
			else // If connected
			{
				return _detectedFirmware.VersionString; 
			}
		}
	}

	/// <summary>
	/// Config frames carry a type byte and a two-byte ID before the data, and a write frame has
	/// room for four data bytes after them.
	/// </summary>
	public override int CommsHeaderSize => 3;
	public override int MaxCommsDataLength => 4;

	public override int ScriptMemorySize { get => 0; protected set { } } 

	#endregion

	/// <summary>
	/// Holds Environment.TickCount64, in milliseconds, at the last message this device claimed;
	/// DetectDevice measures silence against it.
	/// </summary>
	protected TimeSpan _lastCommsRxTime = TimeSpan.Zero;

	#region Constructors

	public uPDM4(int id, string name, string abbreviation, string rootPath, string fwExtension, int baseAddress = -1, int revision = 1) :
		base(id, name, abbreviation, DeviceTypes.uPDM4, ConnectionTypes.CAN, rootPath, fwExtension)
	{
		Revision = revision;

		// Any negative base address, including the default -1, selects the revision's default
		// base.
		if (baseAddress < 0)
		{
			CanBaseAddress = BaseAddressDefault;
		}
		else
		{
			CanBaseAddress = baseAddress;
		}

		SetupCanMessages(); // I know this is white box review unfriendly. 
							// This issue is related to CAN signals not defaulting to a base ID, nor
							// having the correct format (use extended).
	}

	#endregion

	/// <summary>
	/// Revision 2 is tested first because a valid revision 2 frame can also pass the revision 1
	/// test; for example an 8-byte frame at 0x4020 is a multiple of 0x20 as well. If its index or
	/// reserved byte fails the revision 2 checks, it still reaches the revision 1 test and returns
	/// a revision 1 signature. Non-CAN messages and frames that match neither test give null.
	/// </summary>
	public static IDeviceSignature DetectAdditionalSignatures(ICommsData message)
	{
		var msg = message as ICanData;

		if (msg is not null)
		{
			if (ReadDetectFrameRev2(msg))
			{
				var signature = Factory.CreateDeviceSignature(DeviceTypes.uPDM4, 2, msg.Id);
				return signature;
			}

			if (ReadDetectFrameRev1(msg))
			{
				var signature = Factory.CreateDeviceSignature(DeviceTypes.uPDM4, 1, msg.Id);
				return signature;
			}
		}

		return null;
	}

	public override bool DetectDevice()
	{
		if (IsConnected)
		{
			// A ping goes out only while connected; discovery itself is renewed by incoming
			// traffic in OnNewCommsMessageReceived, not here.
			CommunicationsManager.SendCanPingMessage(DeviceType, SerialNumber, 255);
		}

		var currentTime = TimeSpan.FromMilliseconds(Environment.TickCount64);
		var millisecondsSinceLastComms = currentTime.TotalMilliseconds - _lastCommsRxTime.TotalMilliseconds;

		// Discovery lapses after DiscoveryTimeout of silence: a last receive at tick 10,000 ms
		// checked at 13,500 ms gives 3,500 ms, which is above 3,000, so Discovered becomes false.
		if (Discovered && millisecondsSinceLastComms > DiscoveryTimeout)
		{
			Discovered = false;
		}

		return Discovered;
	}

	#region CAN Message Receivers

	protected static bool ReadDetectFrameRev1(ICanData msg)
	{
		// IDs below 0x4000 are always checked further; IDs at or above it must fall on a 0x20
		// boundary. Only bytes 0 and 1 are read, as vendor then device ID.
		if (msg.Id >= BASE_ADDRESS_DEFAULT_V2 && ((msg.Id % BASE_ADDRESS_SPACING_V1) != 0))
		{
			return false;
		}

		byte vendorId = msg.Bytes[0];
		byte deviceId = msg.Bytes[1];

		if (vendorId == VENDOR_ID_VALVARIO && deviceId == DEVICE_ID_UPDM4)
		{
			return true;
		}

		return false;
	}

	private static bool ReadDetectFrameRev2(ICanData msg)
	{
		// A bootloader hello counts as a revision 2 frame without the vendor, index and reserved
		// checks below.
		if (IsBootloaderHelloMessage(msg))
		{
			return true;
		}

		// A revision 2 ID frame is at least 8 bytes long, sits at or above 0x4000 and falls on a
		// 0x10 boundary.
		if (msg.Id < BASE_ADDRESS_DEFAULT_V2 || msg.Length < 8)
		{
			return false;
		}

		if (msg.Id % BASE_ADDRESS_SPACING_V2 > 0)
		{
			return false;
		}

		byte vendorId = msg.Bytes[0];
		byte deviceId = msg.Bytes[1];
		byte reserved = msg.Bytes[7];

		if (reserved == 0 && vendorId == VENDOR_ID_VALVARIO && deviceId == DEVICE_ID_UPDM4)
		{
			// Read the device index into its expected baseAddress location. Do not attempt to read BaseAddress values
			// as tcu is improperly populating this field.
			int deviceIndex = msg.Bytes.ToUInt16(2);

			// The frame ID and the index read from bytes 2 and 3 must agree: ID 0x4030 gives
			// (0x4030 - 0x4000) / 0x10 = 3, so the frame is accepted only if its index is 3.
			if (((msg.Id - BASE_ADDRESS_DEFAULT_V2) / BASE_ADDRESS_SPACING_V2) == deviceIndex)
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// A hello frame is exactly 5 bytes and has device ID then vendor ID, the reverse order of the
	/// ID frames, followed by a 16-bit magic value read from bytes 3 and 4.
	/// </summary>
	private static bool IsBootloaderHelloMessage(ICanData msg)
	{
		if (msg.Id < BASE_ADDRESS_DEFAULT_V2 || msg.Length != 5)
		{
			return false;
		}

		if (msg.Bytes[0] != DEVICE_ID_UPDM4)
		{
			return false;
		}

		if (msg.Bytes[1] != VENDOR_ID_VALVARIO)
		{
			return false;
		}

		ushort magic = BitConverter.ToUInt16(msg.Bytes, 3);
		if (magic != 0xDEC5)
		{
			return false;
		}

		return true;
	}

	#endregion

	#region Device Controls


	public override void RequestUpdateCounter()
	{
		// Revisions of firmware with major version below 2 are never asked for the counter.
		if (Firmware.Version.Major < 2)
		{
			return;
		}

		SendCommand(Commands.GetUpdateCounter, null);
	}

	protected override void OnUpdateCounterError()
	{
		Factory.Logger.Log($"Device data mismatch detected!", LogLevel.Error);
	}

	protected virtual void OnCommandResponse(object sender, ICommsData msg)
	{
		// Any reply disarms the command timeout, the same zero setting used after every answered
		// request, before the ID and length checks are made.
		_rxCommandResponce.SetTimeout(0, false);
		// A reply is decoded only if it comes on this device's response ID and carries at least
		// the code byte plus the longest payload read below.
		if (msg.Id == BaseAddress + CommandResponseFrameOffset && msg.Length >= 6)
		{
			var index = (int)msg.Bytes[0];

			switch (index)
			{
				case (int)Commands.GetBootCodeVersion:
					_detectedBootcode = msg.Bytes[1];
					string bootCodeMessage = StringsGeneral.BootcodeVersion + ": " + BootCodeString;
					RaiseDeviceMessageEvent(bootCodeMessage);
					break;
				case (int)Commands.GetSerialNumber:
				case (int)Commands.SetSerialNumber:
					uint serial = BitConverter.ToUInt32(msg.Bytes, 1);

					if (index == (int)Commands.SetSerialNumber)
					{
						OnSerialNumberSet(serial);
					}
					else
					{
						OnSerialNumberReceived(serial);
					}
					break;
				case (int)Commands.Store:
					// Byte 1 decides the outcome: zero reports a failed store and any other value
					// a completed one.
					bool success = BitConverter.ToBoolean(msg.Bytes, 1);
					if (success)
					{
						OnStoreComplete();
					}
					else
					{
						OnStoreFailed();
					}
					break;
				case (int)Commands.GetUpdateCounter:
					uint updateCounter = BitConverter.ToUInt32(msg.Bytes, 1);
					string message = $"Update Count: {updateCounter}";
					Factory.Logger.Log(message, LogLevel.Debug);
					// The stored counter is later incremented locally by OnVariableUpdated for
					// every confirmed write.
					_updateCounter = updateCounter;
					break;
				case (int)Commands.CalibrateADC:
				case (int)Commands.Calibrate5V0:
				case (int)Commands.CalibrateSupply:
					if (index == (int)Commands.CalibrateADC)
					{
						short offset = BitConverter.ToInt16(msg.Bytes, 1);
						string text = $"Calibrated ADC. New Offset: {offset}";
						Factory.Logger.Log(text, LogLevel.Success);
						RaiseDeviceMessageEvent(text);
					}
					else if (index == (int)Commands.Calibrate5V0)
					{
						short newBandgap = BitConverter.ToInt16(msg.Bytes, 1);
						string text = $"Calibrated 5V0. New Bandgap value: {newBandgap}";
						Factory.Logger.Log(text, LogLevel.Informative);
						RaiseDeviceMessageEvent(text);
					}
					else
					{
						short newOffset = BitConverter.ToInt16(msg.Bytes, 1);
						string text = $"Calibrated Supply. New Offset: {newOffset}.";
						Factory.Logger.Log(text, LogLevel.Success);
						RaiseDeviceMessageEvent(text);
					}
					break;
				case (int)Commands.ResetToDefault:
					string text2 = "Device reset to default config.";
					Factory.Logger.Log(text2, LogLevel.Success);
					RaiseDeviceMessageEvent(text2);
					break;
				default:
					break;
			}
		}
	}

	protected virtual void OnIdFrameMessageTimedOut(object sender, CommsMessageEventArgs e)
	{
	}

	#endregion

	#region Bootloader Functions

	public override void EnableBootloader()
	{
		if (Bootloader is not null)
		{
			// The bootloader is told to expect entry, with a 5000 value, before the command is
			// sent, so it is ready when the device restarts into it.
			Bootloader.RequestEntry(5000);
			SendCommand(Commands.EnterBootloader);
		}
	}

	public override void DisableBootloader()
	{
		// No response, will reboot device in default operational mode
		SendCommand(Commands.DisableBootloader);
	}

	public override void UpdateFirmware(string filePathToUpload)
	{
		// The firmware is uploaded here only if the bootloader had already entered on its own at
		// call time; otherwise the call requests entry, waits 100 ms and initialises the
		// bootloader without uploading.
		bool isInBootMode = this.Bootloader.Status == BootloaderStatus.EnteredUnprompted;

		if (!isInBootMode)
		{
			EnableBootloader();
			Thread.Sleep(100);
		}

		bool bootloaderReady = this.Bootloader.InitialiseBootloader(filePathToUpload);

		if (isInBootMode && bootloaderReady)
		{
			this.Bootloader.UploadFirmware(filePathToUpload);
		}
	}

	#endregion

	#region M-CAN Comms

	public override void RequestBootCodeVersion()
	{
		SendCommand(Commands.GetBootCodeVersion);
	}

	public override void RebootDevice()
	{
		SendCommand(Commands.RebootDevice);
	}

	/// <summary>
	/// Sends a command-type CAN message to the device
	/// while automatically calculating the checksum.
	/// </summary>
	/// <param name="command"></param>
	/// <param name="data"></param>
	protected virtual void SendCommand(Commands command, byte[] data = null)
	{
		// The message comes from a pool and is returned right after sending, so it must not be
		// kept or read after Return.
		var msg = CanDataStd.Rent();
		msg.Direction = MessageDirections.Transmit;
		msg.Type = UsesCanExtendedId ? CanMessageTypeFlags.CanMsgExtended : CanMessageTypeFlags.CanMsgStandard;
		msg.Dlc = 8;
		msg.Id = BaseAddress + CommandRequestFrameOffset;

		msg.Bytes[0] = (byte)command;

		if (data is not null)
		{
			// At most 5 data bytes are copied, into frame bytes 1 to 5, leaving bytes 6 and 7 for
			// the checksum.
			for (int i = 0; i < data.Length.LimitToRange(1, 5); i++)
			{
				msg.Bytes[i + 1] = data[i];
			}
		}

		// The checksum is the sum of bytes 0 to 5 plus one, stored as its two low bytes in
		// BitConverter's order; a Store command (40) with zero bytes 1 to 5 gives 41, which is
		// written as 0x29 then 0x00 on a little-endian host.
		int checksum = 0;

		for (int i = 0; i < 6; i++)
		{
			checksum += msg.Bytes[i];
		}

		checksum++;

		byte[] checksumBytes = BitConverter.GetBytes(checksum);
		msg.Bytes[6] = checksumBytes[0];
		msg.Bytes[7] = checksumBytes[1];

		_can.SendMessage(msg);
		CanDataStd.Return(msg);

		// EnterBootloader gets no reply timeout, since the device restarts into the bootloader
		// instead of answering; every other command arms a 1000 ms timeout.
		if (command == Commands.EnterBootloader)
		{
			_rxCommandResponce.SetTimeout(0, false);
		}
		else
		{
			_rxCommandResponce.SetTimeout(COMMAND_TIMEOUT, false);
		}
	}

	#endregion

	#region ValvarioDevice Functions

	protected override void OpenDevice()
	{
		// An invalid detected firmware version stops the connect sequence here, so no definition
		// is loaded and no download starts.
		if (!FirmwareVersionIsValid(_detectedFirmware))
		{
			RaiseDeviceMessageEvent(StringsGeneral.DeviceDetectedFirmwareInvalid);
			Factory.Logger.Log(StringsGeneral.DeviceDetectedFirmwareInvalid, LogLevel.Error);
			return;
		}

		LoadFirmwareDefinition(_detectedFirmware.Major, _detectedFirmware.Minor);
	}

	protected override void CloseDevice()
	{
		DisconnectComms();
	}

	protected override void OnFirmwareDefinitionLoaded(bool loadedOk)
	{
		base.OnFirmwareDefinitionLoaded(loadedOk);

		// ConnectComms returns true on every call, so the calibration download follows each
		// definition load.
		if (ConnectComms())
		{
			DownloadCalData();
		}
	}

	#endregion

	#region Cal Download

	protected override bool ConnectComms()
	{
		Comms.ConnectToDevice(2000);

		return true;
	}

	public override bool OnNewCommsMessageReceived(ICommsData message)
	{
		// Only IDs in the device's own window are handled: a base of 0x4020 with spacing 0x10
		// accepts 0x4020 up to 0x402F.
		if (message.Id < BaseAddress || message.Id >= BaseAddress + BaseAddressSpacing)
		{
			// Message does not belong to this device, ignore it.
			return false;
		}

		if (_can is null)
		{
			return false;
		}

		// The runtimes and the CAN listeners both see every message in the window, because the
		// compound assignment evaluates the right side even when received is already true.
		bool received = Firmware?.Runtimes?.OnNewCanDataReceived(message) ?? false;
		received |= _can.OnNewMessageReceived(message);

		if (received)
		{
			_lastCommsRxTime = TimeSpan.FromMilliseconds(Environment.TickCount64);
		}

		
		// The bootloader gets the message when nothing else claimed it, or when the device has not
		// been discovered, for example while it sits in the bootloader.
		if (!received || !Discovered) // to manage cross messages received from script
		{
			received |= this.Bootloader.OnNewCommsMessageReceived(message);
		}

		return received;
	}

	protected virtual void OnConfigWriteMessageTimedOut(object sender, CommsMessageEventArgs e)
	{
		Factory.Logger.Log($"No response from variable update request: "
			+ $"<{_variableBeingUpdated?.VariableType}> {_variableBeingUpdated?.ID}", LogLevel.Verbose);
	}

	protected virtual void OnConfigWriteResponce(object sender, ICommsData message)
	{
		// The write timeout is disarmed on any reply, even one on another ID; the reply is then
		// turned into a packet with offset zero and four data bytes from byte 3, which
		// OnVariableUpdated matches against the pending write.
		_rxConfigWrite.SetTimeout(0, false);
		if (message.Id == BaseAddress + ConfigWriteResponseFrameOffset)
		{
			var type = (int)message.Bytes[0];
			var id = (int)BitConverter.ToUInt16(message.Bytes, 1);
			int offset = 0;
			byte[] data = new byte[4];
			Array.Copy(message.Bytes, 3, data, 0, 4);

			var packet = new VariableDataPacket(type, id, offset, data);

			OnVariableUpdated(packet);
		}
	}

	protected virtual void OnCommandResponceTimeout(object sender, CommsMessageEventArgs e)
	{
		Factory.Logger.Log($"CAN command response timed out.", LogLevel.Warning);
	}

	protected virtual void OnConfigReadResponce(object sender, ICommsData message)
	{
		// Prevent responding to other device queries. 
		if (Firmware is null)
		{
			return;
		}

		// Each reply re-arms a 100 ms timeout; if it expires while the queue still holds
		// variables, the head variable is requested again.
		_rxConfigRead.SetTimeout(100, true);
		if (message.Id == BaseAddress + ConfigReadResponseFrameOffset)
		{
			// Read reply layout: byte 0 is the variable type, bytes 1 and 2 the ID, bytes 3 to 7
			// up to five data bytes.
			var type = (int)message.Bytes[0];
			var id = (int)BitConverter.ToUInt16(message.Bytes, 1);
			byte[] data = new byte[5];
			Array.Copy(message.Bytes, 3, data, 0, 5);

			OnVariableDataReceived(type, id, data);
		}
	}
	protected virtual void OnConfigReadResponceTimeout(object sender, CommsMessageEventArgs e)
	{
		// This retry path increments the shared retry count but does not test it; only
		// OnCalDataDownloadTimedOut stops after three.
		if (!_downloadQueue.IsEmpty)
		{
			_downloadRetryCount++;
			RequestNextVariable();
		}
	}

	protected virtual void OnVariableDataReceived(int rawType, int id, byte[] data)
	{
		if (((IVariablesHolder)pFirmware)?.Variables is null)
		{
			// No firmware file loaded, do nothing with this data.
			return;
		}

		var type = (VariableTypes)rawType;
		IVariable receivedVariable = null;


		// An empty queue means no download is running, so replies are only logged.
		if (_downloadQueue.IsEmpty)
		{
			// receiving data from device without instruction. probably script variable.
			Factory.Logger.Log($"Device pushed variable update: Type={type} ID={id}", LogLevel.Verbose);
			return;
		}

		if (_downloadQueue.TryPeek(out var next))
		{
			// Only the head of the queue is accepted; for an array variable FindID checks the
			// element ID. For example, a base ID of 100 with NextIDForTransfer 3 is expected as
			// element ID 103.
			if (!next.FindID(id) || next.DataType != type)
			{
				Factory.Logger.Log($"Out of order data received: "
				+ $"Expecting <{next.DataType}>{next.ID + (next.NextIDForTransfer >= 0 ? next.NextIDForTransfer : 0)}, "
				+ $"Got <{type}>{id}", LogLevel.Verbose);
			}
			else
			{
				receivedVariable = next;
			}
		}

		if (receivedVariable is not null
		&& receivedVariable.FindID(id)
		&& receivedVariable.DataType == type)
		{
			if (receivedVariable.DownloadRequired)
			{
				var dataStatus = receivedVariable.ReadFromBuffer(data, id);

				// Results ordered below Error count as progress and restart the activity timer;
				// only Ok removes the variable, so a partly read array stays at the head and its
				// next element is requested.
				if (dataStatus < DataTransferResult.Error)
				{
					_downloadTimer?.Stop();
					_downloadTimer?.Start();

					if (dataStatus == DataTransferResult.Ok && _downloadQueue.TryDequeue(out IVariable variable))
					{
						Factory.Logger.Log($"Downloaded variable <{receivedVariable.DataType}>{receivedVariable.ID}: {receivedVariable.Label}", LogLevel.Verbose);
					}
				}
			}
		}
		else if (rawType == 0xFF && id == 0xFFFD)
		{
			_downloadTimer?.Stop();
			_downloadTimer?.Start();

			if (_downloadQueue.TryDequeue(out IVariable badVariable))
			{
				badVariable.DownloadRequired = false;
				badVariable.HasData = false;

				Factory.Logger.Log($"Variable ID: {badVariable.ID} not found on device.", LogLevel.Informative);
			}
		}
		else
		{
			// Return without updating progress if this data response isn't what we requested.
			return;
		}

		// Progress counts finished variables: 50 queued with 20 left shows 30 of 50.
		_progressDialog?.UpdateProgress(_downloadCount - _downloadQueue.Count, _downloadCount);
		RequestNextVariable();
	}

	protected override void OnCalDataDownloadTimedOut(object sender, ElapsedEventArgs e)
	{
		// Three timer expiries are allowed before the download is failed, counted together with
		// the retries made by the read reply timeout.
		if (_downloadRetryCount < 3)
		{
			_downloadRetryCount++;
			RequestNextVariable();
		}
		else // activity timeout expired and retries have been exausted 
		{
			base.OnCalDataDownloadTimedOut(sender, e);
		}
	}

	protected override bool DisconnectComms()
	{
		Comms.DisconnectFromDevice();
		return true;
	}

	public override void DownloadCalData()
	{

		if (pFirmware is null)
		{
			return;
		}
		if (((IVariablesHolder)pFirmware).Variables is null)
		{
			return;
		}

		if (((IVariablesHolder)pFirmware).Variables.Count < 1)
		{
			//There must not be any variables. No sense in executing the rest of the function.
			return;
		}

		// The ID frame timeout is disarmed for the whole download and set back to
		// DISCOVERY_TIMEOUT in OnCalDataDownloaded.
		_idFrame.SetTimeout(0, false);

		if (_progressDialog is not null)
		{
			// The handler is removed from any earlier dialog so a cancel from it cannot fail this
			// new download.
			_progressDialog.Cancelled -= OnDownloadCancelled;
		}

		// The dialog is created and shown on the dispatcher and the call waits, so _progressDialog
		// is set before the handler is attached below.
		Factory.RunDispatcherActionAndWait(() =>
		{
			_progressDialog = Factory.Dialogs.CreateProgressDialog(StringsGeneral.ProgDownloadingFromDevice);
			_progressDialog.CloseOnComplete = true;
			_progressDialog.Show();
			_progressDialog.UpdateProgress(0);
		});

		_progressDialog.Cancelled += OnDownloadCancelled;

		Factory.AppController.UndoManager?.Suspend();

		_downloadQueue.Clear();

		// Every variable in the definition is queued and flagged for download; the queue size is
		// the total for progress reporting.
		foreach (var variable in ((IVariablesHolder)pFirmware).Variables)
		{
			variable.DownloadRequired = true;
			_downloadQueue.Enqueue(variable);
		}

		_downloadCount = _downloadQueue.Count;
		_currentVariableDownloadID = -1;
		_downloadRetryCount = 0;
		_downloadTimer?.Start();
		Comms.ConnectionStatus = ConnectionStatuses.Downloading;

		RequestNextVariable();
	}
	private void OnDownloadCancelled(object sender, IProgressDialog e)
	{
		OnCalDataDownloadFailed($"Download Cancelled");

		Factory.Files.CloseCalFile();
	}

	protected virtual void RequestNextVariable()
	{
		if (_progressDialog?.IsCancelRequested ?? false)
		{
			OnCalDataDownloadFailed();
			return;
		}

		if (_downloadQueue.IsEmpty)
		{
			_rxConfigRead.SetTimeout(0, false);
			OnCalDataDownloaded();
			return;
		}

		// The queue was just found non-empty, so a failed peek is reported as a download failure
		// rather than as completion.
		if (!_downloadQueue.TryPeek(out IVariable variable))
		{
			OnCalDataDownloadFailed("Failed to read download queue.");
			return;
		}

		variable.DownloadRequired = true;

		// Get the first ID for the next variable
		_currentVariableDownloadID = variable.ID;

		// If there is arrary, modify the ID according to the index.
		if (variable.NextIDForTransfer >= 0)
		{
			_currentVariableDownloadID += variable.NextIDForTransfer;
		}

		// Read request layout: byte 0 the variable type, bytes 1 and 2 the ID as UInt16, in a
		// 4-byte frame.
		var msg = CanDataStd.Rent(BaseAddress + ConfigReadRequestFrameOffset, 4);
		msg.Bytes[0] = (byte)variable.DataType;

		ByteConverter.WriteValueToBuffer(DataTypes.UInt16, msg.Bytes, 1, (ushort)_currentVariableDownloadID);

		_rxConfigRead.SetTimeout(0, false);
		Comms.SendMessage(msg);
		CanDataStd.Return(msg);
	}

	public override void OnCalDataDownloaded()
	{
		_idFrame.SetTimeout(DISCOVERY_TIMEOUT, false);
		_rxConfigRead.SetTimeout(0, false);
		base.OnCalDataDownloaded();

		// The definition supplies major and minor, the device supplies revision and build, so the
		// shown version mixes both sources.
		Firmware.Version = new VersionInfo(Firmware.Version.Major, Firmware.Version.Minor, 
			_detectedFirmware.Revision, _detectedFirmware.Build);

		// These three requests follow the download; their replies arrive through
		// OnCommandResponse.
		RequestSerialNumber();
		RequestBootCodeVersion();
		RequestUpdateCounter();

		Comms.ConnectionStatus = ConnectionStatuses.Connected;
	}

	protected override void OnCalDataDownloadFailed(string message = null)
	{
		_rxConfigRead.SetTimeout(0, false);
		base.OnCalDataDownloadFailed(message);
	}

	#endregion

	#region Device Controls

	public override void RequestSerialNumber()
	{
		SendCommand(Commands.GetSerialNumber);
	}

	protected virtual void OnSerialNumberSet(uint serial)
	{
		SerialNumber = serial;
		string message = $"Serial Number Set: {SerialNumber}.";
		Factory.Logger.Log(message, LogLevel.Success);
		RaiseDeviceMessageEvent(message);
	}

	protected virtual void OnSerialNumberReceived(uint serial)
	{
		SerialNumber = serial;
		Factory.Logger.Log($"{Name} #{SerialNumber}", LogLevel.Debug); // As Requested
		RaiseDeviceMessageEvent($"Device Serial: {Name} #{SerialNumber}");
	}

	public override void SetSerialNumber(uint newSerial)
	{
		if (Discovered)
		{
			// Data bytes 0 to 3 hold the serial and byte 4 repeats the command code, so the frame
			// carries the code in both byte 0 and byte 5. Nothing is sent unless the device is
			// discovered.
			byte[] data = new byte[5];
			Array.Copy(BitConverter.GetBytes(newSerial), 0, data, 0, 4);
			data[4] = (byte)Commands.SetSerialNumber;
			SendCommand(Commands.SetSerialNumber, data);
		}
	}

	public override void Calibrate(CalibrationTypes calType, int value)
	{
		var data = new byte[2];

		switch (calType)
		{
			case CalibrationTypes.CalADC:
				// The value is cut to 16 bits before sending: 70000 becomes 4464, and -1 is sent
				// as 0xFF 0xFF.
				Array.Copy(BitConverter.GetBytes((short)value), 0, data, 0, 2);
				SendCommand(Commands.CalibrateADC, data);
				break;

			case CalibrationTypes.Cal5V0Int:
				Array.Copy(BitConverter.GetBytes((short)value), 0, data, 0, 2);
				SendCommand(Commands.Calibrate5V0, data);
				break;

			case CalibrationTypes.CalSupply:
				Array.Copy(BitConverter.GetBytes((short)value), 0, data, 0, 2);
				SendCommand(Commands.CalibrateSupply, data);
				break;

			default:
				break;
		}
	}

	public override void ResetToDefault()
	{
		// Five zero bytes fill frame bytes 1 to 5, so the checksum covers only the command code.
		var data = new byte[5];
		SendCommand(Commands.ResetToDefault, data);
	}

	public override void ClearErrorCodes()
	{
		SendCommand(Commands.FaultReset);
	}

	public override void StageVariableForUpdate(VariableDataPacket dataPacket)
	{
		// Staging is accepted at Connected or above, but SendVariableUpdates sends only at exactly
		// Connected.
		if (Comms.ConnectionStatus >= ConnectionStatuses.Connected)
		{
			Factory.Logger.Log($"Staging Variable for update >> " +
				$"{dataPacket.DataType}: {dataPacket.ID}: {dataPacket.DataOffset}", LogLevel.Verbose);

			UpdateQueue.Enqueue(dataPacket);
			Factory.Logger.Log("Updating Device Variable(s)", LogLevel.Verbose);
			SendVariableUpdates();
		}
	}

	protected override void SendVariableUpdates()
	{
		if (Comms.ConnectionStatus != ConnectionStatuses.Connected)
		{
			return;
		}

		// Only one write is outstanding at a time; the next packet is taken only after
		// OnVariableUpdated clears the current one.
		if (_variableBeingUpdated is null)
		{
			_variableBeingUpdated = GetNextVariableForUpdate();
		}

		var dataPacket = _variableBeingUpdated;

		if (dataPacket != null)
		{
			var bytes = new byte[8];
			bytes[0] = (byte)dataPacket.DataType;
			// The ID sent is the variable ID plus the data offset, cut to 16 bits: ID 200 with
			// offset 2 goes out as 202.
			int id = dataPacket.ID + dataPacket.DataOffset;
			BitConverter.GetBytes((ushort)id).CopyTo(bytes, 1);
			// Data must be at most 5 bytes long, because CopyTo throws if it does not fit between
			// byte 3 and the end of the 8-byte frame.
			dataPacket.Data.CopyTo(bytes, 3);
			if (dataPacket.Data.Length >= 5)
			{
				bytes[7] = dataPacket.Data[4];
			}
			else
			{
				bytes[7] = 0;
			}

			var msg = CanDataStd.RentAndFill(BaseAddress + ConfigWriteRequestFrameOffset, 8, bytes, UsesCanExtendedId);

			_rxConfigWrite.SetTimeout(500, false);
			Comms.SendMessage(msg);
			CanDataStd.Return(msg);
		}
	}

	public override void UploadAllVariables()
	{
		base.UploadAllVariables();
	}

	protected virtual void OnVariableUpdated(VariableDataPacket dataPacket)
	{
		// A reply that does not match the pending write is ignored, and its timeout stays disarmed
		// from OnConfigWriteResponce.
		if (_variableBeingUpdated is not null && _variableBeingUpdated.IsMatch(dataPacket))
		{
			_rxConfigWrite.SetTimeout(0, false);
			var variable = ((IVariablesHolder)pFirmware)?.FindVariableByID(dataPacket.ID);

			if (variable is not null)
			{
				variable.UploadPending = false;
			}

			// A confirmed write marks the device as needing a Store and counts towards the local
			// update counter before the next staged write is sent.
			StoreRequired = true;
			_updateCounter++;
			_variableBeingUpdated = null;
			SendVariableUpdates();
		}
	}

	public override void Store()
	{
		base.Store();
		SendCommand(Commands.Store);
	}

	protected override void OnStoreComplete()
	{
		base.OnStoreComplete();
	}

	#endregion

	#region Abstract Class Implementation

	/// <summary>
	/// Must create _idFrame, _rxConfigRead, _rxCommandResponce and _rxConfigWrite; methods such as
	/// SendCommand, DownloadCalData and RequestNextVariable use them without null checks.
	/// </summary>
	protected abstract void SetupCanMessages();

	protected abstract void OnIdFrameDataReceived(object sender, ICommsData message);

	protected override void OnDispose()
	{
	}

	#endregion
}

/*
 * Pooled CAN payload containers. CanDataBase holds the ID, type flags, direction, timestamp and
 * length shared by classic and FD messages. CanDataStd (8 bytes) and CanDataFd (64 bytes) add the
 * byte buffer and their own DLC range. Instances are rented from a per-type ObjectPool, filled,
 * handed to an ICanInterface and returned; OnReturned resets each one so the next renter starts
 * from a cleared message.
 */
using Valvario.Common;
using Valvario.Common.Utils;
using System;

namespace Valvario.CAN;

public abstract class CanDataBase
{
	protected int _length;
	protected int _id;

	public abstract byte Dlc { get; set; }

	public ConnectionTypes CommsType => ConnectionTypes.CAN;

	public int Id
	{
		get => _id;
		set
		{
			_id = value;
			// The extended flag is only ever added here, never cleared. Lowering the ID afterwards
			// therefore leaves the message marked extended until Type itself is reset.
			if (_id > CANDefs.CAN_MAX_11BITS) Type |= CanMessageTypeFlags.CanMsgExtended;
		}
	}
	public CanMessageTypeFlags Type { get; set; }
	public MessageDirections Direction { get; set; }
	public virtual bool IsFd => false;
	public int Length
	{
		get => _length;
		set
		{
			// Length is clamped to 0..64 before the DLC is derived. The subclass Dlc setter then
			// recomputes _length from that DLC, so the stored length follows the DLC, not the raw
			// value.
			_length = value.LimitToRange(0, 64);
			Dlc = (byte)CANTools.GetDLCFromLength(_length);
		}
	}
	public TimeSpan TimeStamp { get; set; }

	public virtual void OnRented()
	{
	}

	public virtual void OnReturned()
	{
		// Id is reset before Type, so the Type assignment clears any extended flag. Setting Dlc to
		// 0 also zeroes the length through the subclass setter.
		Id = 0;
		Type = CanMessageTypeFlags.CanMsgStandard;
		Dlc = 0;
		TimeStamp = TimeSpan.Zero;
		Direction = MessageDirections.Receive;
	}
}

public class CanDataStd : CanDataBase, ICanData
{
	private byte _dlc = 0;

	public byte[] Bytes { get; set; } = new byte[8];

	public override byte Dlc
	{
		get => _dlc;
		set
		{
			_dlc = value.LimitToRange(0, 8);
			_length = CANTools.GetLengthFromDLC(this._dlc);
		}
	}
	public override void OnReturned()
	{
		base.OnReturned();
		Bytes.Fill(0);
	}

	public static bool SendFrame(ICanInterface canHw, int id, int dlc, byte[] data, bool extId = false)
	{
		// The message goes back to the pool as soon as SendCanMessage returns, so the interface
		// must not keep the reference. A true result means a message was rented; the send result
		// itself is ignored, and a null canHw still returns true.
		var canMsg = RentAndFill(id, dlc, data, extId);
		if (canMsg != null)
		{
			canHw?.SendCanMessage(canMsg);
			Return(canMsg);
			return true;
		}

		return false;
	}


	public static CanDataStd? Rent()
	{
		var pool = ObjectPool<CanDataStd>.GetInstance();
		if (pool?.Rent(out var message, true) == true)
			return message;

		return null;
	}

	public static CanDataStd? Rent(int id, int dlc)
	{
		var msg = Rent();
		if (msg != null)
		{
			msg.Id = id;
			msg.Dlc = (byte)dlc;
			// Unlike RentAndFill, this overwrites Type outright instead of OR-ing a flag into it.
			// Direction is left as the pool reset it.
			msg.Type = id > CANDefs.CAN_MAX_11BITS ? CanMessageTypeFlags.CanMsgExtended : CanMessageTypeFlags.CanMsgStandard;

			return msg;
		}

		return null;
	}

	public static CanDataStd? RentAndFill(int id, int dlc, byte[] data, bool extId = false)
	{
		var pool = ObjectPool<CanDataStd>.GetInstance();
		if (pool?.Rent(out var message, true) == true)
		{
			message.Id = id;
			message.Dlc = (byte)dlc;
			message.Direction = MessageDirections.Transmit;
			if (extId) message.Type |= CanMessageTypeFlags.CanMsgExtended;

			// Exactly the DLC-derived length is copied, so data must hold at least that many
			// bytes; otherwise Array.Copy throws.
			Array.Copy(data, message.Bytes, message.Length);

			return message;
		}

		return null;
	}

	public static void Return(CanDataStd msg)
	{
		var pool = ObjectPool<CanDataStd>.GetInstance();
		pool?.Return(msg);
	}
}

public class CanDataFd : CanDataBase, ICanData
{
	public byte[] Bytes { get; set; } = new byte[64];

	private byte _dlc = 0;

	public override byte Dlc
	{
		get => _dlc;
		set
		{
			_dlc = value.LimitToRange(0, 15);
			_length = CANTools.GetLengthFromDLC(this._dlc);
		}
	}

	public override bool IsFd => true;

	public CanDataFd()
	{
		// New FD messages start with the FD flag. OnReturned adds it back after the base reset
		// sets Type to standard, so pooled FD messages keep it.
		this.Type |= CanMessageTypeFlags.CanMsgFlexibleDataRate;
	}

	public override void OnReturned()
	{
		base.OnReturned();
		Type |= CanMessageTypeFlags.CanMsgFlexibleDataRate;
		Bytes.Fill(0);
	}

	public static bool SendFrame(ICanInterface canHw, int id, int dlc, byte[] data, bool extId = false)
	{
		var canMsg = RentAndFill(id, dlc, data, extId);
		if (canMsg != null)
		{
			canHw?.SendCanMessage(canMsg);
			Return(canMsg);
			return true;
		}

		return false;
	}

	public static CanDataFd? RentAndFill(int id, int dlc, byte[] data, bool extId = false)
	{
		ObjectPool<CanDataFd> pool = ObjectPool<CanDataFd>.GetInstance();
		if (pool?.Rent(out var message, true) == true)
		{
			message.Id = id;
			message.Dlc = (byte)dlc;
			message.Direction = MessageDirections.Transmit;
			if (extId) message.Type |= CanMessageTypeFlags.CanMsgExtended;
			Array.Copy(data, message.Bytes, message.Length);
			return message;
		}

		return null;
	}

	public static void Return(CanDataFd msg)
	{
		var pool = ObjectPool<CanDataFd>.GetInstance();
		pool?.Return(msg);
	}
}

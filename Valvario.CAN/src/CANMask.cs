/*
 * Holds one acceptance mask as a value of up to 29 bits and notifies bound views when it changes.
 * The Set methods build the mask by OR-ing identifiers together. Every write goes through the Mask
 * setter, so DeviceMaskValue, NormalMaskValue and MaskStringHex raise change notifications
 * together. DeviceMaskValue turns the stored mask into the device form: the 29 bits inverted, plus
 * a frame-type flag.
 */
using System.ComponentModel;
using Valvario.Common;

namespace Valvario.CAN;

/// <summary>
/// Contains a single CAN Mask configuration
/// </summary>
public class CANMask : INotifyPropertyChanged
{
	#region C'tors

	public CANMask()
	{
		SetSingleID(0x00);
	}

	public CANMask(uint mask, bool isExtendedID = false)
	{
		SetSingleID(mask);
		this.IsExtendedID = isExtendedID;
	}

	#endregion

	#region Events

	public event PropertyChangedEventHandler PropertyChanged;

	#endregion

	#region Properties and fields

	protected uint Mask
	{
		get => _mask;
		set
		{
			_mask = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeviceMaskValue)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NormalMaskValue)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaskStringHex)));
		}
	}

	private int _index = -1;

	public int Index
	{
		get => _index;
		// Index is clamped into 0..128. Until it is first set it reads -1, which Label shows as
		// "Mask -1".
		set => _index = value.LimitToRange(0, 128);
	}


	private uint _mask = 0;

	public uint DeviceMaskValue
	{
		get
		{
			// a PCAN specific bitmask that inverts the actual 29 bits of the passed mask
			uint maskBits = (~Mask) & (uint)0x1FFFFFFF;
			// two MSB bits in 29-bit is 'is extended frame' flag
			uint extFrameBit = (uint)(IsExtendedID ? 1 : 0);
			// combine the inverted bitstring and the FRAME flag
			uint maskBitsPlusFrame = maskBits | (extFrameBit << 30);
			
			// Example: mask 0x7FF gives 0x1FFFF800 for a standard ID. With IsExtendedID set, bit
			// 30 is added: 0x1FFFF800 | 0x40000000 = 0x5FFFF800.
			return maskBitsPlusFrame;
		}
	}

	public uint NormalMaskValue
	{
		get => Mask;
	}

	public string MaskStringHex
	{
		get => "0x" + NormalMaskValue.ToString("X00");
	}

	private bool _isExtendedID = false;
	public bool IsExtendedID
	{
		get => _isExtendedID;
		set
		{
			_isExtendedID = value;
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsExtendedID)));
		}
	}

	public string Label
	{
		get => $"Mask {Index}";
	}
	#endregion

	#region Public methods

	public void SetSingleID(uint id)
	{
		this.Mask = id.LimitTo_29Bit();
	}

	public void SetIDRange(uint idMin, uint idMax)
	{
		// The arguments may come in either order; the smaller one becomes min, and both are
		// clamped to 29 bits.
		uint min = ((idMin < idMax) ? idMin : idMax).LimitTo_29Bit();
		uint max = ((idMax > idMin) ? idMax : idMin).LimitTo_29Bit();

		uint newMask = 0x00;
		// This ORs every ID in the range, so 0x100..0x103 yields 0x103. The loop runs once per ID,
		// so a wide range takes that many iterations.
		for (uint id = min; id <= max; id++)
			newMask |= id;

		this.Mask = newMask;
	}

	public void SetMultipleIDs(uint[] ids)
	{
		uint newMask = 0x00;
		for (int i = 0; i < ids.Length; i++)
			newMask |= ids[i].LimitTo_29Bit();

		this.Mask = newMask;
	}

	public void ClearMask()
	{
		this.Mask = 0x00;
	}

	public bool SetMaskFromHex(string maskHex)
	{
		uint mask = 0x00;
		try
		{
			// The input is hex digits with no 0x prefix. A null, empty, non-hex or overflowing
			// string lands in the catch, returns false and leaves the mask unchanged.
			mask = uint.Parse(maskHex.ToUpper(), System.Globalization.NumberStyles.HexNumber);
		}
		catch
		{
			return false;
		}

		this.Mask = mask;
		return true;
	}
	#endregion
}

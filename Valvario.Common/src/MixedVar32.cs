using System.Runtime.InteropServices;

namespace Valvario.Common
{
	/// <summary>
	/// Utility for use in comms and logging, holds values in several datatypes (a 32 bit representation)
	/// 
	/// Sample Usage:
	///         float fVal = mv.float32;
	///         int iVal = mv.s32;
	///         ushort ushortVal = mv.u16_0;
	///         ushort ushortVal2 = mv.u16_1; //note that since these two share the same address space it is the upper 16 bits of the int version
	/// 
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct MixedVar32
	{
		[FieldOffset(0)]
		public byte u8_0;

		[FieldOffset(1)]
		public byte u8_1;

		[FieldOffset(2)]
		public byte u8_2;

		[FieldOffset(3)]
		public byte u8_3;

		[FieldOffset(0)]
		public short s16_0;

		[FieldOffset(2)]
		public short s16_1;

		[FieldOffset(0)]
		public ushort u16_0;

		[FieldOffset(2)]
		public ushort u16_1;

		[FieldOffset(0)]
		public int s32;

		[FieldOffset(0)]
		public uint u32;

		[FieldOffset(0)]
		public float float32;




		/// <summary>
		/// Fields share storage, so only the last assignment matters. Every field must still be
		/// assigned in a struct constructor.
		/// </summary>
		public MixedVar32()
		{
			u8_0 = 0;
			u8_1 = 0;
			u8_2 = 0;
			u8_3 = 0;
			s16_0 = 0;
			s16_1 = 0;
			u16_0 = 0;
			u16_1 = 0;
			s32 = 0;
			float32 = 0;
			u32 = 0;
		}

		public MixedVar32(int int32)
		{
			u8_0 = 0;
			u8_1 = 0;
			u8_2 = 0;
			u8_3 = 0;
			s16_0 = 0;
			s16_1 = 0;
			u16_0 = 0;
			u16_1 = 0;
			u32 = 0;
			float32 = 0;
			// Assigned last so the zeroing of the overlapping fields above does not overwrite it.
			// The same order rule holds in every constructor here.
			s32 = int32;
		}

		public MixedVar32(uint uint32)
		{
			u8_0 = 0;
			u8_1 = 0;
			u8_2 = 0;
			u8_3 = 0;
			s16_0 = 0;
			s16_1 = 0;
			u16_0 = 0;
			u16_1 = 0;
			s32 = 0;
			float32 = 0;
			u32 = uint32;
		}

		public MixedVar32(float f32)
		{
			u8_0 = 0;
			u8_1 = 0;
			u8_2 = 0;
			u8_3 = 0;
			s16_0 = 0;
			s16_1 = 0;
			u16_0 = 0;
			u16_1 = 0;
			s32 = 0;
			u32 = 0;
			float32 = f32;
		}

		public MixedVar32(short int16_0, short int16_1 = 0)
		{
			u8_0 = 0;
			u8_1 = 0;
			u8_2 = 0;
			u8_3 = 0;
			u16_0 = 0;
			u16_1 = 0;
			s32 = 0;
			u32 = 0;
			float32 = 0;
			// The two halves fill bytes 0-1 and 2-3. On a little-endian machine s16_1 becomes the
			// upper half of s32.
			s16_0 = int16_0;
			s16_1 = int16_1;
		}

		public MixedVar32(ushort uint16_0, ushort uint16_1 = 0)
		{
			u8_0 = 0;
			u8_1 = 0;
			u8_2 = 0;
			u8_3 = 0;
			s16_0 = 0;
			s16_1 = 0;
			s32 = 0;
			u32 = 0;
			float32 = 0;
			u16_0 = uint16_0;
			u16_1 = uint16_1;
		}

		public MixedVar32(byte b0, byte b1 = 0, byte b2 = 0, byte b3 = 0)
		{
			s16_0 = 0;
			s16_1 = 0;
			u16_0 = 0;
			u16_1 = 0;
			s32 = 0;
			u32 = 0;
			float32 = 0;
			// The bytes are set after all the wider fields have been zeroed, so they are what
			// remains.
			u8_0 = b0;
			u8_1 = b1;
			u8_2 = b2;
			u8_3 = b3;
		}


	}
}

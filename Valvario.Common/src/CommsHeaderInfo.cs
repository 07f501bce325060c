using System.Runtime.InteropServices;

namespace Valvario.Common
{
	/// <summary>
	/// This is the header supplied with in a comms message to Emtron (it does not include its own header)
	/// </summary>
	public struct CommsHeaderInfo
	{
		public byte HeaderSize;
		public CommsMessageType MessageType;
		public CommsCommand Command;
		public byte SubCommandA;
		public MixedVar32 SubCommandB;
		public MixedVar32 SubCommandC;
		public ushort DataLength;
		public ushort Checksum;

		public CommsHeaderInfo()
		{
			// A struct constructor must assign every field, so each one is set even to zero.
			MessageType = 0;
			Command = 0;
			SubCommandA = 0;
			DataLength = 0;
			Checksum = 0;

			// Taken from the marshalled size of the whole struct, so adding or reordering fields
			// changes the value sent.
			HeaderSize = (byte)Marshal.SizeOf(typeof(CommsHeaderInfo));
			SubCommandB = new MixedVar32();
			SubCommandC = new MixedVar32();
		}
	}
}

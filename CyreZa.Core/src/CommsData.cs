using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyreZa.Core
{
    /// <summary>
    /// Pooled message whose byte buffer begins with a marshalled THeader. The header's first byte
    /// equals the header size.
    /// </summary>
    public abstract class CommsData<THeader> : ICommsData, IPoolObject where THeader : struct
    {
		/// <summary>
		/// The length of the message header
		/// </summary>
		public static int HeaderSize => Marshal.SizeOf(typeof(THeader));

		/// <summary>
		/// The message information contained in the header
		/// </summary>
		public THeader HeaderInfo { get; set; }

		/// <summary>
		/// A span view into the header byte data - the first HeaderLength bytes in the Bytes array
		/// </summary>
		public Span<byte> HeaderData => new(Bytes, 0, HeaderSize);

		/// <summary>
		/// A span view into the message data that follows the header.
		/// </summary>
		public Span<byte> MessageData => new(Bytes, HeaderSize, DataLength);

		/// <summary>
		/// Does this message have a valid header? Does not check the whole message.
		/// </summary>
		public bool HeaderIsValid
		{
			get
			{
				if (Length < HeaderSize) return false;
				return HeaderData[0] == HeaderSize;
			}
		}

		/// <summary>
		/// The timestamp for the message
		/// </summary>
		public TimeSpan TimeStamp { get; set; }
		/// <summary>
		/// The type of port this message comes from/should be sent to
		/// </summary>
		public abstract ConnectionTypes CommsType { get; }
		public MessageDirections Direction { get; set; }
		public virtual int Port 
		{ 
			get => _portOrId;
			set => _portOrId = value;
		}
		public virtual int Id
		{
			get => _portOrId;
			set => _portOrId = value;
		}

		/// <summary>
		/// How many bytes in the Bytes array contain message data
		/// </summary>
		public int Length
		{
			// Length never exceeds the buffer. For example, setting 300 on a 256-byte buffer
			// stores 256.
			get => Math.Min(Bytes.Length, _length);
			set => _length = Math.Min(Bytes.Length, value);
		}

		/// <summary>
		/// How large is the message data body?
		/// </summary>
		public int DataLength
		{
			get => Length - HeaderSize;
			set => Length = HeaderSize + value;
		}
		/// <summary>
		/// The entire message as a byte array
		/// Note: the length of the array won't necessarily represent the length of data in the message
		/// </summary>
		public abstract byte[] Bytes { get; }



		protected int _length = 0;
		private int _portOrId = -1;


		public CommsData()
		{
			
		}

		/// <summary>
		/// Copies the supplied bytes into the bytes array and updates the header info
		/// </summary>
		/// <param name="data"></param>
		/// <param name="length"></param>
		public virtual void UpdateData(Span<byte> data, int length)
		{
			Length = Math.Min(length, data.Length);

			// Zeroes the whole buffer past the input, so no stale bytes from an earlier use
			// remain.
			for (int i = 0; i < Bytes.Length; i++)
			{
				Bytes[i] = i < data.Length ? data[i] : (byte)0;
			}

			HeaderInfo = DeserialiseHeader(HeaderData);
		}

		/// <summary>
		/// Converts a message info structure of this type into a byte array.
		/// </summary>
		/// <param name="headerInfo">The message info to convert</param>
		/// <returns></returns>
		public virtual bool Serialise(ref THeader headerInfo)
		{
			ByteConverter.StructToSpan(headerInfo, HeaderData);
			Length = HeaderSize;
			HeaderInfo = headerInfo;
			return true;
		}
		/// <summary>
		/// Sets Length first so MessageData spans dataLength bytes, then copies. data must not be
		/// longer than dataLength.
		/// </summary>
		public virtual bool Serialise(ref THeader headerInfo, Span<byte> data, int dataLength)
		{
			Serialise(ref headerInfo);
			Length = HeaderSize + dataLength;
			data.CopyTo(MessageData);
			return true;

		}

		/// <summary>
		/// Retrieves the header information from the message bytes
		/// </summary>
		/// <returns></returns>
		private THeader DeserialiseHeader(Span<byte> data)
		{
			//Validate header
			if (HeaderSize != data[0] || data.Length < HeaderSize)
			{
				Factory.Logger.Log("Comms message header size incorrect.", LogLevel.Debug);
				return new();
			}
			return ByteConverter.BytesToStruct<THeader>(data);
		}
		/// <summary>
		/// Seeds with 0xAA, XORs the header except its last two checksum bytes and then the body,
		/// and adds 1. For example, header 04 00 with no body gives 0xAA ^ 0x04 ^ 0x00 + 1 = 0xAF.
		/// </summary>
		public static ushort CalculateCheckSum(Span<byte> headerData, Span<byte> messageData)
		{
			if (headerData.IsEmpty) return 0;

			ushort expectedChecksum = 0xAA;

			for (int i = 0; i < headerData.Length - 2; i++) expectedChecksum = (ushort)(expectedChecksum ^ headerData[i]);
			for (int i = 0; i < messageData.Length; i++) expectedChecksum = (ushort)(expectedChecksum ^ messageData[i]);

			expectedChecksum++;

			return expectedChecksum;
		}
		/// <summary>
		/// Calculates the checksum for this message and writes it into the last two bytes of the header
		/// </summary>
		/// <returns>The calculated checksum</returns>
		public ushort GenerateCheckSum()
		{
			if (HeaderData.IsEmpty) return 0;

			ushort expectedChecksum = CalculateCheckSum(HeaderData, MessageData);

			// Writes the checksum into the header's final two bytes, which the calculation skips.
			ByteConverter.WriteValueToBuffer(DataTypes.UInt16, HeaderData, HeaderSize - 2, expectedChecksum);

			return expectedChecksum;
		}

		/// <summary>
		/// Compare the received checksum to the calculated checksum for the message
		/// </summary>
		/// <returns></returns>
		public bool ValidateChecksum()
		{
			ushort receivedChecksum = ByteConverter.ToUInt16(HeaderData, HeaderSize - 2);
			return ValidateChecksum(receivedChecksum);
		}
		/// <summary>
		/// Compare the received checksum to the calculated checksum for the message
		/// </summary>
		/// <returns></returns>
		public bool ValidateChecksum(ushort expectedChecksum)
		{
			//Generate the actualChecksum for compare
			ushort actualChecksum = CalculateCheckSum(HeaderData, MessageData);

			return actualChecksum == expectedChecksum;
		}

		public virtual void OnRented()
		{

		}
		/// <summary>
		/// Clears state so a rented object starts empty.
		/// </summary>
		public virtual void OnReturned()
		{
			TimeStamp = TimeSpan.Zero;
			Id = -1;
			Length = 0;
			Bytes?.Fill((byte)0);
		}
	}

    public class CommsHeaderInfoDecoder : ICommsHeaderDecoder
    {
        public int HeaderLength { get; private set; }

		public CommsHeaderInfoDecoder(int headerLength)
		{
			HeaderLength = headerLength;
		}

        public bool HeaderIsValid(Span<byte> headerBytes)
        {
			if (headerBytes.Length < HeaderLength) return false;
			// Same size rule as CommsData.HeaderIsValid.
			return headerBytes[0] == HeaderLength; //First byte is a byte-count of the header's length
		}

        public int GetDataLength(Span<byte> headerBytes)
        {
			// An invalid header reports zero data length.
			if (!HeaderIsValid(headerBytes)) return 0;

			return ByteConverter.BytesToStruct<CommsHeaderInfo>(headerBytes).DataLength;
		}
    }
}

using Valvario.Common.MVVM;

namespace Valvario.CAN
{
	/// <summary>
	/// Contains information about a single data byte in CANMessage
	/// </summary>
	public class DataByte : BindableBase
	{
		#region Fields and properties

		private Valvario.Common.ICommsMessage _parentMessage;
		public Valvario.Common.ICommsMessage ParentMessage
		{
			get => _parentMessage;
			set => _parentMessage = value;
		}

		private int _index = -1;
		/// <summary>
		/// Gets or sets the zero based index of the byte in the frame
		/// </summary>
		public int Index
		{
			get => this._index;
			set => SetProperty(ref _index, value);
		}

		private byte _value;
		/// <summary>
		/// Gets or sets the value of the byte
		/// </summary>
		public byte Value
		{
			get => this._value;
			set
			{
				// Only a real change marks the byte valid and refreshes DisplayValue.
				if (SetProperty(ref _value, value))
				{
					ValueIsValid = true;
					RaisePropertyChanged(nameof(DisplayValue));
				}
			}
		}

		public string DisplayValue
		{
			get
			{
				// Bytes at or past the parent's Length show as blank, so one fixed list can
				// display shorter frames.
				if (ParentMessage != null &&
					Index >= 0 &&
					ParentMessage.Length <= Index)
				{
					return "";
				}

				return (CANFrameBase.ShowValuesInHex) ? "0x" + Value.ToString("X2") : Value.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the value used to update the databyte
		/// </summary>
		private string _editValue = "0";
		public string EditValue
		{
			get => this._editValue;
			set
			{
				if (SetProperty(ref _editValue, value))
				{
					// Edit text is parsed as decimal 0..255. Invalid text keeps the old Value and
					// only clears ValueIsValid.
					if (byte.TryParse(_editValue, out var newValue))
					{
						this.Value = newValue;
						this.ValueIsValid = true;
					}
					else
						ValueIsValid = false;
				}
			}
		}

		private bool _isValid = true;

		/// <summary>
		/// Gets or sets a value indicating whether byte value is valid(user input)
		/// </summary>
		public bool ValueIsValid
		{
			get => _isValid;
			set
			{
				var changed = _isValid != value;
				this._isValid = value;
				if(changed)
					RaisePropertyChanged(nameof(this.ValueIsValid));
			}
		}

		#endregion

		#region C'tors

		public DataByte() {}

		public DataByte(int index)
		{
			this._index = index;
		}

		public DataByte(Valvario.Common.ICommsMessage parent, int index)
		{
			this.ParentMessage = parent;
			this._index = index;
		}

		#endregion

		#region Static methods

		/// <summary>
		/// Converts a standard byte array to a List of DataByte objects(class).
		/// Converted value BytesList[i].Value is equal to sourceByteArray[i]
		/// </summary>
		/// <param name="data">Byte array to convert</param>
		/// <returns>BytesList[i].Value == sourceByteArray[i]</returns>
		public static System.Collections.Generic.List<DataByte> FromBytes(byte[] data)
		{
			// Null input gives null. The new DataBytes have no parent and keep the index -1.
			if (data == null) return null;

			System.Collections.Generic.List<DataByte> result = new System.Collections.Generic.List<DataByte>();
			for (int i = 0; i < data.Length; i++)
			{
				result.Add(new DataByte { Value = data[i] });
			}

			return result;
		}

		/// <summary>
		/// Converts a List of DataByte object to a plain byte Array. Elements
		/// of the returned byte array are equal to the List of DataByte equivalents.
		/// </summary>
		/// <example>returnedArray[i] == listDataBytes[i].Value</example>
		/// <param name="data">A List of DataBytes to convert</param>
		/// <returns>An array of bytes where the Array[i] == DataBytesList[i].Value</returns>
		public static byte[] GetBytes(System.Collections.Generic.List<DataByte> dataBytes)
		{
			int length = dataBytes.Count;
			byte[] result = new byte[length];

			for (int i = 0; i < length; i++)
			{
				result[i] = dataBytes[i].Value;
			}

			return result;
		}

		#endregion
	}
}

/*
 * Holds one named enumeration: a value list for plain lookups and, for bit-field lists, a separate
 * list whose items' Value is a bit position. Items come from the Enum children of an XML EnumList
 * node, created through Factory, or from AddEnumItem calls, and WriteSelfToXML writes the same
 * attributes back out. Lookups convert between numeric values, labels, colours and indices. A
 * bit-field value missing from the value list is built from the labels of its set bits and cached
 * there. Both lists share one lock object.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using StringHelper = Valvario.Common.StringHelper;

namespace CyreZa.Core
{
	public class EnumList : IEnumList
	{
		private string? _label = null;
		private string? _labelTranslated;
		private readonly object enumLock = new();

		public int ID { get; private set; }
		public string? Key { get; private set; }
		public string? Label
		{
			// A translation found at construction wins over the raw label, so a label set through
			// UpdateIdentity shows only when no translation was found.
			get => _labelTranslated ?? _label;
			private set => _label = value;
		}
		public bool BitField { get; private set; }

		/// <summary>
		/// These are read-only wrappers over the live lists, not snapshots, and enumerating them
		/// does not take enumLock.
		/// </summary>
		public IReadOnlyCollection<IEnumItem> EnumValues => _enumValues.AsReadOnly();
		private List<IEnumItem> _enumValues = null;

		public IReadOnlyCollection<IEnumItem> BitFieldValues => _bitFieldValues.AsReadOnly();
		private List<IEnumItem> _bitFieldValues = null;


		public EnumList(int id, string name, string? key = null, bool bitField = false)
		{
			ID = id;
			_label = name;
			Key = key;
			// Only a keyed list gets a translated label; with a null key, Label returns the given
			// name.
			if (key != null)
				_labelTranslated = Language.FindStatusString(key, name);

			BitField = bitField;

			_enumValues = new List<IEnumItem>();
			_bitFieldValues = new List<IEnumItem>();
		}

		public EnumList(XmlNode listNode)
		{
			ID = XMLParser.AttributeToInt(listNode, "ID", -1, true);
			_label = XMLParser.AttributeToString(listNode, "Label", "", true);
			// When the XML has no Key attribute, the key is the label with special characters
			// removed. WriteSelfToXML uses the same fallback, so a list written and read back
			// keeps its key.
			Key = XMLParser.AttributeToString(listNode, "Key", StringHelper.RemoveSpecialCharacters(_label), false);
			if (Key.HasData())
				_labelTranslated = Language.FindStatusString(Key, _label);
			// BitField must be read before the Enum children are loaded, because it decides which
			// list each child joins.
			BitField = XMLParser.AttributeToBool(listNode, "BitField", false, false);

			_enumValues = new List<IEnumItem>();
			_bitFieldValues = new List<IEnumItem>();

			XmlNodeList enumEntries = listNode.SelectNodes("Enum");
			foreach(XmlNode item in enumEntries)
			{
				IEnumItem enumItem = Factory.CreateEnumItem(this, item);
				// With BitField set, every child goes to the bit-field list. The value list then
				// stays empty until GetEnumItem caches synthesised entries.
				AddEnumItem(enumItem, BitField);
			}
		}


		public void UpdateIdentity(int id, string? label)
		{
			// A negative id or a null label leaves the current value unchanged.
			if (id >= 0)
				ID = id;
			if (label != null)
				Label = label;
		}


		public void AddEnumItem(IEnumItem statusItem, bool addToBitField = false)
		{
			lock (enumLock)
			{
				// An item is added to one list only, and an item already present by Contains
				// equality is ignored.
				if (addToBitField)
				{
					if (!_bitFieldValues.Contains(statusItem))
					{
						_bitFieldValues.Add(statusItem);
					}
				}
				else if (!_enumValues.Contains(statusItem))
				{
					_enumValues.Add(statusItem);
				}
			}
		}

		public void ClearEnums()
		{
			lock (enumLock)
			{
				// Only the value list is cleared; bit-field items stay.
				_enumValues.Clear();
			}
		}

		/// <summary>
		/// Returns the label for the associated value provided
		/// If no item exists for the value, a generated label is returned instead
		/// </summary>
		public string GetEnumString(long value)
		{
			// Delegates to GetEnumItem, so for a bit-field list a missing value is synthesised and
			// cached as a side effect.
			return GetEnumItem(value).Label;
		}

		public string GetBitString(long value)
		{
			// A non-bit-field list gives the single label for the value, including the generated
			// invalid label when none matches.
			if (BitField == false)
				return GetEnumString(value);

			// Zero has no set bits, so it gets a dash rather than an empty string.
			if (value == 0)
				return "-";

			string result = "";
			int resultsCount = 0;

			lock (enumLock)
			{
				// Labels are joined in bit-field list order, not bit order. Example: items at bits
				// 0 'A', 1 'B' and 2 'C' with value 5 (binary 101) give 'A, C'. Set bits with no
				// matching items give an empty string.
				foreach (IEnumItem item in _bitFieldValues)
				{
					uint currentMask = 1u << (int)item.Value;
					if (((uint)value & currentMask) > 0)
					{
						if (resultsCount > 0)
							result += ", ";

						result += item.Label;
						resultsCount++;
					}
				}
			} // end lock (enumLock)

			return result;
		}

		public string GetBitColour(long value)
		{
			if (BitField == true)
			{
				lock (enumLock)
				{
					foreach (IEnumItem item in _bitFieldValues)
					{
						// The colour check masks the value against the bit at the item's position,
						// reading the bit-field list as GetBitString does.
						uint currentMask = 1u << (int)item.Value;
						if (((uint)value & currentMask) > 0)
						{
							// When several bits are set, the first matching item in list order
							// decides the colour.
							return item.Colour;
						}
					}
				}
				// If no set bit matches, the default colour string is returned.
				return "#FFFFFFFF";
			}
			return "#FFFFFFFF";
		}

		public long GetEnumValue(string enumString)
		{
			IEnumItem result;
			lock (enumLock)
			{
				// Labels match exactly and case-sensitively, and only the value list is searched.
				// An unknown label returns 0, the same result as an item whose value is 0.
				result = _enumValues.Find(i => i.Label == enumString);
			}

			if (result == null)
				return 0;
			else
				return result.Value;
		}

		public IEnumItem GetEnumItem(long value)
		{
			IEnumItem result;
			lock (enumLock)
			{
				result = _enumValues.Find(i => i.Value == value);
			}

			if (result == null)
			{
				// A bit-field miss becomes an item labelled from its set bits, for example 'A, C'
				// for value 5 above, and coloured by the first matching bit.
				if (BitField == true)
				{
					var label = GetBitString(value);
					var colour = GetBitColour(value);
					result = Factory.CreateEnumItem(this, value, label, colour);
					// A synthesised bit-field label is cached in the value list, so later lookups
					// of the same value find it directly. This write happens under enumLock.
					lock (enumLock)
					{
						_enumValues.Add(result);
					}
				}
				else
				{
					// A plain-list miss gets a fresh 'Invalid: value' item on each call. That item
					// is not stored, so the list does not grow.
					result = Factory.CreateEnumItem(this, value, StringsGeneral.Invalid + ": " + value, "#FFFF0000");
				}
			}
			return result;
		}

		public IEnumItem GetEnumAtIndex(int index)
		{
			// Out-of-range indices, including negatives, return null rather than throwing.
			if (index < 0 || index >= _enumValues.Count)
				return null;
			else
				return _enumValues[index];
		}

		public int GetIndexOf(long value)
		{
			// For a bit-field miss, GetEnumItem has just appended the item, so its index is the
			// last one. For a plain-list miss, the generated item is not in the list and IndexOf
			// returns -1.
			return _enumValues.IndexOf(GetEnumItem(value));
		}

		public string[] GetListLabels()
		{
			string[] result;
			lock (enumLock)
			{
				// Copying under the lock gives an array that matches one state of the list.
				// GetListValues copies values in the same order, so the two arrays line up by
				// index.
				int size = _enumValues.Count;
				result = new string[size];
				for (int i = 0; i < size; i++)
				{
					result[i] = _enumValues[i].Label;
				}
			}
			return result;
		}

		public long[] GetListValues()
		{
			long[] result;
			lock (enumLock)
			{
				int size = _enumValues.Count;
				result = new long[size];
				for (int i = 0; i < size; i++)
				{
					result[i] = _enumValues[i].Value;
				}
			}
			return result;
		}

		public void WriteSelfToXML(ref XmlWriter xmlWriter)
		{
			// Skip unwanted lists
			if (ID == 0)
				return;
			// ID 1 is the list that EnumListCollection serves from the runtimes holder, so it is
			// not written here.
			if (ID == 1)
				return;

			xmlWriter.WriteStartElement("EnumList");
			xmlWriter.WriteAttributeString("ID", ID.ToString());
			// The raw label is written, not the translation, so reading the file back looks the
			// translation up again.
			xmlWriter.WriteAttributeString("Label", _label);

			if (Key.HasData())
				xmlWriter.WriteAttributeString("Key", Key);
			else
				xmlWriter.WriteAttributeString("Key", StringHelper.RemoveSpecialCharacters(_label));

			// BitField is written only when true; the XML constructor treats a missing attribute
			// as false.
			if (BitField)
				xmlWriter.WriteAttributeString("BitField", XmlConvert.ToString(true));

			// A bit-field list writes its bit-field items; other lists write the plain value list.
			foreach (var item in BitField ? BitFieldValues : EnumValues)
			{
				item.WriteSelfToXML(ref xmlWriter);
			}
			xmlWriter.WriteEndElement();
		}

	}
}

/*
 * Holds one diagnostic error code read from an XML node's Code, Name, Label and Description
 * attributes, and raises change notifications through the BindableBase setters. When no explicit
 * label is set, Label derives a readable one from the name.
 */
using Valvario.Common.MVVM;
using System;
using System.Text.RegularExpressions;
using System.Xml;

using Valvario.Common;

namespace CyreZa.Core
{
	public class ErrorCode : BindableBase
	{
		private int _code;
		private string _name;
		private string _label;
		private string _description;

		public int Code { get { return _code; } set { SetProperty(ref _code, value); } }
		public string Name { get { return _name; } set { SetProperty(ref _name, value); } }
		public string Label
		{
			get
			{
				if (_label.HasData() == true)
				{
					return _label;
				}

				// Prettyify the name
				string label = _name;
				if (label != null)
				{
					// Example: 'errOverTemp2High' loses its 'err' prefix. The regex then inserts
					// spaces at lower-to-upper and letter-digit boundaries, giving 'Over Temp 2
					// High'.
					if (label.StartsWith("err"))
						label = label.Substring(3);
					label = Regex.Replace(label, @"(?<=[a-zA-Z])(?=\d)|(?<=\d)(?=[a-zA-Z])|(?<=[a-z])(?=[A-Z])", " ");
				}
				else
				{
					// Only a null name reaches this branch; an empty name gives an empty label.
					label = $"DTC {_code}";
				}
				return label;
			}
			set { SetProperty(ref _label, value); }
		}
		public string Description { get { return _description; } set { SetProperty(ref _description, value); } }


		public ErrorCode(XmlNode errNode)
		{
			Code = XMLParser.AttributeToInt(errNode, "Code", -1, false);
			Name = XMLParser.AttributeToString(errNode, "Name", "", false);
			Label = XMLParser.AttributeToString(errNode, "Label", "", false);
			Description = XMLParser.AttributeToString(errNode, "Description", "", false);
		}

		public ErrorCode()
		{
			_code = 0;
			_name = string.Empty;
			_label = string.Empty;
			_description = string.Empty;
		}
	}
}

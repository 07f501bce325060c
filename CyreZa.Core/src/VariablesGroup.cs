/*
 * Holds a named group of variable references that belongs to a firmware, built from explicit
 * names, from an XML node's attributes and VarRef children, or as a copy of another
 * VariablesGroup. Label falls back from the translated text to the raw label to Name. An optional
 * visibility expression is evaluated by a VisibilityChecker, and each change it reports is passed
 * on to every reference in the group. Writing to XML emits the group's attributes, plus its
 * references only when the group is not a clone. Changes to the reference list and the loops over
 * it take varLock.
 */
using CyreZa.Core.Languages;
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.CompilerServices;
using Prism.Mvvm;
using Prism.Events;
using CyreZa.Core;

namespace CyreZa.Core
{
	public class VariablesGroup : BindableBase, IVariablesGroup, IListable, IDisposable
	{
		/// <summary>
		/// Shared by all instances: the name and XML constructors take its current value as ID and
		/// then increment it, giving 0, 1, 2 in construction order.
		/// </summary>
		private static int _count = 0;

		private String _clonedFrom = "";
		private readonly object varLock = new object();
		private bool disposed = false;
		private IValvarioFirmware _parentFirmware;
		protected List<IVariableReference> _variablesForDisplay;
		protected string _visibilityString;
		protected VisibilityChecker _visibility;
		private string _label;
		private string _labelTranslated;
		private string _key;

		public IFirmware ParentFirmware
		{
			get { return _parentFirmware; }
		}
		public int ID { get; private set; }
		public String Name { get; private set; }
		public string Label 
		{
			get
			{
				// Order of preference is translated label, then raw label, then Name.
				if (_labelTranslated.HasData())
					return _labelTranslated;
				else if (_label.HasData())
					return _label;
				else
					return Name;
			}
		}
		public IReadOnlyCollection<IVariableReference> VariablesForDisplay
		{
			get
			{
				return _variablesForDisplay.AsReadOnly();
			}
		}

		public string VisibilityString
		{
			get { return _visibilityString; } 
			// The old checker is unsubscribed before it is replaced, so it stops notifying this
			// group. An empty string leaves no checker, and IsVisible then returns true.
			set 
			{
				_visibilityString = value;
				if (_visibility != null)
					_visibility.VisibilityChanged -= OnVisibilityChanged;
				if (_visibilityString.HasData())
					_visibility = new VisibilityChecker(_parentFirmware, _visibilityString);
				else
					_visibility = null;
				if (_visibility != null)
					_visibility.VisibilityChanged += OnVisibilityChanged;
			}
		}
		public bool IsVisible
		{
			get
			{
				return (_visibility == null || _visibility.IsVisible);
			}
		}

		public VariablesGroup(IValvarioFirmware parent, string name, string label = null, string key = null)
		{
			_parentFirmware = parent;
			_variablesForDisplay = new List<IVariableReference>();
			ID = _count++;
			// A null name becomes "VariablesGroup_" plus the ID, for example "VariablesGroup_5"
			// for ID 5. Label and key then default to that Name.
			Name = (name == null) ? "VariablesGroup_" + ID : name;
			_label = (label == null) ? Name : label;
			_key = (key == null) ? Name : key;
			if (_key.HasData())
				_labelTranslated = Language.FindNavigationString(_key, _label);
			// Going through the property with an empty string leaves _visibility null, so the
			// group starts visible.
			VisibilityString = "";
		}

		public VariablesGroup(IValvarioFirmware parent, XmlNode varGroupNode)
		{
			_parentFirmware = parent;
			_variablesForDisplay = new List<IVariableReference>();

			ID = _count;
			++_count;
			Name = XMLParser.AttributeToString(varGroupNode, "Name", "VariablesGroup_" + ID, true);
			_label = XMLParser.AttributeToString(varGroupNode, "Label", Name, false);
			_key = XMLParser.AttributeToString(varGroupNode, "Key", Name, false);
			if (_key.HasData())
				_labelTranslated = Language.FindNavigationString(_key, _label);
			// This runs after _parentFirmware is assigned because the checker is built with that
			// firmware.
			VisibilityString = XMLParser.AttributeToString(varGroupNode, "Visibility", "", false);

			// Each VarRef child becomes a reference through Factory. Repeats of the same reference
			// are dropped by AddVariableReference.
			XmlNodeList varRefNodes = varGroupNode.SelectNodes("VarRef");
			foreach (XmlNode varRefNode in varRefNodes)
			{
				IVariableReference vr = Factory.CreateVariableReference(_parentFirmware, this, varRefNode);
				AddVariableReference(vr);
			}
		}

		public VariablesGroup(IValvarioFirmware parentFirmware, string name, IVariablesGroup copyFrom)
		{
			if (copyFrom == null)
			{
				throw new NullReferenceException("Can't clone variables group from null reference.");
			}
			if (parentFirmware == null)
			{
				throw new NullReferenceException("Can't create a VariablesGroup without a parent firmware.");
			}

			//This constructor can only make clones of class VariablesGroup, not any other IVariablesGroup implementers.
			VariablesGroup c = copyFrom as VariablesGroup;
			if (c == null)
			{
				throw new Exception("Passed in clone reference must be of type VariableReference.");
			}

			// A non-empty _clonedFrom makes WriteSelfToXML write a Clone attribute and omit the
			// reference list.
			_clonedFrom = copyFrom.Name;
			_parentFirmware = parentFirmware;
			_variablesForDisplay = new List<IVariableReference>();

			// The ID is the firmware's group count plus one, so with 3 groups the clone gets 4.
			// _count is left unchanged.
			ID = _parentFirmware.VariablesGroups.Count + 1;
			Name = name;
			_label = c._label;
			_labelTranslated = c._labelTranslated;

			//copy the variables from the orig to clone
			foreach (IVariableReference vr in copyFrom.VariablesForDisplay)
			{
				IVariableReference nvr = Factory.CloneVariableReference(_parentFirmware, this, vr);
				AddVariableReference(nvr);
			}
		}

		/// <summary>
		/// Null is ignored, and the Contains check inside the lock keeps each reference in the list
		/// at most once.
		/// </summary>
		public void AddVariableReference(IVariableReference varRef)
		{
			// Sanity check
			if (varRef == null) { return; }

			lock (varLock)
			{
				if (!_variablesForDisplay.Contains(varRef))
				{
					_variablesForDisplay.Add(varRef);
				}
			}
		}

		protected void RemoveVariableReference(IVariableReference varRef)
		{
			// Sanity check
			if (varRef == null) { return; }

			lock (varLock)
			{
				if (_variablesForDisplay.Contains(varRef))
				{
					_variablesForDisplay.Remove(varRef);
				}
			}
		}

		protected void ClearVariableReferences()
		{
			lock (varLock)
			{
				_variablesForDisplay.Clear();
			}
		}

		/// <summary>
		/// A negative id or a null label leaves that value as it was. The label argument replaces
		/// Name, which Label only uses as its last fallback.
		/// </summary>
		public void UpdateIdentity(int id, String label)
		{
			if (id >= 0) 
			{ 
				ID = id; 
			}
			if (label != null) 
			{ 
				Name = label; 
			}
		}
		public void WriteSelfToXML(ref XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("VariablesGroup");

			xmlWriter.WriteAttributeString("Name", Name);

			if (_clonedFrom.HasData())
			{
				xmlWriter.WriteAttributeString("Clone", _clonedFrom);
			}

			//this is just the visibility string, not the visibility checker
			if (VisibilityString.HasData())
			{
				xmlWriter.WriteAttributeString("Visibility", VisibilityString);
			}

			// Clones are written as attributes only; their references come from the group named in
			// Clone.
			if (!_clonedFrom.HasData())
			{
				lock (varLock)
				{
					foreach (IVariableReference vr in VariablesForDisplay)
					{
						vr.WriteSelfToXML(ref xmlWriter);
					}
				}
			}

			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Only sets the flag; no events or references are released here.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		/// <summary>
		/// Runs when the checker reports a change and tells each reference in the group under the
		/// lock.
		/// </summary>
		private void OnVisibilityChanged(object sender, VisibilityEventArgs e)
		{
			lock (varLock)
			{
				foreach (var varRef in VariablesForDisplay)
				{
					varRef.NotifyVisibilityChanged();
				}
			}
		}
	}
}

/*
 * Links one entry of a variables group to a single firmware variable, found by ID, and exposes
 * that variable's value, limits, labels, help, icons and enumerations for UI binding. A bit mask,
 * a bit offset and a raw range of this reference's own can narrow what it reads and writes.
 * Instances are built from an XML node, from parameters, or as a clone of another reference; only
 * non-clones write themselves back to XML. Setting VariableID resolves the variable through the
 * parent firmware and subscribes to its events; those handlers raise property-changed
 * notifications and refresh the saved and stored snapshots behind SaveRequired, StoreRequired and
 * ValueColour. Visibility combines the parent group, the variable and an optional checker, and
 * each change is forwarded to the static VisibilityChanged event. Dispose sets VariableID to -1 to
 * detach from the variable and releases the checker.
 */
using System.Globalization;
using Prism.Commands;
using Prism.Mvvm;
using CyreZa.Core.Languages;
using Valvario.Common;
using System;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary> A Variable Reference is a link between a Variables Tree Group and a variable. </summary>
	public class VariableReference : BindableBase, IVariableReference, IXmlReadWritable, IListable, IDisposable
    {
        #region Static Members

        /// <summary>
        /// Raised by NotifyVisibilityChanged on every instance whose visibility changes; the event
        /// args carry the instance, so a single handler can serve all references.
        /// </summary>
        public static event EventHandler<VariableReferenceEventArgs> VisibilityChanged;

        /// <summary>
        /// Shared by all instances to hand out IDs: each constructor takes the current value and
        /// then increments it. ResetCount sets it back to 0.
        /// </summary>
        private static int _count = 0;
        public static int Count { get { return _count; } }

		#endregion

		#region Private Members

		/// <summary>
		/// Ensures Dispose runs its teardown only once.
		/// </summary>
		private bool disposed = false;

		private IValvarioFirmware _parentFirmware;
		private IVariablesGroup _parentVariablesGroup;
		/// <summary>
		/// Set only by the copy constructor. A clone reports its group's label and is skipped when
		/// writing XML.
		/// </summary>
		private bool _isClone = false;

		private VariableReferenceTypes _type = VariableReferenceTypes.Setting;
		/// <summary>
		/// A value of -1 means no variable. Label, RawValue, IconString and GetDisplayValueString
		/// each treat it as an intentional blank.
		/// </summary>
		private int _variableID = -1;
		/// <summary>
		/// All bits set means no mask. RawValue, GetDisplayValue, UpdateRawValue and WriteSelfToXML
		/// compare against this exact value to choose the masked path.
		/// </summary>
		private uint _bitMask = 0xFFFFFFFF;
		/// <summary>
		/// These limits start as sentinels meaning "no limit of its own". WriteSelfToXML writes
		/// them only when they are tighter than the sentinels.
		/// </summary>
		private double _rawMin = Int64.MinValue;
		private double _rawMax = Int64.MaxValue;

		private string _key;
		private string _label;
		private string _labelTranslated;

		private string _visibilityString;
		/// <summary>
		/// Built from VisibilityString; null when that string is empty, and null counts as visible.
		/// </summary>
		private VisibilityChecker _visibility;

		private int _bitOffset = 0;

		private IVariable _variable;

		private int _enumListID;
		private IEnumList _enumerations;

		private string _helpKey;
		private string _helpImage;
		private string _helpUrl;

		/// <summary>
		/// Multiplier and Offset are only read here and keep these defaults. A negative _decimals
		/// makes Decimals fall back to the variable.
		/// </summary>
		private double _multiplier = 1.0;
		private double _offset = 0.0;
		private int _decimals = -1;
        /// <summary>
        /// When true, GetDisplayValue converts this reference's range-limited RawValue instead of
        /// using the variable's own display value.
        /// </summary>
        private bool _useMaths = false;
        private bool _editingExpression = false;
        /// <summary>
        /// Snapshots of RawValue taken at the last store to the device and the last save to file.
        /// NaN is never equal to any value, so StoreRequired and SaveRequired report true until a
        /// snapshot is taken.
        /// </summary>
        private double _rawValueStored = double.NaN;
        private double _rawValueSaved = double.NaN;

        /// <summary>
        /// Text buffered while the expression is being edited. ExpressionString returns it only in
        /// that state.
        /// </summary>
        private string _expressionStringTemp;
        #endregion

        /// <summary>
        /// Reads the reference from an XML node and throws if parentFirmware is null. The Type
        /// attribute must be present and must match a VariableReferenceTypes name, otherwise
        /// reading or parsing it throws.
        /// </summary>
        public VariableReference(IValvarioFirmware parentFirmware, IVariablesGroup parentVariablesGroup, XmlNode xmlNode)
		{
			if (parentFirmware == null) { throw new NullReferenceException("Can't create a Variable reference without a parent firmware."); }

            CommandToggleExpressionEdit = new DelegateCommand(ToggleExpressionEdit);

			this.ID = _count;
			_count++;

			// Must be assigned before the VariableID, VisibilityString and EnumListID setters
			// below run, because each of them looks things up through the parent firmware.
			this._parentFirmware = parentFirmware;
			this._parentVariablesGroup = parentVariablesGroup;
			string varType = xmlNode.Attributes.GetNamedItem("Type").Value;
			VariableReferenceTypes value = (VariableReferenceTypes)Enum.Parse(typeof(VariableReferenceTypes), varType);
			_type = value;
			// Going through the setter resolves the variable, subscribes to its events and takes
			// the initial snapshots.
			VariableID = xmlNode.AttributeToInt("VarID", -1, true);
			// A missing ValMin or ValMax falls back to the no-limit sentinels.
			RawMin = xmlNode.AttributeToDouble("ValMin", Int64.MinValue, false);
			RawMax = xmlNode.AttributeToDouble("ValMax", Int64.MaxValue, false);
			// Save input label as provided in XML: we will translate it as required using converter in View
			_label = xmlNode.AttributeToString("Label", "");
			_key = xmlNode.AttributeToString("Key", "");
			// The translation is looked up once, here. Label prefers it over the raw label.
			if (_key.HasData()) { _labelTranslated = Language.FindVariableString(_key); }
			// The setter builds and subscribes a VisibilityChecker when the attribute is not
			// empty.
			VisibilityString = xmlNode.AttributeToString("Visibility", "");
			// The default of uint.MaxValue equals the no-mask sentinel, so an absent Mask
			// attribute means unmasked.
			BitMask = xmlNode.AttributeToUInt("Mask", uint.MaxValue, false);
			BitOffset = xmlNode.AttributeToInt("Offset", 0, false);
			EnumListID = xmlNode.AttributeToInt("EnumListID", -1, false);
			_helpKey = xmlNode.AttributeToString("HelpKey", "");
			_helpImage = xmlNode.AttributeToString("HelpImage", "");
			_helpUrl = xmlNode.AttributeToString("HelpUrl", "");

            // The help key falls back to the key. For example, Key="X" with no HelpKey gives a
            // help key of "X".
            if (!_helpKey.HasData() && _key.HasData())
            {
                _helpKey = _key;
            }
        }

		/// <summary>
		/// Builds a reference from explicit values. Mask, offset, range, visibility, enum list and
		/// help image/URL keep their field defaults.
		/// </summary>
		public VariableReference(IValvarioFirmware parentFirmware, IVariablesGroup parentVariablesGroup, int varId, string label = "", string key = "", string helpKey = "", VariableReferenceTypes type = VariableReferenceTypes.Setting)
		{
            if (parentFirmware == null)
            { throw new NullReferenceException("Can't create a Variable reference without a parent firmware."); }

            CommandToggleExpressionEdit = new DelegateCommand(ToggleExpressionEdit);

			// Post-increment gives the same result as the XML constructor: this instance takes the
			// current count, and the count moves on by one.
			this.ID = _count++;

			this._parentFirmware = parentFirmware;
			this._parentVariablesGroup = parentVariablesGroup;
			_type = type;
			VariableID = varId;
			_label = label;
			_key = key;
			_helpKey = helpKey;
			if (_key.HasData()) { _labelTranslated = Language.FindVariableString(_key); };

            if (!_helpKey.HasData() && _key.HasData())
            {
                _helpKey = _key;
            }
		}

		/// <summary>
		/// Copies another concrete VariableReference into a new group. The copy gets its own ID
		/// from the counter and is marked as a clone. Visibility, help image and help URL are not
		/// copied, so they keep their defaults.
		/// </summary>
		public VariableReference(IValvarioFirmware parentFirmware, IVariablesGroup parentVariablesGroup, IVariableReference copyFrom)
		{
			if (copyFrom == null) { throw new NullReferenceException("Can't copy from a null VariableReference."); }
			VariableReference varRef = copyFrom as VariableReference;
			if (varRef == null) { throw new Exception("Input interface is not of type VariableReference."); }

			CommandToggleExpressionEdit = new DelegateCommand(ToggleExpressionEdit);

			_isClone = true;
			ID = _count;
			_count++;

			this._parentFirmware = parentFirmware;
			this._parentVariablesGroup = parentVariablesGroup;
			_type = varRef.Type;
			VariableID = varRef.VariableID;
			// Copies the source's own stored limits, not the combined values its RawMin and RawMax
			// getters would return.
			RawMin = varRef._rawMin;
			RawMax = varRef._rawMax;
			// Save input label as provided in XML: we will translate it as required using converter in View
			_label = varRef._label;
			_key = varRef._key;
			if (_key.HasData()) { _labelTranslated = Language.FindVariableString(_key); }
			BitMask = varRef._bitMask;
			BitOffset = varRef._bitOffset;
			EnumListID = varRef._enumListID;
			_helpKey = varRef._helpKey;
		}

		#region Public Properties

		#region Base Stuff

		public IValvarioFirmware ParentFirmware
		{
			get { return _parentFirmware; }
		}

		public int ID { get; private set; }
		public VariableReferenceTypes Type
		{
			get { return _type; }
		}

		/// <summary>
		/// Detaching all four handlers before switching means a reference never listens to two
		/// variables at once. After the lookup, the snapshots are seeded only when the variable
		/// reports nothing pending; otherwise they stay as they were, so the pending state shows.
		/// </summary>
		public int VariableID
		{
			get { return _variableID; }
			set
			{
				if (_variable != null)
				{
					_variable.UnitsChanged -= Variable_UnitsChanged;
					_variable.ValueChanged -= Variable_ValueChanged;
					_variable.DataSavedToFile -= Variable_DataSavedToFile;
					_variable.DataStoredToDevice -= Variable_DataStoredToDevice;
				};

				_variableID = value;
				// The lookup result is null when the firmware has no variable with this ID. Most
				// getters then log and return a default.
				_variable = this._parentFirmware?.FindVariableByID(_variableID);

                if (_variable != null)
				{
                    // RawValue is read after _variable has been assigned, so the snapshot reflects
                    // the new variable.
                    if (!_variable.SaveRequired) { _rawValueSaved = RawValue; }
                    if (!_variable.StoreRequired) { _rawValueStored = RawValue; }

					_variable.UnitsChanged += Variable_UnitsChanged;
					_variable.ValueChanged += Variable_ValueChanged;
					_variable.DataSavedToFile += Variable_DataSavedToFile;
					_variable.DataStoredToDevice += Variable_DataStoredToDevice;
				}
			}
		}

		public bool ShowVariableId
		{
			get { return false; }
		}

		#endregion

		#region UI-Specific Stuff

		/// <summary>
		/// Precedence is a placeholder for ID -1, then the translated label, then the raw label,
		/// then the variable's label, then the numeric ID. For example, ID 5 with no labels and no
		/// variable gives "Variable ID: 5".
		/// </summary>
		public string Label
		{
			get
			{
				if (this.VariableID == -1) { return "--------------------------"; }
				if (_labelTranslated.HasData()) { return this._labelTranslated; }
				if (_label.HasData()) { return this._label; }
				if (this.Variable != null) { return this.Variable.Label; }
				return "Variable ID: " + this.VariableID.ToString();
			}

			private set { this._label = value; }
		}

		/// <summary>
		/// Uses the same chain as Label but skips the translation and the -1 placeholder, so the
		/// result is always untranslated.
		/// </summary>
		public string NeutralLabel
		{
			get
			{
				if (_label.HasData()) { return this._label; }
				if (this.Variable != null) { return this.Variable.Label; }
				return "Variable ID: " + this.VariableID.ToString();
			}
		}

		/// <summary>
		/// Only clones show the label of the group they were copied into; originals return an empty
		/// string.
		/// </summary>
		public string GroupLabel
		{
			get
			{
				if (_isClone) { return this._parentVariablesGroup.Label; }
				return "";
			}
		}

		public bool HasGroupLabel
		{
			get { return _isClone; }
		}

		public string VisibilityString
		{
			get { return _visibilityString; }
			// The old checker is unsubscribed before being replaced, so its later events no longer
			// reach this instance.
			set
			{
				_visibilityString = value;

				if (_visibility != null)
				{
					_visibility.VisibilityChanged -= OnVisibilityChanged;
				}

				if (_visibilityString.HasData())
				{
					_visibility = new VisibilityChecker(_parentFirmware, _visibilityString);
				}
				else
				{
					_visibility = null;
				}

				if (_visibility != null)
				{
					_visibility.VisibilityChanged += OnVisibilityChanged;
				}
			}
		}

		public uint BitMask
		{
			get { return _bitMask; }
			set { _bitMask = value; }
		}

		public int BitOffset
		{
			get { return _bitOffset; }
			set { _bitOffset = value; }
		}

		public IVariable Variable
		{
			get { return _variable; }
		}

		/// <summary>
		/// All three conditions must hold. A missing group, variable or checker counts as visible.
		/// </summary>
		public bool IsVisible
		{
			get
			{
                if (_parentVariablesGroup != null && !_parentVariablesGroup.IsVisible) { return false; }
                if (this.Variable != null && !this.Variable.IsVisible) { return false; }
				return (_visibility == null || _visibility.IsVisible);
			}
		}

		public double Multiplier
		{
			get { return this._multiplier; }
		}

		public double Offset
		{
			get { return this._offset; }
		}

		public int Decimals
		{
            // If _decimals >= 0, this variable reference has set explicit decimals setting (overriding that of the Variable itself)
            get
            {
                // For example, with _decimals at -1 and a variable using 2 decimals, the result is
                // 2. With no variable, it is 0.
                if (_decimals < 0)
                {
                    return Variable?.Decimals ?? 0;
                }
                return _decimals;
            }
		}

		public double DisplayValue
		{
			get { return GetDisplayValue(); }
		}

		public string DisplayValueString
		{
			get { return GetDisplayValueString(); }
		}

		public string ValueColour
		{
			get
            {
                // While connected, the order of priority is string variable, then store pending,
                // then upload pending, then download required. While not connected, only a pending
                // save changes the colour. Any other case returns the default colour.
                if (_parentFirmware?.ParentDevice?.Comms?.ConnectionStatus == ConnectionStatuses.Connected)
                {
                    // Strings have no save/store notifications 
                    if (_variable != null && _variable.DataType == VariableTypes.String) { return "#FFFFFFFF"; }

                    if (StoreRequired) { return "#FF75E8FF"; }

                    if (UploadPending) { return "#FFFF7400"; }

                    if (DownloadRequired) { return "#FF7B00FC"; }
                }
                else if (SaveRequired) { return "#FFFFFF00"; }
                
				return "#FFFFFFFF";
			}
		}

        public bool DownloadRequired
		{
			get { return (_variable != null && _variable.DownloadRequired); }
		}

        /// <summary>
        /// Compares the last-stored snapshot with the current RawValue using exact double equality.
        /// String variables defer to the variable's own flag because they have no snapshots.
        /// </summary>
        public virtual bool StoreRequired
		{
			get
			{
				// Strings have no save/store notifications
				if (_variable != null && _variable.DataType == VariableTypes.String) { return _variable.StoreRequired; }

				if (_rawValueStored != RawValue) { return true; }

                return false;
            }
		}

        /// <summary>
        /// Works like StoreRequired, but against the last-saved snapshot.
        /// </summary>
        public virtual bool SaveRequired
		{
			get
			{
				// Strings have no save/store notifications
				if (_variable != null && _variable.DataType == VariableTypes.String) { return _variable.SaveRequired; }

				if (_rawValueSaved != RawValue) { return true; }

				return false;
            }
		}

        public virtual bool UploadPending
		{
            get { return (_variable != null && _variable.UploadPending); }
        }

        public int EnumListID
		{
			get { return _enumListID; }

			set
			{
				// The cached list is cleared before the ID changes. The lookup runs for every ID
				// except -1, even when SetProperty finds the value unchanged and raises nothing.
				_enumerations = null;
				SetProperty(ref _enumListID, value);
				if (_enumListID != -1)
				{
					_enumerations = _parentFirmware?.EnumLists?.FindEnumListById(_enumListID);
				}
			}
		}

		/// <summary>
		/// Checks, in order: the all-runtimes list ID, the writeable-runtimes list ID, this
		/// reference's own list, the variable's list, and finally null. The != 0 guards stop an ID
		/// of 0 from matching the ?? 0 fallback when the firmware is missing.
		/// </summary>
		public IEnumList Enumerations
		{
			get
			{
				// If EnumListID is a special, dynamic list (all or writeable runtimes), return the appropriate list
				if (this.EnumListID != 0)
				{
					if ((EnumListID == (this.ParentFirmware?.AllRuntimesListId ?? 0)))
					{
						// For the all-runtimes list, the firmware decides from the variable's
						// abbreviation which runtime options to include.
						bool showReadOnlyRuntimeOptions = this._parentFirmware?.CheckForWriteableOnlyRuntimeOptions(Variable?.Abbreviation) ?? false;
						return this._parentFirmware?.Runtimes?.GetRuntimeList(showReadOnlyRuntimeOptions);
					}
				}
				if (this.EnumListID != 0)
				{
					if ((EnumListID == (this.ParentFirmware?.WriteableRuntimesListId ?? 0)))
					{
						return this._parentFirmware?.Runtimes?.GetRuntimeList(true);
					}
				}
				
				if (_enumerations != null) { return _enumerations; }

				if (this.Variable != null) { return this.Variable.Enumerations; }
				
				return null;
			}
		}

		public double RawMin
		{
			get
			{
				// The effective minimum is the tighter of this reference's limit and the
				// variable's. For example, an own limit of 10 and a variable limit of 0 give 10.
				if (this.Variable == null) { Factory.Logger.Log($"Cannot get variable raw min value. Reference to ID:{this.VariableID} is null."); return 0; }
				return Math.Max(this._rawMin, this.Variable.RawMin);
			}
			set
			{
                _rawMin = value;
			}
		}

		public double RawMax
		{
			get
			{
				// The effective maximum is the smaller of the two limits. With no variable, it
				// logs and returns 0.
				if (this.Variable == null) { Factory.Logger.Log($"Cannot get variable raw max value. Reference to ID:{this.VariableID} is null."); return 0; }
				return Math.Min(this._rawMax, this.Variable.RawMax);
			}
			set
			{
				_rawMax = value;
			}
		}

		public double DisplayMin
		{
			get
			{
				if (this.Variable == null) { Factory.Logger.Log($"Cannot get variable display min value. Reference to ID:{this.VariableID} is null."); return 0; }
				// Converts this reference's own raw limit through the variable's display
				// conversion, then keeps whichever of that and the variable's display minimum is
				// tighter.
				double displayMin = this.Variable.GetDisplayValue(_rawMin);
				return Math.Max(displayMin, Variable.Min);
			}
		}

		public double DisplayMax
		{
			get
			{
				if (this.Variable == null) { Factory.Logger.Log($"Cannot get variable display max value. Reference to ID:{this.VariableID} is null."); return 0; }
				// Mirrors DisplayMin, taking the smaller of the converted own limit and the
				// variable's display maximum.
				double displayMax = this.Variable.GetDisplayValue(_rawMax);
				return Math.Min(displayMax, Variable.Max);
			}
		}

		public double RawValue
		{
			get
			{
				// ID -1 returns 0 without logging; only a failed lookup for a real ID is logged.
				if (this.VariableID == -1) { return 0; }
				if (this.Variable == null) { Factory.Logger.Log($"Cannot get variable raw int value. Reference to ID:{this.VariableID} is null."); return 0; }
				// The masked path extracts the bits through GetValueWithMask and does not apply
				// the range limit. The unmasked path clamps to the effective range, so a raw value
				// of 150 with RawMax 100 reads as 100.
				if (this.BitMask != 0xFFFFFFFF)
				{
					uint value = (uint)this.Variable.RawValue;
					return value.GetValueWithMask(BitMask, BitOffset);
                }
                return this.Variable.RawValue.LimitToRange(RawMin, RawMax);
			}
		}

		public string IconString
		{
			get
			{
				// ID -1 yields no icon. A failed lookup logs and returns a fixed glyph.
				if (this.Variable == null)
				{
					if (this.VariableID == -1) { return ""; }
					Factory.Logger.Log($"Cannot get variable icon string value. Reference to ID:{this.VariableID} is null."); return "\uF00D";
				}
				return this.Variable.IconString;
			}
		}

		public string IconColour
		{
			get
			{
				if (this.Variable == null)
				{
					if (this.VariableID == -1) { return "#FFFFFFFF"; }
					Factory.Logger.Log($"Cannot get variable raw int value. Reference to ID:{this.VariableID} is null."); return "#FFFFFFFF";
				}
				return this.Variable.IconColour;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				// With no variable, the reference is treated as read-only so it cannot be edited.
				if (this.Variable == null) { return true; }
				return this.Variable.IsReadOnly;
			}
		}

		public string Key { get { return this._key; } }

		public string HelpKey
		{
			get
			{
				// Each help property prefers this reference's own value, then the variable's, and
				// returns null when neither exists.
				if (_helpKey.HasData()) { return this._helpKey; }
				if (this.Variable != null) { return this.Variable.HelpKey; }
				return null;
			}
		}

		public string HelpImage
		{
			get
			{
				if (_helpImage.HasData()) { return this._helpImage; }
				if (this.Variable != null) { return this.Variable.HelpImage; }
				return null;
			}
		}

		public string HelpUrl
		{
			get
			{
				if (_helpUrl.HasData()) { return this._helpUrl; }
				if (this.Variable != null) { return this.Variable.HelpUrl; }
				return null;
			}
		}

		#endregion

		#region Expression Editing

		public bool IsExpression
		{
			get { return (this.Type == VariableReferenceTypes.Expression); }
		}

		public bool IsNotExpression
		{
			get { return !(this.Type == VariableReferenceTypes.Expression); }
		}

		public bool ExpressionEditDisabled
		{
			get { return !_editingExpression; }
		}

		public bool ExpressionEditEnabled
		{
			get { return _editingExpression; }
		}

        public string ExpressionEditButtonIcon
        {
            get
            {
                // Picks between two glyphs depending on whether an edit is in progress.
                if (_editingExpression) { return "\uF00C"; }
                return "\uF044";
            }
        }

        public string ExpressionString
        {
            get
            {
                if (_editingExpression) { return _expressionStringTemp; }

                // Lie: Return actual value when not editing
                return this.DisplayValueString;
            }

            set
            { 
                // Only buffers the text; nothing here applies it to the variable.
                _expressionStringTemp = value;
            }
        }

        public DelegateCommand CommandToggleExpressionEdit { get; }

    #endregion
    #endregion

    #region Public Methods

    /// <summary>
    /// Called after save file is parsed to update the reference ID and label 
    /// to the one in the save file.
    /// </summary>
    public void UpdateIdentity(int id, string label)
		{
			// A negative ID and a null label are ignored, so either one can be updated on its own.
			if (id >= 0) { this.ID = id; }
			if (label != null) { this._label = label; }
		}

		public void WriteSelfToXML(ref XmlWriter xmlWriter)
		{
			// If this is a clone, return without writing
			if (_isClone) { return; }

			// Writes attributes only when they differ from the defaults the XML constructor
			// assumes, using the same attribute names, so reading the element back restores the
			// same settings.
			xmlWriter.WriteStartElement("VarRef");

			xmlWriter.WriteAttributeString("Type", this.Type.ToString());
			xmlWriter.WriteAttributeString("VarID", this.VariableID.ToString());

			// If value text has data, write it to file
			if (_key.HasData())
			{
				xmlWriter.WriteAttributeString("Key", this._key);
			}

			if (_label.HasData())
			{
				xmlWriter.WriteAttributeString("Label", this._label);
			}

			if (VisibilityString.HasData())
			{
				xmlWriter.WriteAttributeString("Visibility", VisibilityString);
			}

			if (BitMask != 0xFFFFFFFF)
			{
				xmlWriter.WriteAttributeString("Mask", BitMask.ToString());
			}

			// An offset of 0 is the constructor's default, so it is left out.
			if (BitOffset > 0)
			{
				xmlWriter.WriteAttributeString("Offset", BitOffset.ToString());
			}

			// -1 means no list, so only real list IDs are written.
			if (EnumListID >= 0)
			{
				xmlWriter.WriteAttributeString("EnumListID", EnumListID.ToString());
			}

			if (_helpKey.HasData())
			{
				xmlWriter.WriteAttributeString("HelpKey", this._helpKey);
			}

			if (_helpImage.HasData())
			{
				xmlWriter.WriteAttributeString("HelpImage", this._helpImage);
			}

			if (_helpUrl.HasData())
			{
				xmlWriter.WriteAttributeString("HelpUrl", this._helpUrl);
			}

            // Limits are written only when tighter than the sentinels. The invariant culture keeps
            // the decimal separator independent of the machine's locale, so the values parse back
            // the same way.
            if (this._rawMin > Int64.MinValue)
            {
                xmlWriter.WriteAttributeString("ValMin", _rawMin.ToString(CultureInfo.InvariantCulture));
            }

            if (this._rawMax < Int64.MaxValue)
            {
                xmlWriter.WriteAttributeString("ValMax", _rawMax.ToString(CultureInfo.InvariantCulture));
            }

            xmlWriter.WriteEndElement();
		}

        /// <summary>
        /// Passes the mode and value to the variable together with this reference's mask and
        /// offset, then notifies the UI of the two display properties.
        /// </summary>
        public void ChangeValue(VariableChangeModes changeMode, double changeValue)
        {
            if (this.Variable == null)
            {
                Factory.Logger.Log($"Cannot change variable value. Reference to ID:{this.VariableID} is null."); return;
            }

            // Conversion from RawMin, RawMax happens in the variable, if we are using a TS_BOOL, the input 
            // value will be scaled so BitMask, BitOffset are not a problem, when using an async type this
            // function ignores them.
            this.Variable.ChangeValue(changeMode, changeValue, this._bitMask, this._bitOffset);
            this.RaisePropertyChanged("DisplayValue");
            this.RaisePropertyChanged("DisplayValueString");
        }

		/// <summary>
		/// Forwards the value to the variable without applying this reference's mask or range.
		/// </summary>
		public void UpdateValue(double newValue)
		{
			if (this.Variable == null)
			{
				Factory.Logger.Log($"Cannot update variable value. Reference to ID:{this.VariableID} is null."); return;
			}
			this.Variable.UpdateValue(newValue);
			this.RaisePropertyChanged("DisplayValue");
			this.RaisePropertyChanged("DisplayValueString");
		}

        /// <summary>
        /// Clamps the new value to the effective range before writing. Unmasked, with a range of 0
        /// to 100, an input of 250 writes 100.
        /// </summary>
        public void UpdateRawValue(double newRawValue)
        {
            if (this.Variable == null)
            {
                Factory.Logger.Log($"Cannot update variable raw value. Reference to ID:{this.VariableID} is null."); return;
            }

            // Masked variables share one raw word: the variable's full current value is read, the
            // clamped value is merged into the masked bits, and the whole word is written back so
            // other bits are preserved.
            if (this.BitMask != 0xFFFFFFFF)
            {
                uint varVal = (uint)this.Variable.RawValue;
                varVal = varVal.UpdateWithMask((uint)newRawValue.LimitToRange(this.RawMin, this.RawMax), this.BitMask, this.BitOffset);
                this.Variable.UpdateRawValue(varVal, true, UndoRedoType.None);
            }
            else
            {
                this.Variable.UpdateRawValue(newRawValue.LimitToRange(RawMin, RawMax), true, UndoRedoType.None);
            }

            this.RaisePropertyChanged("DisplayValue");
            this.RaisePropertyChanged("DisplayValueString");
        }

        /// <summary>
        /// Notifies both the UI binding and the static event listeners.
        /// </summary>
        public void NotifyVisibilityChanged()
        {
            RaisePropertyChanged("IsVisible");
            VisibilityChanged?.Invoke(this, new VariableReferenceEventArgs(this));
        }

        /// <summary>
        /// After this, new instances restart at ID 0, so their IDs can repeat those of references
        /// still alive.
        /// </summary>
        public static void ResetCount()
        {
            _count = 0;
        }

        public void ToggleExpressionEdit()
        {
            // Raising ExpressionEditDisabled and ExpressionEditButtonIcon refreshes the bound edit
            // state and icon. While editing, ExpressionString returns the buffered text.
            _editingExpression = !_editingExpression;
            RaisePropertyChanged("ExpressionEditDisabled");
            RaisePropertyChanged("ExpressionEditButtonIcon");
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // Running the VariableID setter with -1 detaches all four handlers from the
                // current variable.
                VariableID = -1;

                if (_visibility != null)
                {
                    _visibility.VisibilityChanged -= OnVisibilityChanged;
                    _visibility.Dispose();
                    _visibility = null;
                }

                disposed = true;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// A value change can alter the displayed value and the pending-state colour, so all three
        /// are refreshed.
        /// </summary>
        private void Variable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            RaisePropertyChanged("DisplayValue");
            RaisePropertyChanged("DisplayValueString");
            RaisePropertyChanged("ValueColour");
        }

        /// <summary>
        /// A units change also refreshes Label, in addition to the value and colour.
        /// </summary>
        private void Variable_UnitsChanged(object sender, VariableEventArgs e)
        {
            RaisePropertyChanged("DisplayValue");
            RaisePropertyChanged("DisplayValueString");
            RaisePropertyChanged("ValueColour");
            RaisePropertyChanged("Label");
        }

		private void Variable_DataStoredToDevice(object sender, VariableEventArgs e)
		{
			// Takes a new baseline so StoreRequired reads false until the value changes again.
			this._rawValueStored = RawValue;

			RaisePropertyChanged("DisplayValueString");
			RaisePropertyChanged("ValueColour");
		}

        private void Variable_DataSavedToFile(object sender, VariableEventArgs e)
        {
            // Takes a new baseline so SaveRequired reads false until the value changes again.
            this._rawValueSaved = RawValue;

            RaisePropertyChanged("DisplayValueString");
            RaisePropertyChanged("ValueColour");
        }

        private void OnVisibilityChanged(object sender, VisibilityEventArgs e)
        {
            NotifyVisibilityChanged();
        }

        /// <summary>
        /// On the masked path, the bits are extracted and converted through the variable. With
        /// _useMaths, the range-limited RawValue is converted. Otherwise, the variable's own
        /// display value is returned, which does not apply this reference's range.
        /// </summary>
        private double GetDisplayValue()
        {
            if (this.Variable == null) { return 0; }
            if (this.BitMask != 0xFFFFFFFF)
            {
                uint value = (uint)Variable.RawValue;
                double decimalValue = value.GetValueWithMask(BitMask, BitOffset);
                return Variable.GetDisplayValue(decimalValue);
            }

            if (_useMaths) { return Variable.GetDisplayValue(this.RawValue); }

            return Variable.DisplayValue;
        }

        /// <summary>
        /// Checks, in order: a missing variable, a string variable, an enumeration lookup, then the
        /// variable's own formatting of this reference's RawValue.
        /// </summary>
        private string GetDisplayValueString()
        {
            if (Variable == null)
            {
                if (VariableID == -1) { return ""; }
                return $"Reference to ID:{this.VariableID} is null.";
            }

            // Give the string right away, the variable holds the real string here.
            if (Variable is IVariableString) { return Variable.DisplayValueString; }

            if (Enumerations != null)
            {
                // The cast truncates toward zero, so a raw value of 2.7 looks up entry 2.
                return Enumerations.GetEnumString((int)RawValue);
            }


            return this.Variable.GetDisplayValueString(this.RawValue);
        }
        #endregion
    }
}

/*
 * Builds one node of a firmware tuning navigation tree from an XML element, recursively creating
 * its child nodes and the variable groups it displays, and writes the same structure back with
 * WriteSelfToXML. The header shown in the UI combines a translated label with optional user label,
 * resource and mode texts read live from firmware variables, and those variables' ValueChanged
 * events raise property changes on the dispatcher. Visibility is recomputed depth-first by
 * CheckVisibility, which combines a VisibilityChecker expression, an optional text filter, the
 * developer-mode switch and whether any children are visible. The node can also gather the
 * variable IDs of its subtree and export them as a cal module file, and Dispose detaches the
 * variable subscriptions and disposes children and groups.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// One navigation node; the constructors, the ID property setters and Dispose all go through
    /// the same subscribe/unsubscribe paths, so variable links should only be changed through those
    /// setters.
    /// </summary>
    public class TuningNavTreeItem : BindableBase, ITuningNavigationItem
    {
        private bool disposed;
        private IValvarioFirmware _parentFirmware;
        private string _key;
        private bool _isExpanded;
        private ObservableCollection<ITuningNavigationItem> _visibleSubItems;
        private VisibilityChecker _visibility;
        private bool _isVisible;
        private bool _isVisibleFiltered;
        private bool _isChildVisible;
        private bool _isDevItem;
        /// <summary>
        /// Mode source: the variable's raw value is reduced with _modeVarMask and _modeVarOffset,
        /// then named through _modeList if set, else through the variable's own Enumerations, else
        /// shown as a number.
        /// </summary>
        private IVariable _modeVariable;
        private int _modeVarMask;
        private int _modeVarOffset;
        private IEnumList _modeList;
        /// <summary>
        /// Resource source, decoded the same way as the mode fields but with its own mask, offset
        /// and enum list.
        /// </summary>
        private IVariable _resourceVariable;
        private int _resourseVarMask;
        private int _resourseVarOffset;
        private IEnumList _resourceEnumList;
        private IVariable _labelVariable;
        private IVariable _labelSecVariable;
        /// <summary>
        /// Prefixes are placed inside the brackets or quotes of the composed texts, and the
        /// IsVisible properties compare lengths against them.
        /// </summary>
        private string _modePrefix = "";
        private string _resourcePrefix = "";
        private string _userLabelPrefix = "";
        private string _userLabelSecPrefix = "";
        private string _iconString = "";
        /// <summary>
        /// The setter keeps the value only if it is an IValvarioFirmware; any other firmware leaves
        /// _parentFirmware null, so later variable and enum list lookups find nothing.
        /// </summary>
        public IFirmware ParentFirmware
        {
            get { return _parentFirmware; }
            set { _parentFirmware = (value as IValvarioFirmware); }
        }
        private ITuningNavigationItem _parentNavItem;
        /// <summary>
        /// As with ParentFirmware, a parent that is not an ITuningNavigationItem is stored as null,
        /// which ends the HierarchyLabel and HelpUrl walks at this node.
        /// </summary>
        public INavTreeItem ParentNavItem
        {
            get { return _parentNavItem; }
            set { _parentNavItem = (value as ITuningNavigationItem); }
        }
        /// <summary>
        /// Replaced with a new collection on each CheckVisibility call rather than edited in place;
        /// it stays null for items built by the virtual constructor until the first check.
        /// </summary>
        public ObservableCollection<ITuningNavigationItem> VisibleSubItems { get { return _visibleSubItems; } set { _visibleSubItems = value; } } // visible  navigation items reported back to UI
        public List<ITuningNavigationItem> SubItems { get; set; }                       // all navigation items
        public int ID { get; private set; }                                             // Unique in the config file. Not unique in applying config to device
        public string Name { get; private set; }                                        // unique string name for this node. Used to reference specific nav items
        public NavItemTypes ItemType { get; private set; }                              // folder or page item?
        /// <summary>
        /// An Icon attribute from the XML wins and is converted by StringHelper.HexToChar;
        /// otherwise a fixed glyph is picked by item type, with a fallback glyph for every type not
        /// listed.
        /// </summary>
        public string IconString
        {
            get
            {
                if (_iconString.HasData())
                {
                    return StringHelper.HexToChar(_iconString).ToString();
                }
                else
                {
                    return ItemType switch
                    {
                        NavItemTypes.Folder => "\uF07B",
                         NavItemTypes.Code => "\uF121",
                         NavItemTypes.ScriptManagement => "\uF1C9",
                         _ => "\uF059",
                    };
                }
            }
        }

        /// <summary>
        /// Disabled overrides the type colour, so a disabled folder gets the disabled colour, not
        /// the folder colour.
        /// </summary>
        public string IconColour
        {
            get
            {
                if (IsEnabled == false)
                {
                    return IconColours.DisabledColour;
                }
                if (ItemType == NavItemTypes.Folder)
                {
                    return IconColours.FolderColour;
                }
                else
                {
                    return IconColours.ItemColour;
                }
            }
        }
        string _label;
        string _labelTranslated;                                                                                    // fine name identifying this nav item
        /// <summary>
        /// The translation found at construction is preferred; the setter only changes _label, so
        /// once a translation exists a new label is written to XML but not shown.
        /// </summary>
        public string Label
        {
            get => (_labelTranslated == null) ? _label : _labelTranslated; 
            private set => _label = value;
        }
        /// <summary>
        /// Empty when no label variable is linked or its display text has no data; otherwise the
        /// trimmed text is wrapped in double quotes after the prefix, e.g. prefix "Ch " and value "
        /// A " give "\"Ch A\"".
        /// </summary>
        public string UserLabel
        {
            get
            {
                if (_labelVariable != null)
                {
                    if (_labelVariable.DisplayValueString.HasData(true))
                    {
                        return "\"" + _userLabelPrefix + _labelVariable.DisplayValueString.Trim() + "\"";
                    }
                }
                return "";
            }
        }
        /// <summary>
        /// Compares the full quoted text against the prefix length, so "\"Ch A\"" (6 characters)
        /// with prefix "Ch " (3) counts as visible.
        /// </summary>
        public bool UserLabelIsVisible
        {
            get
            {
                if (UserLabel.HasData())
                {
                    return UserLabel.Length > _userLabelPrefix.Length;
                }
                return false;
            }
        }
        /// <summary>
        /// Same rules as UserLabel, but the result is wrapped in parentheses, e.g. prefix "S" and
        /// value "2" give "(S2)".
        /// </summary>
        public string UserLabelSec
        {
            get
            {
                if (_labelSecVariable != null)
                {
                    if (_labelSecVariable.DisplayValueString.HasData(true))
                    {
                        return "(" + _userLabelSecPrefix + _labelSecVariable.DisplayValueString.Trim() + ")";
                    }
                }
                return "";
            }
        }
        public bool UserLabelSecIsVisible
        {
            get
            {
                if (UserLabelSec.HasData())
                {
                    return UserLabelSec.Length > _userLabelSecPrefix.Length;
                }
                return false;
            }
        }
        /// <summary>
        /// Walks up through ParentNavItem and puts each ancestor's label in front, so an item under
        /// "Engine" under "Tuning" gets "Tuning: Engine: " with a trailing separator and without
        /// its own label; each ancestor must implement IListable or the cast throws.
        /// </summary>
        public string HierarchyLabel
        {
            get
            {
                string navItemHierarchyLabel = "";
                INavTreeItem currentNavItem = this.ParentNavItem;
                while (currentNavItem != null)
                {
                    navItemHierarchyLabel = ((IListable)currentNavItem).Label + ": " + navItemHierarchyLabel;
                    currentNavItem = currentNavItem.ParentNavItem;
                }
                return navItemHierarchyLabel;
            }
        }
        /// <summary>
        /// Yields an empty string when no mode variable is linked or the decoded value is 0;
        /// otherwise e.g. prefix "M:" and enum text "Auto" give "(M:Auto)".
        /// </summary>
        public string Mode
        {
                get
            {
                if (_modeVariable != null)
                {
                    int raw = (int)_modeVariable.RawValue;
                    int mod = raw.GetValueWithMask(_modeVarMask, _modeVarOffset);
                    if (mod == 0)
                    {
                        return "";
                    }
                    string modeString = "";
                    if (_modeList != null)
                    {
                        modeString = _modeList.GetEnumString((long)mod);
                    }
                    else if (_modeVariable.Enumerations != null)
                    {
                        modeString = _modeVariable.Enumerations.GetEnumString((long)mod);
                    }
                    else
                    {
                        modeString = mod.ToString();  // No value -> use numeric
                    }
                    return ("(" + _modePrefix + modeString + ")");
                }
                else
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Hidden whenever a resource variable is linked and its raw value is exactly 0, regardless
        /// of the mode value.
        /// </summary>
        public bool ModeIsVisible
        {
            get
            {
                if (_resourceVariable != null)
                {
                    if (_resourceVariable.RawValue == 0.0)
                    {
                        // If a resource var is defined (for if not 0)
                        // then hide the mode.
                        return false;
                    }
                }
                // Mode is re-evaluated here, so the variable is read and decoded again on each
                // call.
                if (Mode.HasData())
                {
                    return Mode.Length > _modePrefix.Length;
                }
                return false;
            }
        }
        /// <summary>
        /// Unlike Mode, a decoded value of 0 is not suppressed; it is still looked up and shown in
        /// square brackets, e.g. "[Bank 0]".
        /// </summary>
        public string Resource
        {
            get
            {
                if (_resourceVariable != null)
                {
                    string resourceString = "";
                    int raw = (int)_resourceVariable.RawValue;
                    int mod = raw.GetValueWithMask(_resourseVarMask, _resourseVarOffset);
                    if (_resourceEnumList != null)
                    {
                        resourceString = _resourceEnumList.GetEnumString((long)mod);
                    }
                    else if (_resourceVariable.Enumerations != null)
                    {
                        resourceString = _resourceVariable.Enumerations.GetEnumString((long)mod);
                    }
                    else
                    {
                        resourceString = mod.ToString();  // No value -> use numeric
                    }

                    return ("[" + _resourcePrefix + resourceString + "]");
                }
                else
                {
                    return "";
                }
            }
        }
        public bool ResourceIsVisible
        {
            get
            {
                if (Resource.HasData())
                {
                    return Resource.Length > _resourcePrefix.Length;
                }
                return false;
            }
        }
        /// <summary>
        /// Appends parts in a fixed order, label, user label, secondary label, resource, mode, each
        /// only when longer than its prefix, e.g. "Injector \"Front\" [Bank 1] (Auto)"; the mode is
        /// added without the resource-is-zero test that ModeIsVisible applies.
        /// CheckVisibility(string) matches filters against this text.
        /// </summary>
        public string HeaderFull
        {
            get
            {
                string s = Label;
                if (UserLabel.HasData(true))
                {
                    if (UserLabel.Length > _userLabelPrefix.Length)
                    {
                        s += " " + UserLabel.Trim();
                    }
                }
                if (UserLabelSec.HasData(true))
                {
                    if (UserLabelSec.Length > _userLabelSecPrefix.Length)
                    {
                        s += " " + UserLabelSec.Trim();
                    }
                }
                if (Resource.HasData())
                {
                    if (Resource.Length > _resourcePrefix.Length)
                    {
                        s += " " + Resource;
                    }
                }
                if (Mode.HasData())
                {
                    if (Mode.Length > _modePrefix.Length)
                    {
                        s += " " + Mode;
                    }
                }
                return s;
            }
        }
        /// <summary>
        /// Developer items (name contains "developer") are hidden outside developer mode no matter
        /// what the visibility checks found.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if ((_isDevItem == true) && (AppConfig.DeveloperMode == false))
                {
                    return false;
                }
                // _isVisibleFiltered keeps the result of the last filtered check and is false
                // until CheckVisibility(string) has run once; _isChildVisible lets a node whose
                // own header fails the filter still show because some child passed.
                return ((_isVisible && _isVisibleFiltered) || _isChildVisible);
            }
        }
        bool _enabled;
        public bool IsEnabled
        {
            get { return _enabled; }
            set { SetProperty(ref _enabled, value); }
        }
        string _visibilityString;
        /// <summary>
        /// Setting this replaces the VisibilityChecker: the old one is unsubscribed first so it no
        /// longer triggers this node, and an empty string means the item's own rule is always
        /// visible.
        /// </summary>
        public string VisibilityString
        {
            get
            {
                return _visibilityString;
            }
            set
            {
                _visibilityString = value;
                if (_visibility != null)
                {
                    _visibility.VisibilityChanged -= this.OnVisibilityChanged;
                }
                if (_visibilityString.HasData())
                {
                    // Uses _parentFirmware as it is at this moment, which is why the XML
                    // constructor assigns the firmware before setting this property.
                    _visibility = new VisibilityChecker(_parentFirmware, _visibilityString);
                }
                else
                {
                    _visibility = null;
                }
                if (_visibility != null)
                {
                    _visibility.VisibilityChanged += this.OnVisibilityChanged;
                }
            }
        }
        string _helpUrl = "";
        /// <summary>
        /// Falls back to the nearest ancestor's HelpUrl, recursively, and to an empty string at the
        /// root.
        /// </summary>
        public string HelpUrl
        {
            get
            {
                if (_helpUrl.HasData())
                {
                    return _helpUrl;
                }
                else
                {
                    return (ParentNavItem?.HelpUrl ?? "");
                }
            }
        }

        // --------------------------------------------------------
        //
        // --- Tuning Specific Information
        //

        // a list of variables is referenced for display and for applying filter changes.
        // This avoids duplicating the data held by the firmware object
        public List<IVariablesGroup> VariablesGroups { get; set; }      // all variables for display
        ObservableCollection<IVariablesGroup> _visibleVariablesGroups;
        /// <summary>
        /// Builds a fresh collection on every read from each group's current IsVisible, so callers
        /// get a snapshot that does not follow later changes.
        /// </summary>
        public ObservableCollection<IVariablesGroup> VisibleVariablesGroups
        {
            get
            {
                _visibleVariablesGroups = new ObservableCollection<IVariablesGroup>();
                foreach (IVariablesGroup vg in VariablesGroups)
                {
                    if (vg.IsVisible)
                    {
                        _visibleVariablesGroups.Add(vg);
                    }
                }
                return _visibleVariablesGroups;
            }
        }
        int _modeVariableID = -1;
        /// <summary>
        /// The setter does nothing for an unchanged value; otherwise it unsubscribes from the old
        /// variable, and only a non-negative ID is looked up and subscribed, so -1 just clears the
        /// link. The other variable ID setters follow the same steps.
        /// </summary>
        public int LabelVariableID
        {
            get { return _labelVariableID; }
            set
            {
                if (value != _labelVariableID)
                {
                    if (_labelVariable != null)
                    {
                        _labelVariable.ValueChanged -= LabelVariable_ValueChanged;
                        _labelVariable = null;
                    }
                    _labelVariableID = value;
                    if (_labelVariableID >= 0)
                    {
                        // Lookup depends on the firmware already being set; with no firmware or an
                        // unknown ID the variable stays null and UserLabel stays empty.
                        _labelVariable = _parentFirmware?.FindVariableByID(_labelVariableID);
                        if (_labelVariable != null)
                        {
                            _labelVariable.ValueChanged += LabelVariable_ValueChanged;
                        }
                    }
                }
            }
        }
        int _labelVariableID = -1;
        public int LabelSecVariableID
        {
            get { return _labelSecVariableID; }
            set
            {
                if (value != _labelSecVariableID)
                {
                    if (_labelSecVariable != null)
                    {
                        _labelSecVariable.ValueChanged -= LabelSecVariable_ValueChanged;
                        _labelSecVariable = null;
                    }
                    _labelSecVariableID = value;
                    if (_labelSecVariableID >= 0)
                    {
                        _labelSecVariable = _parentFirmware?.FindVariableByID(_labelSecVariableID);
                        if (_labelSecVariable != null)
                        {
                            _labelSecVariable.ValueChanged += LabelSecVariable_ValueChanged;
                        }
                    }
                }
            }
        }
        int _labelSecVariableID = -1;
        public int ModeVariableID
        {
            get { return _modeVariableID; }
            set
            {
                if (value != _modeVariableID)
                {
                    if (_modeVariable != null)
                    {
                        _modeVariable.ValueChanged -= ModeVariable_ValueChanged;
                        _modeVariable = null;
                    }
                    _modeVariableID = value;
                    if (_modeVariableID >= 0)
                    {
                        _modeVariable = _parentFirmware?.FindVariableByID(_modeVariableID);
                        if (_modeVariable != null)
                        {
                            _modeVariable.ValueChanged += ModeVariable_ValueChanged;
                        }
                    }
                }
            }
        }
        int _modeEnumListID = -1;
        /// <summary>
        /// No equality check here: every assignment repeats the lookup, and an ID that is negative
        /// or not found leaves _modeList null so Mode falls back to the variable's own
        /// Enumerations.
        /// </summary>
        public int ModeEnumListID
        {
            get { return _modeEnumListID; }
            set
            {
                _modeEnumListID = value;
                _modeList = _parentFirmware?.EnumLists?.FindEnumListById(_modeEnumListID);
            }
        }
        int _resourceVariableID = -1;
        public int ResourceVariableID
        {
            get { return _resourceVariableID; }
            set
            {
                if (value != _resourceVariableID)
                {
                    if (_resourceVariable != null)
                    {
                        _resourceVariable.ValueChanged -= ResourceVariable_ValueChanged;
                        _resourceVariable = null;
                    }
                    _resourceVariableID = value;
                    if (_resourceVariableID >= 0)
                    {
                        _resourceVariable = _parentFirmware?.FindVariableByID(_resourceVariableID);
                        if (_resourceVariable != null)
                        {
                            _resourceVariable.ValueChanged += ResourceVariable_ValueChanged;
                        }
                    }
                }
            }
        }
        int _resourceEnumListID = -1;
        /// <summary>
        /// Same as ModeEnumListID, for the list used to name resource values.
        /// </summary>
        public int ResourceEnumListID
        {
            get { return _resourceEnumListID; }
            set 
            {
                _resourceEnumListID = value;
                _resourceEnumList = _parentFirmware?.EnumLists?.FindEnumListById(_resourceEnumListID);
            }
        }
        public int Index { get; set; }    // index of this nav item under its parent
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetProperty(ref _isExpanded, value); }
        }

        // -----------------------------------

        /// <summary>
        /// Constructor parsing a single Xml Nav Tree Item
        /// </summary>
        /// <param name="parent">assigned parent firmware object</param>
        /// <param name="itemNode">the file XML node containing this nav item's attribtues</param>
        public TuningNavTreeItem(IValvarioFirmware parent, XmlNode itemNode)
        {
            // mandatory attribute - name
            Name = XMLParser.AttributeToString(itemNode, "Name", "NAV ITEM NOT FOUND", true);
            // Developer status is fixed from the name here and never recomputed.
            _isDevItem = IsDeveloperKey(Name);

            // optional label, defaults to the name
            _label = XMLParser.AttributeToString(itemNode, "Label", Name);

            // item type from list
            string typeString = XMLParser.AttributeToString(itemNode, "Type", "NAV TYPE NOT FOUND", true);
            // Enum.TryParse here is case-sensitive and also accepts numeric strings, while an
            // unknown type name aborts construction of the whole tree with an exception.
            if (Enum.TryParse(typeString, out NavItemTypes itemType))
            {
                ItemType = itemType;
            }
            else
            {
                throw new Exception("Tuning nav tree item type invalid!");
            }
            // Must come before VisibilityString and the variable ID setters below, as all of them
            // look things up through _parentFirmware.
            _parentFirmware = parent;
            _iconString = XMLParser.AttributeToString(itemNode, "Icon", "");
            VisibilityString = XMLParser.AttributeToString(itemNode, "Visibility", "");
            // Masks default to int.MaxValue and offsets to 0; WriteSelfToXML compares against
            // these defaults to decide which attributes to write.
            ModeVariableID = XMLParser.AttributeToInt(itemNode, "ModeVar", -1);
            _modeVarMask = XMLParser.AttributeToInt(itemNode, "ModeVarMask", int.MaxValue);
            _modeVarOffset = XMLParser.AttributeToInt(itemNode, "ModeVarOffset", 0);
            ModeEnumListID = XMLParser.AttributeToInt(itemNode, "ModeList", -1);
            ResourceVariableID = XMLParser.AttributeToInt(itemNode, "ResourceVar", -1);
            _resourseVarMask = XMLParser.AttributeToInt(itemNode, "ResourceVarMask", int.MaxValue);
            _resourseVarOffset = XMLParser.AttributeToInt(itemNode, "ResourceVarOffset", 0);
            ResourceEnumListID = XMLParser.AttributeToInt(itemNode, "ResourceList", -1);
            LabelVariableID = XMLParser.AttributeToInt(itemNode, "LabelVar", -1);
            LabelSecVariableID = XMLParser.AttributeToInt(itemNode, "LabelSecVar", -1);
            Index = XMLParser.AttributeToInt(itemNode, "Index", -1);
            // Translation key defaults to the name; the translated string found with it is what
            // Label returns.
            _key = XMLParser.AttributeToString(itemNode, "Key", Name);
            _userLabelPrefix = XMLParser.AttributeToString(itemNode, "UserLabelPrefix", "");
            _userLabelSecPrefix = XMLParser.AttributeToString(itemNode, "UserLabelSecPrefix", "");
            _modePrefix = XMLParser.AttributeToString(itemNode, "ModePrefix", "");
            _resourcePrefix = XMLParser.AttributeToString(itemNode, "ResourcePrefix", "");
            _helpUrl = XMLParser.AttributeToString(itemNode, "HelpUrl", "");

            if (_key.HasData())
            {
                _labelTranslated = Languages.Language.FindNavigationString(_key, _label);
            }

            // defaults
            IsEnabled = true;

            // Create sub-items
            SubItems = new List<ITuningNavigationItem>();
            // The XML constructor creates VisibleSubItems empty, so it is never null for nodes
            // loaded from a file.
            _visibleSubItems = new ObservableCollection<ITuningNavigationItem>();
            VariablesGroups = new List<IVariablesGroup>();
            SubItems.Clear();
            // Children are built recursively through the Factory and get this node as parent only
            // after they are created, so their own constructors cannot see their parent yet.
            XmlNodeList itemNodeList = itemNode.SelectNodes("NavTreeItem");
            foreach (XmlNode node in itemNodeList)
            {
                ITuningNavigationItem item = Factory.CreateTuningNavTreeItem(parent, node);
                item.ParentNavItem = this;
                SubItems.Add(item);
            }

            // Create variable Groups
            VariablesGroups.Clear();

            // first variable group can be a list of vars from unique ui device files
            XmlNodeList vargroupNodeList = itemNode.SelectNodes("VariablesGroup");
            foreach (XmlNode node in vargroupNodeList)
            {
                IVariablesGroup group = Factory.CreateVariablesGroup(parent, node);
                VariablesGroups.Add(group);
            }
            // loaded any external settings items from Settings UI
            var groupList = SettingsLoader.FindAndLoad(this);
            // When SettingsLoader returns groups, the first XML group is dropped and the loaded
            // groups are put in its place in order, e.g. [P, A, B] with loaded [X, Y] becomes [X,
            // Y, A, B]; this needs at least one VariablesGroup element, as RemoveAt(0) throws on
            // an empty list.
            if(groupList != null)       // null if no external caches
            {
                Factory.Logger.Log($"Loaded Nav Items from Loader: {ItemType}");

                VariablesGroups.RemoveAt(0);    // first group is just a place holder
                int repos = 0;
                foreach(IVariablesGroup g in groupList)
                {
                    VariablesGroups.Insert(repos++, g);
                }
            }

            // create a list of all variables in this nav tree item
            foreach (IVariablesGroup vg in VariablesGroups)
            {
                // Every group of this node, including loaded ones, is also added to the firmware's
                // flat VariablesGroups list; parent is dereferenced without a null check here.
                parent.VariablesGroups.Add(vg);
            }
            // Only nodes built from XML register in AllNavigationItems; the virtual constructor
            // does not.
            _parentFirmware?.AllNavigationItems?.Add(this);
            CommandExportCalModule = new DelegateCommand(ExportCalModule);
        }

        /// <summary>
        /// Constructor for virtual Navigation item that requires identity of variables used
        /// </summary>
        /// <param name="parent">assigned parent firmware object</param>
        public TuningNavTreeItem(IFirmware parent, string name, string label, NavItemTypes type, int modeVarID = -1, int modeListID = -1, int labelVarID = -1)
        {
            // Virtual items have no children, no variable groups, no resource link and no Key, and
            // VisibleSubItems remains null until CheckVisibility runs.
            ParentFirmware = parent;
            Name = name;
            _isDevItem = IsDeveloperKey(Name);
            _label = label;
            // Uses the runtime string table with the name as key, not the navigation table used
            // for XML items.
            _labelTranslated = Languages.Language.FindRuntimeString(name, label);
            ItemType = type;
            SubItems = new List<ITuningNavigationItem>();
            IsEnabled = true;
            // Setting an empty string leaves no VisibilityChecker, so the item's own rule always
            // evaluates as visible.
            VisibilityString = "";
            VariablesGroups = new List<IVariablesGroup>();
            ModeVariableID = modeVarID;
            ModeEnumListID = modeListID;
            LabelVariableID = labelVarID;
            ResourceEnumListID = -1;
            ResourceVariableID = -1;

            CommandExportCalModule = new DelegateCommand(ExportCalModule);
        }

        // --

        static bool IsDeveloperKey(string key)
        {
            // Matches "developer" anywhere in the name regardless of case, e.g. "fDeveloper" or
            // "DeveloperTools".
            return key.CaseInsensitiveContains("developer", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Evaluates the subtree depth-first, children before the node itself, because a folder's
        /// result depends on how many children came out visible.
        /// </summary>
        public bool CheckVisibility()
        {
            // Test if item visible
            bool visibleMe = _visibility?.IsVisible ?? true;
            // Test sub items
            ObservableCollection<ITuningNavigationItem> visibleSubItems = new ObservableCollection<ITuningNavigationItem>();
            // Children are checked with this same unfiltered overload, so the last filter result
            // stored in each child stays in effect.
            foreach (ITuningNavigationItem subItem in SubItems)
            {
                if (subItem.CheckVisibility() == true)
                {
                    visibleSubItems.Add(subItem);
                }
            }
            VisibleSubItems = visibleSubItems;
            // A folder with no visible children is hidden even if its own VisibilityChecker allows
            // it; a page item does not need children.
            if ((ItemType == NavItemTypes.Folder) && (VisibleSubItems.Count < 1))
            {
                // if this is a folder that could be visible but has no items 
                // then treat it as hidden
                visibleMe = false;
            }
            _isVisible = visibleMe;
            // Set only when the node itself is visible and has visible children, so it cannot make
            // a node appear that its own rule hides.
            _isChildVisible = visibleMe && (VisibleSubItems.Count > 0);

            // The property change is posted to the dispatcher, while the return value is computed
            // at once from the fields just set.
            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(IsVisible));
            });
            return IsVisible;
        }

        /// <summary>
        /// Same traversal as CheckVisibility(), with the filter passed down to every child; a
        /// folder whose name matches but whose children all fail the filter ends up with no visible
        /// children and is therefore hidden.
        /// </summary>
        public bool CheckVisibility(string filter)
        {
            // Test if item visible
            bool visibleMe = _visibility?.IsVisible ?? true;
            // Test if sub items are visible
            ObservableCollection<ITuningNavigationItem> visibleSubItems = new ObservableCollection<ITuningNavigationItem>();
            foreach (ITuningNavigationItem subItem in SubItems)
            {
                if (subItem.CheckVisibility(filter) == true)
                {
                    visibleSubItems.Add(subItem);
                }
            }
            VisibleSubItems = visibleSubItems;
            if ((ItemType == NavItemTypes.Folder) && (VisibleSubItems.Count < 1))
            {
                // if this is a folder that could be visible but has no items 
                // then treat it as hidden
                visibleMe = false;
            }
            _isVisible = visibleMe;
            _isChildVisible = visibleMe && (VisibleSubItems.Count > 0);

            // test if this item is visible
            if ( filter.HasData())
            {
                // filter is applied so check each item
                _isVisibleFiltered = HeaderFull.CaseInsensitiveContains(filter, StringComparison.CurrentCultureIgnoreCase);
            }
            else
            {
                // no filter in place so everyone is visible when not filtered
                _isVisibleFiltered = true;
            }

            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(IsVisible));
            });
            return IsVisible;
        }

        /// <summary>
        /// Only the label is updated; the id argument is not used and a null label leaves the old
        /// one in place.
        /// </summary>
        public void UpdateIdentity( int id, string label)
        {
            if (label != null)
            {
                Label = label;
            }
        }

        /// <summary>
        /// Attributes go before the child elements because an XmlWriter rejects attributes once
        /// element content has been written; optional attributes are written only when they differ
        /// from the constructor defaults so a reload restores the same values.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            // write file header
            xmlWriter.WriteStartElement(XmlTags.NodeNavigationItem);
            xmlWriter.WriteAttributeString(XmlTags.AttributeName, this.Name);
            // The untranslated label is saved, so translations are reapplied at load time and
            // never written to the file.
            xmlWriter.WriteAttributeString(XmlTags.AttributeLabel, this._label);
            xmlWriter.WriteAttributeString(XmlTags.AttributeType, this.ItemType.ToString());
            if (this.Index >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeIndex, this.Index.ToString());
            }
            if (this.ModeVariableID >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeModeVar, this.ModeVariableID.ToString());
            }
            if (this._modePrefix.HasData())
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeModePrefix, this._modePrefix.ToString());
            }
            if (this._modeVarMask != int.MaxValue)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeModeVarMask, this._modeVarMask.ToString());
            }
            // Offsets are written only when greater than 0, so a zero or negative offset is not
            // saved and reloads as 0.
            if (this._modeVarOffset > 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeModeVarOffset, this._modeVarOffset.ToString());
            }
            if (this.ModeEnumListID >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeModeList, this.ModeEnumListID.ToString());
            }
            if (this.ResourceVariableID >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeResourceVar, this.ResourceVariableID.ToString());
            }
            if (this._resourcePrefix.HasData())
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeResourcePrefix, this._resourcePrefix.ToString());
            }
            if (this._resourseVarMask != int.MaxValue)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeResourceVarMask, this._resourseVarMask.ToString());
            }
            if (this._resourseVarOffset > 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeResourceVarOffset, this._resourseVarOffset.ToString());
            }
            if (this.ResourceEnumListID >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeResourceList, this.ResourceEnumListID.ToString());
            }
            if (this.LabelVariableID >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeLabelVar, this.LabelVariableID.ToString());
            }
            if (this._userLabelPrefix.HasData())
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeUserLabelPrefix, this._userLabelPrefix.ToString());
            }
            if (this.LabelSecVariableID >= 0)
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeLabelSecVar, this.LabelSecVariableID.ToString());
            }
            if (this._userLabelSecPrefix.HasData())
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeUserLabelSecPrefix, this._userLabelSecPrefix.ToString());
            }
            if (this._iconString.HasData())
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeIcon, this._iconString.ToString());
            }
            if (this._helpUrl.HasData())
            {
                xmlWriter.WriteAttributeString("HelpUrl", this._helpUrl);
            }
            // The key is written only when it differs from the name, matching the constructor
            // default of Key to Name; virtual items have a null key and skip it.
            if (this._key != null && this._key != this.Name)
            {
                xmlWriter.WriteAttributeString("Key", this._key);
            }
            if (this.VisibilityString.HasData())
            {
                xmlWriter.WriteAttributeString(XmlTags.AttributeVisibility, this.VisibilityString.ToString());
            }

            // save sub nav items
            foreach (ITuningNavigationItem subItem in this.SubItems)
            {
                // Children are written recursively before this node's variable groups, inside this
                // node's element.
                subItem.WriteSelfToXML(ref xmlWriter);
            }

            // save variables group items
            foreach (IVariablesGroup vgItem in this.VariablesGroups)
            {
                // Writes whatever VariablesGroups holds now, so groups inserted from
                // SettingsLoader are saved in place of the placeholder group.
                vgItem.WriteSelfToXML(ref xmlWriter);
            }

            // write file footer
            xmlWriter.WriteFullEndElement();
        }

        /// <summary>
        /// The names are compared exactly and case-sensitively.
        /// </summary>
        public bool ExcludedFromCalModuleExport()
        {
            // Certain things are not allowed to be exported into CalModule
            // such as DeviceInfo and Developer
            if (Name == "DeviceInfo") { return true; }
            if (Name == "fDeveloper") { return true; }
            if (Name == "FactoryProgramming") { return true; }
            return false;
        }

        /// <summary>
        /// Collects the VariableID of each display variable in this node and, recursively, in every
        /// child that is a TuningNavTreeItem; the HashSet drops duplicates shared between groups or
        /// nodes.
        /// </summary>
        public HashSet<int> GetAllVariableIds(bool visibleOnly)
        {
            HashSet<int> variableIds = new HashSet<int>();

            // An excluded node returns an empty set and does not visit its children, so a whole
            // excluded subtree contributes nothing.
            if (ExcludedFromCalModuleExport())
            {
                return variableIds;
            }

            // # Variables in this nav node
            foreach( var vGroup in VariablesGroups )
            {
                foreach( var vr in vGroup.VariablesForDisplay)
                {
                    // With visibleOnly, only the variable's own IsVisible is checked; whether this
                    // nav node or its groups are visible does not matter.
                    if (visibleOnly && !vr.IsVisible)
                    {
                        continue;
                    }
                    variableIds.Add(vr.VariableID);
                }
            }

            // # Variables in sub nav nodes
            foreach (var sn in SubItems)
            {
                // Children of any other ITuningNavigationItem implementation are skipped.
                if (sn is TuningNavTreeItem subNode)
                {
                    HashSet<int> ids = subNode.GetAllVariableIds(visibleOnly);
                    variableIds.UnionWith(ids);
                }
            }

            return variableIds;
        }

        /// <summary>
        /// Excluded nodes get a notification and nothing is written; a firmware that is not an
        /// IValvarioFirmware ends the call silently, before any dialog is shown.
        /// </summary>
        public void ExportAsCalModule(bool visibleOnly)
        {
            if (ExcludedFromCalModuleExport())
            {
                Factory.Dialogs.Notify("Module Export", $"{Label} module is not supported for export.");
                return;
            }

            if (ParentFirmware is not IValvarioFirmware firm)
            {
                return;
            }

            // The file name is only used after the dialog returns true and a non-empty path is
            // set, so cancelling writes nothing.
            if (Factory.Files.ValvarioCalModuleFile.SaveFileDialog(Label))
            {
                string path = Factory.Files.ValvarioCalModuleFile.FullPath;
                if (path.HasData())
                {
                    var variableIds = GetAllVariableIds(visibleOnly);
                    Factory.Files.SaveCalModuleFile(path, variableIds);
                }
            }
        }

        /// <summary>
        /// Target of CommandExportCalModule; the command always exports visible variables only.
        /// </summary>
        public void ExportCalModule()
        {
            ExportAsCalModule(true);
        }

        public DelegateCommand CommandExportCalModule { get; }

        /// <summary>
        /// Repeated calls do nothing after the first because of the disposed flag.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // clear mode
                ModeVariableID = -1;
                ModeEnumListID = -1;
                // clear resource
                ResourceVariableID = -1;
                ResourceEnumListID = -1;
                // clear label
                LabelVariableID = -1;
                LabelSecVariableID = -1;
                // clear sub-items
                foreach (var navItem in SubItems)
                {
                    navItem.Dispose();
                }
                // clear visible sub-items
                if (VisibleSubItems != null)
                {
                    // Children already disposed through SubItems are skipped here so each child is
                    // disposed at most once.
                    foreach (var navItem in VisibleSubItems)
                    {
                        if (!SubItems.Contains(navItem))
                        {
                            navItem.Dispose();
                        }
                    }
                    VisibleSubItems.Clear();
                }
                SubItems.Clear();
                // clear variables
                foreach(IVariablesGroup vg in VariablesGroups)
                {
                    // Disposes every group of this node, including those loaded from
                    // SettingsLoader.
                    vg.Dispose();
                }
                VariablesGroups.Clear();
                disposed = true;
            }
        }

        #region Private Helpers

        /// <summary>
        /// Property changes are raised on the dispatcher since ValueChanged may arrive from another
        /// thread; HeaderFull is raised too because it embeds the mode text.
        /// </summary>
        private void ModeVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(HeaderFull));
                RaisePropertyChanged(nameof(Mode));
                RaisePropertyChanged(nameof(ModeIsVisible));
            });
        }

        private void ResourceVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(HeaderFull));
                RaisePropertyChanged(nameof(Resource));
                RaisePropertyChanged(nameof(ResourceIsVisible));
                // ModeIsVisible is raised here as well because it hides the mode when the resource
                // value is 0.
                RaisePropertyChanged(nameof(ModeIsVisible)); // plot/mode defined by res status
            });
        }

        private void LabelVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(HeaderFull));
                RaisePropertyChanged(nameof(UserLabel));
                RaisePropertyChanged(nameof(UserLabelIsVisible));
            });
        }

        private void LabelSecVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(HeaderFull));
                RaisePropertyChanged(nameof(UserLabelSec));
                RaisePropertyChanged(nameof(UserLabelSecIsVisible));
            });
        }

        /// <summary>
        /// Waits for the visibility recheck to finish on the dispatcher before raising the tree
        /// event, so listeners see the updated IsVisible and VisibleSubItems; the recheck uses the
        /// unfiltered overload and so keeps the last filter result.
        /// </summary>
        private void OnVisibilityChanged(object sender, VisibilityEventArgs e)
        {
            Factory.RunDispatcherActionAndWait(() =>
            {
                this.CheckVisibility();
            });
            NavigationEvents.RaiseTreeVisibilityChangedEvent(this);
        }

        #endregion
    }
}

/*
 * String constants for the navigation tree XML: the item element, its general attributes, and
 * attribute groups for a mode variable, a resource variable and label variables, so writer and
 * reader use identical names.
 */
namespace CyreZa.Core;

/// <summary>
/// Element and attribute names of the navigation tree in firmware definitions (.mdef); the
/// reader in TuningNavTreeItem uses the same names.
/// </summary>
public static class XmlTags
{
    public const string NodeNavigationItem = "NavTreeItem";

    public const string AttributeName = "Name";
    public const string AttributeLabel = "Label";
    public const string AttributeType = "Type";
    public const string AttributeIndex = "Index";
    public const string AttributeIcon = "Icon";
    public const string AttributeVisibility = "Visibility";

    /// <summary>
    /// The mode and resource groups follow the same pattern of variable, prefix, mask, offset and
    /// list attributes.
    /// </summary>
    public const string AttributeModeVar = "ModeVar";
    public const string AttributeModePrefix = "ModePrefix";
    public const string AttributeModeVarMask = "ModeVarMask";
    public const string AttributeModeVarOffset = "ModeVarOffset";
    public const string AttributeModeList = "ModeList";

    public const string AttributeResourceVar = "ResourceVar";
    public const string AttributeResourcePrefix = "ResourcePrefix";
    public const string AttributeResourceVarMask = "ResourceVarMask";
    public const string AttributeResourceVarOffset = "ResourceVarOffset";
    public const string AttributeResourceList = "ResourceList";

    /// <summary>
    /// The label group has a variable and prefix pair plus a second (Sec) pair.
    /// </summary>
    public const string AttributeLabelVar = "LabelVar";
    public const string AttributeUserLabelPrefix = "UserLabelPrefix";
    public const string AttributeLabelSecVar = "LabelSecVar";
    public const string AttributeUserLabelSecPrefix = "UserLabelSecPrefix";
}

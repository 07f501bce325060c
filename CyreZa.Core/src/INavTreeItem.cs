/*
 * Each firmware navigation tree node links to its parent item and its owning firmware, and is
 * shown or hidden through CheckVisibility, with or without a text filter.
 */
using Valvario.Common;

namespace CyreZa.Core;

public interface INavTreeItem : IXmlReadWritable, IListable, IDisposable
{
    #region Attributes

    /// <summary>
    /// Reference to any owning firmware interface for this item.
    /// </summary>
    public IFirmware ParentFirmware { get; }

    INavTreeItem ParentNavItem { get; set; }

    string HierarchyLabel { get; }

    string HeaderFull { get; }

    string IconString { get; }

    NavItemTypes ItemType { get; }

    string Mode { get; }

    string Name { get; }

    string Resource { get; }


    bool IsVisible { get; }


    string IconColour { get; }

    int Index { get; set; }

    bool IsExpanded { get; set; }

    string HelpUrl { get; }

    #endregion


    #region Methods

    bool CheckVisibility();

    bool CheckVisibility(string filter);


    /// <summary>
    /// A HashSet is returned, so each variable id appears once; it takes the same visibleOnly flag
    /// as ExportAsCalModule.
    /// </summary>
    HashSet<int> GetAllVariableIds(bool visibleOnly);

    void ExportAsCalModule(bool visibleOnly);

    #endregion
}

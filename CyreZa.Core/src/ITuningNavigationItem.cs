/*
 * Describes a tuning navigation node that nests child items and variable groups, each kept as a
 * full list plus an observable collection of visible entries, and refers to its mode, resource and
 * label variables and enum lists by integer ID.
 */
using System.Collections.ObjectModel;

namespace CyreZa.Core;

public interface ITuningNavigationItem : INavTreeItem
{
    #region Tuning Configurations
    public List<ITuningNavigationItem> SubItems { get; set; }
    public ObservableCollection<ITuningNavigationItem> VisibleSubItems { get; }
    public List<IVariablesGroup> VariablesGroups { get; set; }
    public ObservableCollection<IVariablesGroup> VisibleVariablesGroups { get; }


    public int ModeVariableID { get; set; }
    public int ModeEnumListID { get; set;  }
    public int ResourceVariableID { get; set; }
    public int ResourceEnumListID { get; set;  }
    public int LabelVariableID { get; set; }

    #endregion
}

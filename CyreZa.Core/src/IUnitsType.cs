/*
 * Groups the units of one type, records the selected standard and the current one, returns the
 * matching unit through GetUnitofCurrentStandard, and raises an event when the selection changes.
 */
#region Usings
using Valvario.Common;
using System.Text.Json;
#endregion

namespace CyreZa.Core;

public interface IUnitsType
{
    #region Events
    public event EventHandler<UnitsTypeEventArgs> UnitsStandardSelectionChanged;
    #endregion

    #region Properties
    public UnitsStandardsOptions UnitsStandardsSelection { get; set; }    // What type of units are we using, Metric, Imperial, etc
    public UnitsStandards CurrentUnitStandard { get; set; }
    public int ID { get; }
    public string Name { get; }
    public bool CanChooseUnits { get; }
    public List<IUnit> UnitsOfThisType { get; set; }
    public UnitsTypes UnitsTypeCatagory { get; }

    #endregion

    #region Methods
    public IUnit GetUnitofCurrentStandard();
    #endregion
}

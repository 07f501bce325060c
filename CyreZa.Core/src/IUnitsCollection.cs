/*
 * Holds units keyed by integer ID and finds one by ID, name, type, or type and standard;
 * RaiseUnitsChanged lets other code raise UnitsChanged for the collection's listeners.
 */
#region Usings
using Valvario.Common;
using System.Text.Json;
#endregion

namespace CyreZa.Core;

public interface IUnitsCollection : IXmlReadWritable
{
    public event EventHandler<UnitsTypeEventArgs>? UnitsChanged;
    public Dictionary<int, IUnit> UnitsList { get; set; }
    public IUnit GetUnit(int id);
    public IUnit GetUnit(string name);
    public IUnit GetUnit(UnitsTypes type);                       // Use with UnitsCatagory::None to get the current selections
    public IUnit GetUnit(UnitsTypes type, UnitsStandards standard);
    public void RaiseUnitsChanged(object sender, UnitsTypeEventArgs e);
}

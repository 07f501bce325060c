/*
 * Describes one unit of measure with its symbol, standard and display decimals, converts values
 * through GetBaseValue and GetValue, and reads and writes itself as XML.
 */
#region Usings
using Valvario.Common;
#endregion

namespace CyreZa.Core
{
    public interface IUnit : IXmlReadWritable
    {
        public int Decimals { get; }
        public int ID { get; }
        public string Name { get; }
        public string Symbol { get; }
        public UnitsTypes UnitType { get; }
        public UnitsStandards UnitStandard { get; }
        public double GetAdjustValue(double displayVal);
        public double GetBaseValue(double displayVal);
        public double GetValue(double baseVal);
    }
}

/*
 * Describes one measurement unit and converts between a base value and this unit's display value
 * through two multiply-then-add stages. GetBaseValue undoes those stages in reverse order, and
 * GetAdjustValue converts a difference by dividing out the multipliers alone. WriteSelfToXML
 * stores the identity and all four coefficients as attributes of a "Unit" element.
 */
using System;
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core
{
    public class Unit : IUnit, IXmlReadWritable
    {
        public int ID { get; private set; }
        public string Name { get; private set; }
        public string Symbol { get; private set; }
        public int Decimals { get; private set; }
        public UnitsTypes UnitType { get; private set; }
        public UnitsStandards UnitStandard { get; private set; }

        /// <summary>
        /// Stage A (_multA, _offsetA) is applied before stage B (_multB, _offsetB); the defaults 1
        /// and 0 make a stage change nothing.
        /// </summary>
        private double _offsetA;
        private double _offsetB;

        private double _multA;
        private double _multB;

        public Unit(int id, string name, string symbol = "", UnitsTypes type = UnitsTypes.None, UnitsStandards standard = UnitsStandards.Metric, int decimals = 0, double multA = 1.0, double offsetA = 0.0, double multB = 1.0, double offsetB = 0.0)
        {
            ID = id;
            Name = name;
            Symbol = symbol;
            UnitType = type;
            UnitStandard = standard;

            _offsetA = offsetA;
            _offsetB = offsetB;

            _multA = multA;
            _multB = multB;

            Decimals = decimals;
        }

        /// <summary>
        /// Computes ((base × multA + offsetA) × multB + offsetB); with multA 2, offsetA 3, multB
        /// 10, offsetB 0, a base of 1 gives (2 + 3) × 10 = 50.
        /// </summary>
        public double GetValue(double baseVal)
        {
            double val = baseVal;
            val *= _multA;
            val += _offsetA;
            val *= _multB;
            val += _offsetB;

            return val;
        }

        /// <summary>
        /// Undoes GetValue step by step in reverse: 50 − 0 = 50, ÷ 10 = 5, − 3 = 2, ÷ 2 = 1. A zero
        /// multiplier gives an infinity or NaN rather than an exception.
        /// </summary>
        public double GetBaseValue(double displayVal)
        {
            double val = displayVal;
            val -= _offsetB;
            val /= _multB;
            val -= _offsetA;
            val /= _multA;

            return val;
        }

        /// <summary>
        /// Offsets cancel out in a difference, so only the multipliers are divided out: a display
        /// change of 20 becomes 20 ÷ 10 ÷ 2 = 1 in base terms.
        /// </summary>
        public double GetAdjustValue(double displayVal)
        {
            double val = displayVal;
            val /= _multB;
            val /= _multA;

            return val;
        }

        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Unit");
            xmlWriter.WriteAttributeString("ID", ID.ToString());
            xmlWriter.WriteAttributeString("Name", Name);
            xmlWriter.WriteAttributeString("Symbol", Symbol);
            xmlWriter.WriteAttributeString("Type", UnitType.ToString());
            xmlWriter.WriteAttributeString("Standard", UnitStandard.ToString());
            xmlWriter.WriteAttributeString("Decimals", Decimals.ToString());
            // These doubles are formatted with the current thread culture, so the decimal
            // separator follows that culture.
            xmlWriter.WriteAttributeString("MultA", _multA.ToString());
            xmlWriter.WriteAttributeString("OffsetA", _offsetA.ToString());
            xmlWriter.WriteAttributeString("MultB", _multB.ToString());
            xmlWriter.WriteAttributeString("OffsetB", _offsetB.ToString());
            xmlWriter.WriteEndElement();
        }
    }
}

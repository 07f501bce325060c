/*
 * Event data giving the units source and the new unit standard, both set after construction.
 */
using Valvario.Common;


namespace CyreZa.Core
{
    public class UnitsTypeEventArgs
    {
        public IUnitsType Source { get; set; }

        public UnitsStandards NewUnitStandard { get; set; }
        public UnitsTypeEventArgs()
        {

        }
    }
}

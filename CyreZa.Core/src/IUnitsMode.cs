/*
 * Exposes the chosen units standard, default, metric or imperial, as a settable mode.
 */
namespace CyreZa.Core;

public interface IUnitsMode
{

    #region Properies

    public UnitsStandardsOptions Mode { get; set; }
    #endregion


}

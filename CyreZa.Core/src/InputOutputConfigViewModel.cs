/*
 * Container page that hands its master nav item to a child view. InitView checks the item type,
 * and for a GP logic config item it navigates the input/output region to GpLogicView, passing the
 * item as NavItem. Other item types cause no navigation.
 */
using Valvario.Common;
using Prism.Regions;

namespace CyreZa.Core;

public class InputOutputConfigViewModel : TuningNavBase
{
    #region Private Members

    private readonly IRegionManager _regionManager;

    #endregion

    #region Constructors

    public InputOutputConfigViewModel(IRegionManager regionManager)
    {
        _regionManager = regionManager;
    }
    #endregion

    #region Implementatation

    public override void InitView()
    {
        // Call base
        base.InitView();

        // Verify page
        if (MasterNavItem == null)
        {
            return;
        }

        // Create parameters
        NavigationParameters parms = new()
        {
            { "NavItem", MasterNavItem }
        };

        // Switch on view
        switch (MasterNavItem.ItemType)
        {
            case NavItemTypes.GpLogicConfig:
                _regionManager.RequestNavigate("RegionInputOutputConfig", "GpLogicView", parms);
                break;
        }
    }
    #endregion

}

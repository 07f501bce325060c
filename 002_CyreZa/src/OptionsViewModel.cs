using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// View model of the options window: the open tab, with OK and Cancel from StandardDialogBase.
    /// </summary>
    public class OptionsViewModel : StandardDialogBase
    {
        private int _selectedTabIndex;

        /// <summary>
        /// Index of the open tab, in the order of <see cref="OptionsTabs"/>.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }
    }
}

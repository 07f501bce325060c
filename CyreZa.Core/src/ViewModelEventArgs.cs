/*
 * Event data carrying a view model as a plain object, given at construction or set later.
 */
using System;

namespace CyreZa.Core
{
    public class ViewModelEventArgs : EventArgs
    {
        public object ViewModel { get; set; }

        public ViewModelEventArgs()
        {
        }

        public ViewModelEventArgs(object viewModel)
        {
            ViewModel = viewModel;
        }

    }
}

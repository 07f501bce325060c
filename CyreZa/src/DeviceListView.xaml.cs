/*
 * Code-behind that forwards this device list's load and unload to its DeviceListViewModel and
 * turns a double-click on a data grid row into a request to open the selected device. Each handler
 * acts only when the DataContext is a DeviceListViewModel. With any other DataContext it does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa;

/// <summary>
/// Interaction logic for DeviceListView.xaml
/// </summary>
public partial class DeviceListView
{
    public DeviceListView()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DeviceListViewModel vm)
        {
            vm.OnLoaded();
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DeviceListViewModel vm)
        {
            vm.OnUnloaded();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to its DataGridRow. A click on a header, a
    /// scrollbar or empty space finds no row and is ignored. OpenSelectedDevice takes no argument,
    /// so it acts on whatever the view model currently holds as selected.
    /// </summary>
    private void OnSelectedItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Find the DataGridRow that was double-clicked
        var element = e.OriginalSource as DependencyObject;
        while (element != null && element is not DataGridRow)
        {
            element = VisualTreeHelper.GetParent(element);
        }

        // Only proceed if we found a DataGridRow with a valid item
        if (element is DataGridRow { Item: not null } row)
        {
            Factory.Logger.Log("Double Click on Device List", LogLevel.Informative);
            if (DataContext is DeviceListViewModel vm)
            {
                vm.OpenSelectedDevice();
            }
        }
    }
}

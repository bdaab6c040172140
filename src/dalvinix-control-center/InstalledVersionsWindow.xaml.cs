/*
 * Code-behind for a window that shows a caller-supplied installed-versions view model and closes
 * from its button handler.
 */
using System.Windows;
using DalviNix.ControlCenter.ViewModels;

namespace DalviNix.ControlCenter;

public partial class InstalledVersionsWindow : Window
{
    public InstalledVersionsWindow(InstalledVersionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

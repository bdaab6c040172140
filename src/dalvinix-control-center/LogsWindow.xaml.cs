/*
 * Window code-behind that only loads its XAML layout, setting no data context.
 */
using System.Windows;

namespace DalviNix.ControlCenter;

public partial class LogsWindow : Window
{
    public LogsWindow()
    {
        InitializeComponent();
    }
}

/*
 * Shows a window whose close button simply closes it.
 */
using System.Windows;

namespace Solnevex;

public partial class InstructionsWindow : Window
{
    public InstructionsWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

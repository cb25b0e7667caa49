/*
 * Makes the settings view model the dialog's data context, and ends the dialog with a true result
 * once the model reports a successful save.
 */
using System.Windows;
using System.Windows.Controls;

namespace SwDxfExport.UI
{
    internal sealed partial class SettingsWindow : Window
    {
        internal SettingsWindow()
        {
            InitializeComponent();
        }

        internal void Bind(SettingsViewModel viewModel)
        {
            DataContext = viewModel;
            viewModel.Saved += (_, __) => DialogResult = true;
        }
    }
}

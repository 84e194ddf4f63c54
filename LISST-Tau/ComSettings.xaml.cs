/*
 * Dialog for choosing the instrument's serial port or auto-search. The list is filled from the
 * ports present now, and ticking auto-search disables it. After the dialog closes, the caller
 * reads the choice back through getComSelection.
 */
using System.IO.Ports;
using System.Windows;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for ComSettings.xaml
    /// </summary>
    public partial class ComSettings : Window
    {
        public ComSettings(bool autoSearch, string comPort)
        {
            InitializeComponent();
            PortList.ItemsSource = SerialPort.GetPortNames();
            // A port that is not among those present leaves nothing selected.
            PortList.SelectedItem = comPort;
            AutoSearchCheckBox.IsChecked = autoSearch;
            PortList.IsEnabled = !autoSearch;
        }

        private void AutoSearch_Changed(object sender, RoutedEventArgs e)
        {
            PortList.IsEnabled = AutoSearchCheckBox.IsChecked != true;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public void getComSelection(ref bool autoSearch, ref string comPort)
        {
            autoSearch = AutoSearchCheckBox.IsChecked == true;
            // With nothing selected, the caller's comPort is left as it was.
            if (PortList.SelectedItem != null)
                comPort = (string)PortList.SelectedItem;
        }
    }
}

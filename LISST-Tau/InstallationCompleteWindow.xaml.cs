/*
 * Dialog shown after first install. Its buttons set RunApplication, which the App constructor
 * reads after ShowDialog returns to decide whether to restart.
 */
using System.Windows;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for InstallationCompleteWindow.xaml
    /// </summary>
    public partial class InstallationCompleteWindow : Window
    {
        /// <summary>
        /// Stays false if the window is closed without either button.
        /// </summary>
        public bool RunApplication;
        public InstallationCompleteWindow()
        {
            InitializeComponent();
        }

        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            RunApplication = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RunApplication = false;
            Close();
        }
    }
}

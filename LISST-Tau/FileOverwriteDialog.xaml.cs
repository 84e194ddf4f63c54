/*
 * Modal prompt that shows a message supplied by the caller. Each button stores a code and closes,
 * and the caller reads that code through getSelection after the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for FileOverwriteDialog.xaml
    /// </summary>
    public partial class FileOverwriteDialog : Window
    {
        int button;
        public FileOverwriteDialog(string prompt)
        {
            InitializeComponent();
            prompt_TextBlock.Text = prompt;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            button = 1;
            Close();
        }

        private void NewFile_Click(object sender, RoutedEventArgs e)
        {
            button = 2;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            button = 3;
            Close();
        }

        /// <summary>
        /// Returns 1 for OK, 2 for new file or 3 for cancel. It returns 0 if the window was closed
        /// without any button, such as from the title bar.
        /// </summary>
        public int getSelection()
        {
            return button;
        }

    }
}

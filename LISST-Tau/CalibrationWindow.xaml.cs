/*
 * Runs an instrument calibration over a serial port in two stages. The first OK press sends a
 * command, then reads replies in the background until a line containing "TrCal" arrives. It shows
 * that line and the next three lines, and a second OK press sends the accept command. Cancel
 * either declines a collected calibration or interrupts the one still running and clears the
 * input. The canceled flag is shared between the UI handlers and the background read loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for CalibrationWindow.xaml
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        /// <summary>
        /// Once results are shown, switches OK and Cancel from start and abort to accept and
        /// decline.
        /// </summary>
        bool CalibrationCollected = false;
        SerialPort Tau_Port;
        /// <summary>
        /// Set on the UI thread by Cancel and polled by the background loop so reading stops.
        /// </summary>
        bool canceled = false;
        public CalibrationWindow(SerialPort port)
        {
            InitializeComponent();
            Tau_Port = port;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Title = "LISST-Tau Calibration";
            DisplayText.Text = "In order for a proper calibration, the instrument must be submerged in ultra pure water. The calibration can be accepted or declined after it is collected. The calibration process will take approximately 1 minute.\n\nWould you like to continue?";
        }

        private async void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (CalibrationCollected)
            {
                Tau_Port.Write("y\r");
                // Waits for the instrument's response before the input buffer is cleared, so it
                // isn't left for later reads.
                Thread.Sleep(500);
                Tau_Port.DiscardInBuffer();
                Close();
            }
            else
            {
                Tau_Port.Write("z\r");
                DisplayText.Text = "Calibrating ...";
                OKButton.IsEnabled = false;
                bool CalDone = false;
                string line = "";
                await Task.Run(() =>
                {
                    int temp = Tau_Port.ReadTimeout;
                    // Uses a 3-second read timeout during the wait; the previous value is restored
                    // after the loop.
                    Tau_Port.ReadTimeout = 3000;
                    int errorcnt = 0;
                    int count = 0;
                    CalDone = line.Contains("TrCal");
                    // Stops on cancel, on a TrCal line, after 20 failed reads or after 40 lines
                    // read. At 3 s per timeout, 20 failures allow about 60 s of silence.
                    while ((!canceled) && (!CalDone) && (errorcnt < 20) && (count < 40))
                    {
                        try
                        {
                            line = Tau_Port.ReadLine();
                            CalDone = line.Contains("TrCal");
                        }
                        catch (Exception)
                        {
                            errorcnt++;
                            // Failed reads skip the increment, so they don't count toward the
                            // 40-line limit.
                            continue;
                        }
                        count++;
                    }
                    Tau_Port.ReadTimeout = temp;
                });

                if (CalDone)
                {
                    string temp = line + "\n";
                    // The three lines after TrCal are read on the UI thread with the restored
                    // timeout and shown together in a monospaced font.
                    temp = temp + Tau_Port.ReadLine() + "\n";
                    temp = temp + Tau_Port.ReadLine() + "\n";
                    temp += Tau_Port.ReadLine();
                    temp += "\n\n Accept New Calibration?";
                    DisplayText.Text = temp;
                    DisplayText.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                    CalibrationCollected = true;
                    OKButton.IsEnabled = true;
                }
                else
                {
                    Close();                    
                    // No failure message is shown when the loop ended because the user canceled.
                    if (!canceled)
                    {
                        MessageBox.Show("The calibration could not be completed", "Calibration Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if(CalibrationCollected)
            {
                Tau_Port.Write("N\r");
                Close();
            }
            else
            {
                canceled = true;
                // Sends one 0x03 byte to stop the running calibration, then waits briefly and
                // discards whatever the instrument sent back.
                Tau_Port.Write(new byte[] { 0x03 }, 0, 1);
                Thread.Sleep(200);
                Tau_Port.DiscardInBuffer();
                Close();
            }
        }
    }
}

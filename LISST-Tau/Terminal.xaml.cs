/*
 * Window that shows what an instrument sends on a serial port and sends each typed line ending in
 * a carriage return. One constructor attaches to a port the caller already has open and sends it a
 * command at once. The other shows a connect panel that opens the chosen port at the given baud.
 * portOpenedHere records which case holds, so closing unhooks the data handler but shuts only a
 * port this window opened.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Input;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for Terminal.xaml
    /// </summary>
    public partial class Terminal : Window
    {
        SerialPort Tau_Port;
        /// <summary>
        /// Becomes true only after Connect_Click has opened the port; OnClosed relies on it to
        /// leave a caller's port open.
        /// </summary>
        bool portOpenedHere = false;
        int baud;

        /// <summary>A terminal on the open instrument port; it sends command when it opens and leaves the port open when it closes.</summary>
        public Terminal(SerialPort port, string command, string title)
        {
            InitializeComponent();
            Title = title;
            Attach(port);
            Tau_Port.Write(command + "\r");
        }

        /// <summary>A terminal that opens the port chosen from the list at baud, and closes it when it closes.</summary>
        public Terminal(int baud)
        {
            InitializeComponent();
            this.baud = baud;
            PortList.ItemsSource = SerialPort.GetPortNames();
            PortList.SelectedIndex = 0;
            ConnectPanel.Visibility = Visibility.Visible;
        }

        void Attach(SerialPort port)
        {
            Tau_Port = port;
            Tau_Port.DataReceived += Port_DataReceived;
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            var name = PortList.SelectedItem as string;
            if (name == null)
                return;
            try
            {
                var port = new SerialPort(name, baud) { NewLine = "\n" };
                port.Open();
                portOpenedHere = true;
                Attach(port);
                // Disabling the panel prevents a second port from being opened and attached in
                // place of this one.
                ConnectPanel.IsEnabled = false;
                Title = "Terminal - " + name;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open " + name + ": " + ex.Message, "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs on a serial-port thread, so the text is read here and handed to the UI thread
        /// through BeginInvoke before it touches Output.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!Tau_Port.IsOpen)
                return;
            string text = Tau_Port.ReadExisting();
            Dispatcher.BeginInvoke((Action)(() =>
            {
                Output.AppendText(text);
                Output.ScrollToEnd();
            }));
        }

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            // Before a connect succeeds there is no port, so typed lines are ignored.
            if (e.Key != Key.Enter || Tau_Port == null)
                return;
            Tau_Port.Write(Input.Text + "\r");
            Input.Clear();
        }

        protected override void OnClosed(EventArgs e)
        {
            if (Tau_Port != null)
            {
                Tau_Port.DataReceived -= Port_DataReceived;
                if (portOpenedHere)
                    Tau_Port.Close();
            }
            base.OnClosed(e);
        }
    }
}

/*
 * Runs the main window of a desktop app that finds a LISST-Tau instrument on a serial port,
 * streams its tab-separated data lines, averages them and shows the result as a number and on a
 * chart, and can log lines to a text file. A background task started from the constructor runs
 * SearchOrParse: it loops over SQComms.SearchForInstrument until a port answers, reads the status
 * reply with LoadStatus, then hands over to parseInput, which reads until it fails or Running is
 * cleared. When a read fails, parseInput closes the port and starts a new search. Menu actions
 * that need the port clear Running, await PortReader, use the port, and then start parseInput
 * again. Chart points live in twelve observable collections (idle, logging and calibration series
 * for each of four quantities), and the Y-axis limits are saved in application settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Timers;
using System.Diagnostics;
using SqAppUpdaterLibrary;
using System.Collections.ObjectModel;
using SequoiaComms;
using System.Globalization;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Selects which averaged quantity is shown in the big number box, which series are bound
        /// to the chart, and which saved Y-axis limits apply.
        /// </summary>
        private enum DisplayType
        {
            BeamAttenuation,
            Transmission,
            NetSignal,
            NetReference
        }

        /// <summary>
        /// Taken from the "Serial number" line of the status reply, and shown in the title text and
        /// the terminal part number.
        /// </summary>
        string SN;
        string CalibrationDate;

        /// <summary>
        /// Lower bound that CheckInterval forces on the number of raw lines averaged per displayed
        /// point.
        /// </summary>
        const int MinimumSampleInterval = 1;
        /// <summary>
        /// The idle series is trimmed one point at a time once it holds more than this, so it
        /// settles at 901 points.
        /// </summary>
        const int MaxNumSamples = 900; // This is the maximum number of samples shown on the plot

        /// <summary>
        /// Set by the search loop once a port answers, and cleared when a read fails or the
        /// communication settings change.
        /// </summary>
        bool Connected;
        /// <summary>
        /// While true, parseInput writes each averaged interval's last raw line to LogFile and also
        /// adds points to the logging series.
        /// </summary>
        bool Logging;
        /// <summary>
        /// Stop flag for the background reader. parseInput checks it once per interval, and
        /// SearchOrParse checks it once per search attempt. Clearing it and then awaiting
        /// PortReader is how handlers get sole use of Tau_Port.
        /// </summary>
        bool Running;
        /// <summary>
        /// While true, DisplayToScreen leaves the number box alone and the box font size is not
        /// reset. AbortCalibration clears it.
        /// </summary>
        bool Calibrating;

        /// <summary>
        /// Replaced by each successful search through the out parameter, and closed and disposed
        /// when a read fails or the COM settings change.
        /// </summary>
        SerialPort Tau_Port;
        Task PortReader = Task.CompletedTask; // the search or the reader that uses Tau_Port now
        string LogFile = "";

        /// <summary>
        /// Prompt text that ends the status reply loop in LoadStatus. It is also passed to the
        /// instrument search.
        /// </summary>
        readonly string[] prompt = { "TAU:>" };
        /// <summary>
        /// Passed to the search together with prompt. The same text is what parseInput waits for
        /// before it starts averaging.
        /// </summary>
        readonly string[] sleep = { "LTAU" };

        /// <summary>
        /// Only one rate is offered to the search. The offline terminal also opens with its first
        /// entry.
        /// </summary>
        readonly int[] baud = {19200};

        /// <summary>
        /// How many raw data lines make one displayed point. It starts from the saved
        /// MeasurementAverage setting and is changed only through CheckInterval.
        /// </summary>
        int sampleInterval;
        /// <summary>
        /// Count of logged intervals shown in the X label. It is reset to zero when logging stops.
        /// </summary>
        int sampleNum;
        /// <summary>
        /// X value of the next chart point, shared by all twelve series so that the idle and
        /// logging points line up. It is reset when the plot is cleared or re-enabled.
        /// </summary>
        int totalSampleNum;

        /// <summary>
        /// Reset to a fresh 106-element array by AbortCalibration.
        /// </summary>
        String[] CalLogData = new String[106];

        /// <summary>
        /// Debounce timer for the Interval text box. Each keystroke restarts its 2000 ms period, so
        /// CheckInterval runs only after two seconds without typing.
        /// </summary>
        private System.Timers.Timer IntervalCheckTimer = new System.Timers.Timer(2000);

        /// <summary>
        /// Text built from every status line that contains a colon, shown as-is by the calibration
        /// info button.
        /// </summary>
        string StatusString;

        /// <summary>
        /// Per-interval buffers that parseInput recreates on each pass and averages. They are plain
        /// fields but are only used by the reader thread.
        /// </summary>
        List<float> beamc_List = new List<float>();
        List<float> transmission_List = new List<float>();
        List<float> netSig_List = new List<float>();
        List<float> netRef_List = new List<float>();

        /// <summary>
        /// Mirrors the DisablePlot check box and the PlotEnabled setting. When false, parseInput
        /// adds no points but still updates the number box and the log.
        /// </summary>
        bool PlottingEnabled = true;

        /// <summary>
        /// Each quantity has three series that share X values: idle holds every point, logging
        /// holds only points taken while logging, and the calibration series are bound to the chart
        /// and trimmed alongside idle. ChangeDisplayType binds one quantity's three series to the
        /// chart.
        /// </summary>
        private ObservableCollection<Point> Idle_points_beamc = new ObservableCollection<Point>();
        private ObservableCollection<Point> Logging_points_beamc = new ObservableCollection<Point>();
        private ObservableCollection<Point> Cal_points_beamc = new ObservableCollection<Point>();
        private ObservableCollection<Point> Idle_points_transmission = new ObservableCollection<Point>();
        private ObservableCollection<Point> Logging_points_transmission = new ObservableCollection<Point>();
        private ObservableCollection<Point> Cal_points_transmission = new ObservableCollection<Point>();
        private ObservableCollection<Point> Idle_points_NetSig = new ObservableCollection<Point>();
        private ObservableCollection<Point> Logging_points_NetSig = new ObservableCollection<Point>();
        private ObservableCollection<Point> Cal_points_NetSig = new ObservableCollection<Point>();
        private ObservableCollection<Point> Idle_points_NetRef = new ObservableCollection<Point>();
        private ObservableCollection<Point> Logging_points_NetRef = new ObservableCollection<Point>();
        private ObservableCollection<Point> Cal_points_NetRef = new ObservableCollection<Point>();

        /// <summary>
        /// Read by parseInput on the reader thread to pick which average goes to the number box,
        /// and written on the UI thread by the radio buttons.
        /// </summary>
        private DisplayType CurrentDisplayedParameter;

        /// <summary>
        /// Restores saved settings into the controls, disables the calibration menu items until a
        /// port is found, and starts the first search in the background.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_OnLoaded;
            Closing += OnClose; 

            // Any saved MeasurementAverage is used as-is here. The minimum of 1 is only enforced
            // once CheckInterval runs.
            sampleInterval = Properties.Settings.Default.MeasurementAverage;
            PlottingEnabled = Properties.Settings.Default.PlotEnabled;
            if (!PlottingEnabled)
            {
                DisablePlot.IsChecked = true;
            }
            AutoMax.IsChecked = Properties.Settings.Default.YScaleMaxAuto;
            AutoMin.IsChecked = Properties.Settings.Default.YScaleMinAuto;
          
            // Set extra menu buttons to disabled in case user makes selections before instrument is connected (prevents null reference errors)
            New_Cal.IsEnabled = false;
            Cal_Info.IsEnabled = false;

            Interval.Text = sampleInterval.ToString();
            ACB.Text = "";
            Title = "LISST-Tau";

            // The timer raises Elapsed on a worker thread, so CheckInterval must marshal its
            // control access through the Dispatcher.
            IntervalCheckTimer.Elapsed += new ElapsedEventHandler(CheckInterval);

            // Checking this radio button runs ChangeDisplayType, which binds the beam-c series to
            // the chart before any data arrives.
            BeamCRadioButton.IsChecked = true;
            // Must be true before the task starts, or the search loop would exit at once without
            // trying a port.
            Running = true;
            // Task.Run unwraps the async method, so PortReader completes only when the search and
            // the following parseInput have both returned.
            PortReader = Task.Run(SearchOrParse);
        }

        /// <summary>
        /// Closes every open window of the application, including modal dialogs, when the main
        /// window closes. An exception from any one window is swallowed so the rest still get
        /// closed.
        /// </summary>
        void OnClose(object sender, CancelEventArgs e)
        {
            foreach (Window w in Application.Current.Windows)
            {
                try 
                {
                    w.Close(); 
                }
                catch 
                { 
                }
            }
        }
        /// <summary>
        /// Opens the file in append mode for each line and closes it straight away, so every logged
        /// line is on disk before the next interval is read.
        /// </summary>
        void WriteToFile(string LFile, string line)
        {
            StreamWriter w = new StreamWriter(LFile, true);
            w.WriteLine(line);
            w.Close();
        }

        /// <summary>
        /// Handles one status reply line. Any line with a colon is appended to StatusString. Only
        /// the serial number and calibration date keys are stored, and it returns true only for
        /// those two.
        /// </summary>
        bool ReadDSParameter(string line)
        {
            // Lines without a colon, such as echoes or blank lines, are neither shown nor parsed.
            if (!line.Contains(':'))
                return false;

            StatusString += line + Environment.NewLine;

            // The split stops after the first colon, so a value that contains colons, like a time
            // of day, stays whole in keyDat[1].
            var keyDat = line.Split(new[] {':'}, 2);
            if (keyDat.Length <= 1)
                return false;

            // Matching uses the trimmed key exactly, so a key with different capitalisation or
            // wording falls through to default and returns false.
            switch (keyDat[0].Trim())
            {
                case "Serial number":
                    SN = keyDat[1].Trim();
                    break;
                case "Calibration date":
                    //Format sample: Calibration date: 2020-03-20T10:33:44; a date in another form is shown as it is
                    if (DateTime.TryParseExact(keyDat[1].Trim(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtTemp))
                        CalibrationDate = dtTemp.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                    else
                        CalibrationDate = keyDat[1].Trim();
                    // A date in the expected ISO-like form is shown with slashes and a space
                    // instead of the T. Anything else is shown unchanged in the calibration date
                    // field.
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Background entry point. It shows the search state, retries the instrument search every
        /// half second until a port answers or Running is cleared, saves the COM name, loads the
        /// status, updates the labels for the connected state, and then runs parseInput on the same
        /// task.
        /// </summary>
        private async Task SearchOrParse()
        {
            // Change GUI to indicate search is underway
            Dispatcher.Invoke(() =>
            {
                ACB.Foreground = new SolidColorBrush(Colors.Black);
                ACB.FontSize = 19;
                ACB.Text = "No Com Ports Found";
                ABS_SN.Text = "";
            });

            // Determine last used COM number
            string LastCom;
            // In auto-search mode the search starts from the last port that worked. Otherwise it
            // uses the port the user chose in the settings dialog.
            if (Properties.Settings.Default.AutoSearch)
                LastCom = Properties.Settings.Default.LastCom;
            else
                LastCom = Properties.Settings.Default.UserSetCom;

            // Property update function updates GUI to reflect com search progress
            SQComms.CurrentCom = ((string com) =>
            {
                // The search calls this hook with each port name it tries. It is invoked on the
                // search thread, so the text update is marshalled to the UI.
                Dispatcher.Invoke(() =>
                {
                    ACB.Text = "Searching   " + com + "...";
                });
            });

            //just keep searching until something connects
            while (!Connected && Running)
            {
                // LastCom is passed by ref, so after a success it holds the port that answered.
                // That value is saved and shown below.
                Connected = SQComms.SearchForInstrument(out Tau_Port, baud, ref LastCom, Properties.Settings.Default.AutoSearch, prompt, sleep);
                // The pause stops the loop from spinning when no ports exist. It also bounds how
                // soon a cleared Running flag is noticed.
                Thread.Sleep(500);//a little breather on each loop
            }

            // If no connections after while loop, return
            if (!Connected)
                return;

            // Saving the port that answered lets the next start in auto-search mode try it first.
            Properties.Settings.Default.LastCom = LastCom;
            Properties.Settings.Default.Save();

            // Each ReadLine below waits at most three seconds. A silent instrument therefore
            // raises a timeout, which parseInput treats as a lost connection.
            Tau_Port.ReadTimeout = 3000;

            // Load status directly after a connection
            await LoadStatus();

            // If logging was running when the link dropped, only the serial line is refreshed, so
            // the green logging colour stays. Otherwise the calibration menu items are enabled
            // again.
            Dispatcher.Invoke(() =>
            {
                if (Logging)
                {
                    //Just update the serial number
                    ACB.Text = "";
                    ACB.Foreground = new SolidColorBrush(Colors.Green);
                    ACB.FontSize = 40;
                    ABS_SN.Text = "Serial Number: " + SN + " - Connected on " + LastCom;
                }
                else
                {
                    //Clear about box data and notify user that LISST-Tau is connected
                    ACB.Text = "";
                    ACB.FontSize = 40;
                    New_Cal.IsEnabled = true;
                    Cal_Info.IsEnabled = true;

                    ABS_SN.Text = "Serial Number: " + SN + " - Connected on " + LastCom;
                    x_label.Text = "Sample Number";
                }
            });

            // Runs the endless read loop on this same background task. The search is over only
            // after parseInput returns or throws.
            parseInput();
        }


        /// <summary>
        /// Sends the query command and reads the reply line by line, parsing each one with
        /// ReadDSParameter, until the prompt appears or 40 lines have been read. It then shows the
        /// calibration date. The reads run on a worker thread so the UI thread, which awaits this
        /// from button handlers, is not blocked.
        /// </summary>
        private async Task LoadStatus()
        {
            
            //Read calibration information and save to string for putting in the Cal_Info button
            await Task.Run(() =>
            {
                // Clears any data lines still queued from streaming, so the first line read is
                // part of the query reply.
                Tau_Port.DiscardInBuffer();
                // Two characters with 200 ms after each makes the query take about 400 ms to send.
                Write2PortWithDelay(Tau_Port, "q\r", 200);//Ask Query

                //Read Current Calibration Information
                int count = 0;
                // Cleared before reading, so the information box shows only the latest reply. If
                // the read fails it stays empty or partial.
                StatusString = "";
                try
                {
                    string line = Tau_Port.ReadLine();
                    // Example: a reply of 12 key lines followed by the prompt stops after 12
                    // passes. A reply that never shows the prompt stops after 40.
                    while (!line.Contains(prompt[0]) && count < 40)//Max of 40 lines of data which read the calibration
                    {
                        ReadDSParameter(line);
                        // A carriage return is sent after every line read, and the next line is
                        // read only after that.
                        Tau_Port.Write("\r");
                        line = Tau_Port.ReadLine();
                        count++;
                    }
                }
                catch
                {
                    // No answer, or the port is gone: parseInput's reads then fail too, and start a new search
                }
            });

            // A CalibrationDate of null, left over when no date line was read, sets the text to
            // null, which the text box shows as empty.
            Dispatcher.Invoke(() =>
            {
                CalDate.Text = CalibrationDate;
            });
        }

        /// <summary>
        /// Turns one tab-separated data line into a TauDataPoint. The number of columns selects one
        /// of four layouts. A field that fails to parse becomes 0, and a bad timestamp becomes
        /// 1970-01-01. An index error in any layout is swallowed, and the partly filled point is
        /// returned.
        /// </summary>
        private TauDataPoint ConvertTauString(string line)
        {
            TauDataPoint curPoint = new TauDataPoint();
            // A line with no tab gives a single item and falls through to the last layout, where
            // items[1] already fails.
            String[] items = line.Split('\t');
            try
            {
                // Full layout, with more than 37 columns. Columns 9 to 11 are skipped and the
                // transmission fields start at column 12. A line of exactly 37 columns does not
                // match here or in the next branch, so it is read with the short layout.
                if (items.Length > 37)
                {
                    curPoint.name = items[0];
                    try
                    {
                        // ParseExact requires exactly this form with the invariant culture. Any
                        // other text throws and is replaced by the fixed epoch date below.
                        curPoint.timeStamp = DateTime.ParseExact(items[1], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // The fixed fallback date lets a line with a broken timestamp still be
                        // averaged and plotted.
                        curPoint.timeStamp = new DateTime(1970, 1, 1, 0, 0, 0);
                    }
                    // NumberStyles.Any with the invariant culture accepts signs, thousands
                    // separators and a decimal point regardless of the PC's regional settings. For
                    // an int, a value with a fraction fails and gives 0.
                    curPoint.secondsFromStart = int.TryParse(items[2], NumberStyles.Any, CultureInfo.InvariantCulture, out int seconds) ? seconds : 0;
                    curPoint.refNet = int.TryParse(items[3], NumberStyles.Any, CultureInfo.InvariantCulture, out int refNet) ? refNet : 0;
                    curPoint.refOn = int.TryParse(items[4], NumberStyles.Any, CultureInfo.InvariantCulture, out int refOn) ? refOn : 0;
                    curPoint.refOff = int.TryParse(items[5], NumberStyles.Any, CultureInfo.InvariantCulture, out int refOff) ? refOff : 0;
                    curPoint.sigNet = int.TryParse(items[6], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigNet) ? sigNet : 0;
                    curPoint.sigOn = int.TryParse(items[7], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigOn) ? sigOn : 0;
                    curPoint.sigOff = int.TryParse(items[8], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigOff) ? sigOff : 0;
                    curPoint.uncorrectedTransmission = float.TryParse(items[12], NumberStyles.Any, CultureInfo.InvariantCulture, out float uncorrectedTransmission) ? uncorrectedTransmission : 0.0f;
                    curPoint.CorrFunTemp = float.TryParse(items[13], NumberStyles.Any, CultureInfo.InvariantCulture, out float corrFunTemp) ? corrFunTemp : 0.0f;
                    curPoint.TCorrectedTransmission = float.TryParse(items[14], NumberStyles.Any, CultureInfo.InvariantCulture, out float tCorrectedTransmission) ? tCorrectedTransmission : 0.0f;
                    curPoint.transmission = float.TryParse(items[15], NumberStyles.Any, CultureInfo.InvariantCulture, out float transmission) ? transmission : 0.0f;
                    curPoint.beamC = float.TryParse(items[16], NumberStyles.Any, CultureInfo.InvariantCulture, out float beamC) ? beamC : 0.0f;
                }
                else if (items.Length == 36) //few calibration log files created the data string parsing results in 36 items with
                {
                    // Same fields as the full layout, but the two standard-deviation columns are
                    // read at 9 and 10, and the transmission fields begin one column earlier, at
                    // 11.
                    curPoint.name = items[0];
                    try
                    {
                        curPoint.timeStamp = DateTime.ParseExact(items[1], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        curPoint.timeStamp = new DateTime(1970, 1, 1, 0, 0, 0);
                    }
                    curPoint.secondsFromStart = int.TryParse(items[2], NumberStyles.Any, CultureInfo.InvariantCulture, out int seconds) ? seconds : 0;
                    curPoint.refNet = int.TryParse(items[3], NumberStyles.Any, CultureInfo.InvariantCulture, out int refNet) ? refNet : 0;
                    curPoint.refOn = int.TryParse(items[4], NumberStyles.Any, CultureInfo.InvariantCulture, out int refOn) ? refOn : 0;
                    curPoint.refOff = int.TryParse(items[5], NumberStyles.Any, CultureInfo.InvariantCulture, out int refOff) ? refOff : 0;
                    curPoint.sigNet = int.TryParse(items[6], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigNet) ? sigNet : 0;
                    curPoint.sigOn = int.TryParse(items[7], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigOn) ? sigOn : 0;
                    curPoint.sigOff = int.TryParse(items[8], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigOff) ? sigOff : 0;
                    // Only this layout fills the two standard-deviation fields. In the other
                    // layouts they keep their default values.
                    curPoint.refOnStd = float.TryParse(items[9], NumberStyles.Any, CultureInfo.InvariantCulture, out float refOnStd) ? refOnStd : 0.0f;
                    curPoint.sigOnStd = float.TryParse(items[10], NumberStyles.Any, CultureInfo.InvariantCulture, out float sigOnStd) ? sigOnStd : 0.0f;
                    curPoint.uncorrectedTransmission = float.TryParse(items[11], NumberStyles.Any, CultureInfo.InvariantCulture, out float uncorrectedTransmission) ? uncorrectedTransmission : 0.0f;
                    curPoint.CorrFunTemp = float.TryParse(items[12], NumberStyles.Any, CultureInfo.InvariantCulture, out float corrFunTemp) ? corrFunTemp : 0.0f;
                    curPoint.TCorrectedTransmission = float.TryParse(items[13], NumberStyles.Any, CultureInfo.InvariantCulture, out float tCorrectedTransmission) ? tCorrectedTransmission : 0.0f;
                    curPoint.transmission = float.TryParse(items[14], NumberStyles.Any, CultureInfo.InvariantCulture, out float transmission) ? transmission : 0.0f;
                    curPoint.beamC = float.TryParse(items[15], NumberStyles.Any, CultureInfo.InvariantCulture, out float beamC) ? beamC : 0.0f;
                }
                else if (items.Length >= 13)
                {
                    // Short layout, used for 13 to 35 columns and for exactly 37. Net reference,
                    // net signal, both transmissions and beam-c sit in columns 2 to 6. There is no
                    // seconds-from-start column.
                    curPoint.name = items[0];
                    try
                    {
                        curPoint.timeStamp = DateTime.ParseExact(items[1], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        curPoint.timeStamp = new DateTime(1970, 1, 1, 0, 0, 0);
                    }
                    // Fields not read here, such as the on/off counts, keep their default values
                    // in the returned point.
                    curPoint.refNet = int.TryParse(items[2], NumberStyles.Any, CultureInfo.InvariantCulture, out int refNet) ? refNet : 0;
                    curPoint.sigNet = int.TryParse(items[3], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigNet) ? sigNet : 0;
                    curPoint.TCorrectedTransmission = float.TryParse(items[4], NumberStyles.Any, CultureInfo.InvariantCulture, out float tCorrectedTransmission) ? tCorrectedTransmission : 0.0f;
                    curPoint.transmission = float.TryParse(items[5], NumberStyles.Any, CultureInfo.InvariantCulture, out float transmission) ? transmission : 0.0f;
                    curPoint.beamC = float.TryParse(items[6], NumberStyles.Any, CultureInfo.InvariantCulture, out float beamC) ? beamC : 0.0f;
                }
                else  //early versions of the TAU firmware returned a different line for the zero measurements
                {
                    // Layout for fewer than 13 columns, with beam-c, transmission, net reference
                    // and net signal in columns 2 to 5. A line with fewer than six columns throws
                    // here, and the outer catch returns only the fields set so far.
                    curPoint.name = items[0];
                    try
                    {
                        curPoint.timeStamp = DateTime.ParseExact(items[1], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        curPoint.timeStamp = new DateTime(1970, 1, 1, 0, 0, 0);
                    }
                    // Column order here differs from the short layout. Beam-c is read from column
                    // 2 and transmission from column 3, below.
                    curPoint.refNet = int.TryParse(items[4], NumberStyles.Any, CultureInfo.InvariantCulture, out int refNet) ? refNet : 0;
                    curPoint.sigNet = int.TryParse(items[5], NumberStyles.Any, CultureInfo.InvariantCulture, out int sigNet) ? sigNet : 0;
                    curPoint.transmission = float.TryParse(items[3], NumberStyles.Any, CultureInfo.InvariantCulture, out float transmission) ? transmission : 0.0f;
                    curPoint.beamC = float.TryParse(items[2], NumberStyles.Any, CultureInfo.InvariantCulture, out float beamC) ? beamC : 0.0f;
                }

            }
            catch
            {
                // ignored
            }

            // The caller always gets a point back, even from an empty or garbled line. Its missing
            // values average in as zeros.
            return curPoint;
        }


        /// <summary>
        /// Asks the instrument to stream data and then loops while Running. Each pass reads one or
        /// sampleInterval lines, averages them, adds a chart point, logs when enabled and updates
        /// the number box. Any exception ends the loop. If Running is still set, this counts as a
        /// lost link: the port is closed and a new search task is started. If Running was cleared,
        /// it simply returns to the waiting handler.
        /// </summary>
        private void parseInput()
        {
            float Beamc = 0;
            float Transmission = 0;
            float NetSignal = 0;
            float NetReference = 0;

            string line = "";
            TauDataPoint OneDataPoint = new TauDataPoint();
            // Makes the first pass read just one line, so a value shows quickly after connecting.
            // This is skipped when logging is already on.
            bool dumpSample = true;
            try
            {
                // Sent one character at a time with 200 ms gaps, and the buffer is cleared again
                // after sending.
                Write2PortWithDelay(Tau_Port, "d\r", 200);//Ask for Data

                // The stream may start mid-line after the command, so whatever is buffered is
                // dropped and the next ReadLine begins at a line edge or the rest of one.
                Tau_Port.DiscardInBuffer();//Clear buffer of any partial line
                
                // Reads at most 11 lines while waiting for one that holds the marker text. That
                // line itself is used only as a start marker and is not averaged.
                line = Tau_Port.ReadLine();
                var idx = 0;
                while (!line.Contains("LTAU") && idx < 10) //Wait for start of data sample
                {
                    line = Tau_Port.ReadLine();
                    idx++;
                }

                // Running is checked only here, between intervals. A handler that clears it may
                // wait for up to sampleInterval lines, or one three-second read timeout, before
                // the task ends.
                while (Running)
                {
                    // New lists each pass keep values from the previous interval out of this
                    // average.
                    beamc_List = new List<float>();
                    transmission_List = new List<float>();
                    netSig_List = new List<float>();
                    netRef_List = new List<float>();

                    Beamc = 0;
                    Transmission = 0;
                    NetSignal = 0;
                    NetReference = 0;
                   
                    //read sampleInterval number of samples and calculate an average
                    if ((dumpSample == true) && (!Logging))
                    {
                        // Used on the first pass only, and only when not logging. The average is
                        // then just this one line.
                        line = Tau_Port.ReadLine();
                        OneDataPoint = ConvertTauString(line);
                        beamc_List.Add(OneDataPoint.beamC);
                        transmission_List.Add(OneDataPoint.transmission);
                        netSig_List.Add(OneDataPoint.sigNet);
                        netRef_List.Add(OneDataPoint.refNet);
                        dumpSample = false;
                    }
                    else
                    {
                       // Example: with sampleInterval 5, five lines are read. If the beam-c values
                       // are 0.40, 0.42, 0.41, 0.39 and 0.43, the average below is 2.05 / 5 =
                       // 0.41.
                       for (var count = 0; count < sampleInterval; count++)
                       {
                           line = Tau_Port.ReadLine();
                           OneDataPoint = ConvertTauString(line);
                           beamc_List.Add(OneDataPoint.beamC);
                           transmission_List.Add(OneDataPoint.transmission);
                           netSig_List.Add(OneDataPoint.sigNet);
                           netRef_List.Add(OneDataPoint.refNet);
                       }
                    }
                   
                    // The lists hold at least one value here, because the minimum interval keeps
                    // the loop running at least once.
                    Beamc = beamc_List.Sum() / beamc_List.Count();
                    // The instrument's transmission is a fraction and the display uses percent.
                    // For example, an average of 0.8 becomes 80.
                    Transmission = ((transmission_List.Sum()) / transmission_List.Count) * 100.0f;
                    NetSignal = netSig_List.Sum() / netSig_List.Count();
                    NetReference = netRef_List.Sum() / netRef_List.Count();

                    //Update Concentration Box With Samples From This Interval
                    Dispatcher.Invoke(() =>
                    {
                        // The size is reset only outside calibration, so the 40-point font returns
                        // after the search screen's smaller text.
                        if (!Calibrating)
                           ACB.FontSize = 40;
                    });

                    // When plotting is off, no X value is used up, so the chart continues from the
                    // same count when it is re-enabled after being cleared.
                    if (PlottingEnabled)
                    {
                        // Incremented on the reader thread before the background-priority
                        // dispatch. The lambda captures the field itself, so if the UI is slow it
                        // may read a later value.
                        totalSampleNum++;
                        //Add point to plot
                        Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            // Trimming happens before the add, so the idle series holds at most
                            // 901 points. For example, at 901 points one is removed and the new
                            // point makes 901 again.
                            if (Idle_points_beamc.Count > MaxNumSamples)
                            {
                                // Logging points share X values with idle points. A logging point
                                // at or before the oldest remaining idle X is dropped, so the
                                // chart's X range follows the idle series.
                                if (Logging_points_beamc.Count > 0)
                                {
                                    // Point in logging list has been displayed in plot so remove, otherwise it artificially expands the range of the XAxis
                                    if (Logging_points_beamc[0].X <= Idle_points_beamc[0].X)
                                    {
                                        Logging_points_beamc.RemoveAt(0);
                                        Logging_points_transmission.RemoveAt(0);
                                        Logging_points_NetSig.RemoveAt(0);
                                        Logging_points_NetRef.RemoveAt(0);
                                    }
                                }

                                // Calibration points are trimmed against the same idle X. At most
                                // one point is removed from each series per pass.
                                if (Cal_points_beamc.Count > 0)
                                {
                                    //same as for logging points. There may be a strange issue in that logging remove will set
                                    // Cal_points_beamc[0].X > Idle_points__beamc[0].X - preventing Cal points from being cleared as well
                                    if (Cal_points_beamc[0].X <= Idle_points_beamc[0].X)
                                    {
                                        Cal_points_beamc.RemoveAt(0);
                                        Cal_points_transmission.RemoveAt(0);
                                        Cal_points_NetSig.RemoveAt(0);
                                        Cal_points_NetRef.RemoveAt(0);
                                    }
                                }

                                // The four idle series are trimmed together, so they keep the same
                                // length and X values whichever quantity is shown.
                                Idle_points_beamc.RemoveAt(0);
                                Idle_points_transmission.RemoveAt(0);
                                Idle_points_NetSig.RemoveAt(0);
                                Idle_points_NetRef.RemoveAt(0);
                            }

                            // All four quantities get a point on every pass, so switching the
                            // display later shows a full history for each.
                            Idle_points_beamc.Add(new Point(totalSampleNum, Beamc));
                            Idle_points_transmission.Add(new Point(totalSampleNum, Transmission));
                            Idle_points_NetSig.Add(new Point(totalSampleNum, NetSignal));
                            Idle_points_NetRef.Add(new Point(totalSampleNum, NetReference));
                        }));
                    }

                    // Logging is read once per pass, so turning it on or off takes effect at the
                    // next interval boundary.
                    if (Logging)
                    {
                        // Write sample to logged data file
                        WriteToFile(LogFile, line.Trim());
                        // sampleNum counts logged intervals, not raw lines. With an interval of 5,
                        // one logged interval is five raw lines averaged and one line written.
                        sampleNum++;
                        // Background priority lets rendering and input run first. The label update
                        // may therefore trail the file write slightly.
                        Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            if (PlottingEnabled)
                            {
                                Logging_points_beamc.Add(new Point(totalSampleNum, Beamc));
                                Logging_points_transmission.Add(new Point(totalSampleNum, Transmission));
                                Logging_points_NetSig.Add(new Point(totalSampleNum, NetSignal));
                                Logging_points_NetRef.Add(new Point(totalSampleNum, NetReference));
                            }

                            // While logging, the X label shows the running count of logged
                            // intervals.
                            x_label.Text = "Sample Number (Samples Logged: " + sampleNum.ToString() + ")";
                        }));
                    }

                    // CurrentDisplayedParameter is read fresh each pass, so a radio button change
                    // affects the very next value shown.
                    switch (CurrentDisplayedParameter)
                    {
                        case DisplayType.BeamAttenuation:
                            DisplayToScreen(Beamc);
                            break;
                        case DisplayType.Transmission:
                            DisplayToScreen(Transmission);
                            break;
                        case DisplayType.NetSignal:
                            DisplayToScreen(NetSignal);
                            break;
                        case DisplayType.NetReference:
                            DisplayToScreen(NetReference);
                            break;
                    }
                }
            }
            catch
            {
                // Running false means a handler stopped the reader on purpose and is awaiting it,
                // so the port is left open for that handler's use.
                if (Running)
                {
                    // A timeout, a removed adapter or a closed port all end up here, and the port
                    // is closed and disposed before searching again.
                    Tau_Port.Close();
                    Tau_Port.Dispose();
                    // Clearing Connected makes the new search loop run, and it makes the logging
                    // and clock handlers refuse until a port is found.
                    Connected = false;

                    beamc_List = new List<float>();
                    transmission_List = new List<float>();
                    netSig_List = new List<float>();
                    netRef_List = new List<float>();

                    // Resets the calibration UI and flag, so the number box is cleared and the
                    // buttons are enabled while disconnected.
                    AbortCalibration();

                    Dispatcher.Invoke(() =>
                    {
                        //Clear about box data
                        New_Cal.IsEnabled = false;
                        Cal_Info.IsEnabled = false;
                        ACB.Foreground = new SolidColorBrush(Colors.Black);
                    });
                    // Starts a fresh search-and-read task and stores it, so a later handler awaits
                    // the current reader and not this finished one.
                    PortReader = Task.Run(SearchOrParse);
                }
            }
        }

        /// <summary>
        /// Writes a value into the number box on the UI thread with three decimals. For example,
        /// 0.41 shows as 0.410. Invalid and sentinel values, and anything during calibration, leave
        /// the previous text in place.
        /// </summary>
        private void DisplayToScreen(float Concentration_number)
        {
            Dispatcher.Invoke(() =>
            {
                // Infinity and NaN are skipped so the box never shows them. The values -999 and
                // -888 are also never shown.
                if (!double.IsInfinity(Concentration_number) && !double.IsNaN(Concentration_number) &&
                    Concentration_number != -999 && Concentration_number != -888 && !Calibrating)

                {
                    // string.Format uses the current culture, so the decimal separator follows the
                    // PC's regional settings.
                    ACB.Text = string.Format("{0:0.000}", Concentration_number);
                }
            });
        }

        /// <summary>
        /// Puts the UI back into the non-calibrating state and clears the calibration buffer and
        /// flag. It is called when the link drops and when the COM settings change.
        /// </summary>
        private void AbortCalibration()
        {
            Dispatcher.Invoke(() =>
            {
                ACB.Foreground = new SolidColorBrush(Colors.Black);
                New_Cal.Content = "Recalibrate...";
                if (!Logging)
                    FileName.IsEnabled = true;
                StartStop.IsEnabled = true;
                Interval.IsEnabled = true;
                //Clear About Box
                ACB.Text = "";
                ACB.Foreground = new SolidColorBrush(Colors.Black);
                ACB.FontSize = 40;
            });

            // A new 106-slot array drops any partial calibration log.
            CalLogData = new string[106];
            Calibrating = false;
        }

        #region GUI and Utility Functions

        /// <summary>
        /// Lets the user choose the log file and creates it empty. Returns true only if a path was
        /// chosen and the file could be created.
        /// </summary>
        bool LogFileBrowser()
        {
            // OverwritePrompt makes the dialog itself ask before an existing file is chosen, so no
            // further overwrite question is needed here.
            var dlg = new SaveFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                DefaultExt = "txt",
                AddExtension = true,
                OverwritePrompt = true
            };

            // Show save file dialog box
            var result = dlg.ShowDialog();

            if (result == true)
            {
                // Process save file dialog box results
                FileName.Text = dlg.FileName;
                // Setting FileName.Text above runs FileName_TextChanged at once, so LogFile
                // already holds the new path when the file is created.
                try
                {
                    // File.Create truncates an existing file. Closing the returned stream at once
                    // frees the file for the per-line appends in WriteToFile.
                    File.Create(LogFile).Close();
                }
                catch
                {
                    // An empty path and a path in a missing folder both make File.Create throw.
                    // The message is chosen from whether any path is set.
                    if (string.IsNullOrEmpty(LogFile))
                    {
                        MessageBox.Show("You must specify a log file before logging can begin.",
                            "No Log File Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        MessageBox.Show("The current log file directory does not exist.", "Invalid Log File",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                   
                    return false;
                }
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Sends the command one character at a time, waiting delay_ms after each. For example,
        /// "d\r" at 200 ms takes about 400 ms. Input is discarded first, so the caller reads only
        /// replies that arrive after the command starts.
        /// </summary>
        void Write2PortWithDelay(SerialPort port, string cmd, int delay_ms)
        {
            port.DiscardInBuffer();
            for (var j = 0; j < cmd.Length; j++)
            {
                port.Write(cmd[j].ToString());
                Thread.Sleep(delay_ms);
            }
        }

        #region Update Functions

        /// <summary>
        /// Asks the update library whether a newer build is available at the configured URL. If
        /// there is one and the user agrees, it hides the window, updates and restarts. Declining
        /// records the time so the startup check is skipped for a week.
        /// </summary>
        private async Task CheckForUpdates(bool displayMsgIfNoUpdates)
        {
            var AppUpdater = new SquirrelUpdater(Properties.Settings.Default.UpdateURL);

            await AppUpdater.CheckForUpdates();

            // When no update is found, a message appears only for the manual menu check. The
            // silent startup check passes false.
            if (AppUpdater.UpdateAvailible)
            {
                var ans = MessageBox.Show(new StringBuilder().AppendLine("New updates are available for the LISST-Tau application.")
                                                              .AppendLine("Would you like to download and update your app now?")
                                                              .AppendLine("If you choose to update, the application will be restarted.").ToString(),
                                          "Application Update Available", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (ans == MessageBoxResult.Yes)
                {
                    // The window is hidden while updating. If the update throws, only the failure
                    // message is shown after that.
                    Hide();
                    try
                    {
                        //doesn't return if successful
                        await AppUpdater.UpdateApp(); 
                        Squirrel.UpdateManager.RestartApp();
                    }
                    catch
                    {
                        MessageBox.Show("The application update has failed", "Application Update Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // Stored in UTC so that MainWindow_OnLoaded, which also compares against
                    // UtcNow, computes the seven-day gap without a time-zone shift.
                    Properties.Settings.Default.DateOfLastUpdateDecline = DateTime.UtcNow;
                    Properties.Settings.Default.Save();
                }

            }
            else if (displayMsgIfNoUpdates)
            {
                MessageBox.Show("Your application is up to date.", "No Updates", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion



        #region Y Scale Control

        /// <summary>
        /// Shows the saved upper Y limit for the current quantity and applies it through
        /// SetMaxScale. Transmission has no saved limits of its own and derives its values from the
        /// beam-c limits.
        /// </summary>
        private void LoadMaxScaleValue()
        {
            switch (CurrentDisplayedParameter)
            {
                case DisplayType.BeamAttenuation:
                    y_max.Text = Properties.Settings.Default.YScaleMaxValueBeamC.ToString();
                    SetMaxScale(Properties.Settings.Default.YScaleMaxValueBeamC);
                    break;
                case DisplayType.Transmission:
                    // Transmission falls as beam-c rises, so the transmission maximum comes from
                    // the beam-c minimum. For example, a beam-c minimum of 0 gives exp(0) times
                    // 100, which is 100 percent.
                    y_max.Text = BeamCToTransmission(Properties.Settings.Default.YScaleMinValueBeamC).ToString();
                    SetMaxScale(BeamCToTransmission(Properties.Settings.Default.YScaleMinValueBeamC));
                    break;
                case DisplayType.NetSignal:
                    y_max.Text = Properties.Settings.Default.YScaleMaxValueSigNet.ToString();
                    SetMaxScale(Properties.Settings.Default.YScaleMaxValueSigNet);
                    break;
                case DisplayType.NetReference:
                    y_max.Text = Properties.Settings.Default.YScaleMaxValueRefNet.ToString();
                    SetMaxScale(Properties.Settings.Default.YScaleMaxValueRefNet);
                    break;
            }
        }
        /// <summary>
        /// Mirror of LoadMaxScaleValue for the lower Y limit.
        /// </summary>
        private void LoadMinScaleValue()
        {
            switch (CurrentDisplayedParameter)
            {
                case DisplayType.BeamAttenuation:
                    y_min.Text = Properties.Settings.Default.YScaleMinValueBeamC.ToString();
                    SetMinScale(Properties.Settings.Default.YScaleMinValueBeamC);
                    break;
                case DisplayType.Transmission:
                    // The lowest transmission corresponds to the highest beam-c. For example, a
                    // beam-c maximum of 2 gives exp(-0.3) times 100, which is 74.082 percent.
                    y_min.Text = BeamCToTransmission(Properties.Settings.Default.YScaleMaxValueBeamC).ToString();
                    SetMinScale(BeamCToTransmission(Properties.Settings.Default.YScaleMaxValueBeamC));
                    break;
                case DisplayType.NetSignal:
                    y_min.Text = Properties.Settings.Default.YScaleMinValueSigNet.ToString();
                    SetMinScale(Properties.Settings.Default.YScaleMinValueSigNet);
                    break;
                case DisplayType.NetReference:
                    y_min.Text = Properties.Settings.Default.YScaleMinValueRefNet.ToString();
                    SetMinScale(Properties.Settings.Default.YScaleMinValueRefNet);
                    break;
            }
        }

        /// <summary>Load max and min scale values after switching parameters displayed</summary>
        private void LoadScaleMaxMin()
        {
            // Clearing both limits first stops the old quantity's limits from blocking the new
            // ones. For example, a net-signal minimum of 1000 would otherwise make SetMaxScale
            // reject a beam-c maximum of 5.
            YAxis.Minimum = null;
            YAxis.Maximum = null;

            LoadMaxScaleValue();
            LoadMinScaleValue();
        }

        /// <summary>
        /// Applies an upper Y limit only if it is above the current minimum, or if no minimum is
        /// set, and saves it under the current quantity's setting. Null or a value at or below the
        /// minimum clears the limit, so the axis scales itself.
        /// </summary>
        private void SetMaxScale(double? maxValue)
        {
            // Example: with a minimum of 1.0, a maximum of 0.5 is rejected, and YAxis.Maximum
            // becomes null.
            if (maxValue != null && (YAxis.Minimum == null || maxValue > YAxis.Minimum))
            {
                YAxis.Maximum = maxValue;
                switch (CurrentDisplayedParameter)
                {
                    case DisplayType.BeamAttenuation:
                        Properties.Settings.Default.YScaleMaxValueBeamC = (double)maxValue;
                        break;
                    case DisplayType.Transmission:
                        // A transmission maximum is saved as a beam-c minimum. For example, 90
                        // percent gives -ln(0.9) / 0.15 = 0.702.
                        Properties.Settings.Default.YScaleMinValueBeamC = TransmissionToBeamC((double)maxValue);
                        break;
                    case DisplayType.NetSignal:
                        Properties.Settings.Default.YScaleMaxValueSigNet = (double)maxValue;
                        break;
                    case DisplayType.NetReference:
                        Properties.Settings.Default.YScaleMaxValueRefNet = (double)maxValue;
                        break;
                }
                Properties.Settings.Default.Save();
            }
            else
                YAxis.Maximum = null;
        }

        /// <summary>
        /// Mirror of SetMaxScale for the lower limit. It applies only if the value is below the
        /// current maximum, and saves transmission minimums as beam-c maximums.
        /// </summary>
        private void SetMinScale(double? minValue)
        {
            // The comparison is strict, so a minimum equal to the maximum is refused and the axis
            // minimum is cleared.
            if (minValue != null && (YAxis.Maximum == null || minValue < YAxis.Maximum))
            {
                YAxis.Minimum = minValue;
                switch (CurrentDisplayedParameter)
                {
                    case DisplayType.BeamAttenuation:
                        Properties.Settings.Default.YScaleMinValueBeamC = (double)minValue;
                        break;
                    case DisplayType.Transmission:
                        // For example, a transmission minimum of 74.082 percent is saved as a
                        // beam-c maximum of -ln(0.74082) / 0.15 = 2.0.
                        Properties.Settings.Default.YScaleMaxValueBeamC = TransmissionToBeamC((double)minValue);
                        break;
                    case DisplayType.NetSignal:
                        Properties.Settings.Default.YScaleMinValueSigNet = (double)minValue;
                        break;
                    case DisplayType.NetReference:
                        Properties.Settings.Default.YScaleMinValueRefNet = (double)minValue;
                        break;
                }
                Properties.Settings.Default.Save();
            }
            else
                YAxis.Minimum = null;
        }

        /// <summary>
        /// Converts a transmission percentage to beam-c with the same 0.15 factor that
        /// BeamCToTransmission uses, rounded to three decimals, so the two functions invert each
        /// other.
        /// </summary>
        public double TransmissionToBeamC(double transmission)
        {
            // Zero is mapped to 0 because the logarithm of zero would give infinity.
            if (transmission == 0)
                return 0;

            // Example: 74.082 gives 74.082 / 100 = 0.74082, whose natural log is about -0.3.
            // Negating and dividing by 0.15 gives 2.0.
            return Math.Round(-Math.Log(transmission / 100) / .15, 3);
        }

        /// <summary>
        /// Converts beam-c to a transmission percentage, the inverse of TransmissionToBeamC. For
        /// example, 0 gives 100 and 2 gives 74.082.
        /// </summary>
        public double BeamCToTransmission(double BeamC)
        {
            return Math.Round(Math.Exp(-BeamC * .15) * 100, 3);

        }
        #endregion

        /// <summary>Switch the measured parameter that's displayed</summary>
        private void ChangeDisplayType(DisplayType displayType)
        {
            // Set before the rebinding, so the Load*ScaleValue calls below read the saved limits
            // of the new quantity.
            CurrentDisplayedParameter = displayType;
            switch (displayType)
            {
                case DisplayType.BeamAttenuation:
                    Conc_Label.Text = "Beam Attenuation (1/m)";
                    ACB.Text = "";
                    AreaPlotIdle.ItemsSource = Idle_points_beamc;
                    AreaPlotLog.ItemsSource = Logging_points_beamc;
                    AreaPlotCal.ItemsSource = Cal_points_beamc;                    
                    break;
                case DisplayType.Transmission:
                    Conc_Label.Text = "Transmission (%)";
                    ACB.Text = "";
                    AreaPlotIdle.ItemsSource = Idle_points_transmission;
                    AreaPlotLog.ItemsSource = Logging_points_transmission;
                    AreaPlotCal.ItemsSource = Cal_points_transmission;                   
                    break;
                case DisplayType.NetSignal:
                    Conc_Label.Text = "Net Signal";
                    ACB.Text = "";
                    AreaPlotIdle.ItemsSource = Idle_points_NetSig;
                    AreaPlotLog.ItemsSource = Logging_points_NetSig;
                    AreaPlotCal.ItemsSource = Cal_points_NetSig;                   
                    break;
                case DisplayType.NetReference:
                    Conc_Label.Text = "Net Reference";
                    ACB.Text = "";
                    AreaPlotIdle.ItemsSource = Idle_points_NetRef;
                    AreaPlotLog.ItemsSource = Logging_points_NetRef;
                    AreaPlotCal.ItemsSource = Cal_points_NetRef;
                    break;
            }

            // Refresh makes each chart series redraw from its new ItemsSource.
            AreaPlotIdle.Refresh();
            AreaPlotLog.Refresh();
            AreaPlotCal.Refresh();

            // With both limits manual, both are reloaded from a clean axis. With one or both on
            // auto, only the manual side is reloaded, and the auto side keeps whatever limit the
            // axis already has.
            if (!AutoMax.IsChecked.Value && !AutoMin.IsChecked.Value)
                LoadScaleMaxMin();
            else
            {
                if (!AutoMax.IsChecked.Value)
                    LoadMaxScaleValue();
                if (!AutoMin.IsChecked.Value)
                    LoadMinScaleValue();
            }
        }

        #endregion

        #region GUI Event Handlers

        /// <summary>
        /// Checks for updates silently at startup, but only if at least seven whole days have
        /// passed since the user last declined one.
        /// </summary>
        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var lastDecDate = Properties.Settings.Default.DateOfLastUpdateDecline;

            if ((DateTime.UtcNow - lastDecDate).Days >= 7)
                await CheckForUpdates(false);
        }

        /// <summary>
        /// Toggles logging. Stopping resets the label and counter. Starting needs a connection and
        /// a usable log file: an existing file can be replaced, a new path can be chosen, or
        /// logging can be cancelled. Once a file is ready, the controls are locked and parseInput
        /// starts writing.
        /// </summary>
        void Start_Stop_Button(object sender, RoutedEventArgs e)
        {
            if (Logging)//Stop logging
            {

                // The reader checks Logging at its next interval, so at most one more line may be
                // written after this.
                Logging = false;
                StartStop.Content = "Start Logging";
                FileName.IsEnabled = true;
                if (Connected)
                {
                    New_Cal.IsEnabled = true;
                    ACB.Foreground = new SolidColorBrush(Colors.Black);
                }

                //stop updating box
                x_label.Text = "Sample Number";
                // The next logging session counts from 1 again.
                sampleNum = 0;
            }
            else
            {
                if (Connected)
                {
                    
                    // LogFile follows the FileName box through FileName_TextChanged, so this
                    // checks the path currently typed there.
                    if (File.Exists(LogFile))
                    {
                        var dialogResult = new FileOverwriteDialog("'" + LogFile + "' already exists. Do you want to replace it?") { Owner = this };
                        dialogResult.ShowDialog();

                        // 1 means replace and 2 means choose another path. Any other value, such
                        // as closing the dialog, cancels the start of logging.
                        var status = dialogResult.getSelection();
                        if (status == 1) //Replace
                        {
                            // Truncates the existing file, so the session's lines are appended to
                            // an empty file.
                            File.Create(LogFile).Close();
                        }
                        else if (status == 2) //Edit Path
                        {
                            // LogFileBrowser has already created the new file, so nothing more is
                            // needed before logging starts.
                            if (!LogFileBrowser())
                            {
                                return;
                            }                            
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Creates the file up front, so a bad or empty path is caught here and not
                        // on the reader thread.
                        try
                        {
                            File.Create(LogFile).Close();
                        }
                        catch
                        {
                            if (!(LogFileBrowser()))
                            {
                                //file path was not set. abort logging
                                return;
                            }
                        }
                    }

                    // Clearing the beam-c and transmission logging series here starts their
                    // highlight afresh for this session.
                    Logging_points_beamc.Clear();
                    Logging_points_transmission.Clear();


                    //start logging
                    Logging = true;
                    ACB.Foreground = new SolidColorBrush(Colors.Green);
                    StartStop.Content = "Stop Logging";
                    FileName.IsEnabled = false;
                    New_Cal.IsEnabled = false;
                }
                else
                {
                    MessageBox.Show("LISST-Tau is not connected.", "No Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Keeps LogFile in step with the box, whether the user types or LogFileBrowser sets the
        /// text.
        /// </summary>
        private void FileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            LogFile = FileName.Text;
        }

        /// <summary>
        /// Stop and then Start restarts the 2000 ms countdown, so only the last edit in a burst of
        /// typing is validated.
        /// </summary>
        private void Interval_TextChanged(object sender, TextChangedEventArgs e)
        {
            IntervalCheckTimer.Stop();
            IntervalCheckTimer.Start();
        }

        /// <summary>
        /// Validates the interval text two seconds after typing stops. A number is rounded to an
        /// integer, raised to at least 1, shown, used and saved. Text that is not a number is
        /// replaced with the current interval.
        /// </summary>
        private void CheckInterval(object sender, ElapsedEventArgs e)
        {
            // Stopped first, so the one-shot validation does not repeat every two seconds.
            IntervalCheckTimer.Stop();
            //Make sure the user typed a valid number
            Dispatcher.Invoke(() =>
            {
                // decimal.TryParse uses the current culture. For example, "2.6" is rounded to 3
                // and "0" becomes 1.
                if (decimal.TryParse(Interval.Text, out decimal sampleInterval_tmp_decimal))
                {
                    // Math.Round on a decimal rounds halves to the even neighbour, so 2.5 becomes
                    // 2 and 3.5 becomes 4.
                    var sampleInterval_tmp = Convert.ToInt32(Math.Round(sampleInterval_tmp_decimal));

                    //Make sure it's greater than sampleInterval minimum
                    if (sampleInterval_tmp < MinimumSampleInterval)
                    {
                        sampleInterval_tmp = MinimumSampleInterval;
                        Interval.Text = sampleInterval_tmp.ToString();
                    }

                    // The reader uses the new value from its next interval. One already being read
                    // keeps the old count.
                    sampleInterval = sampleInterval_tmp;
                    Interval.Text = sampleInterval.ToString();
                    Properties.Settings.Default.MeasurementAverage = sampleInterval;
                    Properties.Settings.Default.Save();
                }
                else
                {
                    //Prior value was not valid. Replace with current
                    Interval.Text = sampleInterval.ToString();
                }
            });
        }

        /// <summary>
        /// Pauses the reader, interrupts the instrument's stream, and runs the calibration window
        /// modally on the same open port. Afterwards it re-reads the status, since the calibration
        /// date may have changed, and restarts parseInput directly, without a new search.
        /// </summary>
        private async void NewCal_Button(object sender, RoutedEventArgs e)
        {
            if (Connected)
            {
                // Clearing Running makes parseInput return at its next loop check, or after a read
                // timeout, without closing the port. Its catch block only reconnects while Running
                // is true.
                Running = false;
                // After this await, the reader task has finished and no other thread reads
                // Tau_Port.
                await PortReader;
                //Send ^C to get the attention of the LISST-Tau
                Tau_Port.Write(new byte[] { 0x03 }, 0, 1);  //0x03 = ^C
                // The short pause lets the instrument react, and the discard then drops the data
                // lines and reply that arrived meanwhile.
                Thread.Sleep(50);
                Tau_Port.DiscardInBuffer();

                // The calibration window gets the open port. ShowDialog blocks until it closes, so
                // nothing else uses the port in the meantime.
                var CalWin = new CalibrationWindow(Tau_Port) { Owner = this };
                CalWin.ShowDialog();
                // The pause before LoadStatus lets the instrument settle after the calibration
                // window closes, and LoadStatus discards any leftover input first.
                Thread.Sleep(500);

                // Refreshes the serial number, calibration date and information text after a
                // possible new calibration.
                await LoadStatus();

                Running = true;
                // StartNew with the synchronous parseInput gives a task that completes when the
                // read loop ends. Later handlers await this task.
                PortReader = Task.Factory.StartNew(parseInput);
            }
            else
            {
                MessageBox.Show("LISST-Tau is not connected.", "No Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Cal_Info_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(StatusString, "Calibration Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// When connected, pauses the reader and opens the terminal on the instrument's port, with
        /// the main window hidden. It sends the interrupt again on close, reloads the status and
        /// resumes reading. When not connected, it stops the search, opens a terminal that manages
        /// its own port at the first baud rate, and then restarts the search.
        /// </summary>
        private async void OpenTerminal_Click(object sender, RoutedEventArgs e)
        {
            if (Connected)
            {
                Running = false;
                await PortReader;
                //Send ^C to get the attention of the LISST-Tau
                Tau_Port.Write(new byte[] { 0x03 }, 0, 1);  //0x03 = ^C
                Thread.Sleep(50);
                Tau_Port.DiscardInBuffer();
                //Open Tau Terminal
                string partNumber = "LISST-TAU SN" + SN;
                // The terminal gets the open port, the text "he" and a part number built from the
                // serial number read in LoadStatus.
                var trm = new Terminal(Tau_Port, "he", partNumber);
                // Hiding the main window leaves only the terminal visible, and it is shown again
                // once the modal terminal closes.
                Hide();
                trm.ShowDialog();
                Show();

                //Send ^C upon closing
                Tau_Port.Write(new byte[] { 0x03 }, 0, 1);  //0x03 = ^C
                // The pause after the closing interrupt gives the instrument time to reply before
                // LoadStatus clears the buffer and sends its query.
                Thread.Sleep(50);
                await LoadStatus();

                Running = true;
                PortReader = Task.Factory.StartNew(parseInput);
            }
            else
            {
                // The search task is awaited before the terminal opens, so the search no longer
                // holds any port the user may pick.
                Terminal trm;
                Running = false;
                await PortReader;
                trm = new Terminal(baud[0]);
                trm.Owner = Application.Current.MainWindow;
                trm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                trm.ShowDialog();
                Running = true;
                // Restarting through SearchOrParse, and not parseInput, is needed because there is
                // no connected port in this branch.
                PortReader = Task.Run(SearchOrParse);
            }
        }

        /// <summary>
        /// Opens the first PDF in the program folder whose name contains "Tau", or warns if there
        /// is none.
        /// </summary>
        private void OpenManual_Click(object sender, RoutedEventArgs e)
        {
            // GetFiles returns every match. Only the first is opened, and which one comes first
            // when several match depends on the file system order.
            var manFile = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*Tau*.pdf");

            if (manFile.Length == 0)
            {
                MessageBox.Show("The User's Manual was not found.", "Manual Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The PDF path is started as the process file name, so the PDF opens in whatever
            // program Windows uses for that file type.
            Process pdfProcess = new Process();
            pdfProcess.StartInfo.FileName = manFile[0];
            pdfProcess.Start();
        }

        //Open pop-up menu by clicking on cog
        private void Gear_Click(object sender, MouseButtonEventArgs e)
        {
            // The menu is rebuilt on each click. The shortcut texts are only labels here, and no
            // key bindings are created in this method.
            var cm = new ContextMenu();

            var mi_setClock = new MenuItem();
            mi_setClock.Header = "Set Clock...";
            mi_setClock.InputGestureText = "Ctrl+D";
            mi_setClock.Click += new RoutedEventHandler(SetClockButton_Click);
            cm.Items.Add(mi_setClock);

            var mi_terminal = new MenuItem();
            mi_terminal.Header = "Open Terminal";
            mi_terminal.InputGestureText = "Ctrl+T";
            mi_terminal.Click += new RoutedEventHandler(OpenTerminal_Click);
            cm.Items.Add(mi_terminal);

            var mi_openManual = new MenuItem();
            mi_openManual.Header = "Open User's Manual";
            mi_openManual.Click += new RoutedEventHandler(OpenManual_Click);
            cm.Items.Add(mi_openManual);

            var mi_comSettings = new MenuItem();
            mi_comSettings.Header = "Communication Settings...";
            mi_comSettings.InputGestureText = "Ctrl+R";
            mi_comSettings.Click += new RoutedEventHandler(ComSettings_Click);
            cm.Items.Add(mi_comSettings);

            var mi_checkForUpdates = new MenuItem();
            mi_checkForUpdates.Header = "Check For Updates...";
            mi_checkForUpdates.Click += new RoutedEventHandler(CheckForUpdates_Click);
            cm.Items.Add(mi_checkForUpdates);

            // Opening the menu directly, without a placement target, shows it at the mouse
            // position.
            cm.IsOpen = true;
        }

        //Set clock - also accessed by keyboard shortcut
        private async void SetClockButton_Click(object sender, RoutedEventArgs e)
        {
            // After the user confirms, it pauses the reader, interrupts the stream, sets the
            // instrument clock to the PC's local time, reports the date the instrument returned,
            // reloads the status and resumes reading.
            if (Connected)
            {
                var tmp = MessageBox.Show("The instrument clock will be set to the current time on the computer. Would you like to continue?",
                                          "Set Clock", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (tmp == MessageBoxResult.No)
                    return; //cancel changing clock

                // Same pause as in the other port handlers. The reader must have stopped before
                // the clock command is sent on the port.
                Running = false;
                await PortReader;
                //Send ^C to get the attention of the LISST-Tau
                Tau_Port.Write(new byte[] { 0x03 }, 0, 1);  //0x03 = ^C
                // A longer pause than in the calibration and terminal handlers is used before
                // clearing the input and setting the clock.
                Thread.Sleep(500);
                Tau_Port.DiscardInBuffer();

                // DateTime.Now is local time, so the instrument is set to the PC's time zone.
                string dateFromInstrument = SQComms.setClock(Tau_Port, DateTime.Now);

                // A null or empty reply is treated as failure, and the status is reloaded and
                // reading resumed either way.
                if (string.IsNullOrEmpty(dateFromInstrument))
                {
                    MessageBox.Show("The clock could not be set.", "Failure", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    string clockConf = "Instrument clock was set to " + dateFromInstrument + ".";
                    MessageBox.Show(clockConf, "Confirmation", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                await LoadStatus();

                Running = true;
                PortReader = Task.Factory.StartNew(parseInput);

            }
            else
            {
                MessageBox.Show("LISST-Tau is not connected.", "No Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        /// <summary>
        /// Manual check, which also reports when the application is up to date.
        /// </summary>
        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            await CheckForUpdates(true);
        }

        /// <summary>
        /// The two mouse handlers swap the cog image for its hover version and back, using image
        /// files given by relative URI.
        /// </summary>
        private void Gear_MouseEnter(object sender, MouseEventArgs e)
        {
            Gear.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("cogwheel_hover.png", UriKind.Relative));
        }

        private void Gear_MouseLeave(object sender, MouseEventArgs e)
        {
            Gear.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("cogwheel.png", UriKind.Relative));
        }

        /// <summary>
        /// Shows the COM settings dialog. On OK, it saves the choice, resets the calibration UI,
        /// closes the current port, waits for the reader or search to end, and starts a new search
        /// with the new settings.
        /// </summary>
        private async void ComSettings_Click(object sender, RoutedEventArgs e)
        {
            // The current settings are passed in, so the dialog opens showing them. They come back
            // by ref only when the user confirms.
            bool AutoSerch = Properties.Settings.Default.AutoSearch;
            string currSelectedComPort = Properties.Settings.Default.UserSetCom;
            var comSettings = new ComSettings(AutoSerch, currSelectedComPort);

            // If user changes com settings, disconnect from instrument and search/connect to new com port
            if (comSettings.ShowDialog().Value)
            {
                comSettings.getComSelection(ref AutoSerch, ref currSelectedComPort);
                Properties.Settings.Default.AutoSearch = AutoSerch;
                Properties.Settings.Default.UserSetCom = currSelectedComPort;
                Properties.Settings.Default.Save();

                // Clears the calibration state before the link is dropped on purpose.
                AbortCalibration();

                // Both flags are cleared before the port is closed. The read that then fails lands
                // in parseInput's catch with Running false, so it exits and does not start its own
                // search.
                Connected = false;
                Running = false;

                // Tau_Port is null until the first search succeeds, so there may be no port to
                // close yet.
                if (Tau_Port != null)
                {
                    Tau_Port.Close();
                    Tau_Port.Dispose();
                }

                // Waits for the old reader or search to end before starting a new one, so two
                // tasks never use a port at once.
                await PortReader;

                Running = true;
                PortReader = Task.Run(SearchOrParse);
            }
        }

        //Handle manual changes to max/min values on GUI
        private void y_max_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a number typed into the focused box is applied and switches auto off. Text set
            // by code, such as LoadMaxScaleValue, changes nothing here. Text that is not a number,
            // including the empty text AutoMax_Checked sets, clears the limit and turns auto on.
            if (double.TryParse(y_max.Text, out double maxValue))
            {
                if (y_max.IsFocused) //don't reset values (including indicator selection) for setting switches
                {
                    SetMaxScale(maxValue);
                    AutoMax.IsChecked = false;
                }
            }
            else
            {
                // Passing null clears YAxis.Maximum, and the saved value is kept for when auto is
                // turned off.
                SetMaxScale(null);
                AutoMax.IsChecked = true;
            }
        }

        private void y_min_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (double.TryParse(y_min.Text, out double minValue))
            {
                if (y_min.IsFocused) //don't reset values (including indicator selection) for setting switches
                {
                    SetMinScale(minValue);
                    AutoMin.IsChecked = false;
                }
            }
            else
            {
                SetMinScale(null);
                AutoMin.IsChecked = true;
            }
        }

        /// <summary>
        /// Empties all twelve series, and resetting the X counter makes the next point start again
        /// at 1.
        /// </summary>
        private void ClearPlot_Button(object sender, RoutedEventArgs e)
        {
            Idle_points_beamc.Clear();
            Logging_points_beamc.Clear();
            Cal_points_beamc.Clear();
            Idle_points_transmission.Clear();
            Logging_points_transmission.Clear();
            Cal_points_transmission.Clear();
            Idle_points_NetSig.Clear();
            Logging_points_NetSig.Clear();
            Cal_points_NetSig.Clear();
            Idle_points_NetRef.Clear();
            Logging_points_NetRef.Clear();
            Cal_points_NetRef.Clear();
            // Without this reset, new points would continue from the old X values.
            totalSampleNum = 0;
        }

        /// <summary>
        /// Clearing the text runs y_max_TextChanged with an empty string, which clears the axis
        /// maximum.
        /// </summary>
        private void AutoMax_Checked(object sender, RoutedEventArgs e)
        {
            y_max.Text = "";
            Properties.Settings.Default.YScaleMaxAuto = true;
            Properties.Settings.Default.Save();
        }

        private void AutoMin_Checked(object sender, RoutedEventArgs e)
        {
            y_min.Text = "";
            Properties.Settings.Default.YScaleMinAuto = true;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Restores the saved maximum when the box is empty. A value the user typed stays in place.
        /// </summary>
        private void AutoMax_Unchecked(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrEmpty(y_max.Text))
                LoadMaxScaleValue();
            Properties.Settings.Default.YScaleMaxAuto = false;
            Properties.Settings.Default.Save();
        }

        private void AutoMin_Unchecked(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(y_min.Text))
                LoadMinScaleValue();
            Properties.Settings.Default.YScaleMinAuto = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The reader reads PlottingEnabled at its next interval and stops adding points. Existing
        /// points stay on the chart.
        /// </summary>
        private void DisablePlot_Checked(object sender, RoutedEventArgs e)
        {
            PlottingEnabled = false;
            Properties.Settings.Default.PlotEnabled = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Turning plotting back on clears the old points and restarts X at 1, so the gap while
        /// plotting was off does not show as a jump.
        /// </summary>
        private void DisablePlot_unChecked(object sender, RoutedEventArgs e)
        {
            Idle_points_beamc.Clear();
            Logging_points_beamc.Clear();
            Cal_points_beamc.Clear();
            Idle_points_transmission.Clear();
            Logging_points_transmission.Clear();
            Cal_points_transmission.Clear();
            Idle_points_NetSig.Clear();
            Logging_points_NetSig.Clear();
            Cal_points_NetSig.Clear();
            Idle_points_NetRef.Clear();
            Logging_points_NetRef.Clear();
            Cal_points_NetRef.Clear();

            totalSampleNum = 0;

            PlottingEnabled = true;
            Properties.Settings.Default.PlotEnabled = true;
            Properties.Settings.Default.Save();
        }

        #region RadioButton Handlers

        /// <summary>
        /// Each display radio button passes its quantity to ChangeDisplayType, which rebinds the
        /// chart and reloads the Y limits.
        /// </summary>
        private void BeamCRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ChangeDisplayType(DisplayType.BeamAttenuation);
        }

        private void TransmissionRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ChangeDisplayType(DisplayType.Transmission);
        }

        /// <summary>
        /// Shows the radio buttons for the raw net signal and net reference and hides the
        /// disable-plot box. Nothing here hides them again.
        /// </summary>
        private void SuperUser_Click(object sender, RoutedEventArgs e)
        {
            RawSignalRadioButtons.Visibility = Visibility.Visible;
            DisablePlot.Visibility = Visibility.Collapsed;
        }

        private void NetSignalButton_Checked(object sender, RoutedEventArgs e)
        {
            ChangeDisplayType(DisplayType.NetSignal);
        }

        private void NetReferenceButton_Checked(object sender, RoutedEventArgs e)
        {
            ChangeDisplayType(DisplayType.NetReference);
        }
        #endregion
        #endregion

    }
}

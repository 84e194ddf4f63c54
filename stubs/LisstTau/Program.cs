// Stand-in for a Sequoia LISST-Tau transmissometer: it plays the instrument on the serial port named on
// its command line, so that the program and its tests have one to talk to where there is none.
// Usage: dotnet run --project stubs/LisstTau -- PORT [serial number]
// 19200 baud; it answers commands that end in "\r" with lines that end in CR LF.
using System.Globalization;
using System.IO.Ports;
using System.Text;

// The invariant culture keeps decimal points and the fixed time format the same on every host
// locale.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: LisstTau PORT [serial number]");
    return 2;
}
// The serial number is 1001 when none is given.
var instrument = new Instrument(new SerialPort(args[0], 19200), args.Length > 1 ? args[1] : "1001");
instrument.Run();
return 0;

class Instrument
{
    const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
    const string Firmware = "1.04";
    const double PathLength_m = 0.15;
    const double TrueRatio = 0.92;   // the optics' signal/reference ratio in clean water
    const double WaterBeamc = 0.35;  // the beam attenuation of the simulated water, 1/m

    readonly SerialPort port;
    readonly string sn;
    readonly Random random = new Random();
    double trCal = TrueRatio;
    DateTime calDate = new DateTime(2026, 1, 15, 10, 0, 0);
    TimeSpan clockOffset = TimeSpan.Zero;
    double? newCal;
    CancellationTokenSource job = new CancellationTokenSource();
    Task running = Task.CompletedTask;

    public Instrument(SerialPort port, string sn)
    {
        this.port = port;
        this.sn = sn;
    }

    DateTime Clock => DateTime.Now + clockOffset;

    public void Run()
    {
        port.Open();
        Console.WriteLine($"LISST-Tau stand-in SN {sn} on {port.PortName}");
        var line = new StringBuilder();
        while (true)
        {
            int c = port.ReadByte();
            // Byte 0x03 is ^C. It drops the partial line and stops the running job without waiting
            // for a carriage return. Line feeds are ignored, so CR LF input works too.
            if (c == 0x03)
            {
                line.Clear();
                Stop();
                Prompt();
            }
            else if (c == '\r')
            {
                Handle(line.ToString().Trim());
                line.Clear();
            }
            else if (c != '\n')
                line.Append((char)c);
        }
    }

    void Handle(string command)
    {
        // y and N count only while a calibration waits, and only in these cases. Otherwise they go
        // to the switch, where Stop drops the calibration.
        if (newCal != null && (command == "y" || command == "N"))
        {
            if (command == "y")
            {
                trCal = newCal.Value;
                calDate = Clock;
            }
            newCal = null;
            Prompt();
            return;
        }

        // Any other command stops a running job first and drops a waiting calibration.
        Stop();
        var words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        switch (words.Length == 0 ? "" : words[0])
        {
            case "":
                break;
            case "q":
                WriteLine("Serial number: " + sn);
                WriteLine("Calibration date: " + calDate.ToString(TimeFormat));
                WriteLine("Firmware version: " + Firmware);
                break;
            case "d":
                // There is no prompt here. It comes after ^C or after the next command.
                Start(SendData);
                return;
            case "z":
                Start(Calibrate);
                return;
            case "sc":
                if (words.Length == 2 && DateTime.TryParseExact(words[1], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                {
                    // The clock is kept as an offset from DateTime.Now, so it runs on from the
                    // time set.
                    clockOffset = time - DateTime.Now;
                    WriteLine("Clock set to " + time.ToString(TimeFormat));
                }
                else
                    WriteLine("Invalid time: sc " + TimeFormat);
                break;
            case "he":
                WriteLine("q       serial number, calibration date, firmware version");
                WriteLine("d       a data line a second, until ^C");
                WriteLine("z       clean-water calibration, then y to keep it or N to drop it");
                WriteLine("sc " + TimeFormat + "  set the clock");
                WriteLine("he      this list");
                WriteLine("^C      stop and show the prompt");
                break;
            default:
                WriteLine("Unknown command");
                break;
        }
        Prompt();
    }

    void Start(Action<CancellationToken> work)
    {
        job = new CancellationTokenSource();
        var token = job.Token;
        running = Task.Run(() => work(token));
    }

    /// <summary>Stops whatever runs, and drops a calibration that waits for y or N.</summary>
    void Stop()
    {
        job.Cancel();
        // Waiting keeps an old job's lines from arriving after the prompt. Cancelling ends its
        // one-second wait at once.
        running.Wait();
        newCal = null;
    }

    void SendData(CancellationToken stop)
    {
        do
        {
            var (refNet, sigNet) = Counts();
            // Example: RefNet 40000 and SigNet 34914 give a ratio of 0.8729. Divided by TrCal
            // 0.92, that makes tau 0.9489, and -ln(0.9489)/0.15 gives a beam c of 0.35 per metre.
            double tau = (double)sigNet / refNet / trCal;
            WriteLine(string.Join("\t", "LTAU" + sn + "G", Clock.ToString(TimeFormat), (-Math.Log(tau) / PathLength_m).ToString("F4"),
                tau.ToString("F5"), refNet, sigNet, (20 + Noise(0.1)).ToString("F2"), (12 + Noise(0.05)).ToString("F2"),
                Firmware, calDate.ToString(TimeFormat), (int)(150 + Noise(5)), (int)(140 + Noise(5))));
        } while (!stop.WaitHandle.WaitOne(1000));
    }

    void Calibrate(CancellationToken stop)
    {
        const int samples = 5;
        double sum = 0;
        WriteLine("Clean water calibration: keep the instrument in ultra pure water");
        for (var i = 1; i <= samples; i++)
        {
            // A ^C or another command here ends the calibration with no result, and nothing waits
            // for y or N.
            if (stop.WaitHandle.WaitOne(1000))
                return;
            var (refNet, sigNet) = Counts();
            sum += (double)sigNet / refNet;
            WriteLine($"Sample {i} of {samples}: RefNet {refNet} SigNet {sigNet}");
        }
        // In the simulated water this comes out near 0.873. Once kept, later data lines show a tau
        // near 1 and a beam c near 0.
        var ratio = sum / samples;
        WriteLine($"TrCal\t{ratio:F5}");
        WriteLine($"Old TrCal: {trCal:F5}");
        WriteLine($"New TrCal: {ratio:F5}");
        WriteLine("Date: " + Clock.ToString(TimeFormat));
        // This is set last, so y or N counts only after every result line is out.
        newCal = ratio;
    }

    /// <summary>Net reference and net signal counts, with a little noise.</summary>
    (int refNet, int sigNet) Counts()
    {
        var refNet = 40000 + Noise(40);
        return ((int)refNet, (int)(refNet * TrueRatio * Math.Exp(-WaterBeamc * PathLength_m) + Noise(40)));
    }

    double Noise(double amplitude) => (random.NextDouble() * 2 - 1) * amplitude;

    void Prompt() => WriteLine("LTAU:>");

    void WriteLine(string line)
    {
        // The read loop and the job thread both write, and the lock keeps each line whole.
        lock (port)
            port.Write(line + "\r\n");
    }
}

using System.Diagnostics;

namespace SequoiaComms.Tests;

/// <summary>
/// A pseudo-terminal pair made by socat: the program's end, and the instrument's end, where the
/// LISST-Tau stand-in runs when asked for.
/// </summary>
sealed class PortPair : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("lisst-tau-").FullName;
    readonly Process socat;
    readonly Process instrument;

    public string ProgramEnd => Path.Combine(folder, "A");

    public PortPair(bool withInstrument)
    {
        var instrumentEnd = Path.Combine(folder, "B");
        socat = Process.Start("socat", $"pty,raw,echo=0,link={ProgramEnd} pty,raw,echo=0,link={instrumentEnd}");
        // socat creates both links asynchronously, so poll every 20 ms for up to 5 s. If the
        // deadline passes, the constructor carries on, and later opens fail instead.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(ProgramEnd) && File.Exists(instrumentEnd)) && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        if (!withInstrument)
            return;

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LisstTau.dll"));
        start.ArgumentList.Add(instrumentEnd);
        instrument = Process.Start(start);
        instrument.StandardOutput.ReadLine(); // the stand-in says so once its port is open
    }

    public void Dispose()
    {
        foreach (var process in new[] { instrument, socat })
        {
            // instrument stays null when the pair was made without one.
            if (process == null)
                continue;
            // The instrument end is stopped before socat, which owns its pseudo-terminal.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        // Recursive, so any link socat leaves behind goes with the folder.
        Directory.Delete(folder, true);
    }
}

using System.IO.Ports;
using Xunit;

namespace SequoiaComms.Tests;

/// <summary>SQComms against the LISST-Tau stand-in, called as MainWindow calls it.</summary>
public class SQCommsTests
{
    static readonly int[] Baud = { 19200 };
    static readonly string[] Prompt = { "TAU:>" };
    /// <summary>
    /// Data lines begin with LTAU, so an instrument that is already sending data also counts as
    /// found.
    /// </summary>
    static readonly string[] Sleep = { "LTAU" };

    [Fact]
    public void SearchFindsTheInstrumentOnTheLastPort()
    {
        using var pair = new PortPair(withInstrument: true);
        var tried = new List<string>();
        SQComms.CurrentCom = tried.Add;
        var lastCom = pair.ProgramEnd;

        Assert.True(SQComms.SearchForInstrument(out var port, Baud, ref lastCom, false, Prompt, Sleep));
        using (port)
            Assert.True(port.IsOpen);
        Assert.Equal(pair.ProgramEnd, lastCom);
        // With autoSearch off, only lastCom is tried, and just once.
        Assert.Equal(new[] { pair.ProgramEnd }, tried);
    }

    [Fact]
    public void SearchWithNothingAnsweringGivesAClosedPort()
    {
        using var pair = new PortPair(withInstrument: false);
        var lastCom = pair.ProgramEnd;

        Assert.False(SQComms.SearchForInstrument(out var port, Baud, ref lastCom, false, Prompt, Sleep));
        Assert.NotNull(port);
        Assert.False(port.IsOpen);
    }

    [Fact]
    public void SetClockGivesBackTheTimeTheInstrumentReports()
    {
        using var pair = new PortPair(withInstrument: true);
        var lastCom = pair.ProgramEnd;
        Assert.True(SQComms.SearchForInstrument(out var port, Baud, ref lastCom, false, Prompt, Sleep));
        using (port)
        {
            // SerialPort's default read timeout is infinite; setting it keeps setClock from
            // waiting forever if no prompt comes.
            port.ReadTimeout = 3000;
            Assert.Equal("2025-06-01T12:30:45", SQComms.setClock(port, new DateTime(2025, 6, 1, 12, 30, 45)));
        }
    }

    [Fact]
    public void SetClockWithNothingAnsweringGivesEmpty()
    {
        using var pair = new PortPair(withInstrument: false);
        using var port = new SerialPort(pair.ProgramEnd, 19200) { NewLine = "\n", ReadTimeout = 500 };
        port.Open();

        Assert.Equal("", SQComms.setClock(port, DateTime.Now));
    }
}

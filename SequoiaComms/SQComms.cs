using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace SequoiaComms
{
    /// <summary>
    /// Finds a Sequoia instrument on a serial port and talks to it.
    /// </summary>
    public static class SQComms
    {
        const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
        const string Prompt = "TAU:>";
        const string ClockSet = "Clock set to";
        const int AnswerWait_ms = 1000;

        /// <summary>Called with each port's name as the search tries it.</summary>
        public static Action<string> CurrentCom;

        /// <summary>
        /// Looks for the instrument: lastCom first, then, with autoSearch, every other port, at each baud.
        /// An instrument answers ^C with its prompt, or goes on sending data; either holds a string of prompt or sleep.
        /// </summary>
        /// <returns>true with port open on the instrument; else false with port closed</returns>
        public static bool SearchForInstrument(out SerialPort port, int[] baud, ref string lastCom, bool autoSearch, string[] prompt, string[] sleep)
        {
            var first = lastCom;
            var names = new List<string>();
            if (!string.IsNullOrEmpty(first))
                names.Add(first);
            if (autoSearch)
                names.AddRange(SerialPort.GetPortNames().Where(name => name != first));

            var answers = prompt.Concat(sleep).ToArray();
            port = new SerialPort();
            foreach (var name in names)
            {
                CurrentCom?.Invoke(name);
                foreach (var rate in baud)
                {
                    port = new SerialPort(name, rate) { NewLine = "\n" };
                    try
                    {
                        port.Open();
                        port.DiscardInBuffer();
                        port.Write(new byte[] { 0x03 }, 0, 1); //0x03 = ^C
                        port.Write("\r");
                        if (Answers(port, answers))
                        {
                            lastCom = name;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // missing or busy port: pass it over
                    }
                    port.Close();
                }
            }
            return false;
        }

        /// <summary>Reads what the port sends for about a second, or until it holds one of the answers.</summary>
        static bool Answers(SerialPort port, string[] answers)
        {
            var received = "";
            var deadline = DateTime.UtcNow.AddMilliseconds(AnswerWait_ms);
            while (DateTime.UtcNow < deadline)
            {
                if (port.BytesToRead > 0)
                    received += port.ReadExisting();
                else
                    Thread.Sleep(50);
                if (answers.Any(received.Contains))
                    return true;
            }
            return false;
        }

        /// <summary>Sets the instrument's clock.</summary>
        /// <returns>the time that the instrument reports, or "" when it gives none before the port's read times out</returns>
        public static string setClock(SerialPort port, DateTime time)
        {
            port.DiscardInBuffer();
            port.Write("sc " + time.ToString(TimeFormat, CultureInfo.InvariantCulture) + "\r");
            var reported = "";
            try
            {
                string line;
                do
                {
                    line = port.ReadLine();
                    var at = line.IndexOf(ClockSet, StringComparison.Ordinal);
                    if (at >= 0)
                        reported = line.Substring(at + ClockSet.Length).Trim();
                } while (!line.Contains(Prompt));
            }
            catch (TimeoutException)
            {
            }
            return reported;
        }
    }
}

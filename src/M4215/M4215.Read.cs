/*
 * Reads net load values for one or both channels. ReadNetValueAsync defaults to channel 0 and runs
 * the queued call on a thread-pool task. ReadNetValueInternal builds one command from a channel
 * code and a two-digit code per unit, writes it and reads a single reply line. It returns the
 * numbers that follow each "Load" label in that line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HardwareMessageHandlers;
using NLog;

namespace Meters
{

    public partial class M4215 : IMeters, IDisposable
    {
        public async Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channel = null)
        {
            // With no channel list, only channel 0 is read. The units list must then hold exactly
            // one entry.
            if (channel == null) channel = new List<int>() { 0 };
            return await Task.Run(() => MessageHandler.AddTaskToQueueAndRun(new Task<List<double>>(() => ReadNetValueInternal(units, channel))));
        }
        private List<double> ReadNetValueInternal(List<string> units, List<int> channel)
        {
            string unitStr = "";
            // One unit per channel, matched by position.
            if (units.Count != channel.Count) throw new ArgumentException("Units and channels don't match");
            if (channel.Any(x => x != 0 && x != 1)) throw new ArgumentException("Invalid Channel");
            foreach (var unit in units)
            {
                // Units outside the table fall through to "08", the same code as "mV/V".
                switch (unit)
                {
                    case "lb":
                        unitStr += "00";
                        break;
                    case "kg":
                        unitStr += "01";
                        break;
                    case "N":
                        unitStr += "02";
                        break;
                    case "PSI":
                        unitStr += "03";
                        break;
                    case "MPa":
                        unitStr += "04";
                        break;
                    case "Klb":
                        unitStr += "05";
                        break;
                    case "kN":
                        unitStr += "06";
                        break;
                    case "t":
                        unitStr += "07";
                        break;
                    case "mV/V":
                        unitStr += "08";
                        break;
                    default:
                        unitStr += "08";
                        break;
                }
            }
            string channelStr;
            if (Channels.Count < channel.Count)
            {
                throw new ArgumentException("Invalid Channel");
            }
            // Two channels always use "50", whatever their order in the list. For example, {0,1}
            // with units {"lb","kN"} sends "@001V5000061".
            if (channel.Count == 2) channelStr = "50";
            else if (channel[0] == 0 || channel == null)
            {
                channelStr = "00";
            }
            else if (channel[0] == 1)
            {
                channelStr = "03";
            }
            else
            {
                Logger.Trace("Invalid Channel");
                throw new ArgumentException("Invalid Channel");
            }
            string command = "@001V" + channelStr + unitStr + "1";
            try
            {
                // Reopens the port if it has been closed.
                if (!Port.IsOpen)
                {
                    Port.Open();
                }

                Port.WriteLine(command);
                var response = Port.ReadLine();
                // Takes the signed number after "Load", a letter and spaces. For example, "Load A
                // -12.5" yields -12.5.
                var matches = Regex.Matches(response, $@"(?<=Load\s\w\s+)([-]?\d*\.?\d+)");
                var values = matches.ToList().Select(x => Convert.ToDouble(x.ToString(), CultureInfo.InvariantCulture)).ToList();
                // A wrong count is raised as TimeoutException, so it is wrapped in IOException
                // like a real timeout.
                if (values.Count == 0 || values.Count != channel.Count)
                {
                    throw new TimeoutException("Invalid Response");
                }

                return values;
            }
            catch (TimeoutException te)
            {
                throw new IOException("4215 Reading Failed: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                throw new IOException("4215 Reading Failed: " + ioe.Message);
            }
        }
    }
}

/*
 * Lists the sensor serial numbers the meter reports. It sends "@001SV" with a 200 ms read timeout,
 * then reads up to 100 lines. From each line it keeps the digits that follow "S/N ".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HardwareMessageHandlers;
using NLog;

namespace Meters
{
    public partial class M4215 : IMeters, IDisposable
    {
        public List<string> GetSerialNumbers()
        {
            return MessageHandler.AddTaskToQueueAndRun(new Task<List<string>>(() => GetSerialNumbersInternal()));
        }
        private List<string> GetSerialNumbersInternal()
        {
            var sns = new List<string>();
            string serialString;
            try
            {
                int i = 0;
                // This timeout stays set on the port after the method returns.
                Port.ReadTimeout = 200;

                Port.WriteLine("@001SV");
                // Lines without "S/N " give an empty match and are skipped. A read timeout before
                // the 100th line is thrown as IOException, and the numbers gathered so far are not
                // returned.
                while (i < 100)
                {
                    serialString = Port.ReadLine();
                    serialString = Regex.Match(serialString, @"(?<=S/N )\d+").ToString();

                    if (serialString != "")
                    {
                        sns.Add(serialString);
                        serialString = "";
                    }

                    i++;
                }
            }
            catch (TimeoutException te)
            {
                throw new IOException("Get Serial Numbers Failed: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                throw new IOException("Get Serial Numbers Failed: " + ioe.Message);
            }
            return sns;
        }
    }
}

/*
 * Drives a HADI meter over a serial line as an IMeters implementation. The constructor sends 'RS'
 * on each available port at up to five baud rates and keeps the first port whose reply begins with
 * 'S:', taking the rest of that reply as the serial number. Reads, tares and closes are wrapped in
 * tasks handed to a HardwareMessageHandler, and its FatalError is raised again from this object.
 * Readings are returned exactly as the meter reports them, with no local tare or scaling. Taring
 * happens on the meter itself, through a command sequence that ends by storing the meter's
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using NLog;
using VCOMHelpers;
using HardwareMessageHandlers;
using GeneralEventArg;
using System.Threading.Tasks;
using System.Threading;

namespace Meters
{
    // HADI
    public class HADI : IMeters, IDisposable
    {
        // Name used in MeterSelectionForm
        public static string _Name { get; } = "HADI";
        public string Name { get { return _Name; } }
        public string ConnectionName { get; private set; }

        // Logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // For multiple instances
        private static int[] BaudRates = new int[] { 9600, 19200, 38400, 57600, 115200 };
        public string SerialNumber { get; set; } = null; // Serial number gets auto populated in constructor

        // Serial Port Information
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        /// <summary>
        /// Two stop bits and a carriage-return terminator; the single 500 ms timeout covers both
        /// discovery and normal reads.
        /// </summary>
        private StopBits StopBits = StopBits.Two;
        private string EolChar = "\r";
        private int Timeout = 500; // ms
        private SerialPort Port = null;

        // meter responses to serial queries commands
        private string HelloCommand = "RS";
        /// <summary>
        /// A reply starting with this prefix identifies the meter, and everything after it is taken
        /// as the serial number.
        /// </summary>
        private string HelloResponse = "S:";

        public List<string> PossibleCals { get; private set; } = new List<string>();
        public List<string> PossibleUnits { get; private set; } = new List<string>(TempUnits);
        public List<int> Channels { get; private set; } = new List<int> { 0 };


        // This meter's reading accuracy
        public double Readability { get; set; } = 0.00001;

        private HardwareMessageHandler MessageHandler;

        private static string[] TempUnits = new string[] { "mV/V" };

        public event EventHandler<GeneralEventArgs> FatalError;

        /// <summary>
        /// Throws IOException when no port answers 'RS' with the expected prefix; on success Port,
        /// ConnectionName, SerialNumber and MessageHandler are set.
        /// </summary>
        public HADI(string connection = null)
        {
            var ports = VCOMHelper.GetAvailPorts();
            if (connection != null)
            {
                // Moves a port whose name ends with the requested connection to the front so it is
                // probed first; if several names match, the last match ends up first.
                for (int i = 0; i < ports.Count; i++)
                {
                    if (ports[i].PortName.EndsWith(connection))
                    {
                        SerialPort Temp = ports[i];
                        ports[i] = ports[0];
                        ports[0] = Temp;
                    }
                }
            }
            foreach (var port in ports)
            {
                try
                {
                    port.DataBits = DataBits;
                    port.Parity = Parity;
                    port.StopBits = StopBits;
                    port.NewLine = EolChar;
                    port.ReadTimeout = Timeout;
                    // Only ReadTimeout is set here; writes keep the port's default timeout.
                    port.Open();

                    // Tries the rates from 9600 up to 115200 in order on the same open port and
                    // stops at the first rate that gets a matching reply.
                    foreach (int baud in BaudRates)
                    {
                        port.DiscardOutBuffer();
                        port.DiscardInBuffer();
                        string resp = "";

                        port.BaudRate = baud;
                        Logger.Trace("WRITING AT " + port.BaudRate.ToString() + ": " + HelloCommand);
                        try
                        {
                            port.WriteLine(HelloCommand);
                            resp = port.ReadLine();
                            Logger.Trace("RESPONSE ON " + port.PortName + ", BAUD RATE " + port.BaudRate.ToString() + ": " + resp);
                        }
                        catch (TimeoutException)
                        {
                            Logger.Trace("NO RESPONSE");
                        }

                        if (resp.StartsWith(HelloResponse))
                        {
                            try
                            {
                                // For a reply of 'S:12345' this keeps '12345'.
                                SerialNumber = resp.Substring(2, resp.Length - 2); // get rid of "S:"
                            }
                            catch (NullReferenceException)
                            {
                                Logger.Trace("INVALID SERIAL NUMBER");
                            }

                            Port = port;

                            Logger.Trace(Name + " DISCOVERED");

                            // Drops bytes left from the probe, so the first reading does not pick
                            // them up.
                            Port.DiscardInBuffer();
                            ConnectionName = Port.PortName;

                            // The handler is created only after discovery succeeds; nothing is
                            // sent through it during construction.
                            MessageHandler = new HardwareMessageHandler(Name);
                            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
                            return;
                        }
                    }
                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();


                    // A port that matched at no baud rate is disposed before the next one is
                    // tried.
                    if (Port == null)
                    {
                        port.Dispose();
                    }
                }
                catch (TimeoutException)
                {
                    // We'll just try the next port
                }
                catch (UnauthorizedAccessException) { } // in use by another program
            }
            if (Port == null)
            {
                throw new IOException("Couldn't Find M4215");
            }
            ConnectionName = Port.PortName;
        }


        /// <summary>
        /// Is the serial port open
        /// </summary>
        /// <returns>True if open, False otherwise</returns>
        public bool IsConnectionOpen()
        {
            return Port.IsOpen;
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        public void ClosePort()
        {
            // Queued through the message handler rather than closing the port directly.
            MessageHandler.AddTaskToQueueAndRun(new Task(() => ClosePortInternal()));
        }

        public async Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channel = null)
        {
            // Task.Run keeps the caller's thread free while the handler runs the queued read.
            return await Task.Run(() => MessageHandler.AddTaskToQueueAndRun(new Task<List<double>>(() => ReadNetValueInternal()))); 
        }

        /// <summary>
        /// Limit switches are not configured on this meter; the call returns without effect.
        /// </summary>
        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            return;
        }

        /// <summary>
        /// No sensor memory on this meter
        /// </summary>
        public List<string> GetSerialNumbers()
        {
            return new List<string>();
        }

        /// <summary>
        /// No cal on this meter
        /// </summary>
        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            throw new NotSupportedException("Cannot write cal on HADI");
        }

        /// <summary>
        /// Close serial port and release the message handler
        /// </summary>
        public void Dispose()
        {
            if (Port == null)
            {
                return; // no connection
            }
            if (Port.IsOpen == true)
            {
                ClosePort();
            }
            MessageHandler.Dispose();
        }
        public void Tare(int? channel = null)
        {
            // Queued through the message handler like the other port operations.
            MessageHandler.AddTaskToQueueAndRun(new Task(() => TareInternal()));
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        private void ClosePortInternal()
        {
            try
            {
                Port.Close();
            }
            catch(InvalidOperationException e)
            {
                // Close failures are rethrown as IOException, the exception type the other
                // operations use for serial errors.
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Sends the give serial command, reads the response back
        /// and returns float value.
        /// </summary>
        /// <returns>Net value in the units that we left previously selected</returns>
        private List<double> ReadNetValueInternal()
        {
            string Command = "GN";
            try
            {
                // Reopens a port that ClosePort closed, so a read after closing reconnects.
                if (!Port.IsOpen)
                {
                    Port.Open();
                }

                Port.WriteLine(Command);
                string Response = Port.ReadLine();
                // Takes the first run of an optional minus sign, digits and a decimal point, so
                // prompt text before '-12.345' is skipped and '-12.345' remains; a leading '+' is
                // not kept.
                string WithoutPrompt = Regex.Match(Response, @"[-]?\d*\.*\d+").ToString();
                // The invariant culture keeps '.' as the decimal point; an empty match throws
                // FormatException, which is reported as IOException below.
                double NetValue = Convert.ToDouble(WithoutPrompt, CultureInfo.InvariantCulture);

                // Returned unchanged, because any tare is applied by the meter after TareInternal.
                return new List<double> { NetValue };
            }
            catch (TimeoutException e)
            {
                throw new IOException("HADI Reading Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("HADI Reading Failed: " + e.Message);
            }
            catch (FormatException e)
            {
                throw new IOException("HADI Reading Failed: " + e.Message);
            }
            
        }

        /// <summary>
        /// Uses SZ to tare net value.
        /// </summary>
        private void TareInternal()
        {
            try
            {
                // Get prompt
                string Command = "CE"; // aka Read/Set Error Checking (request prompt)
                // Sends CE and keeps the digit run that follows word characters in the reply; that
                // value is then appended to the CE and SZ commands below.
                string Prompt = Regex.Match(MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, Command, "HADI", Logger), @"(?<=\w+0*)(\d+)").ToString();

                // Turn off error checking
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "CE " + Prompt, "HADI", Logger);
                // Each command in the sequence is followed by a 20 ms pause before the next one is
                // sent.
                Thread.Sleep(20);

                // Tare
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "SZ " + Prompt, "HADI", Logger);
                Thread.Sleep(20);

                // Turn on error checking
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "CE " + Prompt, "HADI", Logger);
                Thread.Sleep(20);

                // Save all settings
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "CS", "HADI", Logger); // aka Store Settings to EEPROM
                Thread.Sleep(20);

                // Consumes one more line after the CS exchange; if none arrives within the
                // timeout, the TimeoutException is reported as a tare failure.
                Port.ReadLine();

            }
            catch (TimeoutException e)
            {
                throw new IOException("HADI Tare Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                // Timeouts and port-state errors both surface as IOException carrying the
                // tare-failed prefix.
                throw new IOException("HADI Tare Failed: " + e.Message);
            }
        }

        /// <summary>
        /// No settings from this meter used.
        /// </summary>
        public void SetSettingsForRun()
        {
            return;
        }

        /// <summary>
        /// No settings from this meter used.
        /// </summary>
        public void RestoreSettings()
        {
            return;
        }
    }
}

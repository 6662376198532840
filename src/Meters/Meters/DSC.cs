/*
 * Finds a meter on a serial port and then reads and tares it. The constructor scans every
 * available port, trying each baud rate in turn with a query command, until a reply starting with
 * "+" arrives. That port stays open and becomes the shared Port, and a HardwareMessageHandler is
 * created for it. Public reads, tares and closing are wrapped in tasks and handed to that handler,
 * while the private Internal methods do the actual serial exchange. The handler's fatal errors are
 * re-raised through this class's FatalError event. Port and MessageHandler are assigned only in
 * the constructor, on the port that answered.
 */
using GeneralEventArg;
using HardwareMessageHandlers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VCOMHelpers;
using System.IO;

using NLog;

namespace Meters
{
    public class DSC : IMeters
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static string _Name { get; } = "DSC";
        /// <summary>
        /// Each port is probed at these rates in ascending order. With the 500 ms read timeout, a
        /// port that never answers costs about ten timeouts, roughly five seconds, before the next
        /// port is tried.
        /// </summary>
        private static int[] BaudRates = { 2400, 4800, 9600, 19200, 38400, 57600, 76800, 115200, 230400, 460800 };
        /// <summary>
        /// Readings are reported only in this single unit, so it makes up the whole PossibleUnits
        /// list.
        /// </summary>
        private static string[] TempUnits = { "mV/V" };

        private HardwareMessageHandler MessageHandler;
        public event EventHandler<GeneralEventArgs> FatalError;
        public string SerialNumber { get; set; }
        public string Name
        {
            get { return _Name; }
        }
        public string ConnectionName
        {
            get; private set;
        }
        public List<string> PossibleCals { get; private set; } = new List<string>();

        public List<string> PossibleUnits { get; private set; } = new List<string>(TempUnits);
        public double Readability { get; set; } = 0.00001;
        /// <summary>
        /// Only channel 0 exists; the channel arguments of reading and taring are not consulted.
        /// </summary>
        public List<int> Channels { get; private set; } = new List<int>() { 0 };
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        private StopBits StopBits = StopBits.One;
        /// <summary>
        /// These settings are applied to every probed port: each WriteLine appends a carriage
        /// return, and each ReadLine waits up to 500 ms for one before throwing TimeoutException.
        /// </summary>
        private string EolChar = "\r";
        private int Timeout = 500;


        private SerialPort Port = null;
        /// <summary>
        /// This probe query is sent at each baud rate, and any reply whose first character is
        /// HelloResponse marks the meter as found.
        /// </summary>
        private string HelloCommand = "!001:SERH?",
            HelloResponse = "+";

        public DSC(string connection = null)
        {
            var ports = VCOMHelper.GetAvailPorts(); //Gets all the ports on the system
            if (connection != null)
            {
                // Moves the port whose name ends with the requested connection to the front so it
                // is probed first. If several ports match, each later match swaps again, so the
                // last match ends up first and the displaced first port takes its place.
                for (int i = 0; i < ports.Count; i++)
                {
                    if (ports[i].PortName.EndsWith(connection))
                    {
                        var temp = ports[i];
                        ports[i] = ports[0];
                        ports[0] = temp;
                    }
                }
            }
            foreach (SerialPort sp in ports)
            {
                try
                {
                    sp.DataBits = DataBits;
                    sp.Parity = Parity;
                    sp.StopBits = StopBits;
                    sp.NewLine = EolChar;
                    sp.ReadTimeout = Timeout;
                    // The port is opened once, and the baud rate is switched while it stays open.
                    sp.Open();                                   //Open com port

                    foreach (int baud in BaudRates)
                    {
                        // Clears bytes left over from the previous baud rate so a garbled partial
                        // reply is not read as this attempt's answer.
                        sp.DiscardOutBuffer();
                        sp.DiscardInBuffer();
                        string response = "";
                        sp.BaudRate = baud;
                        Logger.Trace("WRITING AT " + sp.BaudRate + ": " + HelloCommand);
                        try
                        {
                            sp.WriteLine(HelloCommand);
                            response = sp.ReadLine(); // Gets the serial command response
                            Logger.Trace("RESPONSE ON " + sp.PortName + ", BAUD RATE " + sp.BaudRate + ": " + response);
                        }
                        catch (TimeoutException)
                        {
                            // A silent rate leaves response empty, which fails the StartsWith
                            // check below and moves on to the next rate.
                            Logger.Trace("NO RESPONSE");
                        }

                        if (response.StartsWith(HelloResponse)) //If the response checks out, return ID
                        {
                            try
                            {
                                // Keeps everything from the third character on. A reply of just
                                // "+" makes the range throw ArgumentOutOfRangeException, which is
                                // only logged, and the port is still accepted.
                                SerialNumber = response[2..];
                            }
                            catch (Exception e) when (e is NullReferenceException || e is ArgumentOutOfRangeException)
                            {
                                Logger.Trace("INVALID SERIAL NUMBER");
                            }
                            Port = sp;
                            Logger.Trace($"{Name} DISCOVERED");
                            // Drops anything the meter sent after its reply so the first real read
                            // starts from an empty buffer.
                            Port.DiscardInBuffer();
                            ConnectionName = Port.PortName;
                            MessageHandler = new HardwareMessageHandler(Name);
                            // Forwards the handler's fatal errors to subscribers of this meter's
                            // event, keeping the original sender.
                            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
                            // The port is left open and becomes the meter's connection.
                            return;
                        }
                    }
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    // A port that gave no valid reply at any rate is released so other code can
                    // open it.
                    if (Port == null)
                    {
                        sp.Dispose();
                    }
                }
                catch (TimeoutException)
                {

                }
                catch (UnauthorizedAccessException) { } // in use by another program
            }

            if (Port == null)
            {
                throw new System.IO.IOException("Couldn't Find M4215");
            }
            ConnectionName = Port.PortName;
        }

        public bool IsConnectionOpen() => Port.IsOpen;
        public void ClosePort() => MessageHandler.AddTaskToQueueAndRun(new Task(() => ClosePortInternal()));

        public bool WriteCal(string calType, string serialStr, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            throw new NotImplementedException();
        }

        public List<string> GetSerialNumbers()
        {
            throw new NotImplementedException();
        }

        public async Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channel = null)
        {
            // Units and channel are ignored, and the result is a single reading. The read runs as
            // a task on the message handler, and Task.Run moves the queueing call off the caller's
            // thread.
            return await Task.Run(() => MessageHandler.AddTaskToQueueAndRun(new Task<List<double>>(() => ReadNetValueInternal())));
        }

        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            // There is nothing to release when no port was ever assigned.
            if (Port == null) return;

            if (Port.IsOpen)
            {
                // Closing is queued on the handler before the handler itself is disposed.
                ClosePort();
            }
            MessageHandler.Dispose();
        }

        public void Tare(int? channel = null)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => TareInternal()));
        }

        private void ClosePortInternal()
        {
            try
            {
                Port.Close();
            }
            catch (InvalidOperationException e) { throw new IOException(e.Message); }
            return;
        }

        private List<double> ReadNetValueInternal()
        {
            string command = "!001:SYS?";
            // Timeouts, a closed port and unparsable replies all reach callers as an IOException.
            try
            {
                // Reopens a port that was closed, for example by ClosePort, so a read after
                // closing still works.
                if (!Port.IsOpen)
                {
                    Port.Open();
                }
                Port.WriteLine(command);

                string response = Port.ReadLine();
                // For "-0.01234 mV/V" the match is "-0.01234". A leading "+" is not part of the
                // match, so "+0.5" yields "0.5". If nothing matches, the string is empty and the
                // conversion below throws FormatException.
                string number = Regex.Match(response, @"[-]?\d*\.*\d+").ToString(); // Returns the first number in the string including decimal
                Logger.Trace($"DSC Regex value: {response}");

                // Invariant culture keeps the dot as the decimal separator whatever the machine's
                // regional settings are.
                double valueFromString = Convert.ToDouble(number, CultureInfo.InvariantCulture);
                return new List<double>() { valueFromString };

            }
            catch (TimeoutException e) { throw new System.IO.IOException("DSC Reading Failed: " + e.Message); }
            catch (InvalidOperationException e) { throw new System.IO.IOException("DSC Reading Failed: " + e.Message); }
            catch (FormatException e) { throw new System.IO.IOException("DSC Reading Failed: " + e.Message); }
        }

        private void TareInternal()
        {
            try
            {
                var command = "!001:SRAW?";
                var resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, "DSC", Logger);
                // The raw reading must parse as a number before it is reused; otherwise the tare
                // is abandoned with an IOException and nothing is written.
                if (!double.TryParse(resp, CultureInfo.InvariantCulture, out _))
                {
                    throw new System.IO.IOException("DSC TARE ERROR");
                }

                // The reply text itself, not a reformatted double, is sent back as the new zero,
                // so its exact digits are kept.
                command = "!001:SZ=" + resp;
                Port.WriteLine(command);
                // The acknowledgement is read and discarded so it does not sit in the buffer ahead
                // of the next reply.
                Port.ReadLine();
            }
            catch (TimeoutException e) { throw new System.IO.IOException("DSC Tare Failed: " + e.Message); }
            catch (InvalidOperationException e) { throw new System.IO.IOException("DSC Tare Failed: " + e.Message); }
        }

        public void SetSettingsForRun()
        {
            throw new NotImplementedException();
        }
        public void RestoreSettings()
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Finds the meter on one of the available serial ports and holds its connection state. The
 * constructor tries each candidate port at each baud rate with a hello command. When it gets a
 * matching reply, it keeps that port and reads the serial number. It then sets Channels from the
 * "@001?" reply, creates the message handler and reads the current display settings. The public
 * wrappers queue their internal methods on that handler. Dispose restores settings and closes the
 * port while the handler is still alive, then disposes it.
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
        public static string _Name { get; } = "M4215";

        public string SerialNumber { get; set; }
        private HardwareMessageHandler MessageHandler;


        #region Serial Port Stuff

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tried in this order on every port.
        /// </summary>
        private static int[] BaudRates = new int[] { 9600, 19200 };
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        private StopBits StopBits = StopBits.One;
        private string EolChar = "\r";
        /// <summary>
        /// Milliseconds. It is the read timeout during discovery, and CancelCal restores it.
        /// </summary>
        private int Timeout = 500;
        private SerialPort Port = null;

        #endregion Serial Port Stuff

        #region Settings

        /// <summary>
        /// Each run value sits next to a Previous value that GetPreviousSettings reads from the
        /// meter. Settings are written only where the two differ.
        /// </summary>
        private int NumOfDigits = 5;
        private int PreviousNumOfDigits = 5;
        private int FilterType = 1;
        private int PreviousFilterType = 1;
        private int FilterLevel = 1;
        private int PreviousFilterLevel = 1;
        private int CountsBy = 0;
        private int PreviousCountsBy = 0;
        /// <summary>
        /// Pairs of (code, count-by step). ExtractCountBy looks up the step to get the code, and
        /// SetCountBy looks up the code to get the step.
        /// </summary>
        private List<(int, int)> CountByCodes =
            new() { (0, 1), (1, 2), (2, 5), (3, 10), (4, 20) };



        #endregion Settings

        public event EventHandler<GeneralEventArg.GeneralEventArgs> FatalError;

        public string Name
        {
            get
            {
                return _Name;
            }
        }
        public string ConnectionName { get; private set; }


        private static string[] TempUnits = new string[] { "mV/V", "lb", "kg", "N", "PSI", "MPa", "Klb", "kN", "t" };
        private static string[] TempCals = new string[] { "ONE POINT", "FIVE POINTS", "TEN POINTS" };

        public List<string> PossibleCals { get; private set; } = new List<string>(TempCals);

        public List<string> PossibleUnits { get; private set; } = new List<string>(TempUnits);


        public bool StandardCapable { get; } = true;


        public double Readability { get; set; } = 0.00001;


        public List<int> Channels { get; private set; } = new List<int>();
        private string HelloCommand = "@001H";
        private string HelloResponse = "@ 001 SYREVIA";
        public M4215(string connection = null)
        {
            // A matching port name is swapped to the front so it is tried first. Matching is by
            // suffix, and if several names match, the last one found ends up first.
            var candidatePorts = VCOMHelpers.VCOMHelper.GetAvailPorts();
            if (connection != null)
            {
                for (int i = 0; i < candidatePorts.Count; i++)
                {
                    if (candidatePorts[i].PortName.EndsWith(connection))
                    {
                        var temp = candidatePorts[i];
                        candidatePorts[i] = candidatePorts[0];
                        candidatePorts[0] = temp;
                    }
                }
            }
            foreach (var com in candidatePorts)
            {
                try
                {
                    com.DataBits = DataBits;
                    com.Parity = Parity;
                    com.StopBits = StopBits;
                    com.NewLine = EolChar;
                    com.ReadTimeout = Timeout;
                    // A port held by another program throws UnauthorizedAccessException here, and
                    // the loop moves on to the next port.
                    com.Open();
                    com.DiscardOutBuffer();
                    com.DiscardInBuffer();

                    foreach (var baudRate in BaudRates)
                    {
                        string response = "";
                        com.BaudRate = baudRate;
                        Logger.Trace("WRITING AT " + com.BaudRate.ToString() + ": " + HelloCommand);

                        try
                        {
                            com.WriteLine(HelloCommand);
                            response = com.ReadLine();
                            Logger.Trace("RESPONSE ON " + com.PortName + ", BAUD RATE " + com.BaudRate.ToString() + ": " + response);
                        }
                        catch (TimeoutException)
                        {
                            Logger.Trace("NO RESPONSE");
                        }
                        // Case-insensitive prefix match on the hello reply. Any other reply moves
                        // on to the next baud rate.
                        if (response.StartsWith(HelloResponse, StringComparison.CurrentCultureIgnoreCase))
                        {
                            try
                            {
                                // Takes the word characters after "Serial #". If they are absent,
                                // the match is empty and SerialNumber becomes an empty string.
                                SerialNumber = Regex.Match(response, @"(?<=Serial #\s+)\w+").ToString();
                            }
                            catch (NullReferenceException)
                            {
                                Logger.Trace("INVALID SERIAL NUMBER");
                            }

                            Port = com;
                            Logger.Trace(Name + " DISCOVERED");
                            var queryCommand = "@001?";
                            Port.WriteLine(queryCommand);

                            // Check for number of channels

                            try
                            {
                                // The first line is skipped. The second line ending in "Load B   "
                                // marks a meter with two channels.
                                response = Port.ReadLine();
                                response = Port.ReadLine();
                                if (response.EndsWith("Load B   "))
                                {
                                    Channels.Clear();
                                    Channels.Add(0);
                                    Channels.Add(1);
                                }
                                else
                                {
                                    Channels.Clear();
                                    Channels.Add(0);
                                }


                                // Drains the rest of the query reply. A timeout ends this early,
                                // and the finally block clears whatever remains.
                                for (int i = 0; i < 99; i++)
                                {
                                    Port.ReadLine();
                                }
                            }
                            catch (TimeoutException)
                            {
                            }
                            finally
                            {
                                Port.DiscardInBuffer();
                            }
                            ConnectionName = Port.PortName;

                            MessageHandler = new HardwareMessageHandler(Name);
                            // Forwards the handler's fatal errors as this meter's FatalError
                            // event.
                            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
                            try
                            {
                                // If the settings cannot be read, or the filter window is on, the
                                // port is closed, the handler is disposed and the constructor
                                // fails.
                                GetPreviousSettings();
                            }
                            catch (Exception e) when (e is IOException || e is ApplicationException)
                            {
                                Port.Close();
                                MessageHandler.Dispose();
                                throw;
                            }
                            return;
                        }
                    }

                    com.DiscardOutBuffer();
                    com.DiscardInBuffer();
                    if (Port == null)
                    {
                        com.Dispose();
                    }

                }
                catch (TimeoutException) { continue; }
                catch (UnauthorizedAccessException) { continue; } // in use by another program

            }
            // No port gave the hello reply at any baud rate.
            if (Port == null)
            {
                throw new IOException("Couldn't Find M4215");
            }
            ConnectionName = Port.PortName;
        }
        public bool IsConnectionOpen()
        {
            return Port.IsOpen;
        }
        public void ClosePort()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => ClosePortInternal()));
        }
        public void SetSettingsForRun()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetSettingsForRunInternal()));
        }
        public void RestoreSettings()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => RestoreSettingsInternal()));
        }
        /// <summary>
        /// Restores settings and closes the port only while it is open. The handler is disposed
        /// whenever a port was found.
        /// </summary>
        public void Dispose()
        {
            if (Port != null)
            {
                if (Port.IsOpen)
                {
                    RestoreSettings();
                    ClosePort();
                }
                MessageHandler.Dispose();
            }
        }
        private void ClosePortInternal()
        {
            try
            {
                // Closing is wrapped so callers see IOException, as with the other port errors.
                Port.Close();
            }
            catch (InvalidOperationException e)
            {
                throw new IOException(e.Message);
            }
        }
    }
}

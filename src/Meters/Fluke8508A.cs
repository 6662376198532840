/*
 * Drives a Fluke 8508A over a serial line as one of the IMeters implementations. The constructor
 * sends an identification query on each available port and keeps the first port whose reply starts
 * with the expected maker and model. It can then also configure the meter for millivolt readings.
 * Public read, tare and close calls wrap their private counterparts in tasks handed to a
 * HardwareMessageHandler, and the handler's FatalError is raised again from this object. Each
 * reading subtracts a locally stored tare, divides by the divisor given to the constructor and, in
 * millivolt mode, is multiplied by 1000.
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
    // Fluke 8508A
    public class Fluke_8508A: IMeters, IDisposable
    {
        // Name used in MeterSelectionForm
        public static string _Name { get; } = "Fluke 8508A";
        public string Name { get { return _Name; } }
        public string ConnectionName { get; private set; }

        // Logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // For multiple instances
        private static int[] BaudRates = new int[] { 19200 };
        public string SerialNumber { get; set; } = null; // Serial number gets auto populated in constructor

        /// <summary>
        /// Set once in the constructor after discovery succeeds; the constructor rejects 0, so the
        /// division in ReadNetValueInternal never divides by zero.
        /// </summary>
        private double Divisor;

        // Serial Port Information
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        private StopBits StopBits = StopBits.One;
        /// <summary>
        /// Commands end with a newline and ReadLine waits for one; the 4000 ms timeout covers
        /// normal traffic, while discovery shortens reads to 500 ms.
        /// </summary>
        private string EolChar = "\n";
        private int Timeout = 4000; // ms
        private SerialPort Port = null;

        // meter responses to serial queries commands
        private string HelloCommand = "*IDN?";
        /// <summary>
        /// Discovery checks that the reassembled identification reply begins with exactly these
        /// characters, case included.
        /// </summary>
        private string HelloResponse = "Fluke,8508A";

        public List<string> PossibleCals { get; private set; } = new List<string>();
        /// <summary>
        /// The list is copied from TempUnits, which is declared further down; static initializers
        /// run before any instance initializer, so the array already exists here.
        /// </summary>
        public List<string> PossibleUnits { get; private set; } = new List<string>(TempUnits);
        public List<int> Channels { get; private set; } = new List<int> { 0 };


        // This meter's reading accuracy
        public double Readability { get; set; } = 0.00001;

        private HardwareMessageHandler MessageHandler;

        private static string[] TempUnits = new string[] { "mV/V" };
        /// <summary>
        /// Raw reading captured by TareInternal; it is subtracted before the divisor and mV
        /// scaling, so it is in the meter's raw units, not the scaled output.
        /// </summary>
        public double TareValue = 0.0;
        /// <summary>
        /// Latest raw reading, overwritten by every ReadNetValueInternal call; TareInternal copies
        /// it into TareValue.
        /// </summary>
        public double GrossValue = 0.0;

        /// <summary>
        /// Set only after SetToReadMV succeeds; when true, every reading is multiplied by 1000.
        /// </summary>
        private bool ReadingMV = false;

        public event EventHandler<GeneralEventArgs> FatalError;

        /// <summary>
        /// Throws IOException when the divisor is 0, when no port gives the expected reply, or when
        /// the millivolt setup fails; on success Port, ConnectionName, SerialNumber and
        /// MessageHandler are all set.
        /// </summary>
        public Fluke_8508A(bool setToReadMV, double divisor, string connection = null)
        {
            Logger.Trace($"divisor input: {divisor}");
            if (divisor == 0.0)
                throw new IOException("Divisor can not be 0");

            var ports = VCOMHelper.GetAvailPorts();
            if (connection != null)
            {
                // Moves a port whose name ends with the requested connection to the front, so it
                // is probed first; if several names match, the last match ends up first, and the
                // other ports are still probed afterwards.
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
                    // Framing and timeouts are applied before Open; the baud rate is set
                    // separately for each attempt below.
                    port.DataBits = DataBits;
                    port.Parity = Parity;
                    port.StopBits = StopBits;
                    port.NewLine = EolChar;
                    port.ReadTimeout = Timeout;
                    port.WriteTimeout = Timeout;
                    port.Open();

                    foreach (int baud in BaudRates)
                    {
                        port.DiscardOutBuffer();
                        port.DiscardInBuffer();
                        string resp = "";

                        port.BaudRate = baud;

                        // Shortened for the identification probe so that a silent port fails
                        // quickly; the finally block restores the normal timeout whether or not a
                        // reply came.
                        port.ReadTimeout = 500; // this meter is fast
                        Logger.Trace("WRITING AT " + port.BaudRate.ToString() + ": " + HelloCommand);
                        try
                        {
                            port.WriteLine(HelloCommand);

                            // Reads three comma-terminated fields and adds each comma back, so a
                            // reply such as 'Fluke,8508A,123,...' becomes 'Fluke,8508A,123,'; a
                            // timeout on any field leaves a partial string that fails the check
                            // below.
                            resp += port.ReadTo(",") + ",";
                            resp += port.ReadTo(",") + ",";
                            resp += port.ReadTo(",") + ",";

                            Logger.Trace("RESPONSE ON " + port.PortName + ", BAUD RATE " + port.BaudRate.ToString() + ": " + resp);
                        }
                        catch (TimeoutException)
                        {
                            Logger.Trace("NO RESPONSE");
                        }
                        finally
                        {
                            port.ReadTimeout = Timeout;
                        }


                        if (resp.StartsWith(HelloResponse))
                        {
                            try
                            {
                                // Third field of the reassembled reply; in the example above this
                                // gives '123'.
                                SerialNumber = resp.Split(',')[2];
                            }
                            catch (NullReferenceException)
                            {
                                Logger.Trace("INVALID SERIAL NUMBER");
                            }

                            Port = port;

                            Logger.Trace(Name + " DISCOVERED");

                            MessageHandler = new HardwareMessageHandler(Name);
                            // Errors reported by the handler reach subscribers of this meter's
                            // FatalError with the handler's original sender.
                            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);

                            // A failure here disposes the port and the handler and rethrows, so
                            // the constructor fails rather than returning a meter in an unknown
                            // mode.
                            if (setToReadMV == true)
                            {
                                try
                                {
                                    SetToReadMV();
                                    ReadingMV = true;
                                }
                                catch(IOException)
                                {
                                    Port.Dispose();
                                    Port = null;
                                    Logger.Trace("mV set failed");
                                    MessageHandler.Dispose();
                                    throw;
                                }
                            }

                            Logger.Trace($"divisor: {divisor}");
                            Divisor = divisor;


                            Logger.Trace($"Divisor: {Divisor}");

                            // Drops bytes left over from the probe or the setup, so the first
                            // reading does not pick them up.
                            Port.DiscardInBuffer();
                            ConnectionName = Port.PortName;
                            return;
                        }
                    }
                    // Reached when no baud rate produced the expected reply; such a port is then
                    // disposed before the next one is tried.
                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();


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
            // Every port was tried without a matching reply.
            if (Port == null)
            {
                throw new IOException("Couldn't Find 8508A");
            }
        }


        /// <summary>
        /// Is the serial port open
        /// </summary>
        /// <returns>True if open, False otherwise</returns>
        public bool IsConnectionOpen()
        {
            return Port.IsOpen;
        }

        public void ClosePort()
        {
            // Closing goes through the message handler queue like reads and tares, rather than
            // calling Port.Close directly.
            MessageHandler.AddTaskToQueueAndRun(new Task(() => ClosePortInternal()));
        }

        public async Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channel = null)
        {
            // Task.Run keeps the caller's thread free while the handler runs the queued read; the
            // result is the one-element list from ReadNetValueInternal.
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
            throw new NotSupportedException("Cannot write cal on 8508A");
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
            // The handler is disposed after the close has been queued through it.
            MessageHandler.Dispose();
        }
        public void Tare(int? channel = null)
        {
            // Queued through the message handler like every other port operation.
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
        ///
        private List<double> ReadNetValueInternal()
        {
            string Command = "X?";
            try
            {
                // Reopens a port that ClosePort closed, so a read after closing reconnects.
                if (!Port.IsOpen)
                {
                    Port.Open();
                }

                Port.WriteLine(Command);
                string Response = Port.ReadLine();
                // Extracts a signed number with a signed exponent from the reply line, for example
                // '+1.234567E-03'.
                string WithoutPrompt = Regex.Match(Response, @"([+-]\d+?\.?\d+?E?[+-]\d+)").ToString();

                // NumberStyles.Any with the invariant culture accepts the exponent and a '.'
                // decimal point whatever the system locale; an empty match throws FormatException,
                // which is reported as IOException below.
                GrossValue = double.Parse(WithoutPrompt, NumberStyles.Any, CultureInfo.InvariantCulture);

                double PostTare = GrossValue - TareValue;

                // Worked example: gross 0.001234567 minus tare 0.000234567 gives 0.001; a divisor
                // of 2 gives 0.0005; millivolt mode then gives 0.5.
                PostTare /= Divisor;

                if (ReadingMV == true)
                    PostTare *= 1000.0;

                return new List<double> { PostTare };
            }
            catch (TimeoutException e)
            {
                // Timeouts, port-state errors and parse failures all surface as IOException
                // carrying the reading-failed prefix.
                throw new IOException("8508A Reading Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("8508A Reading Failed: " + e.Message);
            }
            catch (FormatException e)
            {
                throw new IOException("8508A Reading Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Stores the current gross value as the tare value.
        /// </summary>
        ///
        private void TareInternal()
        {
            try
            {
                // Discarding buffered bytes first means the tare comes from a fresh reply, not a
                // line still waiting in the buffer.
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                ReadNetValueInternal();
                // Stores the raw reading, so later readings subtract it before the divisor and the
                // mV scaling.
                TareValue = GrossValue;
            }
            catch(TimeoutException e)
            {
                throw new IOException("8508A Tare Failed: " + e.Message);
            }
            catch(InvalidOperationException e)
            {
                throw new IOException("8508A Tare Failed: " + e.Message);
            }
        }

        public void SetSettingsForRun()
        {
            return;
        }

        public void RestoreSettings()
        {
            return;
        }

        private void SetToReadMV()
        {
            try
            {
                if (!Port.IsOpen)
                {
                    Port.Open();
                }
                string Command = "DCV 0.199,RESL5,FAST_ON";

                // Two configurations are sent in turn, each followed by a 500 ms pause, a
                // discarded X? reply and a checked X? reply.
                MessageHandler.SendSerialMessageWithLoggingNoResponse(Port, Command, "Fluke", Logger);

                Thread.Sleep(500);

                // The first reply after a configuration change is thrown away; only the second is
                // checked.
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "X?", "Fluke", Logger);
                string Response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "X?", "Fluke", Logger);
                // Requires three integer digits and three decimals, e.g. '+012.345E-03'; no match
                // throws InvalidOperationException, which becomes IOException below.
                if (!Regex.IsMatch(Response, @"([+-]\d{3}\.\d{3}E[+-]\d{2})")) // Set up looking for an actual number other than the prompt
                    throw new InvalidOperationException();

                Command = "DCV 0.199,RESL6,FAST_ON";
                MessageHandler.SendSerialMessageWithLoggingNoResponse(Port, Command, "Fluke", Logger);

                Thread.Sleep(500);

                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "X?", "Fluke", Logger);
                Response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "X?", "Fluke", Logger);
                // After the second configuration the reply must show four decimals, e.g.
                // '+012.3456E-03'.
                if (!Regex.IsMatch(Response, @"([+-]\d{3}\.\d{4}E[+-]\d{2})")) // Set up looking for an actual number other than the prompt
                    throw new InvalidOperationException();

            }
            catch (TimeoutException e)
            {
                // The constructor catches this IOException so it can release the port and handler
                // before rethrowing.
                throw new IOException("8508A mV Set Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("8508A mV Set Failed: " + e.Message);
            }
        }
    }
}

/*
 * Finds and drives a DMP40 meter over a serial port. The constructor probes each available port at
 * each baud rate with an identification query. It keeps the first port whose reply starts with the
 * expected prefix, takes the serial number from that reply, and reads the device's
 * auto-calibration state. Each public method wraps a private Internal method in a Task and hands
 * it to the HardwareMessageHandler to run. The Internal methods write to the port directly or
 * through the handler's send helpers, and they turn timeouts and invalid-operation errors into
 * IOException.
 */
using HardwareMessageHandlers;
using System;
using System.Threading.Tasks;
using System.Threading;
using GeneralEventArg;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Diagnostics;
using NLog;

namespace Meters
{
    /// <summary>
    /// Meter with one channel (0), one calibration name and one unit. A successful constructor
    /// leaves Port open; otherwise it throws.
    /// </summary>
    public class HBM_DMP40 : IMeters, IDisposable
    {
        #region Logging
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Every public operation runs through this handler. Its FatalError event is re-raised from
        /// this object's own FatalError.
        /// </summary>
        private HardwareMessageHandler MessageHandler;
        #region Events
        public event EventHandler<GeneralEventArgs> FatalError;
        #endregion

        #region Properties
        public string SerialNumber { get; set; }
        public static string _Name { get; } = "DMP40";
        public string Name => _Name;
        static string[] tempCals = { "DEFAULT" };
        static string[] tempUnits = { "mV/V" };
        public string ConnectionName { get; private set; }
        public double Readability { get; set; } = 1e-6;
        /// <summary>
        /// Seeded from tempCals and tempUnits. WriteCalInternal rejects any unit that is not in
        /// PossibleUnits.
        /// </summary>
        public List<string> PossibleCals { get; private set; } = new List<string>(tempCals);
        public List<string> PossibleUnits { get; private set; } = new List<string>(tempUnits);
        public List<int> Channels { get; private set; } = new List<int> { 0 };
        #endregion

        // port fields
        private int[] BaudRates = new int[] { 9600, 19200 };
        /// <summary>
        /// These settings are applied to every candidate port before it is opened.
        /// </summary>
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        private StopBits StopBits = StopBits.One;
        private string EolChar = "\r\n";
        /// <summary>
        /// Used as the ReadTimeout in milliseconds. Each probe read that gets no reply waits this
        /// long before a TimeoutException.
        /// </summary>
        private int Timeout = 1000;
        /// <summary>
        /// Stays null until discovery succeeds. Dispose returns early on null.
        /// </summary>
        SerialPort Port = null;

        //discovery fields
        private string HelloCommand = "IDN?";
        /// <summary>
        /// A reply counts as this device only when it starts with this prefix.
        /// </summary>
        private string HelloResponse = "HBM";

        // autocal flags
        private bool AutoCal = false;
        /// <summary>
        /// PreviousAutoCal holds the state read from the device at construction. AutoCal is the
        /// state applied for a run.
        /// </summary>
        private bool PreviousAutoCal = false;

        public HBM_DMP40(string connection = null)
        {
            // Get all available ports
            var allPorts = VCOMHelpers.VCOMHelper.GetAvailPorts();
            // Swaps each port whose name ends with the connection text into slot 0 so it is probed
            // first. The loop keeps going after a match, so the last match wins: with COM1, COM3,
            // COM13 and "3", COM13 ends up first.
            if (connection != null)
            {
                for (int i = 0; i < allPorts.Count; i++)
                {
                    if (allPorts[i].PortName.EndsWith(connection))
                    {
                        var temp = allPorts[i];
                        allPorts[i] = allPorts[0];
                        allPorts[0] = temp;
                    }
                }
            }
            MessageHandler = new HardwareMessageHandler(Name);
            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
            foreach (var port in allPorts)
            {
                port.DataBits = DataBits;
                port.Parity = Parity;
                port.StopBits = StopBits;
                port.NewLine = EolChar;
                port.ReadTimeout = Timeout;
                Logger.Trace($"OPENING: {port.PortName}");
                // A port that refuses access is skipped. Other exceptions from Open propagate out
                // of the constructor.
                try { port.Open(); } catch (UnauthorizedAccessException) { continue; } // in use by another program
                port.DiscardOutBuffer();
                port.DiscardInBuffer();
                foreach (var baudRate in BaudRates)
                {
                    string resp = "";
                    port.BaudRate = baudRate;
                    // Writes a control-character line and reads one line, discarding the result or
                    // a timeout. The identification reply read next is therefore the first line
                    // after this exchange.
                    port.WriteLine("\x02");
                    try
                    {
                        port.ReadLine();
                    }
                    catch (TimeoutException) { }
                    Logger.Trace($"WRITING AT {port.BaudRate}: {HelloCommand}");
                    try
                    {
                        port.WriteLine(HelloCommand);
                        resp = port.ReadLine();
                        Logger.Trace($"RESPONSE ON {port.PortName}, BAUD RATE {port.BaudRate}: {resp}");
                    }
                    catch (TimeoutException) { Logger.Trace("NO RESPONSE"); }
                    // resp stays empty after a timeout, so StartsWith fails and the next baud rate
                    // is tried.
                    if (resp.StartsWith(HelloResponse))
                    {
                        try
                        {
                            // The serial number is the third comma-separated field; for example
                            // "HBM,X,123" gives "123". With fewer fields the index error is logged
                            // and SerialNumber stays null.
                            SerialNumber = resp.Split(',')[2];
                        }
                        catch (Exception e) when (e is NullReferenceException || e is IndexOutOfRangeException)
                        {
                            Logger.Trace(new GeneralEventArgs("INVALID SERIAL NUMBER"));
                        }
                        Port = port;
                        Logger.Trace($"{Name} DISCOVERED");
                        ConnectionName = port.PortName;
                        // Stops trying baud rates once the port is identified. The port keeps the
                        // baud rate that answered.
                        break;
                    }
                }
                port.DiscardOutBuffer();
                port.DiscardInBuffer();
                // Ports that did not answer are disposed. The first match ends the port loop.
                if (Port == null) port.Dispose();
                else break;
            }
            // The handler was created before probing, so it is disposed before the exception
            // leaves the constructor.
            if (Port == null)
            {
                MessageHandler.Dispose();
                throw new IOException("Couldn't find DMP40");
            }
            else
            {
                ConnectionName = Port.PortName;
                try
                {
                    // Called directly rather than queued, because the constructor owns the port
                    // here. A read failure closes the port and rethrows.
                    PreviousAutoCal = ReadAutoCal();
                }
                catch (IOException)
                {
                    Port.Close();
                    MessageHandler.Dispose();
                    throw;
                }
            }
        }
        public void ClosePort()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => ClosePortInternal()));
        }
        /// <summary>
        /// Port is non-null whenever construction succeeded.
        /// </summary>
        public bool IsConnectionOpen() => Port.IsOpen;

        /// <summary>
        /// The device exposes no per-channel serial numbers here, so the list holds the single
        /// entry "N/A".
        /// </summary>
        public List<string> GetSerialNumbers()
        {
            var lst = new List<string>();
            lst.Add("N/A");
            return lst;
        }
        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            return MessageHandler.AddTaskToQueueAndRun(new Task<bool>(() => WriteCalInternal(calType, serialNum, channel, date, excite, unit, cap, mvVData, loadPonts)));
        }
        public async Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channel = null)
        {
            // Task.Run moves the handler call off the caller's thread, so awaiting callers are not
            // blocked while the read is queued and run.
            return await Task.Run(() => MessageHandler.AddTaskToQueueAndRun(new Task<List<double>>(() => ReadNetValueInternal(units, channel))));
        }
        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan = true)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetLimitSwitchInternal(limitNo, channel, setPoint, resetPoint, NO, greaterThan)));
        }

        /// <summary>
        /// WriteCalInternal calls this queued version after writing the table, not
        /// ReturnControlInternal.
        /// </summary>
        public void ReturnControl(SerialPort port)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => ReturnControlInternal(port)));
        }
        public void Dispose()
        {
            // Port is null only if construction failed, so there is nothing to release then.
            if (Port == null) return;
            if (Port.IsOpen)
            {
                // Sends DCL and then closes the port, in that order, before the handler is
                // disposed.
                MessageHandler.AddTaskToQueueAndRun(new Task(() => ReturnControlInternal(Port)));
                MessageHandler.AddTaskToQueueAndRun(new Task(() => ClosePortInternal()));
            }
            MessageHandler.Dispose();
        }

        /// <summary>
        /// channel is ignored; the single channel is always tared.
        /// </summary>
        public void Tare(int? channel = null)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => TareInternal()));
        }
        public void SetSettingsForRun()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetSettingsForRunInternal()));
        }

        public void RestoreSettings()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => RestoreSettingsInternal()));
        }

        #region Internal Methods
        private void ClosePortInternal()
        {
            try { Port.Close(); } catch { }
        }

        private bool WriteCalInternal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            // Accepts 2 to 11 points, with exactly one load value per mV/V value.
            if (mvVData.Length < 2 || mvVData.Length > 11 || loadPonts.Length != mvVData.Length)
            {
                Logger.Trace(new GeneralEventArgs("INVALID DATA"));
                return false;
            }
            if (!PossibleUnits.Contains(unit))
            {
                Logger.Trace(new GeneralEventArgs("INVALID UNITS"));
                return false;
            }
            try
            {
                string cmd = "";
                // Sets the unit text on the device before the table is written.
                cmd = $"ENU 2,\"{unit}\"";
                Logger.Trace(new GeneralEventArgs($"WRITING: {cmd}"));
                Port.WriteLine(cmd);
                cmd = $"LTB ";
                // Builds "LTB n,x1,y1,...". For example, mV/V {0,2} with loads {0,100} gives "LTB
                // 2,0,0,2,100,"; the next step trims the trailing comma. Invariant culture keeps
                // the decimal points from turning into commas.
                cmd += $"{mvVData.Length},";
                for (int i = 0; i < mvVData.Length; i++)
                {
                    cmd += $"{mvVData[i].ToString(CultureInfo.InvariantCulture)},";
                    cmd += $"{loadPonts[i].ToString(CultureInfo.InvariantCulture)},";
                }
                cmd = cmd.Substring(0, cmd.Length - 1);
                Logger.Trace(new GeneralEventArgs($"WRITING: {cmd}"));
                Port.WriteLine(cmd);
                // Drops the four characters "LTB ", leaving the argument list. The LTB? readback
                // must match it exactly for the write to count as successful.
                string cmdCopy = cmd.Substring(4);
                cmd = $"LTB?";
                Logger.Trace(new GeneralEventArgs($"WRITING: {cmd}"));
                Port.WriteLine(cmd);
                string resp = Port.ReadLine();
                Logger.Trace(new GeneralEventArgs($"RESPONSE: {resp}"));
                ReturnControl(Port);

                if (resp == cmdCopy) return true;
                return false;
            }
            catch (TimeoutException)
            {
                Logger.Trace(new GeneralEventArgs($"CALIBRATION FAIL"));
            }
            catch (InvalidOperationException e)
            {
                throw new IOException($"CALIBRATION FAIL{ e.Message}");
            }
            return false;
        }
        private List<double> ReadNetValueInternal(List<string> units, List<int> channel = null)
        {
            string resp = "";
            string cmd = "MSV? 2";
            try
            {
                Port.WriteLine(cmd);
                resp = Port.ReadLine();
                // Keeps the text before the first comma; for example "0.12345,1" gives 0.12345. A
                // reply with no comma makes IndexOf return -1, Substring throws
                // ArgumentOutOfRangeException, and that becomes an IOException.
                resp = resp.Substring(0, resp.IndexOf(','));
                return new List<double>() { Convert.ToDouble(resp, CultureInfo.InvariantCulture) };
            }
            catch (TimeoutException e)
            {
                Logger.Trace("Reading Failed: " + e.Message);
                throw new IOException(e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException(e.Message);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException)
            {
                throw new IOException(e.Message);
            }
        }
        private void SetLimitSwitchInternal(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan = true)
        {
            try
            {
                double max;
                string resp = "";
                string cmd = "ASA?0";
                // The second field of the ASA?0 reply is a range code from 1 to 3, mapped to a
                // full-scale value of 2.5, 5 or 10.
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, cmd, "DMP40", Logger);
                try
                {
                    string[] respSplit = resp.Split(',');
                    max = Convert.ToDouble(respSplit[1]);
                    double[] vals = { 2.5, 5, 10 };
                    // The code is truncated to int before it is used as an index.
                    max = vals[(int)max - 1];
                }
                catch (NullReferenceException)
                {
                    throw new IOException("Limit setup error");
                }

                // Scales the set points to device counts and truncates them. For example, setPoint
                // 1.25 with max 2.5 gives 7.68e6 * 0.5 = 3,840,000.
                int limit = (int)(7.68e6 * setPoint / max);
                int reset = (int)(7.68e6 * resetPoint / max);
                cmd = $"LIV{limitNo},1,2";
                // NO puts limit before reset; otherwise the two values are swapped.
                if (NO) cmd += $",{limit},{reset}";
                else cmd += $",{reset},{limit}";

                MessageHandler.SendSerialMessageWithLoggingNoResponse(Port, cmd, "DMP40", Logger);
                try
                {
                    // Reads and discards up to three reply lines. A timeout simply ends the
                    // draining.
                    Port.ReadLine();
                    Port.ReadLine();
                    Port.ReadLine();
                }
                catch (TimeoutException) { }
                // Drops "LIV", so "LIV1,1,2,3840000,1920000" leaves "1,1,2,3840000,1920000". The
                // LIV? reply must equal this text.
                string ecmd = cmd.Substring(3);
                cmd = $"LIV?{limitNo},2";
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, cmd, "DMP40", Logger);
                if (resp != ecmd) throw new IOException("Limit Switch setting failed");
            }
            catch (TimeoutException e)
            {
                throw new IOException("Set Limits Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("Set Limits Failed: " + e.Message);
            }
        }
        private void ReturnControlInternal(SerialPort port)
        {
            try
            {
                // A null port means this meter's own Port.
                if (port == null)
                {
                    port = Port;
                }
                string cmd = "DCL";
                MessageHandler.SendSerialMessageWithLoggingNoResponse(port, cmd, "DMP40", Logger);
            }
            catch (TimeoutException e)
            {
                throw new IOException("Set Limits Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("Set Limits Failed: " + e.Message);
            }
            // Waits 10 ms after DCL before the next queued command can run.
            Task.Delay(10).Wait();
        }
        private void TareInternal()
        {
            try
            {
                string cmd = "TAR";
                MessageHandler.SendSerialMessageWithLoggingNoResponse(Port, cmd, "DMP40", Logger);
            }
            catch (TimeoutException e)
            {
                throw new IOException("Tare Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("Tare Failed: " + e.Message);
            }
        }
        private void SetAutoCal(bool state)
        {
            try
            {
                string cmd = "ACL" + (state ? "1" : "0");
                var resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, cmd, "DMP40", Logger);
                // The device must answer "0" for the write to be accepted.
                if (resp != "0") throw new IOException("AutoCal Set Error");
            }
            catch (TimeoutException e)
            {
                throw new IOException("AutoCal Set  Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("AutoCal Set  Failed: " + e.Message);
            }
        }

        private bool ReadAutoCal()
        {
            try
            {
                string cmd = "ACL?";
                string res = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, cmd, "DMP40", Logger);
                try
                {
                    // Only "0" and "1" are valid. Any other reply raises IOException.
                    if (res == "0") return false;
                    if (res == "1") return true;
                    throw new IOException("AutoCal Read Error");
                }
                catch (FormatException)
                {
                    throw new IOException("AutoCal Read Error");
                }
            }
            catch (TimeoutException e)
            {
                throw new IOException("AutoCal Read  Failed: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new IOException("AutoCal Read  Failed: " + e.Message);
            }
        }
        private void SetSettingsForRunInternal()
        {
            // Writes to the device only when the run state differs from the state read at
            // construction. With AutoCal false, this turns auto-calibration off only if the device
            // had it on.
            if (PreviousAutoCal != AutoCal) SetAutoCal(AutoCal);
        }

        private void RestoreSettingsInternal()
        {
            // Puts back the state read at construction, under the same condition that
            // SetSettingsForRunInternal used.
            if (PreviousAutoCal != AutoCal) SetAutoCal(PreviousAutoCal);
        }
        #endregion
    }
}

/*
 * Runs a step-by-step calibration exchange with the meter over the serial port. WriteCal queues
 * WriteCalInternal on the message handler. WriteCalInternal checks the point count for the chosen
 * type, then calls BeginCal to send the sensor serial number, date, excitation and unit code, and
 * capacity. It then sends the mV/V data either as a single command or point by point through
 * WritePoint, with GetPointString naming each point. Each step writes one command and then reads
 * lines until an expected phrase appears or ten more lines have been read. A failed step usually
 * ends with CancelCal, which resets the read timeout and sends the end command.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using HardwareMessageHandlers;
using NLog;


namespace Meters
{
    public partial class M4215 : IMeters, IDisposable
    {
        /// <summary>
        /// Wraps the calibration in an unstarted Task&lt;bool&gt; and passes it to the message
        /// handler, so it goes through the handler's queue instead of using the port directly.
        /// </summary>
        public bool WriteCal(string calType, string serialStr, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            return MessageHandler.AddTaskToQueueAndRun(new Task<bool>(() => WriteCalInternal(calType, serialStr, channel, date, excite, unit, cap, mvVData, loadPonts)));
        }
        private bool WriteCalInternal(string calType, string serialStr, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            // Gives six digits: two each for month, day and two-digit year. BeginCal sends this
            // string unchanged.
            var dateStr = date.ToString("MMddyy");
            int serialNum = 0;
            // Text that is not numeric throws FormatException, and values beyond int range throw
            // OverflowException. Neither is caught here, so both reach the caller through the
            // queued task.
            serialNum = Convert.ToInt32(serialStr);
            // Serial numbers longer than six digits are rejected before any command is written.
            if (serialNum > 999999)
            {
                throw new ArgumentException("Invalid Serial Number");
            }
            switch (calType)
            {
                case "ONE POINT":
                    // The 5 s timeout covers the BeginCal exchange. It is raised to 20 s just
                    // before the last reply is awaited.
                    Port.ReadTimeout = 5000;
                    // One-point calibration needs exactly one mV/V value and one load. A wrong
                    // count returns false without touching the port.
                    if (mvVData.Length != 1 || loadPonts.Length != 1)
                    {
                        Logger.Trace("INVALID DATA");
                        return false;
                    }

                    // BeginCal returns false for an excitation other than 5 or 10, for an unknown
                    // unit, or on a timeout. The end command is sent in every one of these cases.
                    if (!BeginCal(serialNum, channel, dateStr, excite, unit, cap, mvVData, loadPonts))
                    {
                        Logger.Trace("BEGIN CAL FAILED");
                        CancelCal();
                        return false;
                    }
                    try
                    {
                        // For example, 2.0015 becomes "@001CV2.0015#". The invariant culture keeps
                        // a dot as the decimal separator whatever the PC's locale.
                        var calCMVString = "@001CV" + mvVData[0].ToString(CultureInfo.InvariantCulture) + "#";
                        Logger.Trace("WRITING: " + calCMVString);
                        Port.WriteLine(calCMVString);
                        int counter = 0;
                        // The longer timeout applies only to the final wait after the value has
                        // been sent.
                        Port.ReadTimeout = 20000;
                        string response = "";

                        // The wait ends on the first line that contains "Ready for", or after ten
                        // lines.
                        while (!response.Contains("Ready for") && counter < 10)
                        {
                            response = Port.ReadLine();
                            Logger.Trace("RESPONSE: " + response);
                            // A "Canceled" line returns false straight away, without sending the
                            // end command.
                            if (response.Contains("Canceled"))
                            {
                                return false;
                            }
                            counter++;
                        }
                    }
                    catch (TimeoutException te)
                    {
                        // A read timeout anywhere in the one-point exchange ends here. CancelCal
                        // resets the timeout and ends the session on the meter.
                        Logger.Trace("CAL FAILED: " + te);
                        CancelCal();
                        return false;
                    }

                    return true;
                case "FIVE POINTS":
                    Port.ReadTimeout = 5000;

                    // Five-point calibration needs exactly five mV/V values and five loads, paired
                    // by index.
                    if (mvVData.Length != 5 || loadPonts.Length != 5)
                    {
                        Logger.Trace("INVALID DATA");
                        return false;
                    }

                    if (!BeginCal(serialNum, channel, dateStr, excite, unit, cap, mvVData, loadPonts))
                    {
                        Logger.Trace("BEGIN CAL FAILED");
                        CancelCal();
                        return false;
                    }
                    try
                    {
                        // Opens point-by-point entry. The wait below looks for the prompt naming
                        // CMVM1, which is the first command WritePoint builds ("@001CMVM1-…").
                        var calCMVString = "@001CMV5";
                        Logger.Trace("WRITING: " + calCMVString);
                        Port.WriteLine(calCMVString);
                        var response = Port.ReadLine();
                        Logger.Trace("RESPONSE: " + response);
                        int counter = 0;
                        while (!response.Contains("Ready for CMVM1 command") && counter < 10)
                        {
                            response = Port.ReadLine();
                            Logger.Trace("RESPONSE: " + response);
                            counter++;
                        }
                        // Blocks the queued thread for two seconds before the first point is
                        // written.
                        Task.Delay(2000).Wait();
                        // The loop is 1-based because GetPointString turns 1–9 into digits. Point
                        // i takes loadPonts[i - 1] and mvVData[i - 1]. The first failed point
                        // sends the end command and stops.
                        for (int i = 1; i <= mvVData.Length; i++)
                        {
                            bool resp = WritePoint(loadPonts[i - 1], mvVData[i - 1], GetPointString(i));
                            if (!resp)
                            {
                                CancelCal();
                                return false;
                            }
                        }

                        // Sent after the last point. The 20 s timeout is set after this write, so
                        // it covers only the closing wait.
                        calCMVString = "@001CMVM0";
                        Logger.Trace("WRITING: " + calCMVString);
                        Port.WriteLine(calCMVString);
                        Port.ReadTimeout = 20000;
                        response = "";
                        counter = 0;
                        // Same closing wait as the one-point case. A "Canceled" line returns false
                        // without sending the end command.
                        while (!response.Contains("Ready for") && counter < 10)
                        {
                            response = Port.ReadLine();
                            Logger.Trace("RESPONSE: " + response);
                            if (response.Contains("Canceled"))
                            {
                                return false;
                            }
                            counter++;
                        }
                    }
                    catch (TimeoutException te)
                    {
                        // A timeout during the opening, the point loop or the closing wait ends
                        // the five-point session here.
                        Logger.Trace("CAL FAILED: " + te);
                        CancelCal();
                        return false;
                    }
                    return true;
                case "TEN POINTS":
                    Port.ReadTimeout = 5000;
                    // Ten-point calibration needs exactly ten of each. The tenth point is named
                    // "T" by GetPointString, giving "@001CMVMT-…".
                    if (mvVData.Length != 10 || loadPonts.Length != 10)
                    {
                        Logger.Trace("INVALID DATA");
                        return false;
                    }

                    if (!BeginCal(serialNum, channel, dateStr, excite, unit, cap, mvVData, loadPonts))
                    {
                        Logger.Trace("BEGIN CAL FAILED");
                        CancelCal();
                        return false;
                    }
                    try
                    {
                        // Opens ten-point entry. From here on the flow matches the five-point case
                        // step for step.
                        var calCMVString = "@001CMVT";
                        Logger.Trace("WRITING: " + calCMVString);
                        Port.WriteLine(calCMVString);
                        var response = Port.ReadLine();
                        Logger.Trace("RESPONSE: " + response);
                        int counter = 0;
                        while (!response.Contains("Ready for CMVM1 command") && counter < 10)
                        {
                            response = Port.ReadLine();
                            Logger.Trace("RESPONSE: " + response);
                            counter++;
                        }
                        Task.Delay(2000).Wait();
                        for (int i = 1; i <= mvVData.Length; i++)
                        {
                            bool resp = WritePoint(loadPonts[i - 1], mvVData[i - 1], GetPointString(i));
                            if (!resp)
                            {
                                CancelCal();
                                return false;
                            }
                        }

                        calCMVString = "@001CMVM0";
                        Logger.Trace("WRITING: " + calCMVString);
                        Port.WriteLine(calCMVString);
                        Port.ReadTimeout = 20000;
                        response = "";
                        counter = 0;
                        while (!response.Contains("Ready for") && counter < 10)
                        {
                            response = Port.ReadLine();
                            Logger.Trace("RESPONSE: " + response);
                            if (response.Contains("Canceled"))
                            {
                                return false;
                            }
                            counter++;
                        }
                    }
                    catch (TimeoutException te)
                    {
                        Logger.Trace("CAL FAILED: " + te);
                        CancelCal();
                        return false;
                    }
                    return true;
                // The calibration type is matched case-sensitively against the three strings in
                // PossibleCals. Any other value returns false before anything is sent.
                default:
                    Logger.Trace("INVALID CAL TYPE");
                    return false;
            }
        }



        /// <summary>
        /// Sends four header commands in a fixed order: serial, date, unit code and capacity. The
        /// meter's replies are read between them.
        /// </summary>
        private bool BeginCal(int serialNum, int channel, string date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            string unitCode = "";
            string capacity = "";
            // Excitation is compared exactly, so 5.0 and 10.0 pass and a value like 4.99 is
            // rejected. The digit it adds is the first character of the unit code.
            if (excite == 5)
            {
                unitCode += "0";
            }
            else if (excite == 10)
            {
                unitCode += "1";
            }
            else
            {
                Logger.Trace("INVALID EXCITATION VOLTAGE");
                return false;
            }
            // Adds two digits per unit. For example, excitation 10 with "kN" gives the unit code
            // "106".
            switch (unit)
            {
                case "lb":
                    unitCode += "00";
                    break;
                case "kg":
                    unitCode += "01";
                    break;
                case "N":
                    unitCode += "02";
                    break;
                case "PSI":
                    unitCode += "03";
                    break;
                case "MPa":
                    unitCode += "04";
                    break;
                case "Klb":
                    unitCode += "05";
                    break;
                case "kN":
                    unitCode += "06";
                    break;
                case "t":
                    unitCode += "07";
                    break;
                default:
                    Logger.Trace("INVALID UNITS");
                    return false;
            }

            // Invariant formatting, so a capacity of 1500.5 is sent as "1500.5".
            capacity += cap.ToString(CultureInfo.InvariantCulture);

            try
            {
                // Channel and serial number are joined with no separator. Channel 1 with serial
                // 12345 gives "@001CB1 112345#".
                var calCommand = "@001CB1 " + channel + serialNum + "#";
                Logger.Trace("WRITING: " + calCommand);
                Port.WriteLine(calCommand);
                var response = Port.ReadLine();
                Logger.Trace("RESPONSE: " + response);
                int counter = 0;
                // Waits for the line that echoes the sensor serial number, reading at most ten
                // more lines.
                while (!response.Contains("Sensor S/N") && counter < 10)
                {
                    response = Port.ReadLine();
                    Logger.Trace("RESPONSE: " + response);
                    counter++;
                }
                // A two-second pause follows each header step.
                Task.Delay(2000).Wait();

                calCommand = "@001CB2 " + date;
                Logger.Trace("WRITING: " + calCommand);
                Port.WriteLine(calCommand);
                response = Port.ReadLine();
                Logger.Trace("RESPONSE: " + response);
                counter = 0;
                while (!response.Contains("Cal Date:") && counter < 10)
                {
                    response = Port.ReadLine();
                    Logger.Trace("RESPONSE: " + response);
                    counter++;
                }
                Task.Delay(2000).Wait();
                // Sends the excitation and unit code built above.
                calCommand = "@001CB3 " + unitCode;
                Logger.Trace("WRITING: " + calCommand);
                Port.WriteLine(calCommand);
                counter = 0;
                // This loop starts by checking the previous reply, which holds "Cal Date:" rather
                // than this phrase, so it goes on to read new lines.
                while (!response.Contains("Excitation Voltage") && counter < 10)
                {
                    response = Port.ReadLine();
                    Logger.Trace("RESPONSE: " + response);
                    counter++;
                }
                Task.Delay(2000).Wait();
                // The capacity text is ended with "#", like the serial command.
                calCommand = "@001CB4 " + capacity + "#";
                Logger.Trace("WRITING: " + calCommand);
                Port.WriteLine(calCommand);
                counter = 0;
                while (!response.Contains("Cell Rating:") && counter < 10)
                {
                    response = Port.ReadLine();
                    Logger.Trace("RESPONSE: " + response);
                    counter++;
                }

            }
            catch (TimeoutException te)
            {
                // A timeout returns false. WriteCalInternal then sends the end command.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the read timeout to the 500 ms default and sends the end command without reading
        /// any reply. Lines the meter sends back stay in the input buffer.
        /// </summary>
        private void CancelCal()
        {

            Port.ReadTimeout = Timeout;
            Port.WriteLine("@001CE");

        }



        /// <summary>
        /// Writes one calibration point as two commands: the load, then the mV/V value. Both carry
        /// the same point name.
        /// </summary>
        private bool WritePoint(double load, double mVV, string inc)
        {
            try
            {
                string calCommand = "";
                string response = "";
                int counter = 0;
                // With inc "3" and load 500, this gives "@001CMVM3-500#".
                calCommand = "@001CMVM" + inc + "-" + load.ToString(CultureInfo.InvariantCulture) + "#";
                Logger.Trace("WRITING: " + calCommand);
                Port.WriteLine(calCommand);
                counter = 0;
                while (!response.Contains("Ready for") && counter < 10)
                {
                    response = Port.ReadLine();
                    Logger.Trace("RESPONSE: " + response);
                    counter++;
                }
                // Clears leftover lines so the next wait sees only replies to the next command.
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                // Without this reset, the old "Ready for" text would end the next loop before it
                // reads anything.
                response = "";
                // The point name and value are joined directly. With inc "3" and mVV 1.2, this
                // gives "@001CMVV31.2#".
                calCommand = "@001CMVV" + inc + mVV.ToString(CultureInfo.InvariantCulture) + "#";
                Logger.Trace("WRITING: " + calCommand);
                Port.WriteLine(calCommand);
                counter = 0;
                while (!response.Contains("Ready for") && counter < 10)
                {
                    response = Port.ReadLine();
                    Logger.Trace("RESPONSE: " + response);
                    counter++;
                }
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                // Two seconds after each point, so a ten-point run spends at least 20 s in these
                // pauses.
                Task.Delay(2000).Wait();
            }
            catch (TimeoutException te)
            {
                // A timeout on either command returns false, and the caller then ends the session.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Maps a 1-based point index to its one-character name. For example, 1 gives "1", 10 gives
        /// "T", 11 gives "U" and 12 gives "A". Indexes above 22 give an empty string.
        /// </summary>
        private string GetPointString(int i)
        {
            string inc = "";
            if (i < 10)
            {
                inc = i.ToString();
            }
            else
            {
                switch (i)
                {
                    case 10:
                        inc = "T";
                        break;
                    case 11:
                        inc = "U";
                        break;
                    case 12:
                        inc = "A";
                        break;
                    case 13:
                        inc = "B";
                        break;
                    case 14:
                        inc = "C";
                        break;
                    case 15:
                        inc = "D";
                        break;
                    case 16:
                        inc = "E";
                        break;
                    case 17:
                        inc = "F";
                        break;
                    case 18:
                        inc = "G";
                        break;
                    case 19:
                        inc = "H";
                        break;
                    case 20:
                        inc = "I";
                        break;
                    case 21:
                        inc = "J";
                        break;
                    case 22:
                        inc = "K";
                        break;
                }
            }
            return inc;
        }
    }
}

/*
 * Programs one limit switch through four commands, steps A to D, sent in order. SetLimitSwitch
 * queues the work on the message handler. Each step's reply must end with one of two accepted
 * phrasings, and the last step is checked with a regular expression for "Enabled". A reply that
 * does not match, or any exception, sends "@001LE" and surfaces as an IOException.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HardwareMessageHandlers;
using NLog;
using VCOMHelpers;

namespace Meters
{
    public partial class M4215 : IMeters, IDisposable
    {
        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetLimitSwitchInternal(limitNo, channel, setPoint, resetPoint, NO, greaterThan)));
        }
        private void SetLimitSwitchInternal(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            try
            {
                // Waits half a second and clears both buffers, so stale lines cannot become the
                // first step's reply.
                System.Threading.Thread.Sleep(500);
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                var command = "";
                var response = "";

                // Step A. Limit 2, normally open, on channel 1 gives "@001L2SA 010008".
                command = "@001L" + limitNo + "SA ";
                if (NO)
                {
                    command += "0";
                }
                else
                {
                    command += "1"; // Normally closed
                }
                command += "1";
                // This method numbers channels 1 and 2, not 0 and 1 as the read and tare code
                // does. Any other value throws ArgumentException, which the general catch below
                // turns into an IOException.
                if (channel == 1)
                {
                    command += "00";
                }
                else if (channel == 2)
                {
                    command += "03";
                }
                else
                {
                    throw new ArgumentException("Invalid Channel");
                }
                command += "08";


                response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                // Both the lettered and the numbered phrasing of the acknowledgement are accepted.
                if (
                    !response.EndsWith("@ 001 Limiter Setup Command A - Ready for Command B") &&
                    !response.EndsWith("@ 001 Limiter Setup Command 1 - Ready for Command 2.")
                   )
                {
                    command = "@001LE";
                    response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                    throw new IOException("4215 Limit setup error");
                }
                System.Threading.Thread.Sleep(200);
                response = "";

                // Step B. The set point is rounded to six decimals and formatted with a dot, so
                // 123.4567891 becomes "123.456789".
                command = "@001L" + limitNo + "SB " + Math.Round(setPoint, 6).ToString(CultureInfo.InvariantCulture) + "#";
                response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                if (!response.EndsWith("@ 001 Limiter Setup Command B - Ready for Command C") &&
                    !response.EndsWith("@ 001 Limiter Setup Command 2 - Ready for Command 3.")
                   )
                {
                    command = "@001LE";
                    response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                    throw new IOException("4215 Limit setup error");
                }
                System.Threading.Thread.Sleep(200);
                response = "";

                // Step C. ">" trips above the set point and "<" below it, followed by a fixed "0".
                command = "@001L" + limitNo + "SC ";
                if (greaterThan)
                {
                    command += ">";
                }
                else
                {
                    command += "<";
                }
                command += "0";
                response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                if (!response.EndsWith("@ 001 Limiter Setup Command C - Ready for Command D") &&
                    !response.EndsWith("@ 001 Limiter Setup Command 3 - Ready for Command 4.")
                   )
                {
                    command = "@001LE";
                    response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                    throw new IOException("4215 Limit setup error");
                }

                System.Threading.Thread.Sleep(200);
                response = "";

                // Step D. The reset point uses the same rounding and formatting as the set point.
                command = "@001L" + limitNo + "SD " + Math.Round(resetPoint, 6).ToString(CultureInfo.InvariantCulture) + "#";

                response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                // The final reply must contain "Lim" followed by a digit, two word characters and
                // "Enabled". The lookbehind allows optional "@", "001" and spaces before "Lim".
                if (!Regex.IsMatch(response, @"(?<=\s?@?\s?0?0?1?\s+Lim)\s+\d\s+\w\w\s+Enabled"))
                {
                    command = "@001LE";
                    response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                    throw new IOException("4215 Limit setup error");
                }

            }
            catch (TimeoutException te)
            {
                // Sends the end command before rethrowing, so the meter is not left partway
                // through setup.
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "@001LE", Name, Logger);
                throw new IOException("4215 Limit Switch Failed: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "@001LE", Name, Logger);
                throw new IOException("4215 Limit Switch Failed: " + ioe.Message);
            }
            catch (Exception e)
            {
                // The IOExceptions thrown by the step checks above also land here. The end command
                // is therefore sent a second time, and the message gets this prefix.
                MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, "@001LE", Name, Logger);
                throw new IOException("4215 Limit Switch Failed: " + e.Message);
            }
        }
    }
}

/*
 * Tares one channel or both. Tare queues TareInternal on the message handler, which sends a single
 * "@001R" command and requires the reply to contain "Reset - Tare ".
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using HardwareMessageHandlers;
using NLog;
using VCOMHelpers;

namespace Meters
{
    public partial class M4215 : IMeters, IDisposable
    {
        public void Tare(int? channel = null)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => TareInternal(channel)));
        }
        private void TareInternal(int? channel = null)
        {
            try
            {
                var command = "@001R";
                var response = "";
                // Null tares both channels ("1001000"), 0 tares only the first ("1000000") and 1
                // tares only the second ("0001000"). Any other number sends the bare "@001R".
                if (channel == null)
                {
                    command += "1001000";
                }
                else if (channel == 0)
                {
                    command += "1000000";
                }
                else if (channel == 1)
                {
                    command += "0001000";
                }


                response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, command, Name, Logger);
                // A reply without the tare acknowledgement throws IOException.
                if (!response.Contains("Reset - Tare "))
                {
                    throw new IOException("4215 TARE ERROR");
                }
            }
            catch (TimeoutException te)
            {
                throw new IOException("4215 Tare Failed: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                throw new IOException("4215 Tare Failed: " + ioe.Message);
            }
        }
    }
}

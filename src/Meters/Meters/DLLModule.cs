/*
 * Declares the P/Invoke entry points into a native driver library and turns two kinds of native
 * status codes into readable text. Each extern method binds to the library lazily, on its first
 * call, so nothing is loaded until one is used. Devices are addressed by a byte base-station
 * number and, for per-device calls, an int ID. The two description helpers are plain switches over
 * response enums.
 */
using System;
using System.Runtime.InteropServices;

namespace ValvaTo
{
    public class DLLModule
    {
        /// <summary>
        /// Relative path: whether it resolves depends on the process's library search locations,
        /// and a missing file surfaces as DllNotFoundException on the first extern call, not when
        /// the class is loaded.
        /// </summary>
        public const string DLL_FILE_NAME = @"Lib\T24AdvDrv64.dll";

        #region ValvaTo DLL Import

        [DllImport(DLL_FILE_NAME)]
        public static extern float DLLVERSION();

        /// <summary>
        /// Each REGISTERCALLBACK method takes a raw function pointer. If it comes from
        /// Marshal.GetFunctionPointerForDelegate, the delegate must stay referenced for as long as
        /// the native side may call it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        public static extern void REGISTERCALLBACKDP(IntPtr iCallbackAddress);

        [DllImport(DLL_FILE_NAME)]
        public static extern void REGISTERCALLBACKWR(IntPtr iCallbackAddress);

        [DllImport(DLL_FILE_NAME)]
        public static extern void REGISTERCALLBACKSA(IntPtr iCallbackAddress);

        [DllImport(DLL_FILE_NAME)]
        public static extern void REGISTERCALLBACKSAF(IntPtr iCallbackAddress);

        [DllImport(DLL_FILE_NAME)]
        public static extern void SETCROSSTHREADCALLBACK();

        [DllImport(DLL_FILE_NAME)]
        public static extern byte OPENPORT(byte ComPort, int Baudrate);

        [DllImport(DLL_FILE_NAME)]
        public static extern void CLOSEPORT();

        /// <summary>
        /// Buffer is passed by reference to a single byte, so callers pass the first element of an
        /// array (ref arr[0]). Length tells the native side how many bytes follow it, so it must
        /// not exceed the array's size.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        public static extern void WRITEPACKET(byte BaseStation, ref byte Buffer, int Length);

        [DllImport(DLL_FILE_NAME)]
        public static extern void SENDDATAPROVIDER(byte BaseStation, int DataTag, float Value, byte Status);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte SOFTPAIR(byte BaseStation, int ID, int DataTag);

        /// <summary>
        /// ID and DataTag are outputs filled through ref. PAIRASYNC below takes the same inputs
        /// without them, and PAIRASYNCPOLL carries the same two ref parameters.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        public static extern byte PAIR(byte BaseStation, byte UseRemoteSettings, byte ConfigMode, byte Duration, ref int ID, ref int DataTag);

        [DllImport(DLL_FILE_NAME)]
        public static extern void PAIRASYNC(byte BaseStation, byte UseRemoteSettings, byte ConfigMode, byte Duration);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte PAIRASYNCPOLL(ref int ID, ref int DataTag);

        [DllImport(DLL_FILE_NAME)]
        public static extern float BASESTATIONREVISION(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern int BASESTATIONID(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte BASESTATIONCHANNEL(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte BASESTATIONKEYEXISTS(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte BASESTATIONCHANNELSET(byte BaseStation, byte Channel);

        [DllImport(DLL_FILE_NAME)]
        public static extern void WAKEALL(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern void SLEEPALL();

        [DllImport(DLL_FILE_NAME)]
        public static extern void STAYAWAKEMODEON();

        [DllImport(DLL_FILE_NAME)]
        public static extern void STAYAWAKEMODEOFF();

        [DllImport(DLL_FILE_NAME)]
        public static extern void ALWAYSWAKEMODEON(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern void ALWAYSWAKEMODEOFF(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte SAMODEON(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte SAMODEOFF(byte BaseStation);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte EXECUTECOMMAND(byte BaseStation, int ID, byte Command);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte COMMANDSLEEP(byte BaseStation, int ID);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte COMMANDRESUME(byte BaseStation, int ID);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte COMMANDRESET(byte BaseStation, int ID);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte COMMANDSAVE(byte BaseStation, int ID);

        /// <summary>
        /// The byte array is passed as a pointer to its first element with no separate length
        /// argument, so the caller chooses its size.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        public static extern byte READPARAMETER(byte BaseStation, int ID, byte Command, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] Buffer, byte Unicode);

        [DllImport(DLL_FILE_NAME)]
        public static extern byte READMODEL(byte BaseStation, int ID, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] Buffer, byte Unicode);

        /// <summary>
        /// Value uses the default DllImport string marshalling, which is ANSI on Windows, so
        /// characters outside the system code page may not be preserved.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        public static extern byte WRITEPARAMETER(byte BaseStation, long ID, byte Command, string Value);

        /// <summary>
        /// Every result arrives through a ref parameter, so callers declare locals for all nine
        /// values; only DataTag is an input.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        public static extern byte DATAPROVIDERINFO(int DataTag, ref byte BaseStation, ref float Value, ref byte Status, ref byte RSSI, ref byte CV, ref byte Error, ref byte LowBatt, ref int msInterval, ref int msLastReceived);
        #endregion

        /// <summary>
        /// Any value without an arm, including an integer cast to the enum outside its listed
        /// members, throws NotImplementedException. A new enum member therefore needs a matching
        /// arm here.
        /// </summary>
        public static string GetResumeResponseDescription(ResumeResponseCodes responseCode)
        {
            return responseCode switch
            {
                ResumeResponseCodes.ReceivedResponseOK => "RECEIVED RESPONSE OK",
                ResumeResponseCodes.NoResponseFromBaseStation => "NO RESPONSE FROM BASE STATION",
                ResumeResponseCodes.NoResponseFromRemoteDevice => "NO RESPONSE FROM REMOTE DEVICE",
                ResumeResponseCodes.NAKResponseFromRemoteDevice => "NEGATIVE ACKNOWLEDGEMENT (NAK) RESPONSE FROM REMOTE DEVICE",
                _ => throw new NotImplementedException(),
            };
        }

        /// <summary>
        /// Same pattern as above: unlisted or out-of-range codes throw NotImplementedException
        /// instead of returning a default string.
        /// </summary>
        public static string GetOpenPortResponseDescription(OpenPortResponseCodes responseCode)
        {
            return responseCode switch
            {
                OpenPortResponseCodes.PortOpenedOK => "PORT OPENED OK",
                OpenPortResponseCodes.InvalidSettings => "INVALID SETTINGS. THE SERIAL PORT EXISTS BUT COULD NOT BE CONFIGURED TO THE REQUIRED SETTINGS INCLUDING THE REQUESTED BAUDRATE.",
                OpenPortResponseCodes.CouldNotOpenSerialPort => "COULD NOT OPEN SERIAL PORT AT ALL. EITHER THE PORT DOES NOT EXIST OR ANOTHER APPLICATION HAS OPENED THIS PORT",
                _ => throw new NotImplementedException(),
            };
        }
    }
}

using System.Timers;
using GeneralEventArg;
using Attributes;
using System.Runtime.InteropServices;
using HardwareMessageHandlers;
using ValvaTo;
using static ValvaTo.DLLModule;
using NLog;
using System;

namespace Meters
{

    // Note: Run as 32-bit app in Build / Configuration Manager. Otherwise receive System.DllNotFoundException.
    //
    [DoesNotUseComPort]
    [SingleInstanceMeter]
    public partial class ValvaTo_BSU : IMeters
    {
        //***************** DECLARATIONS *************************
        
        // the name of the meter type
        public static string _Name => "ValvaTo BSU";
        
        // logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        // Strings for load cell units
        private static readonly string[] TempUnits = new[] { "mV/V" };

        // the base station com port
        private byte BaseStationComPort => 0;

        // the base station com port baud rate
        private int BaseStationBaudRate => 0;

        // the base station USB port
        private byte BaseStationUSBAddress => 1;

        // the internal serial number
        public string SerialNumber { get; set; }
        
        // the port name
        public string ConnectionName { get; private set; }

        // meter name
        public string Name => _Name;
        
        // possible cal types
        public List<string> PossibleCals { get; private set; } = new();
        
        // possible output units
        public List<string> PossibleUnits { get; private set; } = new(TempUnits);
        
        // supported channels
        public List<int> Channels { get; private set; } = new();
        
        // Meter readability
        public double Readability { get; set; } = 0.00001;
        
        // the message queue handler
        private HardwareMessageHandler MessageHandler;
        
        // the meter data tag setting
        private int MeterDataTag;
        
        // the meter data error flag
        private bool MeterDataError;
        
        // the timeout timer
        private System.Timers.Timer DataReadTimeoutTimer = null;

        // the net value
        double NetValue = 0;
        
        // the last tared net meter value
        private double? NetTareValue = null;

        // the gross meter value
        private double GrossValue = 0;

        // the completion item
        private TaskCompletionSource<double> RequestingNewValue = new();
        
        // flag set if the USB port is open
        private bool IsUsbPortOpen = false;

        // flag set if the DLL meter data call-back have been registered
        private bool IsMeterCallbackRegistered = false;
        
        // the delegate that the DLL will use to send meter data to this class
        public delegate void DataProviderCallbackDelegate (byte BaseStation, int DataTag, float Value, byte Status, byte Error, byte LowBatt, byte RSSI, byte CV);
        
        public void MeterDataCallback (byte BaseStation, int DataTag, float Value, byte Status, byte Error, byte LowBatt, byte RSSI, byte CV)
        {
            // Readings for any other data tag are dropped. MeterDataTag is the tag given to
            // SOFTPAIR when pairing.
            if (DataTag != MeterDataTag) { return; }
            
            // Kept for ReadNetValueAsync, which checks it after the value arrives.
            MeterDataError = Error != 0;
            
            // start the safe data timer to time this callback out if too much time passes without another
            DataReadTimeoutTimer.Stop();
            // Stop then Start restarts the one-shot timer, so each accepted reading pushes the
            // timeout another 5000 ms out.
            DataReadTimeoutTimer.Start();

            GrossValue = Value;
            // With a tare, net is gross minus tare: a gross of 1.25 with a tare of 0.25 gives 1.0.
            // Without a tare, net equals gross.
            if(NetTareValue.HasValue) { NetValue = GrossValue - NetTareValue.Value; }
            else { NetValue = GrossValue; }
            
            // temporarily store the net value and trigger the thread waiting for this value
            RequestingNewValue?.TrySetResult(NetValue);
        }

        /// <summary>
        /// meter has not reported its' value in a specified amount of time
        /// we assume there is some problem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MeterReadTimeoutEvent(object sender, ElapsedEventArgs e)
        {
            // UNREGISTER THE DELEGATE SO THAT A NEW ONE KNOWS TO BE CREATED AND IS NOT SKIPPED SINCE WE THINK IT IS ALREADY ALL SET
            UnRegisterMeterDataCallBack();
            
            // trigger the completion task
            RequestingNewValue?.TrySetCanceled();
        }

        /// <summary>
        /// register the delegate to the T24 DLL.  this delegate is how the DLL receives the data from the load cells.
        /// the DLL only keeps one delegate at a time so there cannot be multiple instances of a meter data readering 
        /// feature.
        /// </summary>
        private void RegisterMeterDataCallBack()
        {
            // need to registerthe delegate that will take meter data from the DLL.  if we already
            // registered it then do not worry
            if (!IsMeterCallbackRegistered)
            {
                try
                {
                    // Create the delegate. 
                    DataProviderCallbackDelegate CallbackDelegate = new DataProviderCallbackDelegate(MeterDataCallback);
                    // The handle keeps the delegate reachable so the garbage collector does not
                    // reclaim it while the DLL still holds the function pointer taken from it.
                    GCHandle handle = GCHandle.Alloc(CallbackDelegate);
                    IntPtr DelegateAddress = Marshal.GetFunctionPointerForDelegate(CallbackDelegate);
                    REGISTERCALLBACKDP(DelegateAddress);
                    Logger.Trace("DID REGISTER METER DATA-CALL-BACK METHOD");
                    
                    // Set only after REGISTERCALLBACKDP returns. If it throws, the flag stays
                    // false and the next call tries again.
                    IsMeterCallbackRegistered = true;
                }
                catch (Exception ex)
                {
                    string errMsg = "COULD NOT REGISTER METER DATA-CALL-BACK METHOD";
                    Logger.Trace(errMsg);
                    throw new IOException(errMsg);
                }
            }
        }

        /// <summary>
        /// unregister the meter data callback with the DLL 
        /// </summary>
        private void UnRegisterMeterDataCallBack()
        {
            // if connection was open then close it first
            if (IsMeterCallbackRegistered)
            {
                try
                {
                    // A zero pointer takes the place of the delegate in the DLL.
                    REGISTERCALLBACKDP(IntPtr.Zero);

                    Logger.Trace("DID UNREGISTER METER DATA-CALL-BACK METHOD");

                    // Cleared so the next ReadNetValueAsync registers the callback again instead
                    // of skipping it.
                    IsMeterCallbackRegistered = false;
                }
                catch (Exception ex)
                {
                    string errMsg = "COULD NOT UNREGISTER METER DATA-CALL-BACK METHOD";
                    Logger.Trace(errMsg);
                    throw new IOException(errMsg);
                }
            }
        }

        /// <summary>
        /// a fatal error occurred related to the meter (i.e. can't communicate)
        /// </summary>
        public event EventHandler<GeneralEventArgs>? FatalError;

        /// <summary>
        /// One 5000 ms limit is shared by the read timeout timer and the polling loops in
        /// TestMeterDataRead and ResumeDataTransmission.
        /// </summary>
        private double TimeoutDurationMs => 5000;

        //********* METERS INTERFACE METHODS ***************
        public ValvaTo_BSU(int meterId, int meterDataTag)
        {
            Logger.Trace("CREATE NEW INSTANCE: " + GetType().Name);
            
            // Must be set before OpenPortAndPairMeter, because SoftPairMeter and TestMeterDataRead
            // send this tag.
            MeterDataTag = meterDataTag;
            
            // Open the port and pair the meter (which does a lot)
            OpenPortAndPairMeter(meterId);
        }

        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            Logger.Trace("DISPOSE INSTANCE: " + GetType().Name);
            
            // close the connection (in a method vs just using closeport())
            DataReadTimeoutTimer.Stop();
            UnRegisterMeterDataCallBack();
            // Cancelling a pending read makes ReadNetValueAsync throw TimeoutException, so a read
            // cut short by disposal reports as a timeout.
            RequestingNewValue?.TrySetCanceled();
            
            if(IsUsbPortOpen)
            {
                ClosePort();
            }

            // close out the message queue handler
            MessageHandler.Dispose();
        }

        /// <summary>
        /// close the comport given on instantiation
        /// </summary>
        public void ClosePort()
        {
            // Queued so the close runs after work already waiting in the message handler.
            MessageHandler.AddTaskToQueueAndRun(new Task(()=>CloseUsbPortInternal()));
        }

        /// <summary>
        /// determine if connection is open
        /// </summary>
        /// <returns></returns>
        public bool IsConnectionOpen()
        {
            return IsUsbPortOpen;
        }

        /// <summary>
        /// read the net value
        /// </summary>
        /// <returns></returns>
        public async Task<List<double>> ReadNetValueAsync(List<string>? units = null, List<int>? channel = null)
        {
            // A completed TaskCompletionSource cannot be completed again, so each read gets a new
            // one. The callback completes whichever instance is current, so this read waits for
            // the next reading after this line.
            RequestingNewValue = new();
            var meterReadTask = RequestingNewValue?.Task;

            // a timeout unregistered the callback and stopped the timer: set them up again
            RegisterMeterDataCallBack();
            DataReadTimeoutTimer.Start();
            try
            {
                await meterReadTask;
            }
            catch (TaskCanceledException)
            {
            }
            // A cancellation from the timeout event or from Dispose ends up here as
            // TimeoutException.
            if(meterReadTask.IsCanceled)
            {
                throw new TimeoutException("DATA READ TIMEOUT OCCURRED");
            }
            else if(MeterDataError)
            {
                // MeterDataError holds the Error byte of the most recent accepted callback.
                string errMsg = "METER REPORTED A DATA ERROR";
                Logger.Trace(errMsg);
                throw new IOException(errMsg);
            }
            return new List<double>() { meterReadTask.Result };
        }

        public void Tare(int? channel = null)
        {
            // Queued on the message handler so a tare runs in order with other queued work such as
            // ClosePort.
            MessageHandler.AddTaskToQueueAndRun(new Task (() => TareInternal()));
        }

        /// <summary>
        /// this exists so that it can run in the queue
        /// </summary>
        public void TareInternal()
        {
            // Takes the last gross value seen. Before any callback GrossValue is 0, so the tare is
            // 0.
            NetTareValue = GrossValue;
        }

        //********** T24 METER INTERFACE METHODS ***************
        
        private void OpenPortAndPairMeter(int meterId)
        {
            // set the cross thread call-back method of the DLL
            SetDllCrossThreadCallback();
            
            // open the port.  Need to do this before every new attempt to find and then pair with a T24 meter
            if(!IsUsbPortOpen)
            {
                IsUsbPortOpen = OpenUsbPort();
                if(!IsUsbPortOpen)
                {
                    throw new IOException("COULD NOT OPEN USB PORT");
                }
            }
            
            // connect to the base station
            bool ConnectIsGood = ConnectToBaseStation();
            if(!ConnectIsGood)
            {
                if(IsUsbPortOpen)
                {
                    // Each failed step after the port opens closes it before throwing, so a failed
                    // construction does not leave the port open.
                    CloseUsbPortInternal();
                }
                throw new IOException("COULD NOT FIND NOR COMMUNICATE WITH A BASE STATION");
            }

            // pair with the meter
            bool PairIsGood = SoftPairMeter(meterId);
            if(!PairIsGood)
            {
                if(IsUsbPortOpen)
                {
                    CloseUsbPortInternal();
                }
                throw new IOException("COULD NOT PAIR BASE STATION WITH METER");
            }

            // tell remote bsu to start transmitting data
            try
            {
                ResumeDataTransmission(meterId);
            }
            catch (IOException)
            {
                // ResumeDataTransmission throws IOException itself. The port is closed and the
                // same exception is rethrown.
                CloseUsbPortInternal();
                throw;
            }

            // determine that data can be read
            bool DataReadIsGood = TestMeterDataRead();
            if(!DataReadIsGood)
            {
                if(IsUsbPortOpen)
                {
                    CloseUsbPortInternal();
                }
                throw new IOException("COULD NOT RECEIVE DATA FROM METER");
            }

            // register the callback in the DLL to receive meter data
            try
            {
                RegisterMeterDataCallBack();
            }
            catch (IOException)
            {
                // RegisterMeterDataCallBack reports any failure as IOException, caught here to
                // close the port first.
                CloseUsbPortInternal();
                throw;
            }
            
            // setup the timeout timer
            DataReadTimeoutTimer = new System.Timers.Timer(TimeoutDurationMs);
            // One-shot timer. After one timeout the callback stays unregistered until
            // ReadNetValueAsync registers it and starts the timer again.
            DataReadTimeoutTimer.AutoReset = false;       // shut off the time when it elapses
            DataReadTimeoutTimer.Elapsed += new ElapsedEventHandler(MeterReadTimeoutEvent);
            // Started at once, so if no reading arrives within 5000 ms the timeout event
            // unregisters the callback.
            DataReadTimeoutTimer.Start();

            // The serial number is the meter ID in uppercase hex: 1234 gives "4D2".
            SerialNumber = ConvertIntToHexString(meterId);
            
            // create the message queue handler
            MessageHandler = new(Name);
            // Fatal errors from the message handler are passed on with the handler as sender.
            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
        }
        

        /// <summary>
        /// set the cross thread call-back method for the dll to use when accessing methods in this thread
        /// </summary>
        /// <exception cref="IOException"></exception>
        private void SetDllCrossThreadCallback()
        {
            try
            {
                SETCROSSTHREADCALLBACK();
                Logger.Trace("DID SET CROSS THREAD CALLBACK");
            }
            catch (Exception ex)
            {
                string errMsg = "COULD NOT SET CROSS THREAD CALLBACK";
                Logger.Trace(errMsg);
                throw new IOException(errMsg + " " + ex.Message);
            }
        }

        /// <summary>
        /// try to open the USB port
        /// </summary>
        private bool OpenUsbPort()
        {
            Logger.Trace("TRY TO OPEN USB PORT WITH COM PORT " + BaseStationComPort.ToString() + " AND BAUD RATE " + BaseStationBaudRate.ToString());
            byte Response = OPENPORT(BaseStationComPort, BaseStationBaudRate);
            Logger.Trace(GetOpenPortResponseDescription((OpenPortResponseCodes)Response) + "   USB PORT: " + BaseStationUSBAddress.ToString());
            // Only PortOpenedOK counts as open. Every other response code makes
            // OpenPortAndPairMeter throw.
            return Response == (byte)OpenPortResponseCodes.PortOpenedOK;
        }

        /// <summary>
        /// try to connect to the base station
        /// </summary>
        private bool ConnectToBaseStation()
        {
            int BaseStationId = BASESTATIONID(BaseStationUSBAddress);
            // An ID of 0 means no base station answered at the USB address.
            if (BaseStationId == 0)
            {
                Logger.Trace("BASE STATION DOES NOT EXIST OR COULD NOT BE COMMUNICATED WITH (RETURNED BASE STATION ID IS 0)");
                return false;
            }
            Logger.Trace("BASE STATION DISCOVERED HAVING ID:  " + BaseStationId.ToString("X"));
            return true;
        }

        bool SoftPairMeter(int meterId)
        {
            Logger.Trace("TRYING TO PAIR BASE STATION WITH METER " + ConvertIntToHexString(meterId));
            byte Response = SOFTPAIR(BaseStationUSBAddress, meterId, MeterDataTag);
            // Only PairWasNotSuccessful is a failure. Every other response code counts as paired.
            if (Response == (byte)SoftPairResponseCodes.PairWasNotSuccessful)
            {
                Logger.Trace("PAIRING WAS NOT SUCCESSFUL   RESPONSE CODE " + Response.ToString() + "   NO REMOTE DEVICE WAS DETECTED");
                return false;
            }
            Logger.Trace("SUCCESSFULL PAIRING OF BASE STATION TO METER");
            return true;
        }

        /// <summary>
        /// attempt to read data from the BSU
        /// </summary>
        private bool TestMeterDataRead()
        {
            Byte DataWasReceived = 0;
            
            // this latency time was 0.00 ms while testing with virtual serial port and bsu
            DateTime StartTime = DateTime.Now;
            // Polls with no delay until the DLL reports the tag as received or 5000 ms pass.
            while (DataWasReceived != (byte)DataProviderInfoCodes.DataTagReceived)
            {
                // set inputs to the call so that we don't receive un-needed data and to detect a timeout
                Byte BaseStation = 0;
                float Value = 0;
                Byte Status = 0;
                Byte RSSI = 0;
                Byte CV = 0;
                Byte Error = 0;
                Byte LowBatt = 0;
                Int32 IntervalMs = 0;
                Int32 LastReceivedMs = 0;
                
                DataWasReceived = DATAPROVIDERINFO(MeterDataTag,
                                                   ref BaseStation,
                                                   ref Value,
                                                   ref Status,
                                                   ref RSSI,
                                                   ref CV,
                                                   ref Error,
                                                   ref LowBatt,
                                                   ref IntervalMs,
                                                   ref LastReceivedMs);
                
                double LatencyTimeMs = (DateTime.Now - StartTime).TotalMilliseconds;
                
                // if timeout occurs then cancel here and do not impede mainline code which would be a bad situation 
                // with production
                if(LatencyTimeMs > TimeoutDurationMs)
                {
                    // After a timeout DataWasReceived keeps the last code the DLL returned.
                    break;
                }
            }
            
            Logger.Trace("TEST METER DATA READ LATENCY TIME THAT OCCURRED MS: " + (DateTime.Now - StartTime).TotalMilliseconds);
            
            // Only DataTagNotReceived counts as failure. Any other code left after a timeout is
            // treated as success.
            if (DataWasReceived == (byte)DataProviderInfoCodes.DataTagNotReceived) 
            {
                Logger.Trace("COULD NOT RECEIVE DATA FROM METER HAVING DATA TAG " + ConvertIntToHexString(MeterDataTag));
                return false;
            }
            Logger.Trace("COULD RECEIVE DATA FROM METER HAVING DATA TAG " + ConvertIntToHexString(MeterDataTag));
            return true;
        }

        /// <summary>
        /// close the USB port
        /// </summary>
        /// <exception cref="IOException"></exception>
        private void CloseUsbPortInternal()
        {
            try
            {
                // Cleared before CLOSEPORT, so the port counts as closed even when CLOSEPORT
                // throws.
                IsUsbPortOpen = false;
                CLOSEPORT();
                Logger.Trace("DID CLOSE USB PORT");
            }
            catch (Exception ex)
            {
                string errMsg = "COULD NOT CLOSE USB PORT";
                Logger.Trace(errMsg);
                throw new IOException(errMsg + " " + ex.Message);
            }
        }

        private void ResumeDataTransmission(int meterId)
        {
            // Starting from a non-OK code makes the loop call COMMANDRESUME at least once.
            Byte Response = (byte)ResumeResponseCodes.NoResponseFromRemoteDevice;
            
            // this latency time was 0.06 seconds
            DateTime StartTime = DateTime.Now;
            while (Response != (byte)ResumeResponseCodes.ReceivedResponseOK)
            {
                // Repeats the command with no delay until OK or until 5000 ms pass.
                Response = COMMANDRESUME(BaseStationUSBAddress, meterId);
                
                double LatencyTimeMs = (DateTime.Now - StartTime).TotalMilliseconds;
                
                // if timeout occurs then cancel here and do not impede mainline code which would be a bad situation 
                // with production
                if(LatencyTimeMs > TimeoutDurationMs)
                {
                    break;
                }
            }

            Logger.Trace("RESUME DATA TRANSMISSION LATENCY TIME THAT OCCURRED MS: " + (DateTime.Now - StartTime).TotalMilliseconds);
            
            Logger.Trace("RESUME " + GetResumeResponseDescription((ResumeResponseCodes)Response) + " (USB PORT: " + BaseStationUSBAddress.ToString() + ")");
            // Any code other than ReceivedResponseOK, including the last one after a timeout, ends
            // as IOException.
            if (Response != (byte)ResumeResponseCodes.ReceivedResponseOK) throw new IOException("COULD NOT RESUME DATA TRANSMISSION");
        }
        
        static string ConvertIntToHexString(int value)
        {
            try
            {
                // Negative values print as two's complement: -1 gives "FFFFFFFF".
                return value.ToString("X");
            }
            catch (FormatException ex)
            {
                Logger.Trace("ARGUMENT EXCEPTION OCCURRED WHEN TRYING CONVERT INT TO HEX STRING: " + value.ToString());
                throw;
            }
        }
        
    }

 
}

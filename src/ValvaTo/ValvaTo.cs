namespace ValvaTo
{
    public enum OpenPortResponseCodes
    {
        PortOpenedOK,                          //Port has been successfully opened and is ready to use
        InvalidSettings,                       //One or more of the parameters supplied to the function is invalid
        CouldNotOpenSerialPort,                //The port has failed to open, one or more settings supplied to the serial port may be invalid or the COM port number may not exist
    }

    public enum ResumeResponseCodes
    {
        ReceivedResponseOK,                    //Resume is performed correctly and all parameters are valid
        NoResponseFromBaseStation,             //No response from the base station
        NoResponseFromRemoteDevice,            //No response from the remote device (for what ever reason, this may be due to the remote being powered off, or the packet was corrupted etc)
        NAKResponseFromRemoteDevice,           //The remote has received and acknowledged our request (within reason)
    }

    public enum DataErrorCodes
    {
        NoError,                                //NoError = 0, this is the channel error code if there is no error associated with the loadcell or instrument
        ErrorExists                             //ErrorExists = 1 // // this is the channel error code if there is an error associated with the loadcell or instrument ie there is a fault of some type
    }

    public enum DataProviderInfoCodes
    {
        DataTagNotReceived,                     //DataTagNotReceived = 0, Value is invalid and no weight reading was received during the language time.
        DataTagReceived                         //DataTagReceived = 1,  //This is the normal operating status and shows that a weight reading has been successfully received. This does not neccessary mean the weight value is stable, it just means that the communications link is okay.
    }

    public enum SoftPairResponseCodes
    {
        PairWasSuccessful = 0,                  //This indicates the base station and remote have been successfully paired
        PairWasNotSuccessful = 2,    
    }
}

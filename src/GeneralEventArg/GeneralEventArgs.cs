namespace GeneralEventArg
{
    /// <summary>
    /// event arguments carrying a message (i.e. why a meter can't communicate)
    /// </summary>
    public class GeneralEventArgs : EventArgs
    {
        public string Message { get; }

        public GeneralEventArgs(string message)
        {
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }
}

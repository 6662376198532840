using System.IO.Ports;
using System.Runtime.ExceptionServices;
using GeneralEventArg;
using NLog;

namespace HardwareMessageHandlers
{
    /// <summary>
    /// Runs the tasks that talk to one meter one at a time, so that no two talk to it at once
    /// </summary>
    public class HardwareMessageHandler : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string Name;

        // held while a task runs; a task handed in from inside a running task runs at once
        private readonly object Queue = new();

        /// <summary>
        /// a fatal error occurred related to the meter (i.e. can't communicate)
        /// </summary>
        public event EventHandler<GeneralEventArgs>? FatalError;

        public HardwareMessageHandler(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Run an unstarted task in its turn and wait for it
        /// </summary>
        public void AddTaskToQueueAndRun(Task task)
        {
            // a task run from inside another is reported once, by the outer one
            bool outermost = !Monitor.IsEntered(Queue);
            lock (Queue)
            {
                task.RunSynchronously();
            }
            if (task.Exception?.InnerException is Exception e)
            {
                if (e is IOException && outermost)
                {
                    Logger.Trace($"{Name} FATAL ERROR: {e.Message}");
                    FatalError?.Invoke(this, new GeneralEventArgs(e.Message));
                }
                ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        /// <summary>
        /// Run an unstarted task in its turn and return its result
        /// </summary>
        public T AddTaskToQueueAndRun<T>(Task<T> task)
        {
            AddTaskToQueueAndRun((Task)task);
            return task.Result;
        }

        public string SendSerialMessageWithLoggingAndGetResponse(SerialPort port, string message, string name, Logger logger)
        {
            SendSerialMessageWithLoggingNoResponse(port, message, name, logger);
            var response = port.ReadLine();
            logger.Trace($"{name} RESPONSE: {response}");
            return response;
        }

        public void SendSerialMessageWithLoggingNoResponse(SerialPort port, string message, string name, Logger logger)
        {
            logger.Trace($"{name} WRITING: {message}");
            port.WriteLine(message);
        }

        /// <summary>
        /// Waits for the task in progress to finish
        /// </summary>
        public void Dispose()
        {
            lock (Queue)
            {
            }
        }
    }
}

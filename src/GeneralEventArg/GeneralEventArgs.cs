using System;

namespace GeneralEventArg
{
    /// <summary>
    /// Event data carrying a message for the user and a code.
    /// </summary>
    public class GeneralEventArgs : EventArgs
    {
        public GeneralEventArgs(string message, int code)
        {
            Message = message;
            Code = code;
        }

        /// <summary>
        /// The message to show.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// The code that goes with the message.
        /// </summary>
        public int Code { get; }
    }
}

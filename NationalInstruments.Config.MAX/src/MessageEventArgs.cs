using System;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// Event data carrying a message.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            // May be null; no check is made.
            Message = message;
        }

        public string Message
        {
            get;
            private set;
        }
    }
}

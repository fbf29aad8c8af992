/*
 * Carries log text stamped with the local time at which the message object is constructed.
 */
using System;

namespace DalvaNia.Core.Messages
{
    public class LogMessage
    {
        public string Text { get; }
        public DateTime Timestamp { get; }

        public LogMessage(string text)
        {
            Text = text;
            Timestamp = DateTime.Now;
        }
    }
}

/*
 * Event arguments reporting settings progress as a message plus an integer value, both fixed at
 * construction.
 */
using System;

namespace ShadowSense.Events
{
    public class SettingsProgressEvent : EventArgs
    {
        public SettingsProgressEvent(string message, int value)
        {
            this.Message = message;
            this.Value = value;
        }

        public string Message { get; private set; }
        public int Value { get; private set; }
    }
}

using System;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Talks to the display's on-screen-display (OSD) controller over the serial line that the
    /// ShadowSense bar passes through. Commands are sent one at a time from a queue; every reply
    /// line the display sends comes out of Response.
    /// </summary>
    public interface IOSDCommunicationService
    {
        /// <summary>
        /// Queues a command. The reply is awaited until a line starting with expectedResponse
        /// arrives (or the reply time is over). A queued, unsent command whose replacePrefix is
        /// the same non-empty prefix is dropped first, so only the latest value of one setting is
        /// sent (a moving slider). sendFirst puts the command at the head of the queue.
        /// </summary>
        void AddToSendQueue(string command, string expectedResponse, string replacePrefix, bool sendFirst);

        IObservable<string> Response { get; }
    }
}

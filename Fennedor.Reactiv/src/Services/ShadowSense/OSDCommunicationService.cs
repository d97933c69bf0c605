/*
 * Sends text commands to a ShadowSense bar's serial pass-through and publishes every reply line on
 * Response. AddToSendQueue puts commands into a linked list under queueLock and releases a
 * semaphore. A single background loop, started by the constructor, waits on that semaphore, takes
 * the head of the list and runs SendAsync. SendAsync writes the packets built by ToPackets, then
 * polls the bar and splits the text with TakeLines. Dispose cancels the loop and completes
 * Response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShadowSense;
using ShadowSense.Events;
using Splat;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// IOSDCommunicationService over the ShadowSense bar's COM pass-through (RS232 packets of at
    /// most ComPassThroughData.MaxPayloadSize bytes). One command is on the line at a time: it is
    /// written, then the bar is read until the expected reply line has come or ReplyTimeout has
    /// passed. Reply text is split into lines at carriage returns (the terminator stays on the
    /// line); a partial line left at the end of a wait is sent on as it is.
    /// </summary>
    public class OSDCommunicationService : IOSDCommunicationService, IEnableLogger, IDisposable
    {
        /// <summary>
        /// With 1500 ms in total and 50 ms between empty reads, a silent bar is polled about 30
        /// times before the wait ends.
        /// </summary>
        public static readonly TimeSpan ReplyTimeout = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan ReadInterval = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Once queued, ExpectedResponse and ReplacePrefix are never null; AddToSendQueue turns
        /// null into the empty string.
        /// </summary>
        private class QueuedCommand
        {
            public string Command;
            public string ExpectedResponse;
            public string ReplacePrefix;
        }

        private readonly IShadowSenseDeviceService deviceService;
        /// <summary>
        /// Guarded by queueLock. The head is the next command to send, and sendFirst puts a new
        /// command there.
        /// </summary>
        private readonly LinkedList<QueuedCommand> queue = new LinkedList<QueuedCommand>();
        private readonly object queueLock = new object();
        /// <summary>
        /// Counts releases, not entries. Replacement can remove entries without taking a count
        /// back, so the count may exceed the queue length.
        /// </summary>
        private readonly SemaphoreSlim queueSignal = new SemaphoreSlim(0);
        private readonly Subject<string> response = new Subject<string>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public OSDCommunicationService(IShadowSenseDeviceService deviceService)
        {
            this.deviceService = deviceService;
            // The loop runs on a pool thread for the life of the instance and ends only when
            // Dispose cancels the token.
            Task.Run(() => ProcessQueueAsync(cancellation.Token));
        }

        public IObservable<string> Response => response;

        public void AddToSendQueue(string command, string expectedResponse, string replacePrefix, bool sendFirst)
        {
            // Null or empty commands are ignored and release nothing.
            if (string.IsNullOrEmpty(command))
                return;

            var item = new QueuedCommand { Command = command, ExpectedResponse = expectedResponse ?? string.Empty, ReplacePrefix = replacePrefix ?? string.Empty };
            lock (queueLock)
            {
                // Only commands still waiting with the same non-empty prefix are dropped; one
                // already being sent runs to its end. For example, queued A(p) and B(q) followed
                // by C(p) leave B then C.
                if (item.ReplacePrefix.Length > 0)
                {
                    var node = queue.First;
                    while (node != null)
                    {
                        var next = node.Next;
                        if (node.Value.ReplacePrefix == item.ReplacePrefix)
                            queue.Remove(node);
                        node = next;
                    }
                }

                // sendFirst puts the command ahead of every waiting command, but not ahead of the
                // one already on the line.
                if (sendFirst)
                    queue.AddFirst(item);
                else
                    queue.AddLast(item);
            }
            queueSignal.Release();
        }

        private async Task ProcessQueueAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Each release wakes the loop once, and each wake sends at most one command.
                    await queueSignal.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                QueuedCommand item;
                lock (queueLock)
                {
                    // A replaced command leaves a signal without an entry.
                    if (queue.Count == 0)
                        continue;
                    item = queue.First.Value;
                    queue.RemoveFirst();
                }

                try
                {
                    // Failures other than cancellation are logged and the loop moves on, so one
                    // bad command does not stop the queue.
                    await SendAsync(item, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception e)
                {
                    this.Log().Warn(e, "OSD command failed: " + item.Command);
                }
            }
        }

        private async Task SendAsync(QueuedCommand item, CancellationToken token)
        {
            var device = deviceService?.Device;
            // With no open bar the command is dropped, not kept for later.
            if (device == null || !device.IsOpen)
            {
                this.Log().Debug("No ShadowSense bar open; OSD command not sent: " + item.Command);
                return;
            }

            foreach (var packet in ToPackets(item.Command))
            {
                // If any packet is not acknowledged, the remaining packets are not written and no
                // reply is awaited.
                var state = device.WriteComPassThroughData(packet);
                if (state != AcknowledgeState.Ok)
                {
                    this.Log().Warn($"OSD command not acknowledged ({state}): {item.Command}");
                    return;
                }
            }

            var received = new StringBuilder();
            var watch = Stopwatch.StartNew();
            bool replied = false;
            while (!replied && watch.Elapsed < ReplyTimeout)
            {
                token.ThrowIfCancellationRequested();
                // A read that brings data is followed at once by another read; only an empty or
                // failed read waits ReadInterval.
                if (device.ReadComPassThroughData(out ComPassThroughData data) == AcknowledgeState.Ok
                    && data?.Payload != null && data.Payload.Count > 0)
                {
                    received.Append(Encoding.ASCII.GetString(data.Payload.ToArray()));
                    // Every complete line goes to Response, including lines before and after the
                    // expected one in the same chunk. With an empty ExpectedResponse, the first
                    // complete line ends the wait. For example, expecting "VAL" and reading
                    // "OK\rVAL=3\rX" emits "OK\r" and "VAL=3\r", ends the loop, and then sends "X"
                    // on as a partial line.
                    foreach (var line in TakeLines(received))
                    {
                        response.OnNext(line);
                        if (item.ExpectedResponse.Length == 0 || line.StartsWith(item.ExpectedResponse, StringComparison.Ordinal))
                            replied = true;
                    }
                }
                else
                {
                    await Task.Delay(ReadInterval, token).ConfigureAwait(false);
                }
            }

            if (received.Length > 0)
            {
                response.OnNext(received.ToString());
            }
        }

        /// <summary>
        /// The command as RS232 pass-through packets, ASCII, at most MaxPayloadSize bytes each.
        /// </summary>
        public static IEnumerable<ComPassThroughData> ToPackets(string command)
        {
            // Encoding.ASCII turns characters outside ASCII into '?'. For a MaxPayloadSize of m, a
            // command of 2m+1 bytes gives packets of m, m and 1 bytes; an empty command gives
            // none.
            byte[] bytes = Encoding.ASCII.GetBytes(command);
            for (int offset = 0; offset < bytes.Length; offset += ComPassThroughData.MaxPayloadSize)
            {
                int count = Math.Min(ComPassThroughData.MaxPayloadSize, bytes.Length - offset);
                var packet = new ComPassThroughData
                {
                    PacketType = ComPassThroughPacketType.RS232,
                    KeyboardModifier = ComPassThroughKeyboardModifier.None,
                };
                for (int i = 0; i < count; i++)
                    packet.Payload.Add(bytes[offset + i]);
                yield return packet;
            }
        }

        /// <summary>
        /// Removes and returns the complete lines (ending in a carriage return) at the start of
        /// the buffer.
        /// </summary>
        public static List<string> TakeLines(StringBuilder buffer)
        {
            var lines = new List<string>();
            string text = buffer.ToString();
            int start = 0;
            int end;
            // For a buffer holding "A\rBC\rD", this returns "A\r" and "BC\r" and leaves "D" in the
            // buffer; text with no carriage return is left whole.
            while ((end = text.IndexOf('\r', start)) >= 0)
            {
                lines.Add(text.Substring(start, end - start + 1));
                start = end + 1;
            }
            buffer.Remove(0, start);
            return lines;
        }

        public void Dispose()
        {
            // Cancelling makes the pending WaitAsync or Delay throw OperationCanceledException,
            // which ends the loop. Completing the subject tells Response subscribers that no more
            // lines will come.
            cancellation.Cancel();
            response.OnCompleted();
        }
    }
}

/*
 * Exposes screen-mask, touch-confidence, stylus and eraser settings of a ShadowSense device as
 * single-value get and set calls built on two whole-block transfers: a screen-mask data block and
 * a stylus data block. Each getter with a body here reads the relevant block and lifts out one
 * field, or four for the mask, into an AcknowledgeEvent. Each setter with a body reads the block,
 * overwrites one field and writes the entire block back, so the other fields return to the device
 * as they were read. The stylus read and write and the screen-mask write are abstract and come
 * from derived classes. Shorter overloads fill in DefaultTimeout and CancellationToken.None, and
 * the synchronous forms wrap the async ones through GetSynchronousValue and SetSynchronousValue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ShadowSense.Events;
using ShadowSense.Models;

namespace ShadowSense
{
#pragma warning disable S3874

    /// <summary>
    /// The base abstraction class for all ShadowSense devices.
    /// </summary>
    internal abstract partial class ShadowSenseDeviceShell : IShadowSenseDevice
    {
        // -- Device State -- //
        #region shadow-sense/device

        #region ScreenMaskData

        /// <summary>
        /// Write the data to the ScreenMask device.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="milliSecondsTimeout"></param>
        /// <param name="token"></param>
        /// <returns>
        /// Awaitable using Task API with AcknowledgeState result.<br/>
        /// Useful for detecting failure before inspecting AcknowledgeEvent.Data and processing the event.
        /// - AcknowledgeState.Acknowledge == Successful write of data by the ShadowSense driver.<br/>
        /// - AcknowledgeState.Pending == Driver failed to write for some other reason.<br/>
        /// - AcknowledgeState.Invalid == Driver failed to write data due to corruption.<br/>
        /// - AcknowledgeState.Timeout == Driver failed to write within timeout period specified
        /// or that written data did not update on the driver.
        /// </returns>
        public abstract Task<AcknowledgeEvent> WriteScreenMaskDataAsync(
            ScreenMaskData data,
            int milliSecondsTimeout,
            CancellationToken token);

        /// <summary>
        /// Writes a whole screen-mask block using the instance's DefaultTimeout and no
        /// cancellation. The result is whatever the abstract three-argument overload returns for
        /// that block.
        /// </summary>
        public Task<AcknowledgeEvent> WriteScreenMaskDataAsync(ScreenMaskData data)
        {
            // Named arguments are not used here, so argument order must match the abstract
            // signature: data, timeout, token.
            return WriteScreenMaskDataAsync(
                data,
                this.DefaultTimeout,
                CancellationToken.None);
        }

        /// <summary>
        /// Keeps the caller's token but takes the timeout from DefaultTimeout, so cancellation can
        /// still end the write before the default period runs out.
        /// </summary>
        public Task<AcknowledgeEvent> WriteScreenMaskDataAsync(
                ScreenMaskData data,
                CancellationToken token)
        {
            // Positional call into the abstract overload, where the driver-specific write actually
            // happens.
            return WriteScreenMaskDataAsync(
                data,
                this.DefaultTimeout,
                token);
        }

        /// <summary>
        /// Uses the caller's timeout with CancellationToken.None, so nothing but the
        /// implementation's timeout handling can end this write early.
        /// </summary>
        public Task<AcknowledgeEvent> WriteScreenMaskDataAsync(
                ScreenMaskData data,
                int milliSecondsTimeout)
        {
            // Passing CancellationToken.None means the write cannot be cancelled from outside once
            // started.
            return WriteScreenMaskDataAsync(
                data,
                milliSecondsTimeout,
                CancellationToken.None);
        }
        #endregion

        #region ScreenMask

        /// <summary>
        /// Synchronously get the ScreenMask data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetScreenMask(out ScreenMask data)
            => GetSynchronousValue(
                async () => await GetScreenMaskAsync(), 
                out data);

        /// <summary>
        /// Parameterless form used by the synchronous GetScreenMask. It reads with DefaultTimeout
        /// and no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync()
            => GetScreenMaskAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read that uses DefaultTimeout as the wait limit.
        /// </summary>
        public Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync(CancellationToken token)
            => GetScreenMaskAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller-chosen timeout with no cancellation token.
        /// </summary>
        public Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync(
                int milliSecondsTimeout)
            => GetScreenMaskAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        
        /// <summary>
        /// Builds a ScreenMask from one read of the screen-mask data block and writes nothing back.
        /// Every return carries the read's Id, State and Retries unchanged, so State alone tells a
        /// caller whether Data was filled in. The block also holds TouchConfidence, which this
        /// method ignores.
        /// </summary>
        public virtual async Task<
            AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The whole block comes back from one read even though only the four edge values are
            // used below.
            var dataAck = await ReadScreenMaskDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // This branch tests Failed, while the single-field getters test Successful; only what
            // Failed reports decides whether a ScreenMask is built.
            if (dataAck.Failed)
            {
                // The failure event is made without the data argument, and dataAck.Data is not
                // touched on this path. A read that ended with, say, Invalid after 2 retries is
                // reported as Invalid with Retries 2.
                return new AcknowledgeEvent<ScreenMask>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Field mapping is one to one: TopMask to Top, BottomMask to Bottom, LeftMask to Left
            // and RightMask to Right. A block holding 10, 12, 5 and 7 gives a ScreenMask of Top
            // 10, Bottom 12, Left 5, Right 7.
            var data = new ScreenMask
            {
                Top = dataAck.Data.TopMask,
                Bottom = dataAck.Data.BottomMask,
                Left = dataAck.Data.LeftMask,
                Right = dataAck.Data.RightMask
            };

            // The success event reuses the read's status fields, so it differs from the underlying
            // read only in the type of its Data.
            return new AcknowledgeEvent<ScreenMask>(
                id: dataAck.Id,
                state: dataAck.State,
                retries: dataAck.Retries,
                data: data);

        }

        /// <summary>
        /// Synchronously set the ScreenMask data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetScreenMask(ScreenMask data)
            => SetSynchronousValue(async () => await SetScreenMaskAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetScreenMask's synchronous wrapper comes through this
        /// overload.
        /// </summary>
        public Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data)
            => SetScreenMaskAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set with DefaultTimeout. The same token reaches both the read and the write
        /// in the four-argument overload.
        /// </summary>
        public Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data, CancellationToken token)
            => SetScreenMaskAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no token. The timeout is handed unchanged to both device transfers.
        /// </summary>
        public Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data, int milliSecondsTimeout)
            => SetScreenMaskAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

       

        /// <summary>
        /// Changes only the four mask edges by read-modify-write. The block is read first so that
        /// every other field in it, TouchConfidence included, goes back with the value just read;
        /// building a fresh block here would send defaults for those fields instead. The two device
        /// transfers are awaited in sequence, and the outcome of the second is reported.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetScreenMaskAsync(
                ScreenMask data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // Both the read and the write get the full milliSecondsTimeout and the same token, not
            // a shared budget. A timeout of 500 is passed as 500 to each transfer, so the whole
            // set can wait about twice that.
            var dataAck = await ReadScreenMaskDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // A failed read ends the operation before any write, so the device block is left as it
            // was, and the caller sees the read's status.
            if (dataAck.Failed)
            {
                // No write happened, so this event has the read's Id and Retries rather than any
                // write's.
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Only the edge fields of the block just read are overwritten. The caller's values are
            // copied as given, with no range check or reordering in this method.
            dataAck.Data.TopMask = data.Top;
            dataAck.Data.BottomMask = data.Bottom;

            dataAck.Data.LeftMask = data.Left;
            dataAck.Data.RightMask = data.Right;

            // The modified read block is written, not a new one, which is what carries the
            // untouched fields back unchanged.
            var writeAck = await WriteScreenMaskDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Once the read has succeeded, only the write's Id, State and Retries are reported;
            // the read's values are dropped and no data is attached.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion

        #region TouchConfidence

        /// <summary>
        /// Synchronously get the TouchConfidence data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetTouchConfidence(out byte data)
            => GetSynchronousValue(
                async () => await GetTouchConfidenceAsync(),
                out data);

        /// <summary>
        /// Parameterless form behind GetTouchConfidence: DefaultTimeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync()
            => GetTouchConfidenceAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync(CancellationToken token)
            => GetTouchConfidenceAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync(int milliSecondsTimeout)
            => GetTouchConfidenceAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns the TouchConfidence byte from a read of the screen-mask block. There is no
        /// separate transfer for it, so this costs the same device read as GetScreenMaskAsync.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The same screen-mask read as the mask getter; only one byte of the result is kept.
            var dataAck = await ReadScreenMaskDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Data is attached only when the read reports Successful.
            if(dataAck.Successful)
            {
                // The byte is passed through as read, anywhere from 0 to 255, with no scaling.
                return new AcknowledgeEvent<byte>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.TouchConfidence);
            }

            // Any read not reported Successful yields an event with the read's status and without
            // the data argument.
            return new AcknowledgeEvent<byte>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the TouchConfidence data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetTouchConfidence(byte data)
            => SetSynchronousValue(async () => await SetTouchConfidenceAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetTouchConfidence comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data)
            => SetTouchConfidenceAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set with DefaultTimeout for both the read and the write.
        /// </summary>
        public Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data, CancellationToken token)
            => SetTouchConfidenceAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation, applied to each transfer separately.
        /// </summary>
        public Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data, int milliSecondsTimeout)
            => SetTouchConfidenceAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Sets TouchConfidence by rewriting the whole screen-mask block, so the four mask edges
        /// are sent back exactly as read. This and SetScreenMaskAsync both write the same block,
        /// each carrying the other's fields through unchanged.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetTouchConfidenceAsync(
                byte data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The read supplies the current mask edges, so that the write below does not disturb
            // them.
            var dataAck = await ReadScreenMaskDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // A failed read leaves the device untouched and returns the read's status with no
            // write.
            if (dataAck.Failed)
            {
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Any byte is stored as given; this method does no clamping.
            dataAck.Data.TouchConfidence = data;

            // Writes the block holding the new confidence and the mask edges from the read.
            var writeAck = await WriteScreenMaskDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Reports only the write's status fields; no data is attached.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion
        #endregion

        #region shadow-sense/configuration
        #region StylusData
        /// <summary>
        /// Read the current data of the Stylus device.
        /// </summary>
        /// <param name="milliSecondsTimeout">Max ms to wait before timing out</param>
        /// <param name="token">Pass cancellation token</param>
        /// <returns>
        /// Awaitable using Task API with AcknowledgeState result.<br/>
        /// Useful for detecting failure before inspecting AcknowledgeEvent.Data and processing the event.
        /// - AcknowledgeState.Acknowledge == Successful read of data by the ShadowSense driver.<br/>
        /// - AcknowledgeState.Pending == Driver failed to read for some other reason.<br/>
        /// - AcknowledgeState.Invalid == Driver failed to read data due to corruption.<br/>
        /// - AcknowledgeState.Timeout == Driver failed to read within timeout period specified.
        /// </returns>
        public abstract Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(
            int milliSecondsTimeout,
            CancellationToken token);

        /// <summary>
        /// Write the data to the Stylus device.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="milliSecondsTimeout"></param>
        /// <param name="token"></param>
        /// <returns>
        /// Awaitable using Task API with AcknowledgeState result.<br/>
        /// Useful for detecting failure before inspecting AcknowledgeEvent.Data and processing the event.
        /// - AcknowledgeState.Acknowledge == Successful write of data by the ShadowSense driver.<br/>
        /// - AcknowledgeState.Pending == Driver failed to write for some other reason.<br/>
        /// - AcknowledgeState.Invalid == Driver failed to write data due to corruption.<br/>
        /// - AcknowledgeState.Timeout == Driver failed to write within timeout period specified
        /// or that written data did not update on the driver.
        /// </returns>
        public abstract Task<AcknowledgeEvent> WriteStylusDataAsync(
            StylusData data,
            int milliSecondsTimeout,
            CancellationToken token);
        #endregion
        #region StylusWrite

        /// <summary>
        /// Synchronously read the current stylus data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState ReadStylusData(out StylusData data)
            => GetSynchronousValue(async () => await ReadStylusDataAsync(), out data);

        /// <summary>
        /// Parameterless stylus read used by ReadStylusData: DefaultTimeout, no cancellation,
        /// ending at the abstract read.
        /// </summary>
        public Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync()
            => ReadStylusDataAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable stylus read with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(CancellationToken token)
            => ReadStylusDataAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Stylus read with a caller timeout and no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(int milliSecondsTimeout)
            => ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Synchronously write the entire set of data to the Stylus device.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState WriteStylusData(StylusData data)
            => SetSynchronousValue(async () => await WriteStylusDataAsync(data));

        /// <summary>
        /// Writes the caller's StylusData as a whole with no read first, so every field in it
        /// replaces what the device holds. The single-field setters below read first to avoid that.
        /// </summary>
        public Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data)
            => WriteStylusDataAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Whole-block write with a caller token and DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data, CancellationToken token)
            => WriteStylusDataAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Whole-block write with a caller timeout and no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data, int milliSecondsTimeout)
            => WriteStylusDataAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);
        #endregion

        #region EraserEnable

        /// <summary>
        /// Synchronously get the EraserEnable data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetEraserEnable(out bool data)
            => GetSynchronousValue(
                async () => await GetEraserEnableAsync(),
                out data);

        /// <summary>
        /// Parameterless form behind GetEraserEnable.
        /// </summary>
        public Task<AcknowledgeEvent<bool>> GetEraserEnableAsync()
            => GetEraserEnableAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read using DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<bool>> GetEraserEnableAsync(CancellationToken token)
            => GetEraserEnableAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<bool>> GetEraserEnableAsync(int milliSecondsTimeout)
            => GetEraserEnableAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns EraserEnable from one full stylus-block read; nothing is written.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetEraserEnableAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The whole stylus block is read, including the area limits and stylus settings this
            // method does not return.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Data is attached only when the read reports Successful.
            if (dataAck.Successful)
            {
                // The flag is passed through exactly as the block holds it.
                return new AcknowledgeEvent<bool>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.EraserEnable);
            }

            // Any other read result returns its status with no data attached.
            return new AcknowledgeEvent<bool>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the EraserEnable data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetEraserEnable(bool data)
            => SetSynchronousValue(async () => await SetEraserEnableAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetEraserEnable comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserEnableAsync(bool data)
            => SetEraserEnableAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set; the token reaches both the read and the write.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserEnableAsync(bool data, CancellationToken token)
            => SetEraserEnableAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation, given to each transfer separately.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserEnableAsync(bool data, int milliSecondsTimeout)
            => SetEraserEnableAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Turns the eraser on or off by read-modify-write of the stylus block. The eraser and
        /// stylus area limits and the stylus flag are written back as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetEraserEnableAsync(
                bool data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The read provides the current values of every other stylus setting so that they
            // survive the write.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // No write follows a failed read; its status is returned as is.
            if (dataAck.Failed)
            {
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Only EraserEnable changes in the block before it is sent back.
            dataAck.Data.EraserEnable = data;

            // The same timeout and token used for the read apply again in full to this write.
            var writeAck = await WriteStylusDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Status of the write only, without data.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion

        #region EraserMaximumArea

        /// <summary>
        /// Synchronously get the EraserMaximumArea data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetEraserMaximumArea(out ushort data)
            => GetSynchronousValue(
                async () => await GetEraserMaximumAreaAsync(),
                out data);

        /// <summary>
        /// Parameterless form behind GetEraserMaximumArea.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync()
            => GetEraserMaximumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read using DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync(CancellationToken token)
            => GetEraserMaximumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync(int milliSecondsTimeout)
            => GetEraserMaximumAreaAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns EraserMaximumArea, a ushort from 0 to 65535, from one stylus-block read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // A full stylus read, although one field is used.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Data is attached only on a Successful read.
            if (dataAck.Successful)
            {
                return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.EraserMaximumArea);
            }

            // Any other read result returns its status with no data.
            return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the EraserMaximumArea data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetEraserMaximumArea(ushort data)
            => SetSynchronousValue(async () => await SetEraserMaximumAreaAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetEraserMaximumArea comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data)
            => SetEraserMaximumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data, CancellationToken token)
            => SetEraserMaximumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data, int milliSecondsTimeout)
            => SetEraserMaximumAreaAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Replaces EraserMaximumArea and keeps the other stylus fields as read, through the same
        /// read, modify and write sequence as the other setters.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(
                ushort data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The read is what preserves EraserMinimumArea and the stylus fields in the block
            // written below.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // A failed read leaves the device block unchanged.
            if (dataAck.Failed)
            {
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // The new maximum is stored as given. Nothing here compares it with EraserMinimumArea,
            // so the pair is written with whatever values it ends up holding.
            dataAck.Data.EraserMaximumArea = data;

            // Writes the block with the new maximum and all other fields from the read.
            var writeAck = await WriteStylusDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // The write's status is reported; the read's is dropped.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion

        #region EraserMinimumArea

        /// <summary>
        /// Synchronously get the EraserMinimumArea data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetEraserMinimumArea(out ushort data)
            => GetSynchronousValue(
                async () => await GetEraserMinimumAreaAsync(),
                out data);

        /// <summary>
        /// Parameterless form behind GetEraserMinimumArea.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync()
            => GetEraserMinimumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync(CancellationToken token)
            => GetEraserMinimumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync(int milliSecondsTimeout)
            => GetEraserMinimumAreaAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns EraserMinimumArea from a single stylus-block read, with no write.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The whole stylus block is read for one ushort field.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Data is attached only when the read is Successful.
            if (dataAck.Successful)
            {
                return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.EraserMinimumArea);
            }

            // Other outcomes return the read's status without data.
            return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the EraserMinimumArea data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetEraserMinimumArea(ushort data)
            => SetSynchronousValue(async () => await SetEraserMinimumAreaAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetEraserMinimumArea comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data)
            => SetEraserMinimumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data, CancellationToken token)
            => SetEraserMinimumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data, int milliSecondsTimeout)
            => SetEraserMinimumAreaAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Replaces EraserMinimumArea by read-modify-write of the stylus block. EraserMaximumArea
        /// and the other settings are sent back unchanged from the read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(
                ushort data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The read supplies the current values for the remaining fields.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // No write after a failed read.
            if (dataAck.Failed)
            {
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Stored as given; this method does not check it against EraserMaximumArea.
            dataAck.Data.EraserMinimumArea = data;

            // Both transfers get the full timeout, so the set can wait for roughly two timeout
            // periods in all.
            var writeAck = await WriteStylusDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // The write's status is reported without data.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion

        #region StylusEnable

        /// <summary>
        /// Synchronously get the StylusEnable data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetStylusEnable(out bool data)
            => GetSynchronousValue(
                async () => await GetStylusEnableAsync(),
                out data);

        /// <summary>
        /// Parameterless form behind GetStylusEnable.
        /// </summary>
        public Task<AcknowledgeEvent<bool>> GetStylusEnableAsync()
            => GetStylusEnableAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<bool>> GetStylusEnableAsync(CancellationToken token)
            => GetStylusEnableAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<bool>> GetStylusEnableAsync(int milliSecondsTimeout)
            => GetStylusEnableAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns the StylusEnable flag from one stylus-block read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetStylusEnableAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // A whole-block read, with the eraser settings read and then set aside.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // The flag is returned only on a Successful read.
            if (dataAck.Successful)
            {
                return new AcknowledgeEvent<bool>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.StylusEnable);
            }

            // Otherwise the read's status comes back without data.
            return new AcknowledgeEvent<bool>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the StylusEnable data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetStylusEnable(bool data)
            => SetSynchronousValue(async () => await SetStylusEnableAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetStylusEnable comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusEnableAsync(bool data)
            => SetStylusEnableAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusEnableAsync(bool data, CancellationToken token)
            => SetStylusEnableAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusEnableAsync(bool data, int milliSecondsTimeout)
            => SetStylusEnableAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Turns the stylus on or off by read-modify-write of the stylus block. The eraser settings
        /// and stylus area limits go back as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusEnableAsync(
                bool data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The read provides the other fields that the write below must carry unchanged.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // A failed read stops the operation with the device block untouched.
            if (dataAck.Failed)
            {
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Only StylusEnable changes before the write.
            dataAck.Data.StylusEnable = data;

            // The block written is the one read, with the one flag changed.
            var writeAck = await WriteStylusDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // The write's status is reported; the read's is dropped.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion

        #region StylusMaximumArea

        /// <summary>
        /// Synchronously get the StylusMaximumArea data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetStylusMaximumArea(out ushort data)
            => GetSynchronousValue(
                async () => await GetStylusMaximumAreaAsync(),
                out data);

        /// <summary>
        /// Parameterless form behind GetStylusMaximumArea.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync()
            => GetStylusMaximumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync(CancellationToken token)
            => GetStylusMaximumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync(int milliSecondsTimeout)
            => GetStylusMaximumAreaAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns StylusMaximumArea, a ushort, from one stylus-block read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The full stylus block is read for this single value.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // Data is attached only when the read reports Successful.
            if (dataAck.Successful)
            {
                return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.StylusMaximumArea);
            }

            // Any other outcome returns the read's status without data.
            return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the StylusMaximumArea data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetStylusMaximumArea(ushort data)
            => SetSynchronousValue(async () => await SetStylusMaximumAreaAsync(data));

        /// <summary>
        /// Default timeout, no cancellation; SetStylusMaximumArea comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data)
            => SetStylusMaximumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable set with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data, CancellationToken token)
            => SetStylusMaximumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data, int milliSecondsTimeout)
            => SetStylusMaximumAreaAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Replaces StylusMaximumArea by read-modify-write. StylusMinimumArea and the eraser fields
        /// are written back from the read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(
                ushort data,
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The read keeps every other stylus setting intact across the write.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // No write after a failed read; the read's status is returned.
            if (dataAck.Failed)
            {
                return new AcknowledgeEvent(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

            }

            // Stored as given, with no comparison against StylusMinimumArea in this method.
            dataAck.Data.StylusMaximumArea = data;

            // The same timeout and token apply again, in full, to the write.
            var writeAck = await WriteStylusDataAsync(
                data: dataAck.Data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // The write's status is reported without data.
            return new AcknowledgeEvent(
                id: writeAck.Id,
                state: writeAck.State,
                retries: writeAck.Retries);

        }

        #endregion

        #region StylusMinimumArea

        /// <summary>
        /// Synchronously get the StylusMinimumArea data.
        /// </summary>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState GetStylusMinimumArea(out ushort data)
            => GetSynchronousValue(
                async () => await GetStylusMinimumAreaAsync(), 
                out data);

        /// <summary>
        /// Parameterless form behind GetStylusMinimumArea.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync()
            => GetStylusMinimumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Cancellable read with DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync(CancellationToken token)
            => GetStylusMinimumAreaAsync(
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Caller timeout, no cancellation.
        /// </summary>
        public Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync(int milliSecondsTimeout)
            => GetStylusMinimumAreaAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Returns StylusMinimumArea from a single stylus-block read, with no write.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync(
                int milliSecondsTimeout,
                CancellationToken token)
        {

            // The whole stylus block is read for one field.
            var dataAck = await ReadStylusDataAsync(
                milliSecondsTimeout: milliSecondsTimeout,
                token: token);

            // The value is attached only on a Successful read.
            if (dataAck.Successful)
            {
                return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries,
                    data: dataAck.Data.StylusMinimumArea);
            }

            // Other outcomes return the read's status without data.
            return new AcknowledgeEvent<ushort>(
                    id: dataAck.Id,
                    state: dataAck.State,
                    retries: dataAck.Retries);

        }

        /// <summary>
        /// Synchronously set the StylusMinimumArea data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>
        /// AcknowledgeState.Acknowledge: Data updated successfully<br/>
        /// AcknowledgeState.Invalid: Data is corrupt<br/>
        /// AcknowledgeState.Pending: Data is incomplete<br/>
        /// AcknowledgeState.NonResponsive: Device is non-responsive (Timeout)
        /// </returns>
        public AcknowledgeState SetStylusMinimumArea(ushort data)
            => SetSynchronousValue(async () => await SetStylusMinimumAreaAsync(data));

        /// <summary>
        /// Forwards to the four-argument SetStylusMinimumAreaAsync with DefaultTimeout and no
        /// cancellation; SetStylusMinimumArea comes through here.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data)
            => SetStylusMinimumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: CancellationToken.None);

        /// <summary>
        /// Forwards with the caller's token and DefaultTimeout.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data, CancellationToken token)
            => SetStylusMinimumAreaAsync(
                data: data,
                milliSecondsTimeout: this.DefaultTimeout,
                token: token);

        /// <summary>
        /// Forwards with the caller's timeout and CancellationToken.None.
        /// </summary>
        public Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data, int milliSecondsTimeout)
            => SetStylusMinimumAreaAsync(
                data: data,
                milliSecondsTimeout: milliSecondsTimeout,
                token: CancellationToken.None);

        #endregion
        #endregion

    }

#pragma warning restore
}

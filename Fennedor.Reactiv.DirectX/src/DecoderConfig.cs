/*
 * Holds a set of decoder settings as plain get/set properties with fixed defaults and can produce
 * an independent field-by-field copy. The marshalling attributes on TargetDqLayer and ParseOnly
 * fix those values as a 16-bit unsigned value and a single byte when they cross to unmanaged code.
 * Disposal on either path ends in Release, which only writes a debug line, so nothing is freed
 * beyond the object itself.
 */
using Fennedor.Reactiv;
using Fennedor.Reactiv.DirectX;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ReactiveUI;
using System.Resources;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv.DirectX
{
    public class DecoderConfig : IDisposable
    {
        private string fileNameRestructed;
        private int cpuLoad;
        private char targetDqLayer;
        private ErrorConcealmentMethod ecActive;
        private bool parseOnly;
        private int videoSize;
        private VideoBitstreamType videoBsType;

        /// <summary>
        /// Defaults are an empty file name, zero load and size, the null character as layer,
        /// concealment disabled, ParseOnly false and the Avc bitstream type.
        /// </summary>
        public DecoderConfig()
        {
            this.fileNameRestructed = String.Empty;
            this.cpuLoad = 0;
            this.targetDqLayer = '\0';
            this.ecActive = ErrorConcealmentMethod.Disable;
            this.parseOnly = false;
            this.videoSize = 0;
            this.videoBsType = VideoBitstreamType.Avc;
        }

        /// <summary>
        /// GC.KeepAlive keeps this instance reachable until the debug write has finished.
        /// </summary>
        private void Release()
		{
            Debug.WriteLine("Release DecoderConfig");
            GC.KeepAlive(this);
        }

        public string FileNameRestructed
        {
            get {
                return this.fileNameRestructed;
            }
            set {
                this.fileNameRestructed = value;
            }
        }

        public int CpuLoad
        {
            get
			{
                return this.cpuLoad;
            }
            set
			{
                this.cpuLoad = value;
            }
        }

        public char TargetDqLayer
        {
            // U2 marshals the char as an unsigned 16-bit value in both directions.
            [return: MarshalAs(UnmanagedType.U2)]
            get
			{
                return this.targetDqLayer;
            }
            [param: MarshalAs(UnmanagedType.U2)]
            set
			{
                this.targetDqLayer = value;
            }
        }

        public ErrorConcealmentMethod EcActive
        {
            get
			{
                return this.ecActive;
            }
            set
			{
                this.ecActive = value;
            }
        }

        public bool ParseOnly
        {
            // U1 marshals the bool as one byte instead of the four-byte Win32 BOOL default.
            [return: MarshalAs(UnmanagedType.U1)]
            get
			{
                return this.parseOnly;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
			{
                this.parseOnly = value;
            }
        }

        public int VideoSize
        {
            get
			{
                return this.videoSize;
            }
            set
			{
                this.videoSize = value;
            }
        }

        public VideoBitstreamType VideoBsType
        {
            get
			{
                return this.videoBsType;
            }
            set
			{
                this.videoBsType = value;
            }
        }

        /// <summary>
        /// Fields are assigned directly, bypassing the setters. Because every property setter
        /// replaces a value rather than mutating a shared object, setting a property on the copy or
        /// the original afterwards never changes the other.
        /// </summary>
        public DecoderConfig DeepCopy()
        {
            DecoderConfig copy = new DecoderConfig();
            copy.fileNameRestructed = this.fileNameRestructed;
            copy.cpuLoad = this.cpuLoad;
            copy.targetDqLayer = this.targetDqLayer;
            copy.ecActive = this.ecActive;
            copy.parseOnly = this.parseOnly;
            copy.videoSize = this.videoSize;
            copy.videoBsType = this.videoBsType;
            return copy;
        }

        private void ReleaseOnFinalize()
		{
            this.Release();
        }

        /// <summary>
        /// The disposing branch is the explicit Dispose() call; the other branch reaches the same
        /// Release through ReleaseOnFinalize, so both paths do the same work.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
            if (disposing)
			{
                this.Release();
            }
			else
			{
				this.ReleaseOnFinalize();
            }
        }

        /// <summary>
        /// SuppressFinalize after disposal tells the GC not to finalize this object again, and
        /// KeepAlive holds it reachable until Dispose(true) has returned.
        /// </summary>
        public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace evmenia.airmirror.managed.sdk
{
	/// <summary>
	///
    /// The main class used by any application to
    /// configure and control the mirroring server: password type,
    /// bandwidth, mirroring quality, disconnect threshold and
    /// broadcast state.
    ///
    /// Typically only one instance of this class is created even
    /// though multiple instances of it are possible. The class
    /// should be instantiated before any other method in this class
    /// can be called.
    ///
	/// </summary>
	public partial class AirMirrorManagedApi : IDisposable
	{
		private IntPtr m_private_instance;
		public unsafe AirMirrorManagedApi()
		{
			// The native object lives in unmanaged memory sized to its struct and is constructed
			// in place. This wrapper owns that block until it is disposed.
			evmenia.airmirror.sdk.AirMirrorApi* l_allocNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)Marshal.AllocHGlobal(sizeof(evmenia.airmirror.sdk.AirMirrorApi)).ToPointer();
			// Set only after the native object has been constructed, so the finally block frees
			// the memory only when construction threw, and the exception still propagates.
			var l_constructed = false;
			try
			{
				if (l_allocNativeAirMirrorApiInstance != null)
				{
					*l_allocNativeAirMirrorApiInstance = new evmenia.airmirror.sdk.AirMirrorApi();
				}
				l_constructed = true;
			}
			finally
			{
				if(l_constructed == false)
				{
					if (l_allocNativeAirMirrorApiInstance != null)
					{
						Marshal.FreeHGlobal((IntPtr)l_allocNativeAirMirrorApiInstance);
					}
                }
			}
			m_private_instance = (IntPtr)l_allocNativeAirMirrorApiInstance;
			// Keeps this object reachable until the pointer has been stored.
			GC.KeepAlive(this);
		}
		private unsafe void finalize_Dispose()
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			if (l_ptrNativeAirMirrorApiInstance != null)
			{
				// The native object is disposed before its memory is released, because its Dispose
				// still runs on that block.
				l_ptrNativeAirMirrorApiInstance->Dispose();
				Marshal.FreeHGlobal((IntPtr)l_ptrNativeAirMirrorApiInstance);
			}
            // Zeroing the pointer makes a second dispose skip the null-checked release, so the
            // block is never freed twice.
            m_private_instance = IntPtr.Zero;

			GC.KeepAlive(this);
		}
        /// <summary>
        ///
        /// Specify what password is to be used with this software.
        ///
        /// </summary>
        ///
        /// <param name="passType">The password type.</param>
		public unsafe int SetPasswordType(int passType)
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			// Any int is cast to the native enum with no range check here.
			var l_returnValue = l_ptrNativeAirMirrorApiInstance->SetPasswordType((evmenia.airmirror.sdk.AirMirrorInterfacePasswordType_)passType);
			// Keeps this object reachable until the native call has returned.
			GC.KeepAlive(this);
			return l_returnValue;
		}
        /// <summary>
        ///
        /// Specify Target bandwidth in Mbps for the "YouTube" mode.
        ///
        /// Input values are integers
        ///
        /// </summary>
        ///
        /// <param name="mbps">The target bandwidth in Mbps.</param>
		public unsafe int SetYouTubeBandWidth(int mbps)
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			var l_returnValue = l_ptrNativeAirMirrorApiInstance->SetYouTubeBandWidth(mbps);
			GC.KeepAlive(this);
			return l_returnValue;
		}
        /// <summary>
        ///
        /// Specify the mirroring quality that should be used with this software.
        ///
        /// </summary>
        ///
        /// <param name="quality">The mirroring quality.</param>
		public unsafe int SetMirroringQuality(int quality)
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			// Any int is cast to the native enum with no range check here.
			var l_returnValue = l_ptrNativeAirMirrorApiInstance->SetMirroringQuality((evmenia.airmirror.sdk.AirMirrorInterfaceMirrorQuality_)quality);
			GC.KeepAlive(this);
			return l_returnValue;
		}
        /// <summary>
        ///
        /// Sets the maximum time this software waits for
        /// data on socket before identifying a disconnection
        ///
        /// </summary>
        ///
        /// <param name="timeSec">The time in seconds.</param>
		public unsafe int SetDisconnectThreshold(int timeSec)
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			var l_returnValue = l_ptrNativeAirMirrorApiInstance->SetDisconnectThreshold(timeSec);
			GC.KeepAlive(this);
			return l_returnValue;
		}
        /// <summary>
        ///
        /// Closes the server
        ///
        /// </summary>
		public unsafe void CloseServer()
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			l_ptrNativeAirMirrorApiInstance->CloseServer();
		}
        /// <summary>
        ///
        /// This method resumes broadcast if it had been paused
        /// earlier. Refer to #StopBroadcast
        ///
        /// </summary>
		public unsafe int ResumeBroadcast()
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			var l_returnValue = l_ptrNativeAirMirrorApiInstance->ResumeBroadcast();
			GC.KeepAlive(this);
			return l_returnValue;
		}
        /// <summary>
        ///
        /// This method pauses broadcasting.
        /// Refer to #ResumeBroadcast as well.
        ///
        /// </summary>
		public unsafe int StopBroadcast()
		{
			var l_ptrNativeAirMirrorApiInstance = (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();
			var l_returnValue = l_ptrNativeAirMirrorApiInstance->StopBroadcast();
			GC.KeepAlive(this);
			return l_returnValue;
		}
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Native resources are released only on the explicit dispose path. When disposing is
			// false, nothing is freed.
			if (disposing)
			{
				finalize_Dispose();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			// The native resources are already released, so finalization is suppressed.
			GC.SuppressFinalize(this);
		}
	}
}

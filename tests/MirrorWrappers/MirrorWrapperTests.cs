using System;
using System.Reflection;
using System.Runtime.InteropServices;
using evmenia.airmirror.managed.sdk;
using evmenia.googlemirror.managed.sdk;
using evmenia.miramirror.managed.sdk;
using Xunit;

namespace Fennedor.Tests.MirrorWrappers
{
    // Each wrapper owns its native SDK object through m_private_instance; the SDK stand-in compiled
    // into the wrapper's assembly keeps the settings, which the tests read back from there.
    public class MirrorWrapperTests
    {
        private static IntPtr NativeInstance(object wrapper)
        {
            return (IntPtr)wrapper.GetType()
                .GetField("m_private_instance", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(wrapper);
        }

        private static T Receiver<T>(object wrapper)
        {
            // The native object's first field is the handle of the stand-in's receiver state.
            return (T)GCHandle.FromIntPtr(Marshal.ReadIntPtr(NativeInstance(wrapper))).Target;
        }

        [Fact]
        public void MiraMirrorIsConfiguredAndClosedThroughTheSdk()
        {
            var api = new MiraMirrorManagedApi();
            var receiver = Receiver<evmenia.miramirror.sdk.MiraMirrorReceiver>(api);

            Assert.Equal(0, api.SetPasswordType(2));
            Assert.Equal(0, api.SetMirroringQuality(3));
            Assert.Equal(2, (int)receiver.PasswordType);
            Assert.Equal(3, (int)receiver.Quality);
            Assert.True(receiver.ServerOpen);

            api.CloseServer();
            Assert.False(receiver.ServerOpen);

            api.Dispose();
            Assert.Equal(IntPtr.Zero, NativeInstance(api));
        }

        [Fact]
        public void AirMirrorIsConfiguredPausedResumedAndClosedThroughTheSdk()
        {
            var api = new AirMirrorManagedApi();
            Func<evmenia.airmirror.sdk.AirMirrorApi> native =
                () => Marshal.PtrToStructure<evmenia.airmirror.sdk.AirMirrorApi>(NativeInstance(api));

            Assert.Equal(0, api.SetPasswordType(1));
            Assert.Equal(0, api.SetMirroringQuality(2));
            Assert.Equal(0, api.SetYouTubeBandWidth(8));
            Assert.Equal(0, api.SetDisconnectThreshold(15));
            var state = native();
            Assert.Equal(1, (int)state.m_passwordType);
            Assert.Equal(2, (int)state.m_quality);
            Assert.Equal(8, state.m_youTubeMbps);
            Assert.Equal(15, state.m_disconnectThresholdSec);

            Assert.Equal(0, api.StopBroadcast());
            Assert.False(native().m_broadcasting);
            Assert.Equal(0, api.ResumeBroadcast());
            Assert.True(native().m_broadcasting);

            api.CloseServer();
            Assert.False(native().m_serverOpen);

            api.Dispose();
            Assert.Equal(IntPtr.Zero, NativeInstance(api));
        }

        [Fact]
        public void GoogleMirrorIsPausedResumedAndClosedThroughTheSdk()
        {
            var api = new GoogleMirrorManagedApi();
            var receiver = Receiver<evmenia.googlemirror.sdk.GoogleMirrorReceiver>(api);

            Assert.Equal(0, api.StopBroadcast());
            Assert.False(receiver.Broadcasting);
            Assert.Equal(0, api.ResumeBroadcast());
            Assert.True(receiver.Broadcasting);

            api.CloseServer();
            Assert.False(receiver.ServerOpen);

            api.Dispose();
            Assert.Equal(IntPtr.Zero, NativeInstance(api));
        }
    }
}

/*
 * Wraps a native GoogleMirrorApi object in a disposable managed class. The constructor allocates
 * and initializes the native object, then keeps its address in m_private_instance as an IntPtr.
 * Each public method turns that handle back into a pointer and passes it to a Module1 function,
 * returning the Int32 result where there is one. Dispose releases the native object and zeroes the
 * handle.
 */
using System;
namespace evmenia.googlemirror.@managed
{
    namespace sdk {
        public partial class GoogleMirrorManagedApi:IDisposable {
            public GoogleMirrorManagedApi() {
                unsafe {
                    evmenia.googlemirror.sdk.GoogleMirrorApi* memory = (evmenia.googlemirror.sdk.GoogleMirrorApi*)Module1.@new(8ul);
                    evmenia.googlemirror.sdk.GoogleMirrorApi* instance;
                    // If Module1.qb throws, the flag stays false and the finally block frees the
                    // raw block, so nothing leaks; on success the block belongs to instance. A
                    // null allocation leaves the handle at IntPtr.Zero.
                    bool constructed = false;
                    try {
                        instance = memory != null ? Module1.qb(memory) : null;
                        constructed = true;
                    }
                    finally {
                        if (!constructed) {
                            Module1.delete(memory);
                        }
                    }
                    m_private_instance = (IntPtr)instance;
                }
            }


            private unsafe void DestroyInstance() {
                 evmenia.googlemirror.sdk.GoogleMirrorApi *private_instance = (evmenia.googlemirror.sdk.GoogleMirrorApi* )m_private_instance.ToPointer();
                if (private_instance != null) {
                    Module1.qa(private_instance);
                    Module1.delete(private_instance);
                }
                m_private_instance = IntPtr.Zero;
            }
        public unsafe void CloseServer( ) {
evmenia.googlemirror.sdk.GoogleMirrorApi *private_instance = (evmenia.googlemirror.sdk.GoogleMirrorApi* )m_private_instance.ToPointer();
Module1.pv(private_instance);
}
public unsafe Int32 ResumeBroadcast( ) {
evmenia.googlemirror.sdk.GoogleMirrorApi *private_instance = (evmenia.googlemirror.sdk.GoogleMirrorApi* )m_private_instance.ToPointer();
return Module1.px(private_instance);
}
public unsafe Int32 StopBroadcast( ) {
evmenia.googlemirror.sdk.GoogleMirrorApi *private_instance = (evmenia.googlemirror.sdk.GoogleMirrorApi* )m_private_instance.ToPointer();
return Module1.py(private_instance);
}
            /// <summary>
            /// Only a true argument frees the native object; a false argument does nothing.
            /// </summary>
            protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
                if (disposing) {
                    DestroyInstance();
                }

            }
            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private IntPtr m_private_instance;
        };
    };
};

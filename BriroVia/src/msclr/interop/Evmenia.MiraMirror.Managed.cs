/*
 * Wraps a native MiraMirrorApi object for managed callers, alongside helper types that hold native
 * memory until they are disposed. MiraMirrorManagedApi allocates 8 bytes through Module1,
 * constructs the native object in them, stores its address as an IntPtr and passes that pointer to
 * each native call; Dispose destroys and frees the object and zeroes the field.
 * UnicodeStringMarshaler copies a string into unmanaged UTF-16 memory and writes that address into
 * the caller's char pointer. marshal_context disposes the IDisposable items in its clean-up list
 * when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class context_node_base
    {
        /// <summary>
        /// Static, so one value is shared by every derived type.
        /// </summary>
        public static bool _Needs_Context = true;
    }
}

namespace msclr.interop
{
    internal class NativeBufferHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        private unsafe void ReleaseBuffer()
        {
            Module1.operator_delete(this._ptr);
            // Keeps the wrapper reachable until the native delete has returned.
            GC.KeepAlive(this);
        }

        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.operator_delete(this._ptr);
                GC.KeepAlive(this);
                return;
            }
            this.ReleaseBuffer();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// The caller's char pointer receives the unmanaged copy, which stays valid only until this
        /// object is disposed.
        /// </summary>
        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            this._ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)this._ip.ToPointer();
        }

        private void ReleaseString()
        {
            // For a null source string, StringToHGlobalUni returns IntPtr.Zero, so this guard
            // skips the free.
            if (this._ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this._ip);
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseString();
            }
            else
            {
                this.ReleaseString();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Any object may be added, but only items implementing IDisposable are disposed, in
        /// insertion order; other items are skipped.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        private void DisposeCleanUpList()
        {
            LinkedList<object>.Enumerator _it = this._clean_up_list.GetEnumerator();

            // An empty list makes the first MoveNext return false, so nothing is disposed.
            if (_it.MoveNext())
            {
                do
                {
                    IDisposable _iter = _it.Current as IDisposable;

                    if (_iter != null)
                    {
                        _iter.Dispose();
                    }
                } while (_it.MoveNext());
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.DisposeCleanUpList();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace evmenia.miramirror.@managed.sdk
{
    public partial class MiraMirrorManagedApi : IDisposable
    {
	    private System.IntPtr m_private_instance;
        
        public unsafe MiraMirrorManagedApi()
        {
            // Raw storage for the native object is allocated first, and the object is then
            // constructed in place.
            evmenia.miramirror.sdk.MiraMirrorApi* allocated = (evmenia.miramirror.sdk.MiraMirrorApi*)Module1.operator_new(8ul);
            bool constructed = false;
            evmenia.miramirror.sdk.MiraMirrorApi* instance;

            try
            {
                if (allocated != null)
                {
                    instance = Module1.MiraMirrorApi_Construct(allocated);
                }
                else
                {
                    instance = null;
                }
                // This is reached only if construction did not throw; from here on, the memory
                // belongs to this wrapper.
                constructed = true;
            }
            finally
            {
                // If MiraMirrorApi_Construct threw, the raw allocation is freed here before the
                // exception propagates, so it is not leaked.
                if (!constructed)
                {
                    Module1.operator_delete(allocated, 8ul);
                }
            }

            this.m_private_instance = (System.IntPtr)instance;

            GC.KeepAlive(this);
        }

        private unsafe void ReleaseInstance()
        {
            evmenia.miramirror.sdk.MiraMirrorApi* instance = (evmenia.miramirror.sdk.MiraMirrorApi*)this.m_private_instance.ToPointer();

            // The null check covers a wrapper whose allocation returned null and a second Dispose,
            // because the field is zeroed afterwards; the object is destructed before its memory
            // is freed.
            if (instance != null)
            {
                Module1.MiraMirrorApi_Destruct(instance);
                Module1.operator_delete(instance, 8ul);
            }

            this.m_private_instance = IntPtr.Zero;

            GC.KeepAlive(this);
        }


        public unsafe int SetPasswordType(int passType)
        {
            // passType is cast straight to the native enum with no range check, and the native
            // result code is returned unchanged.
            int result =  Module1.MiraMirrorApi_SetPasswordType(
                (evmenia.miramirror.sdk.MiraMirrorApi*)this.m_private_instance.ToPointer(),
                (evmenia.miramirror.sdk.MiraMirrorInterfacePasswordType_)passType);
            
            // Otherwise only the raw pointer is in use during the call, so this keeps the wrapper
            // from being collected until the native call returns.
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int SetMirroringQuality(int quality)
        {
            int result =  Module1.MiraMirrorApi_SetMirroringQuality(
                (evmenia.miramirror.sdk.MiraMirrorApi*)this.m_private_instance.ToPointer(),
                (evmenia.miramirror.sdk.MiraMirrorInterfaceMirrorQuality_)quality);
            
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void CloseServer()
        {
             Module1.MiraMirrorApi_CloseServer(
                (evmenia.miramirror.sdk.MiraMirrorApi*)this.m_private_instance.ToPointer());
        }


        /// <summary>
        /// Only a disposing call releases the native instance.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseInstance();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Wraps a native 0x70-byte device block for one device URL and forwards its images, and finally
 * the disconnect, to a managed JALNETIXDeviceDelegate. The constructor fills the block's fields by
 * offset and then starts a reader thread and a dispatcher thread. Both threads receive the device
 * pointer and share a BlockingCollection reached through a handle in the block. destructor aborts
 * the device, joins both threads and frees the fields in reverse. It nulls m_device, so repeated
 * calls return at once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace PeldaTor
{
    public interface JALNETIXDeviceDelegate
    {
        void newImage(Stream data, uint size, string mimetype);
        void disconnected();
    };

    public partial class JALNETIXDevice : IDisposable
    {
        private JALNETIXDeviceDelegate m_deviceDelegate;
        private unsafe JALNETIX_Device* m_device;
        private JALNETIXDeviceDelegate m_delegate;

        /// <summary>
        /// Builds the native device for url and starts its reader and dispatcher threads; images
        /// and the disconnect reach deviceDelegate on the dispatcher thread.
        /// </summary>
        public unsafe JALNETIXDevice(string url, JALNETIXDeviceDelegate deviceDelegate)
        {
            this.deviceDelegate = deviceDelegate;
            JALNETIX_Device* device = (JALNETIX_Device*) Module1.@new(0x70);
            // Zeroing gives every field a known empty value. Layout: reader thread at 0, url at 4,
            // dispatcher thread at 8, socket/connector at 0xc, HTTP clients at 0x2c and 0x4c,
            // queue handle at 0x6c.
            Module1.ClearBlock(device, 0x70);
            Module1.AssignString((NPT_String*) ((byte*) device + 4), url);
            *((int*) ((byte*) device + 0xc)) = -1;
            // The first client is built on the connector at 0xc, whose leading int is the socket
            // set to -1 just above. The second client is built without a connector.
            Module1.ConstructHttpClient((NPT_HttpClient*) ((byte*) device + 0x2c), (NPT_HttpClient.Connector*) ((byte*) device + 0xc));
            Module1.ConstructHttpClient((NPT_HttpClient*) ((byte*) device + 0x4c), null);
            // The queue is reachable from native code only through this handle. destructor frees
            // the handle and disposes the collection.
            IntPtr queue = (IntPtr) GCHandle.Alloc(new BlockingCollection<IntPtr>());
            *((int*) ((byte*) device + 0x6c)) = (int) queue.ToPointer();
            ManagedDeviceDelegateWrapper* wrapper = (ManagedDeviceDelegateWrapper*) Module1.@new(8);
            *((int*) wrapper) = 0;
            Module1.AllocDeviceHandle((DeviceRoot*) ((byte*) wrapper + 4), this);
            Module1.SetDeviceDelegate(device, (JALNETIX_DeviceDelegate*) wrapper);
            // The threads start only after the block, queue and delegate are complete, because
            // each may begin using the device pointer at once. Their handles land at offsets 0 and
            // 8.
            this.m_device = device;
            *((int*) device) = Module1.StartThread(Module1.ReadDeviceImages, device);
            *((int*) ((byte*) device + 8)) = Module1.StartThread(Module1.DispatchDeviceEvents, device);
        }

        /// <summary>
        /// Aborts the device and waits for both threads, so disconnected() has been delivered, then
        /// frees everything the constructor made. Later calls do nothing.
        /// </summary>
        private unsafe void destructor()
        {
            JALNETIX_Device* device = this.m_device;
            if (device == null)
            {
                return;
            }
            // Aborting first lets both threads finish so the joins can complete. The queue is
            // disposed only after both joins, when no thread can still touch it.
            Module1.AbortDevice(device);
            ((Thread) Module1.FreeRoot((int*) device)).Join();
            ((Thread) Module1.FreeRoot((int*) ((byte*) device + 8))).Join();
            ((IDisposable) Module1.FreeRoot((int*) ((byte*) device + 0x6c))).Dispose();
            int socket = *((int*) ((byte*) device + 0xc));
            // -1 from the constructor marks no open socket, so only a non-negative value is passed
            // to usbmuxd_disconnect.
            if (socket >= 0)
            {
                Module1.usbmuxd_disconnect(socket);
            }
            Module1.DestroyHttpClient((NPT_HttpClient*) ((byte*) device + 0x2c));
            Module1.DestroyHttpClient((NPT_HttpClient*) ((byte*) device + 0x4c));
            Module1.FreeStringBuffer((NPT_String*) ((byte*) device + 4));
            // As with the controller, the wrapper's handle at offset 4 is freed before the wrapper
            // and the device block are deleted.
            ManagedDeviceDelegateWrapper* wrapper = (ManagedDeviceDelegateWrapper*) Module1.GetDeviceDelegate(device);
            Module1.FreeDeviceHandle((DeviceRoot*) ((byte*) wrapper + 4));
            Module1.delete(wrapper);
            Module1.delete(device);
            this.m_device = null;
        }

        private void ReleaseDevice()
        {
            this.destructor();
        }

        private void FinalizeDevice()
        {
            this.destructor();
        }

        /// <summary>
        /// Only signals the native device. The threads and memory remain until destructor, which
        /// aborts again before joining.
        /// </summary>
        public unsafe void abort()
        {
            Console.WriteLine("Calling abort");
            Module1.AbortDevice(this.m_device);
        }

        /// <summary>
        /// Native code holds a handle to this object, not to the delegate, so a new value receives
        /// later images and the disconnect.
        /// </summary>
        public JALNETIXDeviceDelegate deviceDelegate
        {
            get
            {
                return this.m_deviceDelegate;
            }

            set
            {
                this.m_deviceDelegate = value;
            }
        }

        /// <summary>
        /// Both branches call destructor because the native block and threads must be released in
        /// either case.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.destructor();
            }
            else
            {
                this.destructor();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is skipped because destructor has already joined the threads and freed
            // the block.
            GC.SuppressFinalize(this);
        }
    };
}

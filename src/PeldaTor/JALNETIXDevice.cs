using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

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

        private void ReleaseDevice()
        {
            this.destructor();
        }

        private void FinalizeDevice()
        {
            this.destructor();
        }

        /// <summary>
        /// Stops the native device's current work; this writes a line to the console each time.
        /// </summary>
        public unsafe void abort()
        {
            Console.WriteLine("Calling abort");
            Module1.qp(this.m_device);
        }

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
        /// Both branches call the destructor, so a finalizer call does the same work as Dispose.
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

        /// <summary>
        /// Finalization is suppressed once disposed, so the native device is not released a second
        /// time by the finalizer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    };
}

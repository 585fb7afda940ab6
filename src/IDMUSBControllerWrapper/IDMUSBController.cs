using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace IDMUSBControllerWrapper
{
    public interface IDMUSBControllerDelegate
    {
        void OnUSBDeviceFound(string name, int handle, string url);
        void OnUSBDeviceRemoved(string url);
    };

    public partial class IDMUSBController : IDisposable
    {
        private IDMUSBControllerDelegate m_controllerDelegate;
        private unsafe JALNETIX_USBController* m_controller;
        private IDMUSBControllerDelegate m_delegate;

        private void ReleaseController()
        {
            this.destructor();
        }

        private void FinalizeController()
        {
            this.destructor();
        }

        /// <summary>
        /// Stops the controller's current work through the native pointer; each call is logged to
        /// the console.
        /// </summary>
        public unsafe void abort()
        {
            Console.WriteLine("Calling IDMUSBController::abort");
            Module1.tv(this.m_controller);
        }

        public IDMUSBControllerDelegate controllerDelegate
        {
            get
            {
                return this.m_controllerDelegate;
            }

            set
            {
                this.m_controllerDelegate = value;
            }
        }

        /// <summary>
        /// Both branches run the destructor; HandleProcessCorruptedStateExceptions lets
        /// corrupted-state exceptions from native code be caught here.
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
        /// After Dispose the finalizer is skipped, so the native controller is released only
        /// through this call.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    };
}

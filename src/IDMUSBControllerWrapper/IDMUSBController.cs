/*
 * Wraps a native USB controller that watches usbmuxd and reports device arrivals and removals to a
 * managed IDMUSBControllerDelegate. The constructor allocates the controller and its device map.
 * It then attaches an 8-byte wrapper whose handle refers back to this object, and only then
 * subscribes. destructor undoes these steps in reverse and nulls m_controller, so Dispose,
 * finalization and repeated calls all go through one path.
 */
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
        /// <summary>
        /// Set by the constructor before any native object exists, so the delegate is in place
        /// before the first report can arrive.
        /// </summary>
        private IDMUSBControllerDelegate m_controllerDelegate;
        private unsafe JALNETIX_USBController* m_controller;
        private IDMUSBControllerDelegate m_delegate;

        /// <summary>
        /// Builds the native controller and subscribes it to usbmuxd; device apps are reported to
        /// controllerDelegate on libusbmuxd's thread, possibly before this returns.
        /// </summary>
        public unsafe IDMUSBController(IDMUSBControllerDelegate controllerDelegate)
        {
            this.controllerDelegate = controllerDelegate;
            // The 16-byte block holds the device map at its start, which is why the same pointer
            // is cast to DeviceMap* here and in destructor.
            JALNETIX_USBController* controller = (JALNETIX_USBController*) Module1.@new(16);
            Module1.ConstructDeviceMap((DeviceMap*) controller);
            // Wrapper layout: an int at offset 0, zeroed here, and the handle to this object at
            // offset 4, which destructor frees at the same offset.
            ManagedDeviceDelegateWrapper* wrapper = (ManagedDeviceDelegateWrapper*) Module1.@new(8);
            *((int*) wrapper) = 0;
            Module1.AllocControllerHandle((ControllerRoot*) ((byte*) wrapper + 4), this);
            // The delegate is attached before subscribing, so a callback that fires during
            // usbmuxd_subscribe already finds it.
            Module1.SetControllerDelegate(controller, (JALNETIX_USBControllerDelegate*) wrapper);
            this.m_controller = controller;
            // The controller pointer is the callback context and must stay valid until destructor
            // unsubscribes.
            Module1.usbmuxd_subscribe(Module1.usbMuxEventCallback, controller);
        }

        /// <summary>
        /// Unsubscribes, then frees the device map, the wrapper with its handle and the controller.
        /// Later calls do nothing.
        /// </summary>
        private unsafe void destructor()
        {
            JALNETIX_USBController* controller = this.m_controller;
            if (controller == null)
            {
                return;
            }
            // Unsubscribing comes first so no event callback runs against the map, wrapper or
            // controller freed below.
            Module1.UnsubscribeUsbMux(controller);
            Module1.ClearDeviceMap((DeviceMap*) controller);
            // The wrapper is recovered from the controller rather than kept in a field, and its
            // handle is freed before the wrapper memory holding it is deleted.
            ManagedDeviceDelegateWrapper* wrapper = (ManagedDeviceDelegateWrapper*) Module1.GetControllerDelegate(controller);
            Module1.FreeControllerHandle((ControllerRoot*) ((byte*) wrapper + 4));
            Module1.delete(wrapper);
            Module1.delete(controller);
            this.m_controller = null;
        }

        private void ReleaseController()
        {
            this.destructor();
        }

        private void FinalizeController()
        {
            this.destructor();
        }

        /// <summary>
        /// Only unsubscribes; the native memory stays allocated until destructor runs, and
        /// destructor unsubscribes again before freeing.
        /// </summary>
        public unsafe void abort()
        {
            Console.WriteLine("Calling IDMUSBController::abort");
            Module1.UnsubscribeUsbMux(this.m_controller);
        }

        /// <summary>
        /// The native side holds a handle to this object, not to the delegate, so replacing this
        /// value redirects later reports.
        /// </summary>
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
        /// Both branches run destructor, because the native memory is invisible to the GC whether
        /// or not managed objects are still reachable.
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
            // Skips the finalizer, since destructor has already freed the native memory and nulled
            // the pointer.
            GC.SuppressFinalize(this);
        }
    };
}

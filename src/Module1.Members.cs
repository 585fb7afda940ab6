using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void UsbMuxEventCallback(usbmuxd_event_t* @event, void* user_data);

    /// <summary>
    /// Held here so that the delegate lives as long as libusbmuxd may call it.
    /// </summary>
    internal static readonly unsafe UsbMuxEventCallback usbMuxEventCallback = OnUsbMuxEvent;

    [DllImport("libusbmuxd.so.6")]
    internal static extern unsafe int usbmuxd_subscribe(UsbMuxEventCallback callback, void* user_data);

    [DllImport("libusbmuxd.so.6")]
    internal static extern int usbmuxd_unsubscribe();

    /// <summary>
    /// Fills a 256-byte usbmuxd_device_info_t (the handle at 0) and returns 1 when the device is
    /// attached.
    /// </summary>
    [DllImport("libusbmuxd.so.6")]
    internal static extern unsafe int usbmuxd_get_device_by_udid(sbyte* udid, void* device);

    [DllImport("libusbmuxd.so.6")]
    internal static extern int usbmuxd_connect(uint handle, ushort port);

    [DllImport("libusbmuxd.so.6")]
    internal static extern int usbmuxd_disconnect(int sfd);

    /// <summary>
    /// Zeroes size bytes, a multiple of 4, as value-initialization does.
    /// </summary>
    internal static unsafe void ClearBlock(void* b, uint size)
    {
        for (uint i = 0; i < size; i += 4)
        {
            *((int*) ((byte*) b + i)) = 0;
        }
    }

    internal static unsafe void AssignString(NPT_String* b, string s)
    {
        IntPtr chars = Marshal.StringToHGlobalAnsi(s);
        AssignString(b, (sbyte*) chars);
        Marshal.FreeHGlobal(chars);
    }

    /// <summary>
    /// Links item at the tail of a list laid out like ListHandle: count at 0, head at 4, tail at 8;
    /// an item's next link at 0 and previous link at 4.
    /// </summary>
    internal static unsafe void AppendListItem(void* b, void* item)
    {
        int tail = *((int*) ((byte*) b + 8));
        *((int*) item) = 0;
        *((int*) ((byte*) item + 4)) = tail;
        if (tail != 0)
        {
            *((int*) tail) = (int) item;
        }
        else
        {
            *((int*) ((byte*) b + 4)) = (int) item;
        }
        *((int*) ((byte*) b + 8)) = (int) item;
        *((int*) b) += 1;
    }

    /// <summary>
    /// Frees the gcroot in slot and zeroes it; returns the object that it held.
    /// </summary>
    internal static unsafe object FreeRoot(int* slot)
    {
        GCHandle handle = (GCHandle) new IntPtr(*slot);
        object target = handle.Target;
        handle.Free();
        *slot = 0;
        return target;
    }

    /// <summary>
    /// Starts a managed thread on the native object b and returns its gcroot.
    /// </summary>
    internal static unsafe int StartThread(ParameterizedThreadStart start, void* b)
    {
        Thread thread = new Thread(start);
        thread.IsBackground = true;
        thread.Start(new IntPtr(b));
        IntPtr ptr = (IntPtr) GCHandle.Alloc(thread);
        return (int) ptr.ToPointer();
    }

    /// <summary>
    /// The map entry whose key equals key, else null.
    /// </summary>
    internal static unsafe DeviceMap.Entry* FindEntry(DeviceMap* b, NPT_String* key)
    {
        ListHandle.Iterator position;
        for (GetEntryListFirst(GetDeviceEntries(b), &position); IsEntryIteratorValid(&position); *((int*) &position) = *((int*) (*((int*) &position))))
        {
            DeviceMap.Entry* entry = (DeviceMap.Entry*) (*((int*) GetIteratorEntry(&position)));
            if (StringEquals(GetEntryKey(entry), (sbyte*) (*((int*) key))))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Entry destructor: the key, then the DeviceInfo's name and apps.
    /// </summary>
    internal static unsafe void FreeEntry(DeviceMap.Entry* b)
    {
        FreeStringBuffer(GetEntryKey(b));
        FreeStringBuffer((NPT_String*) ((byte*) b + 8));
        DestroyAppInfoArray((AppInfoArray*) ((byte*) b + 12));
    }

    /// <summary>
    /// Reserves room for count items: the items move to a larger allocation, copied with
    /// CopyAppInfo, and the old ones are destroyed and deleted.
    /// </summary>
    internal static unsafe int ReserveAppInfos(AppInfoArray* b, uint count)
    {
        if (count <= (uint) (*((int*) b)))
        {
            return 0;
        }
        uint allocated = 0;
        JALNETIX_USBController.DeviceAppInfo* items = AllocateAppInfos(b, count, &allocated);
        for (uint i = 0; i < GetAppInfoCount(b); i++)
        {
            CopyAppInfo((JALNETIX_USBController.DeviceAppInfo*) ((byte*) items + 68 * i), GetAppInfoAt(b, i));
            FreeStringBuffer((NPT_String*) ((byte*) GetAppInfoAt(b, i) + 4));
        }
        delete((void*) (*((int*) ((byte*) b + 8))));
        *((int*) ((byte*) b + 8)) = (int) items;
        *((int*) b) = (int) allocated;
        return 0;
    }

    /// <summary>
    /// Destroys each item and sets the count to 0; the allocation stays.
    /// </summary>
    internal static unsafe void ClearAppInfos(AppInfoArray* b)
    {
        for (uint i = 0; i < GetAppInfoCount(b); i++)
        {
            FreeStringBuffer((NPT_String*) ((byte*) GetAppInfoAt(b, i) + 4));
        }
        *((int*) ((byte*) b + 4)) = 0;
    }

    /// <summary>
    /// Appends an item that holds the entry pointer.
    /// </summary>
    internal static unsafe int AddEntryItem(ListHandle* b, DeviceMap.Entry** data)
    {
        AppendListItem(b, ConstructEntryItem((ListHandle.Item*) @new(12), data));
        return 0;
    }

    /// <summary>
    /// Unlinks item from the list without deleting it.
    /// </summary>
    internal static unsafe void UnlinkEntryItem(ListHandle* b, uint item)
    {
        int next = *((int*) item);
        int previous = *((int*) (item + 4));
        if (previous != 0)
        {
            *((int*) previous) = next;
        }
        else
        {
            *((int*) ((byte*) b + 4)) = next;
        }
        if (next != 0)
        {
            *((int*) (next + 4)) = previous;
        }
        else
        {
            *((int*) ((byte*) b + 8)) = previous;
        }
        *((int*) b) -= 1;
    }

    /// <summary>
    /// DeviceAppInfo copy constructor: the port and the url.
    /// </summary>
    internal static unsafe JALNETIX_USBController.DeviceAppInfo* CopyAppInfo(JALNETIX_USBController.DeviceAppInfo* b, JALNETIX_USBController.DeviceAppInfo* c)
    {
        *((int*) b) = *((int*) c);
        NPT_String* url = ConstructString((NPT_String*) ((byte*) b + 4));
        CopyString(url, (NPT_String*) ((byte*) c + 4));
        return b;
    }

    internal static unsafe int PushEvent(JALNETIX_EventQueue* b, JALNETIX_Event* @event, int timeout)
    {
        ((BlockingCollection<IntPtr>) ((GCHandle) new IntPtr(*((int*) b))).Target).Add(new IntPtr(@event));
        return 0;
    }

    /// <summary>
    /// A device added: each port in the range that connects is an app, reported with its url
    /// http://udid:port/, and the device goes into the map when it has any. A device removed: each
    /// of its apps is reported, then its entry leaves the map. An unknown device is left alone.
    /// </summary>
    internal static unsafe void HandleUsbMuxEvent(JALNETIX_USBController* b, void* @event)
    {
        IDMUSBControllerWrapper.ManagedDeviceDelegateWrapper* wrapper = (IDMUSBControllerWrapper.ManagedDeviceDelegateWrapper*) GetControllerDelegate(b);
        int handle = *((int*) ((byte*) @event + 4));
        sbyte* udid = (sbyte*) @event + 12;
        JALNETIX_USBController.DeviceInfo info;
        *((int*) &info) = handle;
        NPT_String* name = ConstructString((NPT_String*) ((byte*) &info + 4));
        AssignString(name, udid);
        AppInfoArray* apps = ConstructAppInfoArray((AppInfoArray*) ((byte*) &info + 8));
        if (*((int*) @event) == 1)
        {
            JALNETIX_USBController.DeviceAppInfo app;
            NPT_String* url = ConstructString((NPT_String*) ((byte*) &app + 4));
            for (int port = 4752; IsDeviceAppPort(port); port++)
            {
                int sfd = usbmuxd_connect((uint) handle, (ushort) port);
                if (sfd >= 0)
                {
                    usbmuxd_disconnect(sfd);
                    *((int*) &app) = port;
                    AssignString(url, "http://" + new string(udid) + ":" + port + "/");
                    AddAppInfo(apps, &app);
                    ForwardDeviceFound(wrapper, udid, handle, (sbyte*) (*((int*) url)));
                }
            }
            FreeStringBuffer(url);
            if (GetAppInfoCount(apps) != 0)
            {
                DeviceMap.Entry* entry = FindEntry((DeviceMap*) b, name);
                if (entry == null)
                {
                    entry = (DeviceMap.Entry*) @new(24);
                    ClearBlock(entry, 24);
                    CopyString(GetEntryKey(entry), name);
                    AddEntryItem(GetDeviceEntries((DeviceMap*) b), &entry);
                }
                SetEntryValue(entry, &info);
            }
        }
        else if (*((int*) @event) == 2)
        {
            JALNETIX_USBController.DeviceInfo* found = null;
            if (GetDeviceInfo((DeviceMap*) b, name, &found) == 0)
            {
                AppInfoArray* foundApps = (AppInfoArray*) ((byte*) found + 8);
                for (uint i = 0; i < GetAppInfoCount(foundApps); i++)
                {
                    ForwardDeviceRemoved(wrapper, (sbyte*) (*((int*) ((byte*) GetAppInfoAt(foundApps, i) + 4))));
                }
                DeviceMap.Entry* entry = (DeviceMap.Entry*) ((byte*) found - 4);
                ListHandle.Iterator position;
                GetEntryListFirst(GetDeviceEntries((DeviceMap*) b), &position);
                while (*((int*) GetIteratorEntry(&position)) != (int) entry)
                {
                    *((int*) &position) = *((int*) (*((int*) &position)));
                }
                DeleteEntry(null, entry);
                EraseEntry(GetDeviceEntries((DeviceMap*) b), &position);
            }
        }
        FreeStringBuffer(name);
        DestroyAppInfoArray(apps);
    }

    internal static unsafe int UnsubscribeUsbMux(JALNETIX_USBController* b)
    {
        return usbmuxd_unsubscribe();
    }

    /// <summary>
    /// Reader thread: connects the device's JALNETIX_USBMux to the app that the url names, then
    /// queues one image after another until the device is aborted or a call fails, and last a
    /// disconnected event.
    /// </summary>
    internal static unsafe void ReadDeviceImages(object state)
    {
        JALNETIX_Device* b = (JALNETIX_Device*) ((IntPtr) state).ToPointer();
        NPT_HttpUrl* url = ConstructHttpUrl((NPT_HttpUrl*) @new(40), (sbyte*) (*((int*) ((byte*) b + 4))), false);
        byte* device = stackalloc byte[256];
        if (usbmuxd_get_device_by_udid((sbyte*) (*((int*) ((byte*) url + 12))), device) == 1)
        {
            *((int*) ((byte*) b + 0xc)) = usbmuxd_connect(*((uint*) device), GetUrlPort((NPT_Url*) url));
        }
        IntPtr method = Marshal.StringToHGlobalAnsi("GET");
        IntPtr protocol = Marshal.StringToHGlobalAnsi("HTTP/1.1");
        int result = 0;
        while (result == 0 && *((sbyte*) b + 0x24) == 0)
        {
            NPT_HttpRequest* request = ConstructHttpRequest((NPT_HttpRequest*) @new(0x44), url, (sbyte*) method, (sbyte*) protocol);
            NPT_HttpResponse* response = null;
            result = SendRequest((NPT_HttpClient*) ((byte*) b + 0x2c), request, &response);
            DestroyHttpRequest(request);
            delete(request);
            if (result != 0)
            {
                break;
            }
            NPT_HttpEntity* entity = GetMessageEntity((NPT_HttpMessage*) response);
            InputStreamReference* input = ConstructInputStreamReference((InputStreamReference*) @new(8));
            NPT_MemoryStream* memory = ConstructMemoryStream((NPT_MemoryStream*) @new(20), 0);
            ulong copied = 0;
            result = NPT_FAILURE;
            if (GetResponseStatusCode(response) == 200 && GetEntityInputStream(entity, input) == 0)
            {
                result = NPT_StreamToStreamCopy(GetInputStream(input), (NPT_OutputStream*) memory, 0, 0, &copied);
            }
            if (result == 0)
            {
                JALNETIX_Event* image = (JALNETIX_Event*) @new(12);
                *((int*) image) = 0;
                *((int*) ((byte*) image + 4)) = (int) memory;
                CopyString(ConstructString((NPT_String*) ((byte*) image + 8)), GetEntityContentType(entity));
                QueueDeviceEvent(b, image);
            }
            else
            {
                DestroyMemoryStream(memory);
                delete(memory);
            }
            delete(input);
            DestroyHttpResponse(response);
            delete(response);
        }
        Marshal.FreeHGlobal(method);
        Marshal.FreeHGlobal(protocol);
        DestroyHttpUrl(url);
        delete(url);
        JALNETIX_Event* disconnected = (JALNETIX_Event*) @new(12);
        ClearBlock(disconnected, 12);
        *((int*) disconnected) = 1;
        QueueDeviceEvent(b, disconnected);
    }

    /// <summary>
    /// Dispatcher thread: hands each queued image to the delegate and frees it; the disconnected
    /// event goes to the delegate last and ends the thread.
    /// </summary>
    internal static unsafe void DispatchDeviceEvents(object state)
    {
        JALNETIX_Device* b = (JALNETIX_Device*) ((IntPtr) state).ToPointer();
        BlockingCollection<IntPtr> queue = (BlockingCollection<IntPtr>) ((GCHandle) new IntPtr(*((int*) ((byte*) b + 0x6c)))).Target;
        PeldaTor.ManagedDeviceDelegateWrapper* wrapper = (PeldaTor.ManagedDeviceDelegateWrapper*) GetDeviceDelegate(b);
        int kind = 0;
        while (kind == 0)
        {
            JALNETIX_Event* @event = (JALNETIX_Event*) queue.Take().ToPointer();
            kind = *((int*) @event);
            if (kind == 0)
            {
                NPT_MemoryStream* memory = (NPT_MemoryStream*) (*((int*) ((byte*) @event + 4)));
                NPT_DataBuffer* data = GetMemoryStreamBuffer(memory);
                ForwardNewImage(wrapper, (void*) (*((int*) data)), (uint) (*((int*) ((byte*) data + 4))), (sbyte*) (*((int*) ((byte*) @event + 8))));
                DestroyMemoryStream(memory);
                delete(memory);
            }
            else
            {
                ForwardDisconnected(wrapper);
            }
            FreeStringBuffer((NPT_String*) ((byte*) @event + 8));
            delete(@event);
        }
    }
}

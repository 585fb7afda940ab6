using System.Runtime.InteropServices;

/// <summary>
/// Reader thread gcroot at 0, url at 4, dispatcher thread gcroot at 8, the image client's
/// connector at 0xc, the aborted byte at 0x24, the delegate at 0x28, the image client at 0x2c, a
/// second client at 0x4c and the event queue at 0x6c.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x70)]
internal struct JALNETIX_Device { }

/// <summary>
/// The connector of the image client: a socket to the device app at 0, -1 when there is none.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x18)]
internal struct JALNETIX_USBMux { }

/// <summary>
/// The kind at 0 (0 image, 1 disconnected), the NPT_MemoryStream pointer at 4 and the content type
/// at 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct JALNETIX_Event { }

/// <summary>
/// A gcroot of a BlockingCollection of event pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct JALNETIX_EventQueue { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct JALNETIX_DeviceDelegate { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct JALNETIX_USBControllerDelegate { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct JALNETIX_USBClientSocket { }

/// <summary>
/// The device map at 0 and the delegate at 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct JALNETIX_USBController
{
    /// <summary>
    /// The usbmuxd handle at 0, the name at 4 and the apps at 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct DeviceInfo { }

    /// <summary>
    /// The port at 0 and the url at 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 68)]
    internal struct DeviceAppInfo { }
}

/// <summary>
/// An array of DeviceAppInfo: capacity at 0, count at 4, items at 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct AppInfoArray { }

/// <summary>
/// A map from NPT_String to DeviceInfo, laid out as a ListHandle of entry pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct DeviceMap
{
    /// <summary>
    /// The key at 0 and the DeviceInfo at 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct Entry { }
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct EntryDeleter { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ClientSocketReference { }

/// <summary>
/// gcroots: DeviceRoot holds a JALNETIXDevice, ControllerRoot an IDMUSBController.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct DeviceRoot { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ControllerRoot { }

/// <summary>
/// The event at 0 (1 added, 2 removed), the handle at 4, the product id at 8 and the udid at 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 260)]
internal struct usbmuxd_event_t { }

[StructLayout(LayoutKind.Sequential, Size = 96)]
internal struct SHA_CTX { }

namespace PeldaTor
{
    /// <summary>
    /// The gcroot of the JALNETIXDevice at 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ManagedDeviceDelegateWrapper { }
}

namespace IDMUSBControllerWrapper
{
    /// <summary>
    /// The gcroot of the IDMUSBController at 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ManagedDeviceDelegateWrapper { }
}

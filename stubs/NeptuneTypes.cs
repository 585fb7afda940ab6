// Stand-in for the Neptune runtime's types that the native core links against: plain layouts at
// the sizes its members read. What no line of src/ reads is this stand-in's own.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct NPT_Uri { }

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct NPT_Url { }

/// <summary>
/// Protocol string at 4, headers at 8, entity pointer at 20.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x18)]
internal struct NPT_HttpMessage { }

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NPT_HttpHeaders { }

/// <summary>
/// A message with its url at 0x18 and its method string at 0x40.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x44)]
internal struct NPT_HttpRequest { }

/// <summary>
/// A message with its status code at 0x18.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x1c)]
internal struct NPT_HttpResponse { }

/// <summary>
/// The input stream pointer at 0 and the content type string at 0x18.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x1c)]
internal struct NPT_HttpEntity { }

/// <summary>
/// A body over a socket: the descriptor at 0 and the bytes still to come at 4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NPT_InputStream { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_OutputStream { }

/// <summary>
/// Data pointer at 0, data size at 4, allocated size at 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NPT_DataBuffer { }

/// <summary>
/// Its NPT_DataBuffer sits at 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct NPT_MemoryStream { }

/// <summary>
/// The connector pointer at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct NPT_HttpClient
{
    /// <summary>
    /// A connected socket descriptor at 0, -1 when there is none.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct Connector { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct Config { }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_BufferedInputStream { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_TcpClientSocket { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_Socket { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_IpAddress { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NPT_SocketAddress { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct NPT_SocketInfo { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_Thread { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_Mutex { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_SharedVariable { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_TimeStamp { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_DynamicLibrary { }

/// <summary>
/// Lists: count at 0, head item at 4, tail item at 8. An item has its next link at 0, its previous
/// link at 4 and its payload at 8; an iterator is the item. UrlList holds NPT_HttpUrl payloads.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct UrlList
{
    [StructLayout(LayoutKind.Sequential, Size = 48)]
    internal struct Item { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct Iterator { }
}

/// <summary>
/// A list of NPT_String payloads.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct StringList
{
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Item { }
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct af
{
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Item { }
}

/// <summary>
/// References: the object at 0 and the counter at 4, each named by what it holds.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct InputStreamReference { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OutputStreamReference { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct BufferedStreamReference { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct SocketReference { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct MemoryStreamReference { }

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Exception_ptr { }
}

// Stand-in for the members of the Neptune runtime that the native core calls: strings, urls, the
// url list, and an HTTP/1.1 client over the connector's connected socket (libc send, recv and
// shutdown). Results follow Neptune's: 0 for success, a negative code for a failure.
using System;
using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1
{
    private const int NPT_FAILURE = -1;

    [DllImport("libc")]
    private static extern unsafe IntPtr send(int socket, byte* buffer, UIntPtr length, int flags);

    [DllImport("libc")]
    private static extern unsafe IntPtr recv(int socket, byte* buffer, UIntPtr length, int flags);

    [DllImport("libc")]
    private static extern int shutdown(int socket, int how);

    [DllImport("libc")]
    private static extern unsafe int poll(int* fds, UIntPtr count, int timeout);

    /// <summary>
    /// Waits until the socket is readable (POLLIN, 1) or writable (POLLOUT, 4), or shut down:
    /// libusbmuxd hands out non-blocking sockets. A signal, such as the runtime's collector
    /// stopping the thread, interrupts poll, which then waits again.
    /// </summary>
    private static unsafe void WaitForSocket(int socket, int events)
    {
        int* pollfd = stackalloc int[2];
        pollfd[0] = socket;
        pollfd[1] = events;
        while (poll(pollfd, new UIntPtr(1), -1) < 0)
        {
        }
    }

    /// <summary>
    /// A new buffer holds the length at 0, the allocated size at 4, then the characters and a zero.
    /// The old buffer is freed only after the copy, so s may point into it. No characters give the
    /// empty string, which owns no buffer.
    /// </summary>
    internal static unsafe void AssignString(NPT_String* b, sbyte* s, uint length)
    {
        uint old = (uint) (*((int*) b));
        *((int*) b) = 0;
        if (s != null && length != 0)
        {
            byte* buffer = (byte*) @new(length + 9);
            *((int*) buffer) = (int) length;
            *((int*) (buffer + 4)) = (int) length;
            Buffer.MemoryCopy(s, buffer + 8, length, length);
            buffer[8 + length] = 0;
            *((int*) b) = (int) (buffer + 8);
        }
        if (old != 0)
        {
            delete((void*) (old - 8));
        }
    }

    /// <summary>
    /// Compares byte by byte, as ASCII without case when ignoreCase is set. The empty string and a
    /// null s both stand for "".
    /// </summary>
    internal static unsafe int CompareStrings(NPT_String* b, sbyte* s, [MarshalAs(UnmanagedType.U1)] bool ignoreCase)
    {
        byte* chars = (byte*) (*((int*) b));
        for (int i = 0; ; i++)
        {
            int c1 = (chars == null) ? 0 : chars[i];
            int c2 = (s == null) ? 0 : (byte) s[i];
            if (ignoreCase)
            {
                c1 = char.ToLowerInvariant((char) c1);
                c2 = char.ToLowerInvariant((char) c2);
            }
            if (c1 != c2 || c1 == 0)
            {
                return c1 - c2;
            }
        }
    }

    internal static unsafe NPT_String* CopyString(NPT_String* b, NPT_String* c)
    {
        if (b != c)
        {
            uint chars = (uint) (*((int*) c));
            AssignString(b, (sbyte*) chars, (chars == 0) ? 0 : GetBufferLength(GetStringBuffer(c)));
        }
        return b;
    }

    /// <summary>
    /// NPT_Url destructor: frees the scheme, host, path, query and fragment.
    /// </summary>
    internal static unsafe void DestroyUrl(NPT_Url* b)
    {
        FreeStringBuffer((NPT_String*) ((byte*) b + 4));
        FreeStringBuffer((NPT_String*) ((byte*) b + 12));
        FreeStringBuffer((NPT_String*) ((byte*) b + 20));
        FreeStringBuffer((NPT_String*) ((byte*) b + 0x1c));
        FreeStringBuffer((NPT_String*) ((byte*) b + 0x24));
    }

    /// <summary>
    /// Appends a copy of url to the list.
    /// </summary>
    internal static unsafe int AddUrl(UrlList* b, NPT_HttpUrl* url)
    {
        UrlList.Item* item = (UrlList.Item*) @new(48);
        ClearBlock(item, 48);
        AssignHttpUrl((NPT_HttpUrl*) ((byte*) item + 8), url);
        AppendListItem(b, item);
        return 0;
    }

    /// <summary>
    /// Parses scheme://host[:port][path][?query][#fragment]. The host keeps its case, the port
    /// defaults to 80 and the path to "/". Text without "://" leaves every field empty.
    /// </summary>
    internal static unsafe NPT_HttpUrl* ConstructHttpUrl(NPT_HttpUrl* b, sbyte* url, [MarshalAs(UnmanagedType.U1)] bool ignoreScheme)
    {
        ClearBlock(b, 40);
        string text = new string(url);
        int schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
        {
            return b;
        }
        AssignString((NPT_String*) ((byte*) b + 4), url, (uint) schemeEnd);
        *((int*) ((byte*) b + 8)) = text.Substring(0, schemeEnd).Equals("http", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        int hostStart = schemeEnd + 3;
        int pathStart = text.IndexOfAny(new[] { '/', '?', '#' }, hostStart);
        if (pathStart < 0)
        {
            pathStart = text.Length;
        }
        int hostEnd = text.IndexOf(':', hostStart, pathStart - hostStart);
        ushort port = 80;
        if (hostEnd < 0)
        {
            hostEnd = pathStart;
        }
        else
        {
            ushort.TryParse(text.Substring(hostEnd + 1, pathStart - hostEnd - 1), out port);
        }
        AssignString((NPT_String*) ((byte*) b + 12), url + hostStart, (uint) (hostEnd - hostStart));
        *((ushort*) ((byte*) b + 16)) = port;
        int queryStart = text.IndexOf('?', pathStart);
        int fragmentStart = text.IndexOf('#', pathStart);
        int pathEnd = (queryStart >= 0) ? queryStart : (fragmentStart >= 0) ? fragmentStart : text.Length;
        if (pathEnd == pathStart)
        {
            AssignString((NPT_String*) ((byte*) b + 20), "/");
        }
        else
        {
            AssignString((NPT_String*) ((byte*) b + 20), url + pathStart, (uint) (pathEnd - pathStart));
        }
        if (queryStart >= 0)
        {
            int queryEnd = (fragmentStart >= 0) ? fragmentStart : text.Length;
            *((byte*) b + 0x18) = 1;
            AssignString((NPT_String*) ((byte*) b + 0x1c), url + queryStart + 1, (uint) (queryEnd - queryStart - 1));
        }
        if (fragmentStart >= 0)
        {
            *((byte*) b + 0x20) = 1;
            AssignString((NPT_String*) ((byte*) b + 0x24), url + fragmentStart + 1, (uint) (text.Length - fragmentStart - 1));
        }
        return b;
    }

    internal static unsafe NPT_HttpRequest* ConstructHttpRequest(NPT_HttpRequest* b, NPT_HttpUrl* url, sbyte* method, sbyte* protocol)
    {
        ClearBlock(b, 0x44);
        AssignString((NPT_String*) ((byte*) b + 4), protocol);
        AssignHttpUrl((NPT_HttpUrl*) ((byte*) b + 0x18), url);
        AssignString((NPT_String*) ((byte*) b + 0x40), method);
        return b;
    }

    internal static unsafe void DestroyHttpRequest(NPT_HttpRequest* b)
    {
        FreeStringBuffer(GetMessageProtocol((NPT_HttpMessage*) b));
        DestroyHttpUrl((NPT_HttpUrl*) ((byte*) b + 0x18));
        FreeStringBuffer((NPT_String*) ((byte*) b + 0x40));
    }

    /// <summary>
    /// Frees the protocol, the entity, its content type and its input stream; the caller deletes
    /// the response.
    /// </summary>
    internal static unsafe void DestroyHttpResponse(NPT_HttpResponse* b)
    {
        FreeStringBuffer(GetMessageProtocol((NPT_HttpMessage*) b));
        NPT_HttpEntity* entity = GetMessageEntity((NPT_HttpMessage*) b);
        if (entity != null)
        {
            delete((void*) (*((int*) entity)));
            FreeStringBuffer(GetEntityContentType(entity));
            delete(entity);
        }
    }

    /// <summary>
    /// The client uses the connector it is given and does not own it.
    /// </summary>
    internal static unsafe NPT_HttpClient* ConstructHttpClient(NPT_HttpClient* b, NPT_HttpClient.Connector* connector)
    {
        ClearBlock(b, 32);
        *((int*) b) = (int) connector;
        return b;
    }

    internal static unsafe void DestroyHttpClient(NPT_HttpClient* b)
    {
        *((int*) b) = 0;
    }

    /// <summary>
    /// Shuts the connector's socket down, so that a blocked send or recv on it returns.
    /// </summary>
    internal static unsafe int AbortHttpClient(NPT_HttpClient* b)
    {
        int connector = *((int*) b);
        if (connector != 0 && *((int*) connector) >= 0)
        {
            shutdown(*((int*) connector), 2);
        }
        return 0;
    }

    /// <summary>
    /// Writes the request line and the Host header, then reads the status line and the headers up
    /// to the blank line. The response's entity reads the body from the same socket and ends after
    /// Content-Length bytes, so the connection stays usable for the next request.
    /// </summary>
    internal static unsafe int SendRequest(NPT_HttpClient* b, NPT_HttpRequest* request, NPT_HttpResponse** response)
    {
        *((int*) response) = 0;
        int connector = *((int*) b);
        int socket = (connector == 0) ? -1 : *((int*) connector);
        if (socket < 0)
        {
            return NPT_FAILURE;
        }
        NPT_Url* url = (NPT_Url*) ((byte*) request + 0x18);
        string text = new string((sbyte*) (*((int*) ((byte*) request + 0x40)))) + " " +
            new string((sbyte*) (*((int*) ((byte*) url + 20)))) + " " +
            new string((sbyte*) (*((int*) GetMessageProtocol((NPT_HttpMessage*) request)))) + "\r\nHost: " +
            new string((sbyte*) (*((int*) ((byte*) url + 12)))) + "\r\n\r\n";
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        fixed (byte* data = bytes)
        {
            for (int sent = 0; sent < bytes.Length; )
            {
                WaitForSocket(socket, 4);
                // MSG_NOSIGNAL: a closed peer gives an error, not SIGPIPE.
                long count = (long) send(socket, data + sent, new UIntPtr((uint) (bytes.Length - sent)), 0x4000);
                if (count <= 0)
                {
                    return NPT_FAILURE;
                }
                sent += (int) count;
            }
        }
        StringBuilder head = new StringBuilder();
        byte c;
        while (head.Length < 4 || head[head.Length - 1] != '\n' || head[head.Length - 3] != '\n')
        {
            WaitForSocket(socket, 1);
            if ((long) recv(socket, &c, new UIntPtr(1), 0) != 1)
            {
                return NPT_FAILURE;
            }
            head.Append((char) c);
        }
        string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
        string[] status = lines[0].Split(' ');
        uint code;
        if (status.Length < 2 || !uint.TryParse(status[1], out code))
        {
            return NPT_FAILURE;
        }
        NPT_HttpResponse* message = (NPT_HttpResponse*) @new(0x1c);
        ClearBlock(message, 0x1c);
        AssignString(GetMessageProtocol((NPT_HttpMessage*) message), status[0]);
        *((int*) ((byte*) message + 0x18)) = (int) code;
        NPT_HttpEntity* entity = (NPT_HttpEntity*) @new(0x1c);
        ClearBlock(entity, 0x1c);
        *((int*) ((byte*) message + 20)) = (int) entity;
        NPT_InputStream* body = (NPT_InputStream*) @new(8);
        *((int*) body) = socket;
        *((int*) ((byte*) body + 4)) = 0;
        *((int*) entity) = (int) body;
        foreach (string line in lines)
        {
            int colon = line.IndexOf(':');
            string name = (colon < 0) ? "" : line.Substring(0, colon).Trim();
            string value = (colon < 0) ? "" : line.Substring(colon + 1).Trim();
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                AssignString(GetEntityContentType(entity), value);
            }
            else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(value, out *((int*) ((byte*) body + 4)));
            }
        }
        *((int*) response) = (int) message;
        return 0;
    }

    internal static unsafe int GetEntityInputStream(NPT_HttpEntity* b, InputStreamReference* stream)
    {
        *((int*) stream) = *((int*) b);
        *((int*) ((byte*) stream + 4)) = 0;
        return (*((int*) b) == 0) ? NPT_FAILURE : 0;
    }

    internal static unsafe NPT_MemoryStream* ConstructMemoryStream(NPT_MemoryStream* b, uint size)
    {
        ClearBlock(b, 20);
        if (size != 0)
        {
            NPT_DataBuffer* buffer = GetMemoryStreamBuffer(b);
            *((int*) buffer) = (int) @new(size);
            *((int*) ((byte*) buffer + 8)) = (int) size;
        }
        return b;
    }

    internal static unsafe void DestroyMemoryStream(NPT_MemoryStream* b)
    {
        delete((void*) (*((int*) GetMemoryStreamBuffer(b))));
    }

    /// <summary>
    /// Copies size bytes, or with size 0 the rest of the body, from a socket body into a memory
    /// stream, whose buffer is grown first to hold them all. A body that ends early is a failure.
    /// </summary>
    internal static unsafe int NPT_StreamToStreamCopy(NPT_InputStream* from, NPT_OutputStream* to, ulong offset, ulong size, ulong* bytesWritten)
    {
        uint remaining = (uint) (*((int*) ((byte*) from + 4)));
        if (size != 0 && size < remaining)
        {
            remaining = (uint) size;
        }
        NPT_DataBuffer* buffer = GetMemoryStreamBuffer((NPT_MemoryStream*) to);
        uint used = (uint) (*((int*) ((byte*) buffer + 4)));
        if ((uint) (*((int*) ((byte*) buffer + 8))) < used + remaining)
        {
            byte* data = (byte*) @new(used + remaining);
            Buffer.MemoryCopy((void*) (*((int*) buffer)), data, used, used);
            delete((void*) (*((int*) buffer)));
            *((int*) buffer) = (int) data;
            *((int*) ((byte*) buffer + 8)) = (int) (used + remaining);
        }
        *bytesWritten = 0;
        while (remaining != 0)
        {
            WaitForSocket(*((int*) from), 1);
            long count = (long) recv(*((int*) from), (byte*) (*((int*) buffer)) + used, new UIntPtr(remaining), 0);
            if (count <= 0)
            {
                return NPT_FAILURE;
            }
            used += (uint) count;
            remaining -= (uint) count;
            *bytesWritten += (ulong) count;
            *((int*) ((byte*) buffer + 4)) = (int) used;
            *((int*) ((byte*) from + 4)) -= (int) count;
        }
        return 0;
    }
}

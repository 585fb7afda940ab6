/*
 * Module1 bridges managed code and a native library. It declares native entry points and adds
 * helpers that read and write native objects through raw pointers at fixed byte offsets, with
 * every pointer stored in a 32-bit int. Strings keep a pointer to their characters in their first
 * word, and the buffer header sits 8 bytes before those characters. The lists of strings, URLs and
 * device-map entries are singly linked: count at offset 0, head at offset 4, and in each node the
 * next link at offset 0 and the payload at offset 8. App infos live in a growable array of 68-byte
 * records. Native callbacks reach managed objects through GCHandles that the Alloc*Handle methods
 * store and the Free*Handle methods release.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// The extern methods down to Sleep are implemented natively. Each Construct* entry takes
    /// storage of some type and returns a pointer of that same type. The bool parameters and
    /// returns are marshalled as one byte. With PreserveSig, the int results come back exactly as
    /// the native side returns them, and the helpers below pass them on unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* GetHeaderValue(NPT_HttpHeaders* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetHeader(NPT_HttpHeaders* p0, sbyte* p1, sbyte* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_TcpClientSocket* ConstructTcpClientSocket(NPT_TcpClientSocket* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_TcpClientSocket* ConstructTcpClientSocket(NPT_TcpClientSocket* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyTcpClientSocket(NPT_TcpClientSocket* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_Thread* ConstructThread(NPT_Thread* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetRandomInteger();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetMemoryStreamSize(NPT_MemoryStream* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* ConcatStrings(NPT_String* p0, sbyte* p1, NPT_String* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* ConcatStrings(NPT_String* p0, NPT_String* p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* ConstructString(NPT_String* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* ConstructString(NPT_String* p0, NPT_String* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetStringLength(NPT_String* p0, uint p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CompareStringsN(NPT_String* p0, sbyte* p1, uint p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* SubString(NPT_String* p0, NPT_String* p1, uint p2, uint p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe StringList* SplitString(NPT_String* p0, StringList* p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ReserveString(NPT_String* p0, uint p1);

    /// <summary>
    /// The parsed number is written through the ulong* argument, so callers read the value from
    /// there and the int result separately.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ParseUInt64(NPT_String* p0, ulong* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool StringStartsWith(NPT_String* p0, sbyte* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void TrimString(NPT_String* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void TrimStringRight(NPT_String* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void TrimStringRight(NPT_String* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_String* CopyString(NPT_String* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteArray(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_BufferedInputStream* ConstructBufferedInputStream(NPT_BufferedInputStream* p0, InputStreamReference* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_Mutex* ConstructMutex(NPT_Mutex* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte NPT_NibbleToHex(uint p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_SharedVariable* ConstructSharedVariable(NPT_SharedVariable* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_IpAddress* ConstructIpAddress(NPT_IpAddress* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ResolveIpAddress(NPT_IpAddress* p0, sbyte* p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* __RTDynamicCast(void* p0, int p1, void* p2, void* p3, int p4);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetConnector(NPT_HttpClient* p0, NPT_HttpClient.Connector* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetTimeouts(NPT_HttpClient* p0, int p1, int p2, int p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int GetCurrentTimeStamp(NPT_TimeStamp* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_TimeStamp* ConstructTimeStamp(NPT_TimeStamp* p0, double p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe NPT_HttpUrl* ConstructHttpUrl(NPT_HttpUrl* p0, sbyte* p1, ushort p2, sbyte* p3, sbyte* p4, sbyte* p5);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetHttpClientConfig(NPT_HttpClient* p0, NPT_HttpClient.Config* p1);

    /// <summary>
    /// The loaded library's pointer is written through the NPT_DynamicLibrary** argument, not
    /// returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int LoadDynamicLibrary(sbyte* p0, uint p1, NPT_DynamicLibrary** p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// Delegates the copy to the native routine and returns the destination, so calls can be
    /// chained the way an assignment operator is.
    /// </summary>
    [SpecialName]
    internal static unsafe std._Exception_ptr* CopyExceptionPtr(std._Exception_ptr* b, std._Exception_ptr* _Rhs)
    {
        __ExceptionPtrCopy(b, _Rhs);
        return b;
    }

    /// <summary>
    /// Writing a null character pointer yields an empty string that owns no buffer.
    /// FreeStringBuffer and FreeItemString then have nothing to delete for it.
    /// </summary>
    internal static unsafe NPT_String* ConstructString(NPT_String* b)
    {
        *(int*)b = 0;
        return b;
    }

    /// <summary>
    /// The first word points at the characters, and the allocation starts 8 bytes earlier at the
    /// buffer header, so that address is what gets deleted. A null pointer means there is no
    /// buffer, and the method does nothing.
    /// </summary>
    internal static unsafe void FreeStringBuffer(NPT_String* b)
    {
        uint num = (uint) (*(int*) b);
        if (num != 0)
        {
            delete((void*) (num - 8));
        }
    }

    /// <summary>
    /// Counts bytes up to the first zero byte, then hands the string and its count to the
    /// three-argument overload. For example, "abc" gives 3. An empty string gives 0 without reading
    /// past the first byte.
    /// </summary>
    internal static unsafe void AssignString(NPT_String* b, sbyte* s)
    {
        uint count = 0;
        if (0 != *s)
        {
            do
            {
                count++;
            }
            while (0 != *(sbyte*) (count + s));
        }
        AssignString(b, s, count);
    }

    /// <summary>
    /// Same count-then-assign sequence as the two-argument AssignString, but it returns b so the
    /// call can be chained like an assignment.
    /// </summary>
    internal static unsafe NPT_String* AssignStringFromSbyte(NPT_String* b, sbyte* s)
    {
        uint count = 0;
        if (0 != *s)
        {
            do
            {
                count++;
            }
            while (0 != *(sbyte*) (count + s));
        }
        AssignString(b, s, count);
        return b;
    }

    /// <summary>
    /// The first word of the buffer header holds the value returned here.
    /// </summary>
    internal static unsafe uint GetBufferLength(NPT_String.Buffer* b)
    {
        return (uint) (*(int*) b);
    }

    /// <summary>
    /// Inverse of the character pointer: stepping back 8 bytes gives the header that
    /// FreeStringBuffer deletes and GetBufferLength reads.
    /// </summary>
    internal static unsafe NPT_String.Buffer* GetStringBuffer(NPT_String* b)
    {
        return (NPT_String.Buffer*) ((*(int*) b) - 8);
    }

    /// <summary>
    /// Advances str until a zero byte and counts the steps. For example, bytes 'h','i',0 give 2,
    /// and a leading zero gives 0.
    /// </summary>
    internal static unsafe uint GetCStringLength(sbyte* str)
    {
        uint length = 0;
        if (0 != *str)
        {
            do
            {
                length++;
                str++;
            }
            while (0 != *str);
        }
        return length;
    }

    /// <summary>
    /// True only when CompareStrings reports 0. The false argument is passed through to
    /// CompareStrings unchanged.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringEquals(NPT_String* s1, sbyte* s2)
    {
        return (0 == CompareStrings(s1, s2, false));
    }

    /// <summary>
    /// The data buffer is embedded at offset 8 of the stream, so the result points into the stream
    /// itself and lives only as long as the stream does.
    /// </summary>
    internal static unsafe NPT_DataBuffer* GetMemoryStreamBuffer(NPT_MemoryStream* b)
    {
        return (NPT_DataBuffer*) ((byte*) b + 8);
    }

    /// <summary>
    /// The address part at offset 0 is built by ConstructIpAddress, and the word at offset 4 is
    /// then cleared.
    /// </summary>
    internal static unsafe NPT_SocketAddress* ConstructSocketAddress(NPT_SocketAddress* b)
    {
        ConstructIpAddress((NPT_IpAddress*) b);
        *((int*) ((byte*) b + 4)) = 0;
        return b;
    }

    /// <summary>
    /// Intentionally empty; releasing a thread through this entry has no effect.
    /// </summary>
    internal static unsafe void NoOpThreadRelease(NPT_Thread* b)
    {
    }

    /// <summary>
    /// The HTTP URL is torn down purely as its NPT_Url base; nothing beyond DestroyUrl runs.
    /// </summary>
    internal static unsafe void DestroyHttpUrl(NPT_HttpUrl* b)
    {
        DestroyUrl((NPT_Url*) b);
    }

    /// <summary>
    /// The content type string is embedded at offset 0x18 of the entity. The pointer refers into
    /// the entity, so it is not a separate copy.
    /// </summary>
    internal static unsafe NPT_String* GetEntityContentType(NPT_HttpEntity* b)
    {
        return (NPT_String*) ((byte*) b + 0x18);
    }

    /// <summary>
    /// Message layout used here and by the next two accessors: protocol string at offset 4, headers
    /// at offset 8, and the entity pointer stored at offset 20.
    /// </summary>
    internal static unsafe NPT_String* GetMessageProtocol(NPT_HttpMessage* b)
    {
        return (NPT_String*) ((byte*) b + 4);
    }

    internal static unsafe NPT_HttpHeaders* GetMessageHeaders(NPT_HttpMessage* b)
    {
        return (NPT_HttpHeaders*) ((byte*) b + 8);
    }

    /// <summary>
    /// Reads the stored pointer, so the result is null when the message has no entity.
    /// </summary>
    internal static unsafe NPT_HttpEntity* GetMessageEntity(NPT_HttpMessage* b)
    {
        return (NPT_HttpEntity*) (*((int*) ((byte*) b + 20)));
    }

    /// <summary>
    /// The status code word sits at offset 0x18 of the response.
    /// </summary>
    internal static unsafe uint GetResponseStatusCode(NPT_HttpResponse* b)
    {
        return (uint) (*((int*) ((byte*) b + 0x18)));
    }

    /// <summary>
    /// Default connector hook that reports success without doing anything.
    /// </summary>
    internal static unsafe int ReturnZero(NPT_HttpClient.Connector* b)
    {
        return 0;
    }

    /// <summary>
    /// Two socket addresses are laid out back to back at offsets 0 and 8. Each is built the same
    /// way as in ConstructSocketAddress: address constructed, then its word at offset 4 cleared.
    /// </summary>
    internal static unsafe NPT_SocketInfo* ConstructSocketInfo(NPT_SocketInfo* b)
    {
        ConstructIpAddress((NPT_IpAddress*) b);
        *((int*) ((byte*) b + 4)) = 0;
        NPT_SocketAddress* remote = (NPT_SocketAddress*) ((byte*) b + 8);
        ConstructIpAddress((NPT_IpAddress*) remote);
        *((int*) ((byte*) remote + 4)) = 0;
        return b;
    }

    /// <summary>
    /// The device's event queue is embedded at offset 0x6c. Its status code is returned unchanged,
    /// and 0 is passed as PushEvent's third argument.
    /// </summary>
    internal static unsafe int QueueDeviceEvent(JALNETIX_Device* b, JALNETIX_Event* @event)
    {
        return PushEvent((JALNETIX_EventQueue*) ((byte*) b + 0x6c), @event, 0);
    }

    /// <summary>
    /// The byte at offset 0x24 is set to 1 before either client is aborted. The two HTTP clients
    /// are embedded at offsets 0x2c and 0x4c and are aborted in that order.
    /// </summary>
    internal static unsafe void AbortDevice(JALNETIX_Device* b)
    {
        *((sbyte*) b + 0x24) = 1;
        AbortHttpClient((NPT_HttpClient*) ((byte*) b + 0x2c));
        AbortHttpClient((NPT_HttpClient*) ((byte*) b + 0x4c));
    }

    /// <summary>
    /// Both words of the reference are cleared. The first word is the stream pointer that
    /// GetInputStream and IsInputStreamNull read.
    /// </summary>
    internal static unsafe InputStreamReference* ConstructInputStreamReference(InputStreamReference* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        return b;
    }

    internal static unsafe NPT_InputStream* GetInputStream(InputStreamReference* b)
    {
        return (NPT_InputStream*) (*((int*) b));
    }

    /// <summary>
    /// Only the first word decides nullness; the second word is not looked at.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsInputStreamNull(InputStreamReference* b)
    {
        return (0 == (*((int*) b)));
    }

    /// <summary>
    /// GetBufferedStream and GetBufferedStreamPointer read the same first word and return identical
    /// results.
    /// </summary>
    internal static unsafe NPT_BufferedInputStream* GetBufferedStream(BufferedStreamReference* b)
    {
        return (NPT_BufferedInputStream*) (*((int*) b));
    }

    internal static unsafe NPT_BufferedInputStream* GetBufferedStreamPointer(BufferedStreamReference* b)
    {
        return (NPT_BufferedInputStream*) (*((int*) b));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsBufferedStreamNull(BufferedStreamReference* b)
    {
        return (0 == (*((int*) b)));
    }

    /// <summary>
    /// Same two-word zeroing as the other *Reference constructors, leaving a reference that points
    /// at nothing.
    /// </summary>
    internal static unsafe OutputStreamReference* ConstructOutputStreamReference(OutputStreamReference* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        return b;
    }

    /// <summary>
    /// The count of a StringList is its first word, kept in step by the list's add and free
    /// routines.
    /// </summary>
    internal static unsafe uint GetStringListCount(StringList* b)
    {
        return (uint) (*((int*) b));
    }

    internal static unsafe uint GetAfListCount(af* b)
    {
        return (uint) (*((int*) b));
    }

    /// <summary>
    /// Both words are cleared, so IsSocketNull reports true until a socket pointer is stored in the
    /// first word.
    /// </summary>
    internal static unsafe SocketReference* ConstructSocketReference(SocketReference* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        return b;
    }

    internal static unsafe NPT_Socket* GetSocket(SocketReference* b)
    {
        return (NPT_Socket*) (*((int*) b));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsSocketNull(SocketReference* b)
    {
        return (0 == (*((int*) b)));
    }

    /// <summary>
    /// The iterator is one word holding a node pointer. It starts at the head link found at offset
    /// 4, which is null for an empty list.
    /// </summary>
    internal static unsafe UrlList.Iterator* GetUrlListFirst(UrlList* b, UrlList.Iterator* c)
    {
        *(int*) c = *((int*) ((byte*) b + 4));
        return c;
    }

    /// <summary>
    /// GetMemoryStream and GetMemoryStreamPointer read the same first word and return the same
    /// pointer.
    /// </summary>
    internal static unsafe NPT_MemoryStream* GetMemoryStream(MemoryStreamReference* b)
    {
        return (NPT_MemoryStream*) (*((int*) b));
    }

    internal static unsafe NPT_MemoryStream* GetMemoryStreamPointer(MemoryStreamReference* b)
    {
        return (NPT_MemoryStream*) (*((int*) b));
    }

    /// <summary>
    /// The URL payload sits 8 bytes into the node. There is no null check, so call this only after
    /// IsUrlIteratorValid returns true.
    /// </summary>
    internal static unsafe NPT_HttpUrl* GetIteratorUrl(UrlList.Iterator* b)
    {
        return (NPT_HttpUrl*) ((*((int*) b)) + 8);
    }

    /// <summary>
    /// A null node pointer marks the end of the list, since the last node's next link is null.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsUrlIteratorValid(UrlList.Iterator* b)
    {
        int num;
        if (0 == (*((int*) b)))
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        return (0 != num);
    }

    /// <summary>
    /// Wraps a raw node pointer as an iterator; passing null produces an iterator that is already
    /// at the end.
    /// </summary>
    internal static unsafe UrlList.Iterator* ConstructUrlIterator(UrlList.Iterator* b, UrlList.Item* item)
    {
        *((int*) b) = (int) item;
        return b;
    }

    /// <summary>
    /// Thin wrapper over FreeItemList that drops its status code.
    /// </summary>
    internal static unsafe void ClearItemList(StringList* b)
    {
        FreeItemList(b);
    }

    /// <summary>
    /// Walks index links from the head and copies the string at offset 8 of that node into data.
    /// For example, index 2 follows two next links to reach the third node. An index at or beyond
    /// the count returns -20005 and leaves data untouched.
    /// </summary>
    internal static unsafe int GetStringAt(StringList* b, uint index, NPT_String* data)
    {
        NPT_String* numPtr;
        StringList.Item* numPtr2 = (StringList.Item*) (*((int*) ((byte*) b + 4)));
        if (index < ((uint) (*((int*) b))))
        {
            if (index != 0)
            {
                do
                {
                    index--;
                    numPtr2 = (StringList.Item*) (*((int*) numPtr2));
                }
                while (index != 0);
            }
            numPtr = (NPT_String*) ((byte*) numPtr2 + 8);
        }
        else
        {
            return -20005;
        }
        CopyString(data, numPtr);
        return 0;
    }

    /// <summary>
    /// All three header words are cleared, giving an empty list that FreeAfList and ClearAfList can
    /// release without touching any node.
    /// </summary>
    internal static unsafe af* ConstructAfList(af* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return b;
    }

    /// <summary>
    /// Each node is deleted after its next link has been read. The payload is not destroyed
    /// separately, and the header is zeroed afterwards, so the list can be reused.
    /// </summary>
    internal static unsafe void FreeAfList(af* b)
    {
        af.Item* numPtr = (af.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            af.Item* numPtr2;
            do
            {
                numPtr2 = (af.Item*) (*((int*) numPtr));
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
    }

    /// <summary>
    /// Copy constructor. b is zeroed first so FreeUrlList sees an empty list. Then each URL of
    /// list, at offset 8 of its node, is passed to AddUrl in list order.
    /// </summary>
    [SpecialName]
    internal static unsafe UrlList* ConstructUrlList(UrlList* b, UrlList* list)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        FreeUrlList(b);
        // The source's head link at offset 4 is where the copy starts; the source list itself is
        // only read.
        UrlList.Item* numPtr = (UrlList.Item*) (*((int*) ((byte*) list + 4)));
        if (numPtr != null)
        {
            do
            {
                AddUrl(b, (NPT_HttpUrl*) ((byte*) numPtr + 8));
                numPtr = (UrlList.Item*) (*((int*) numPtr));
            }
            while (numPtr != null);
        }
        return b;
    }

    internal static unsafe void ReleaseUrlList(UrlList* b)
    {
        FreeUrlList(b);
    }

    /// <summary>
    /// For each node, the next link is read first. Then the string buffer at offset 8 is freed with
    /// the same minus-8 rule as FreeStringBuffer, and then the node is deleted. The header is
    /// zeroed afterwards, and the result is 0 on every path.
    /// </summary>
    internal static unsafe int FreeItemList(StringList* b)
    {
        StringList.Item* numPtr = (StringList.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            uint num;
            StringList.Item* numPtr2;
            do
            {
                numPtr2 = (StringList.Item*) (*((int*) numPtr));
                num = (uint) (*((int*) ((byte*) numPtr + 8)));
                if (num != 0)
                {
                    delete((void*) (num - 8));
                }
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return 0;
    }

    /// <summary>
    /// Unlike the copying overload, this one hands out the address of the string inside the node.
    /// That address stays valid only until the node is freed. On an index at or beyond the count,
    /// data is set to null and -20005 is returned.
    /// </summary>
    internal static unsafe int GetStringAt(StringList* b, uint index, NPT_String** data)
    {
        StringList.Item* numPtr = (StringList.Item*) (*((int*) ((byte*) b + 4)));
        if (index < ((uint) (*((int*) b))))
        {
            if (index != 0)
            {
                do
                {
                    index--;
                    numPtr = (StringList.Item*) (*((int*) numPtr));
                }
                while (index != 0);
            }
            *((int*) data) = (int) ((byte*) numPtr + 8);
            return 0;
        }
        *((int*) data) = 0;
        return -20005;
    }

    /// <summary>
    /// Same node walk and header reset as FreeAfList, but it returns 0 as a status code.
    /// </summary>
    internal static unsafe int ClearAfList(af* b)
    {
        af.Item* numPtr = (af.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            af.Item* numPtr2;
            do
            {
                numPtr2 = (af.Item*) (*((int*) numPtr));
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return 0;
    }

    /// <summary>
    /// Each URL payload goes through DestroyUrl before its node is deleted. The next link is read
    /// first because the node is gone after delete.
    /// </summary>
    internal static unsafe int FreeUrlList(UrlList* b)
    {
        UrlList.Item* numPtr = (UrlList.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            UrlList.Item* numPtr2;
            do
            {
                numPtr2 = (UrlList.Item*) (*((int*) numPtr));
                NPT_HttpUrl* url = (NPT_HttpUrl*) ((byte*) numPtr + 8);
                DestroyUrl((NPT_Url*) url);
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return 0;
    }

    /// <summary>
    /// b is emptied first. Then each URL of other is passed to AddUrl in list order.
    /// </summary>
    internal static unsafe void AssignUrlList(UrlList* b, UrlList* other)
    {
        FreeUrlList(b);
        UrlList.Item* numPtr = (UrlList.Item*) (*((int*) ((byte*) other + 4)));
        if (numPtr != null)
        {
            do
            {
                AddUrl(b, (NPT_HttpUrl*) ((byte*) numPtr + 8));
                numPtr = (UrlList.Item*) (*((int*) numPtr));
            }
            while (numPtr != null);
        }
    }

    /// <summary>
    /// Deleting-destructor pattern: the string buffer at offset 8 is always released, while the
    /// node memory is deleted only when bit 0 of c is set. For example, c = 1 frees both and c = 0
    /// frees only the string. b is returned in both cases.
    /// </summary>
    internal static unsafe void* DestroyItemWithString(StringList.Item* b, uint c)
    {
        uint num = (uint) (*((int*) ((byte*) b + 8)));
        if (num != 0)
        {
            delete((void*) (num - 8));
        }
        if ((c & 1) != 0)
        {
            delete((void*) b);
        }
        return (void*) b;
    }

    /// <summary>
    /// The URL is released through DestroyUrl. The item is deleted only when bit 0 of c is set.
    /// </summary>
    internal static unsafe void* DestroyUrlItem(UrlList.Item* b, uint c)
    {
        NPT_HttpUrl* url = (NPT_HttpUrl*) ((byte*) b + 8);
        DestroyUrl((NPT_Url*) url);
        if ((c & 1) != 0)
        {
            delete((void*) b);
        }
        return (void*) b;
    }

    /// <summary>
    /// Releases only the node's string buffer and leaves the node itself allocated.
    /// </summary>
    internal static unsafe void FreeItemString(StringList.Item* b)
    {
        uint num = (uint) (*((int*) ((byte*) b + 8)));
        if (num != 0)
        {
            delete((void*) (num - 8));
        }
    }

    /// <summary>
    /// Destroys the URL payload at offset 8 but leaves the node memory in place.
    /// </summary>
    internal static unsafe void FreeUrlItem(UrlList.Item* b)
    {
        NPT_HttpUrl* b2 = (NPT_HttpUrl*) ((byte*) b + 8);
        DestroyUrl((NPT_Url*) b2);
    }

    /// <summary>
    /// The five 32-bit chaining words at offsets 0 through 16 receive the standard SHA-1 starting
    /// values. The words at offsets 20, 24 and 92 start at zero.
    /// </summary>
    internal static unsafe void SHAInit(SHA_CTX* shsInfo)
    {
        *(int*) ((byte*) shsInfo + 92) = 0;
        *(int*) shsInfo = 1732584193;
        *(int*) ((byte*) shsInfo + 4) = -271733879;
        *(int*) ((byte*) shsInfo + 8) = -1732584194;
        *(int*) ((byte*) shsInfo + 12) = 271733878;
        *(int*) ((byte*) shsInfo + 16) = -1009589776;
        *(int*) ((byte*) shsInfo + 24) = 0;
        *(int*) ((byte*) shsInfo + 20) = 0;
    }

    /// <summary>
    /// Does nothing when endianness equals 1. Otherwise each of the byteCount/4 whole words is
    /// byte-reversed in place. Any trailing 1 to 3 bytes are left as they are because the count is
    /// shifted right by 2. For example, 12 bytes reverse three words.
    /// </summary>
    internal static unsafe void SwapWordEndianness(uint* buffer, int byteCount, int endianness)
    {
        if (endianness != 1)
        {
            byteCount = (int) ((uint) byteCount >> 2);
            while (byteCount != 0)
            {
                byteCount--;
                uint value = *buffer;
                // First step of the reversal. Traced on 0x11223344, this line gives 0x22114433,
                // and the rotate by 16 on the next line gives 0x44332211.
                value = (((value >> 8) ^ (value << 8)) & 0x00FF00FFu) ^ (value << 8);
                *buffer = (value >> 16) | (value << 16);
                buffer++;
            }
        }
    }

    /// <summary>
    /// Expects a nibble from 0 to 15. Digits map onto '0'..'9'. For 10 to 15, the offset from 'A'
    /// or 'a' minus 10 picks the letter, so 11 gives 'B', or 'b' when uppercase is false.
    /// </summary>
    internal static sbyte GetHexDigit(uint nibble, [MarshalAs(UnmanagedType.U1)] bool uppercase)
    {
        uint digit;
        if (nibble < 10)
        {
            digit = nibble + '0';
        }
        else if (uppercase)
        {
            digit = nibble + ('A' - 10);
        }
        else
        {
            digit = nibble + ('a' - 10);
        }
        return (sbyte) digit;
    }

    /// <summary>
    /// Writes exactly two characters, high nibble first, and adds no terminator. For example, 0xA7
    /// gives "A7", or "a7" in lower case.
    /// </summary>
    internal static unsafe void WriteHexByte(byte b, sbyte* buffer, [MarshalAs(UnmanagedType.U1)] bool uppercase)
    {
        buffer[0] = GetHexDigit((uint) (b >> 4), uppercase);
        buffer[1] = GetHexDigit((uint) (b & 15), uppercase);
    }

    /// <summary>
    /// Copies whole 4-byte groups and reverses the byte order within each one. len is rounded up to
    /// full words: len 5 gives ((5-1)&gt;&gt;2)+1 = 2 words, so 8 bytes are read and written. len 0
    /// writes nothing.
    /// </summary>
    internal static unsafe void EncodeBigEndianWords(byte* output, uint* input, uint len)
    {
        if (0 < len)
        {
            byte* source = (byte*) input;
            uint words = ((len - 1) >> 2) + 1;
            do
            {
                output[0] = source[3];
                output[1] = source[2];
                output[2] = source[1];
                output[3] = source[0];
                source += 4;
                output += 4;
                words--;
            }
            while (words > 0);
        }
    }

    /// <summary>
    /// Writing 0 means the value no longer equals 1, so a later SwapWordEndianness given this value
    /// will swap.
    /// </summary>
    internal static unsafe void ResetEndianness(int* endian_ness)
    {
        *endian_ness = 0;
    }

    /// <summary>
    /// Placement form: it allocates nothing and returns _Where, so the object is built in storage
    /// the caller already owns.
    /// </summary>
    internal static unsafe void* @new(uint size, void* _Where)
    {
        return _Where;
    }

    /// <summary>
    /// Matching placement delete. It frees nothing; the finally blocks below call it after a failed
    /// in-place copy.
    /// </summary>
    internal static unsafe void delete(void* b, void* c)
    {
    }

    /// <summary>
    /// The port is a 16-bit value at offset 16 of the URL, the same field AssignUrlFields copies as
    /// a ushort.
    /// </summary>
    internal static unsafe ushort GetUrlPort(NPT_Url* b)
    {
        return *((ushort*) ((byte*) b + 16));
    }

    /// <summary>
    /// Native callback entry. user_data carries the controller pointer, and a null value makes the
    /// event a no-op instead of dereferencing null.
    /// </summary>
    internal static unsafe void OnUsbMuxEvent(usbmuxd_event_t* @event, void* user_data)
    {
        if (user_data != null)
        {
            HandleUsbMuxEvent((JALNETIX_USBController*) user_data, @event);
        }
    }

    /// <summary>
    /// Assignment for HTTP URLs reuses the base URL field copy and returns b for chaining.
    /// </summary>
    internal static unsafe NPT_HttpUrl* AssignHttpUrl(NPT_HttpUrl* b, NPT_HttpUrl* c)
    {
        AssignUrlFields((NPT_Url*) b, (NPT_Url*) c);
        return b;
    }

    /// <summary>
    /// Strings at offsets 4, 12, 20, 28 and 36 go through CopyString. The word at 8, the port at 16
    /// and the bytes at 24 and 32 are copied by value. Offset 0 is never written, so b keeps its
    /// own first word.
    /// </summary>
    internal static unsafe NPT_Url* AssignUrlFields(NPT_Url* b, NPT_Url* c)
    {
        CopyString((NPT_String*) ((byte*) b + 4), (NPT_String*) ((byte*) c + 4));
        *((int*) ((byte*) b + 8)) = *((int*) ((byte*) c + 8));
        CopyString((NPT_String*) ((byte*) b + 12), (NPT_String*) ((byte*) c + 12));
        *((ushort*) ((byte*) b + 0x10)) = *((ushort*) ((byte*) c + 0x10));
        CopyString((NPT_String*) ((byte*) b + 20), (NPT_String*) ((byte*) c + 20));
        *((byte*) b + 0x18) = *((byte*) c + 0x18);
        CopyString((NPT_String*) ((byte*) b + 0x1c), (NPT_String*) ((byte*) c + 0x1c));
        *((byte*) b + 0x20) = *((byte*) c + 0x20);
        CopyString((NPT_String*) ((byte*) b + 0x24), (NPT_String*) ((byte*) c + 0x24));
        return b;
    }

    /// <summary>
    /// Copies the same two leading fields as AssignUrlFields, the string at 4 and the word at 8,
    /// and nothing else.
    /// </summary>
    internal static unsafe NPT_Uri* AssignUri(NPT_Uri* b, NPT_Uri* c)
    {
        CopyString((NPT_String*) ((byte*) b + 4), (NPT_String*) ((byte*) c + 4));
        *((int*) ((byte*) b + 8)) = *((int*) ((byte*) c + 8));
        return b;
    }

    /// <summary>
    /// Accepts 4752 through 4762 inclusive, eleven ports in all. For example, 4752 and 4762 are
    /// accepted, while 4751 and 4763 are not.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDeviceAppPort(int port)
    {
        int num;
        if (((port >= 4752) && (port <= 4761)) || (port == 4762))
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        return (0 != num);
    }

    /// <summary>
    /// Returns the same first-word pointer as GetInputStream.
    /// </summary>
    internal static unsafe NPT_InputStream* GetInputStreamPointer(InputStreamReference* b)
    {
        return (NPT_InputStream*) (*((int*) b));
    }

    /// <summary>
    /// Same two-word zeroing as the other references; IsClientSocketNull checks only the first
    /// word.
    /// </summary>
    internal static unsafe ClientSocketReference* ConstructClientSocketReference(ClientSocketReference* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        return b;
    }

    internal static unsafe JALNETIX_USBClientSocket* GetClientSocket(ClientSocketReference* b)
    {
        return (JALNETIX_USBClientSocket*) (*((int*) b));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsClientSocketNull(ClientSocketReference* b)
    {
        return (0 == (*((int*) b)));
    }

    /// <summary>
    /// AppInfoArray layout: capacity at offset 0, count at offset 4, and the data pointer at offset
    /// 8. All three start at zero.
    /// </summary>
    internal static unsafe AppInfoArray* ConstructAppInfoArray(AppInfoArray* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return b;
    }

    internal static unsafe uint GetAppInfoCount(AppInfoArray* b)
    {
        return (uint) (*((int*) ((byte*) b + 4)));
    }

    /// <summary>
    /// Element pos starts pos*68 bytes into the data block, so pos 2 lands 136 bytes in. No bounds
    /// check is made against the count.
    /// </summary>
    internal static unsafe JALNETIX_USBController.DeviceAppInfo* GetAppInfoAt(AppInfoArray* b, uint pos)
    {
        return (JALNETIX_USBController.DeviceAppInfo*) ((int) (68 * pos) + (*((int*) ((byte*) b + 8))));
    }

    /// <summary>
    /// Zeroes the three header words, which the map shares with its entry list, as GetDeviceEntries
    /// shows.
    /// </summary>
    internal static unsafe DeviceMap* ConstructDeviceMap(DeviceMap* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return b;
    }

    /// <summary>
    /// True whenever FindEntry returns an entry for key.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HasKey(DeviceMap* b, NPT_String* key)
    {
        int num;
        if (null == FindEntry(b, key))
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        return (0 != num);
    }

    /// <summary>
    /// The map's entry list is its leading part, so the same address is reinterpreted rather than
    /// copied.
    /// </summary>
    internal static unsafe ListHandle* GetDeviceEntries(DeviceMap* b)
    {
        return (ListHandle*) b;
    }

    internal static unsafe ListHandle.Iterator* GetEntryListFirst(ListHandle* b, ListHandle.Iterator* c)
    {
        *(int*) c = *((int*) ((byte*) b + 4));
        return c;
    }

    /// <summary>
    /// The node stores an entry pointer at offset 8, and the result is the address of that slot.
    /// Dereference it once to get the entry.
    /// </summary>
    internal static unsafe DeviceMap.Entry** GetIteratorEntry(ListHandle.Iterator* b)
    {
        return (DeviceMap.Entry**) ((*((int*) b)) + 8);
    }

    /// <summary>
    /// Same null-node end test as IsUrlIteratorValid.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEntryIteratorValid(ListHandle.Iterator* b)
    {
        int num;
        if (0 == (*((int*) b)))
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        return (0 != num);
    }

    /// <summary>
    /// The device info is embedded directly after the key string, at offset 4 of the entry.
    /// </summary>
    internal static unsafe JALNETIX_USBController.DeviceInfo* GetEntryValue(DeviceMap.Entry* b)
    {
        return (JALNETIX_USBController.DeviceInfo*) ((byte*) b + 4);
    }

    /// <summary>
    /// Wraps a node pointer; null gives an iterator already at the end.
    /// </summary>
    internal static unsafe ListHandle.Iterator* ConstructEntryIterator(ListHandle.Iterator* b, ListHandle.Item* item)
    {
        *((int*) b) = (int) item;
        return b;
    }

    /// <summary>
    /// Copy constructor. The fields are zeroed so that ReserveAppInfos starts from an empty array. The
    /// count is stored only after every element has been copied.
    /// </summary>
    [SpecialName]
    internal static unsafe AppInfoArray* ConstructAppInfoArray(AppInfoArray* b, AppInfoArray* copy)
    {
        *(int*) b = 0;
        uint num;
        JALNETIX_USBController.DeviceAppInfo* numPtr;
        AppInfoArray* numPtr2;
        AppInfoArray* numPtr3 = (AppInfoArray*) ((byte*) b + 4);
        *((int*) numPtr3) = 0;
        numPtr2 = (AppInfoArray*) ((byte*) b + 8);
        *((int*) numPtr2) = 0;
        uint count = (uint) (*((int*) ((byte*) copy + 4)));
        // The block is sized for the source count before any element is copied, so the loop writes
        // into reserved storage.
        ReserveAppInfos(b, count);
        num = 0;
        if (0 < (uint) (*((int*) ((byte*) copy + 4))))
        {
            do
            {
                // Element n sits n*0x44 bytes into each block. For example, n = 3 is 204 bytes
                // from the start of both the destination and the source.
                int num3 = (int) num * 0x44;
                numPtr = (JALNETIX_USBController.DeviceAppInfo*) ((*((int*) numPtr2)) + num3);
                bool flag = false;
                // If CopyAppInfo throws, flag stays false and the no-op placement delete runs
                // before the exception leaves. The count at offset 4 is still zero at that point.
                try
                {
                    if (numPtr != null)
                    {
                        CopyAppInfo(numPtr, (JALNETIX_USBController.DeviceAppInfo*) ((*((int*) ((byte*) copy + 8))) + num3));
                    }
                    flag = true;
                }
                finally
                {
                    if (!flag)
                    {
                        delete((void*) numPtr, (void*) ((*((int*) ((byte*) b + 8))) + (int) (num * 0x44)));
                    }
                }
                num++;
            }
            while (num < (uint) (*((int*) ((byte*) copy + 4))));
        }
        *((int*) numPtr3) = *((int*) ((byte*) copy + 4));
        return b;
    }

    /// <summary>
    /// Elements are cleared first, then the data block at offset 8 is deleted. The header words
    /// themselves are not reset here.
    /// </summary>
    internal static unsafe void DestroyAppInfoArray(AppInfoArray* b)
    {
        ClearAppInfos(b);
        delete((void*) (*((int*) ((byte*) b + 8))));
    }

    /// <summary>
    /// Appends a copy of item. A non-zero code from ReserveAppInfos is returned before anything is
    /// written.
    /// </summary>
    internal static unsafe int AddAppInfo(AppInfoArray* b, JALNETIX_USBController.DeviceAppInfo* item)
    {
        void* ptr;
        uint num3;
        // Asks for room for one more element. For example, count 4 requests 5, and
        // AllocateAppInfos may double the capacity to get it.
        int num = ReserveAppInfos(b, (uint) ((*((int*) ((byte*) b + 4))) + 1));
        if (num != 0)
        {
            return num;
        }
        // The new element goes at the old count, and the count is raised before CopyAppInfo runs.
        num3 = (uint) (*((int*) ((byte*) b + 4)));
        ptr = (void*) ((int) (0x44 * num3) + (*((int*) ((byte*) b + 8))));
        *((int*) ((byte*) b + 4)) = ((int) num3) + 1;
        JALNETIX_USBController.DeviceAppInfo* numPtr = (JALNETIX_USBController.DeviceAppInfo*) ptr;
        bool flag = false;
        try
        {
            // The copy is skipped when the slot address is null; flag still becomes true in that
            // case.
            if (ptr != null)
            {
                CopyAppInfo((JALNETIX_USBController.DeviceAppInfo*) ptr, item);
            }
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*) numPtr, ptr);
            }
        }
        return 0;
    }

    /// <summary>
    /// Zeroing first lets CopyEntryList's freeing pass see an empty list. Only entry pointers are
    /// copied, so both lists refer to the same entries.
    /// </summary>
    [SpecialName]
    internal static unsafe ListHandle* ConstructEntryList(ListHandle* b, ListHandle* list)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        CopyEntryList(b, list);
        return b;
    }

    /// <summary>
    /// Empty list header: count, head and the third word all zero.
    /// </summary>
    internal static unsafe ListHandle* ConstructEntryList(ListHandle* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return b;
    }

    /// <summary>
    /// Deletes the nodes only; the entries they point to stay allocated. The header is zeroed for
    /// reuse.
    /// </summary>
    internal static unsafe void ResetEntryList(ListHandle* b)
    {
        ListHandle.Item* numPtr = (ListHandle.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            ListHandle.Item* numPtr2;
            do
            {
                numPtr2 = (ListHandle.Item*) (*((int*) numPtr));
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
    }

    /// <summary>
    /// On a hit, value receives the address of the info embedded at offset 4 of the entry. On a
    /// miss, it receives null and -20005 is returned, the same code GetStringAt uses for a bad
    /// index.
    /// </summary>
    internal static unsafe int GetDeviceInfo(DeviceMap* b, NPT_String* key, JALNETIX_USBController.DeviceInfo** value)
    {
        DeviceMap.Entry* numPtr = FindEntry(b, key);
        if (numPtr == null)
        {
            *((int*) value) = 0;
            return -20005;
        }
        *((int*) value) = (int) ((byte*) numPtr + 4);
        return 0;
    }

    /// <summary>
    /// Deleting-destructor pattern. FreeEntry always runs, but the entry is freed only when bit 0
    /// of c is set.
    /// </summary>
    internal static unsafe void* DestroyEntry(DeviceMap.Entry* b, uint c)
    {
        FreeEntry(b);
        if ((c & 1) != 0)
        {
            delete((void*) b);
        }
        return (void*) b;
    }

    /// <summary>
    /// Copies the single node-pointer word, so both iterators are at the same node.
    /// </summary>
    [SpecialName]
    internal static unsafe ListHandle.Iterator* ConstructEntryIterator(ListHandle.Iterator* b, ListHandle.Iterator* copy)
    {
        *(int*) b = *(int*) copy;
        return b;
    }

    /// <summary>
    /// The key string occupies the start of the entry, so the entry address doubles as the key
    /// address.
    /// </summary>
    internal static unsafe NPT_String* GetEntryKey(DeviceMap.Entry* b)
    {
        return (NPT_String*) b;
    }

    /// <summary>
    /// Copies into the info embedded at offset 4 of the entry: the first word by value, the string
    /// at 4 by CopyString, and the array at 8 by AssignAppInfoArray.
    /// </summary>
    internal static unsafe void SetEntryValue(DeviceMap.Entry* b, JALNETIX_USBController.DeviceInfo* value)
    {
        JALNETIX_USBController.DeviceInfo* numPtr = (JALNETIX_USBController.DeviceInfo*) ((byte*) b + 4);
        *((int*) numPtr) = *((int*) value);
        CopyString((NPT_String*) ((byte*) numPtr + 4), (NPT_String*) ((byte*) value + 4));
        AssignAppInfoArray((AppInfoArray*) ((byte*) numPtr + 8), (AppInfoArray*) ((byte*) value + 8));
    }

    /// <summary>
    /// Same three-part copy as SetEntryValue, applied to a standalone info and returning b for
    /// chaining.
    /// </summary>
    internal static unsafe JALNETIX_USBController.DeviceInfo* AssignDeviceInfo(JALNETIX_USBController.DeviceInfo* b, JALNETIX_USBController.DeviceInfo* c)
    {
        *((int*) b) = *((int*) c);
        CopyString((NPT_String*) ((byte*) b + 4), (NPT_String*) ((byte*) c + 4));
        AssignAppInfoArray((AppInfoArray*) ((byte*) b + 8), (AppInfoArray*) ((byte*) c + 8));
        return b;
    }

    internal static unsafe AppInfoArray* AssignAppInfoArray(AppInfoArray* b, AppInfoArray* copy)
    {
        // Self-assignment returns at once; without this check, ClearAppInfos would empty the
        // source before it was read.
        if (b == copy)
        {
            return b;
        }
        ClearAppInfos(b);
        uint num;
        JALNETIX_USBController.DeviceAppInfo* numPtr;
        int num2;
        AppInfoArray* numPtr2;
        uint count = (uint) (*((int*) ((byte*) copy + 4)));
        ReserveAppInfos(b, count);
        *((int*) ((byte*) b + 4)) = *((int*) ((byte*) copy + 4));
        num = 0;
        if (0 < (uint) (*((int*) ((byte*) copy + 4))))
        {
            numPtr2 = (AppInfoArray*) ((byte*) b + 8);
            do
            {
                num2 = (int) num * 0x44;
                numPtr = (JALNETIX_USBController.DeviceAppInfo*) (num2 + (*((int*) numPtr2)));
                bool flag = false;
                try
                {
                    if (numPtr != null)
                    {
                        CopyAppInfo(numPtr, (JALNETIX_USBController.DeviceAppInfo*) ((*((int*) ((byte*) copy + 8))) + num2));
                    }
                    flag = true;
                }
                finally
                {
                    if (!flag)
                    {
                        delete((void*) numPtr, (void*) ((*((int*) ((byte*) b + 8))) + (int) (num * 0x44)));
                    }
                }
                num++;
            }
            while (num < (uint) (*((int*) ((byte*) copy + 4))));
        }
        return b;
    }

    /// <summary>
    /// A null position returns -20005. Else UnlinkEntryItem gets the node before it is deleted, so the
    /// node is still intact during that call.
    /// </summary>
    internal static unsafe int EraseEntry(ListHandle* b, ListHandle.Iterator* position)
    {
        uint num = (uint) (*((int*) position));
        int num2;
        if (num == 0)
        {
            num2 = 0;
        }
        else
        {
            num2 = 1;
        }
        if (0 == num2)
        {
            return -20005;
        }
        UnlinkEntryItem(b, num);
        delete((void*) (*((int*) position)));
        return 0;
    }

    /// <summary>
    /// Frees the nodes and resets the header but leaves the entries alive. ClearDeviceMap is the
    /// variant that also destroys them.
    /// </summary>
    internal static unsafe int ClearEntryList(ListHandle* b)
    {
        ListHandle.Item* numPtr = (ListHandle.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            ListHandle.Item* numPtr2;
            do
            {
                numPtr2 = (ListHandle.Item*) (*((int*) numPtr));
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return 0;
    }

    /// <summary>
    /// b's nodes are freed without destroying the entries they refer to. Then the entry slot of
    /// each node in other, at offset 8, is passed to AddEntryItem in list order.
    /// </summary>
    internal static unsafe void CopyEntryList(ListHandle* b, ListHandle* other)
    {
        ListHandle.Item* numPtr = (ListHandle.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            ListHandle.Item* numPtr2;
            do
            {
                numPtr2 = (ListHandle.Item*) (*((int*) numPtr));
                delete((void*) numPtr);
                numPtr = numPtr2;
            }
            while (numPtr2 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        numPtr = (ListHandle.Item*) (*((int*) ((byte*) other + 4)));
        if (numPtr != null)
        {
            do
            {
                // The slot address is passed in, so the new node receives the same entry pointer
                // and the entry is shared, not copied.
                AddEntryItem(b, (DeviceMap.Entry**) ((byte*) numPtr + 8));
                numPtr = (ListHandle.Item*) (*((int*) numPtr));
            }
            while (numPtr != null);
        }
    }

    /// <summary>
    /// Two passes: entries are destroyed while every node is still linked, and only then are the
    /// nodes deleted. Null entry slots are skipped. The header ends zeroed.
    /// </summary>
    internal static unsafe int ClearDeviceMap(DeviceMap* b)
    {
        ListHandle.Item* numPtr3;
        ListHandle.Item* numPtr = (ListHandle.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            do
            {
                DeviceMap.Entry* numPtr2 = (DeviceMap.Entry*) (*((int*) ((byte*) numPtr + 8)));
                if (numPtr2 != null)
                {
                    FreeEntry(numPtr2);
                    delete((void*) numPtr2);
                }
                numPtr = (ListHandle.Item*) (*((int*) numPtr));
            }
            while (numPtr != null);
        }
        numPtr3 = (ListHandle.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr3 != null)
        {
            ListHandle.Item* numPtr4;
            do
            {
                numPtr4 = (ListHandle.Item*) (*((int*) numPtr3));
                delete((void*) numPtr3);
                numPtr3 = numPtr4;
            }
            while (numPtr4 != null);
        }
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return 0;
    }

    /// <summary>
    /// Both link words start null, and the entry pointer is copied from *data into the slot at
    /// offset 8.
    /// </summary>
    internal static unsafe ListHandle.Item* ConstructEntryItem(ListHandle.Item* b, DeviceMap.Entry** data)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *((int*) ((byte*) b + 8)) = *((int*) data);
        return b;
    }

    /// <summary>
    /// Grows the capacity from the word at offset 0: doubled when non-zero, 1 when zero, and raised
    /// to count if still smaller. For example, capacity 4 and count 5 give 8, capacity 4 and count
    /// 20 give 20, and capacity 0 and count 0 give 1. The block is allocated * 68 bytes, and the
    /// new capacity is written to allocated.
    /// </summary>
    internal static unsafe JALNETIX_USBController.DeviceAppInfo* AllocateAppInfos(AppInfoArray* b, uint count, uint* allocated)
    {
        uint num = (uint) (*((int*) b));
        if (num != 0)
        {
            *((int*) allocated) = (int) (num * 2);
        }
        else
        {
            *((int*) allocated) = 1;
        }
        if (((uint) (*((int*) allocated))) < count)
        {
            *((int*) allocated) = (int) count;
        }
        return (JALNETIX_USBController.DeviceAppInfo*) @new((uint) ((*((int*) allocated)) * 0x44));
    }

    /// <summary>
    /// Destroys and deletes every non-null entry the nodes point to. The nodes and the header stay
    /// as they were, so the slots still hold the old addresses. Returns 0.
    /// </summary>
    internal static unsafe int DeleteAllEntries(ListHandle* b, EntryDeleter* function)
    {
        ListHandle.Item* numPtr = (ListHandle.Item*) (*((int*) ((byte*) b + 4)));
        if (numPtr != null)
        {
            do
            {
                DeviceMap.Entry* numPtr2 = (DeviceMap.Entry*) (*((int*) ((byte*) numPtr + 8)));
                if (numPtr2 != null)
                {
                    FreeEntry(numPtr2);
                    delete((void*) numPtr2);
                }
                numPtr = (ListHandle.Item*) (*((int*) numPtr));
            }
            while (numPtr != null);
        }
        return 0;
    }

    /// <summary>
    /// Null objects are ignored. Otherwise the entry is destroyed with FreeEntry and its memory
    /// deleted, the same two steps ClearDeviceMap takes.
    /// </summary>
    internal static unsafe void DeleteEntry(EntryDeleter* b, DeviceMap.Entry* @object)
    {
        if (@object != null)
        {
            FreeEntry(@object);
            delete((void*) @object);
        }
    }

    /// <summary>
    /// Default socket hook that returns 0 for any descriptor.
    /// </summary>
    internal static unsafe int ReturnZeroSocket(JALNETIX_USBMux* b, int sfd)
    {
        return 0;
    }

    /// <summary>
    /// Default delegate callbacks for data, disconnect and release; each ignores its arguments.
    /// </summary>
    internal static unsafe void NoOpDeviceData(JALNETIX_DeviceDelegate* b, void* data, ulong size, sbyte* content_type)
    {
    }

    internal static unsafe void NoOpDeviceDisconnected(JALNETIX_DeviceDelegate* b)
    {
    }

    internal static unsafe void NoOpDeviceReleased(JALNETIX_DeviceDelegate* b)
    {
    }

    /// <summary>
    /// The device keeps its delegate pointer at offset 40, and GetDeviceDelegate reads the same
    /// slot.
    /// </summary>
    internal static unsafe void SetDeviceDelegate(JALNETIX_Device* b, JALNETIX_DeviceDelegate* @delegate)
    {
        *((int*) ((byte*) b + 40)) = (int) @delegate;
    }

    internal static unsafe JALNETIX_DeviceDelegate* GetDeviceDelegate(JALNETIX_Device* b)
    {
        return (JALNETIX_DeviceDelegate*) (*((int*) ((byte*) b + 40)));
    }

    /// <summary>
    /// The native bytes are copied into a new managed array before the call, so the MemoryStream
    /// passed on does not depend on the native buffer. The handle at offset 4 of the wrapper must
    /// still be allocated, as AllocDeviceHandle leaves it, for Target to yield the device.
    /// </summary>
    internal static unsafe void ForwardNewImage(PeldaTor.ManagedDeviceDelegateWrapper* b, void* data, ulong size, sbyte* type)
    {
        string contentType = new string(type);
        int length = (int) size;
        byte[] bytes = new byte[length];
        Marshal.Copy(new IntPtr(data), bytes, 0, length);
        MemoryStream stream = new MemoryStream(bytes);
        IntPtr pointer = new IntPtr(*((int*) ((byte*) b + 4)));
        ((PeldaTor.JALNETIXDevice) ((GCHandle) pointer).Target).deviceDelegate.newImage(stream, (uint) size, contentType);
    }

    /// <summary>
    /// Resolves the device through the same GCHandle at offset 4 and forwards the disconnect to its
    /// deviceDelegate.
    /// </summary>
    internal static unsafe void ForwardDisconnected(PeldaTor.ManagedDeviceDelegateWrapper* b)
    {
        IntPtr pointer = new IntPtr(*((int*) ((byte*) b + 4)));
        ((PeldaTor.JALNETIXDevice) ((GCHandle) pointer).Target).deviceDelegate.disconnected();
    }

    /// <summary>
    /// GCHandle.Alloc with the default kind keeps t reachable until the handle is freed. The handle
    /// value is stored as the first word of b, and the forwarding callbacks read it back.
    /// </summary>
    internal static unsafe DeviceRoot* AllocDeviceHandle(DeviceRoot* b, PeldaTor.JALNETIXDevice t)
    {
        IntPtr ptr = (IntPtr) GCHandle.Alloc(t);
        *((int*) b) = (int) ptr.ToPointer();
        return b;
    }

    /// <summary>
    /// Frees the handle stored by AllocDeviceHandle and clears the word, so the object becomes
    /// collectable once no other reference remains.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeDeviceHandle(DeviceRoot* b)
    {
        IntPtr ptr = new IntPtr(*((int*) b));
        ((GCHandle) ptr).Free();
        *((int*) b) = 0;
    }

    /// <summary>
    /// Empty URL list: count, head and the third word all zero, which is the state FreeUrlList also
    /// leaves behind.
    /// </summary>
    internal static unsafe UrlList* ConstructUrlList(UrlList* b)
    {
        *(int*) b = 0;
        *(int*) ((byte*) b + 4) = 0;
        *(int*) ((byte*) b + 8) = 0;
        return b;
    }

    /// <summary>
    /// Default controller callbacks for a found or removed device; both ignore their arguments.
    /// </summary>
    internal static unsafe void NoOpControllerFound(JALNETIX_USBControllerDelegate* b, sbyte* name, int handle, sbyte* url)
    {
    }

    internal static unsafe void NoOpControllerRemoved(JALNETIX_USBControllerDelegate* b, sbyte* url)
    {
    }

    /// <summary>
    /// The controller keeps its delegate pointer at offset 12, and GetControllerDelegate reads the
    /// same slot.
    /// </summary>
    internal static unsafe void SetControllerDelegate(JALNETIX_USBController* b, JALNETIX_USBControllerDelegate* @delegate)
    {
        *((int*) ((byte*) b + 12)) = (int) @delegate;
    }

    internal static unsafe JALNETIX_USBControllerDelegate* GetControllerDelegate(JALNETIX_USBController* b)
    {
        return (JALNETIX_USBControllerDelegate*) (*((int*) ((byte*) b + 12)));
    }

    /// <summary>
    /// Both byte strings are turned into managed strings before the call. The controller is
    /// recovered from the GCHandle at offset 4 of the wrapper, which AllocControllerHandle must
    /// have set.
    /// </summary>
    internal static unsafe void ForwardDeviceFound(IDMUSBControllerWrapper.ManagedDeviceDelegateWrapper* b, sbyte* name, int handle, sbyte* url)
    {
        string str = new string(name);
        string str2 = new string(url);
        IntPtr pointer = new IntPtr(*((int*) ((byte*) b + 4)));
        ((IDMUSBControllerWrapper.IDMUSBController) ((GCHandle) pointer).Target).controllerDelegate.OnUSBDeviceFound(str, handle, str2);
    }

    /// <summary>
    /// Same handle lookup as ForwardDeviceFound, passing only the URL string on.
    /// </summary>
    internal static unsafe void ForwardDeviceRemoved(IDMUSBControllerWrapper.ManagedDeviceDelegateWrapper* b, sbyte* url)
    {
        string str = new string(url);
        IntPtr pointer = new IntPtr(*((int*) ((byte*) b + 4)));
        ((IDMUSBControllerWrapper.IDMUSBController) ((GCHandle) pointer).Target).controllerDelegate.OnUSBDeviceRemoved(str);
    }

    /// <summary>
    /// Keeps the controller reachable through a GCHandle whose value is stored in the first word of
    /// b until FreeControllerHandle runs.
    /// </summary>
    internal static unsafe ControllerRoot* AllocControllerHandle(ControllerRoot* b, IDMUSBControllerWrapper.IDMUSBController t)
    {
        IntPtr ptr = (IntPtr) GCHandle.Alloc(t);
        *((int*) b) = (int) ptr.ToPointer();
        return b;
    }

    /// <summary>
    /// Releases the handle from AllocControllerHandle and zeroes the word that held it.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeControllerHandle(ControllerRoot* b)
    {
        IntPtr ptr = new IntPtr(*((int*) b));
        ((GCHandle) ptr).Free();
        *((int*) b) = 0;
    }
}

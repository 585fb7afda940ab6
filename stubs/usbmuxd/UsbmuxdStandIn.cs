// Stand-in for usbmuxd with attached iOS devices and the device app that each one serves, for the
// tests and for trying the library: neither a usbmuxd with a device nor the app can be had here.
// It speaks usbmuxd's plist protocol on a loopback TCP address, so the real libusbmuxd talks to it
// through USBMUXD_SOCKET_ADDRESS. A device app answers each HTTP request on a connected socket with
// the next of its image files, cycling, and keeps the connection open.
//
//   usbmuxd-standin.exe --listen 127.0.0.1:27015 --device UDID --port 4752 FILE...
//
// Enter detaches the device and ends the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace UsbmuxdStandIn
{
    public class UsbmuxdServer : IDisposable
    {
        private class Device
        {
            public int Id;
            public string Udid;
            public int Port;
            public string[] Files;
            public List<Socket> Connections = new List<Socket>();
        }

        private readonly TcpListener listener;
        private readonly List<Device> devices = new List<Device>();
        private readonly List<Socket> listeners = new List<Socket>();
        private readonly List<Socket> clients = new List<Socket>();
        private int lastId;

        public UsbmuxdServer(IPEndPoint endpoint)
        {
            listener = new TcpListener(endpoint);
        }

        public int Port
        {
            get { return ((IPEndPoint) listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Attaches a device whose app serves files on port, and tells every listener. Returns its
        /// DeviceID, the handle that libusbmuxd reports.
        /// </summary>
        public int AddDevice(string udid, int port, params string[] files)
        {
            lock (devices)
            {
                Device device = new Device { Id = ++lastId, Udid = udid, Port = port, Files = files };
                devices.Add(device);
                foreach (Socket socket in listeners)
                {
                    Send(socket, 0, Attached(device));
                }
                return device.Id;
            }
        }

        /// <summary>
        /// Sends Detached to every listener and closes the device's open app connections.
        /// </summary>
        public void Detach(string udid)
        {
            lock (devices)
            {
                foreach (Device device in devices.Where(d => d.Udid == udid).ToList())
                {
                    devices.Remove(device);
                    foreach (Socket socket in listeners)
                    {
                        Send(socket, 0, new object[] { "MessageType", "Detached", "DeviceID", device.Id });
                    }
                    foreach (Socket socket in device.Connections)
                    {
                        socket.Close();
                    }
                }
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        lock (devices)
                        {
                            clients.Add(socket);
                        }
                        new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (devices)
            {
                foreach (Socket socket in clients)
                {
                    socket.Close();
                }
            }
        }

        private void Serve(Socket socket)
        {
            try
            {
                byte[] header;
                while ((header = Receive(socket, 16)) != null)
                {
                    int tag = BitConverter.ToInt32(header, 12);
                    byte[] body = Receive(socket, BitConverter.ToInt32(header, 0) - 16);
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    XElement dict = XDocument.Load(XmlReader.Create(new MemoryStream(body), settings)).Root.Element("dict");
                    Dictionary<string, string> message = dict.Elements("key").ToDictionary(k => k.Value, k => k.ElementsAfterSelf().First().Value);
                    string type = message["MessageType"];
                    lock (devices)
                    {
                        if (type == "Listen")
                        {
                            Send(socket, tag, Result(0));
                            listeners.Add(socket);
                            foreach (Device device in devices)
                            {
                                Send(socket, 0, Attached(device));
                            }
                        }
                        else if (type == "ListDevices")
                        {
                            Send(socket, tag, new object[] { "DeviceList", devices.Select(Attached).ToList() });
                        }
                        else if (type == "Connect")
                        {
                            int number = int.Parse(message["PortNumber"]);
                            int port = ((number & 0xff) << 8) | ((number >> 8) & 0xff);
                            Device device = devices.FirstOrDefault(d => d.Id.ToString() == message["DeviceID"] && d.Port == port);
                            // 3: connection refused.
                            Send(socket, tag, Result(device == null ? 3 : 0));
                            if (device != null)
                            {
                                device.Connections.Add(socket);
                                new Thread(() => ServeApp(socket, device.Files)) { IsBackground = true }.Start();
                                return;
                            }
                        }
                        else
                        {
                            // 2: bad command.
                            Send(socket, tag, Result(2));
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (devices)
            {
                listeners.Remove(socket);
            }
            socket.Close();
        }

        /// <summary>
        /// The device app: each request, read up to its blank line, gets the next file.
        /// </summary>
        private static void ServeApp(Socket socket, string[] files)
        {
            try
            {
                for (int next = 0; ; next = (next + 1) % files.Length)
                {
                    string request = "";
                    byte[] c;
                    while (!request.EndsWith("\r\n\r\n") && !request.EndsWith("\n\n"))
                    {
                        if ((c = Receive(socket, 1)) == null)
                        {
                            socket.Close();
                            return;
                        }
                        request += (char) c[0];
                    }
                    byte[] data = File.ReadAllBytes(files[next]);
                    string extension = Path.GetExtension(files[next]).ToLowerInvariant();
                    string type = extension == ".png" ? "image/png" : (extension == ".jpg" || extension == ".jpeg") ? "image/jpeg" : "application/octet-stream";
                    socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length + "\r\n\r\n").Concat(data).ToArray());
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] Receive(Socket socket, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// A 16-byte little-endian header (length, version 1, message 8 for plist, tag), then the
        /// dict as an XML plist.
        /// </summary>
        private static void Send(Socket socket, int tag, object[] dict)
        {
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n" + Value(dict) + "</plist>\n");
            byte[] packet = new byte[16 + body.Length];
            BitConverter.GetBytes(packet.Length).CopyTo(packet, 0);
            BitConverter.GetBytes(1).CopyTo(packet, 4);
            BitConverter.GetBytes(8).CopyTo(packet, 8);
            BitConverter.GetBytes(tag).CopyTo(packet, 12);
            body.CopyTo(packet, 16);
            try
            {
                socket.Send(packet);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static object[] Result(int number)
        {
            return new object[] { "MessageType", "Result", "Number", number };
        }

        private static object[] Attached(Device device)
        {
            return new object[] { "MessageType", "Attached", "DeviceID", device.Id, "Properties", new object[] {
                "ConnectionType", "USB", "DeviceID", device.Id, "ProductID", 0x12a8, "SerialNumber", device.Udid } };
        }

        /// <summary>
        /// An object[] of key-value pairs is a dict, a list of them an array, an int an integer,
        /// else a string.
        /// </summary>
        private static string Value(object value)
        {
            object[] pairs = value as object[];
            if (pairs != null)
            {
                StringBuilder dict = new StringBuilder("<dict>\n");
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    dict.Append("<key>").Append(pairs[i]).Append("</key>\n").Append(Value(pairs[i + 1]));
                }
                return dict.Append("</dict>\n").ToString();
            }
            List<object[]> array = value as List<object[]>;
            if (array != null)
            {
                return "<array>\n" + string.Concat(array.Select(Value)) + "</array>\n";
            }
            if (value is int)
            {
                return "<integer>" + value + "</integer>\n";
            }
            return "<string>" + SecurityElement.Escape((string) value) + "</string>\n";
        }

        public static void Main(string[] args)
        {
            string[] address = args[Array.IndexOf(args, "--listen") + 1].Split(':');
            string udid = args[Array.IndexOf(args, "--device") + 1];
            int port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
            string[] files = args.Skip(Array.IndexOf(args, "--port") + 2).ToArray();
            using (UsbmuxdServer server = new UsbmuxdServer(new IPEndPoint(IPAddress.Parse(address[0]), int.Parse(address[1]))))
            {
                server.Start();
                server.AddDevice(udid, port, files);
                Console.WriteLine("usbmuxd stand-in on {0}:{1}, device {2} serving port {3}; Enter detaches it and ends", address[0], server.Port, udid, port);
                Console.ReadLine();
                server.Detach(udid);
            }
        }
    }
}

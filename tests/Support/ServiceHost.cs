// Test helper: runs MacIosService.exe under Mono in a temporary folder with its own devices folder,
// and talks to it as the desktop client does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    public sealed class ServiceHost : IDisposable
    {
        public readonly string Dir;
        public readonly string Devices;
        public readonly int Port;
        private readonly Process _process;
        private readonly List<Client> _clients = new List<Client>();

        /// <summary>The listener connection that the last OpenDevice made.</summary>
        public Client Main { get; private set; }

        public ServiceHost()
        {
            Dir = Path.Combine(Path.GetTempPath(), "macios-" + Guid.NewGuid().ToString("N"));
            Devices = Path.Combine(Dir, "devices");
            Directory.CreateDirectory(Devices);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory,
                "..", "..", "..", "..", "src", "bin", "Debug", "net48", "MacIosService.exe"));
            bool mono = Environment.OSVersion.Platform == PlatformID.Unix;
            _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + Port)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false
            });
        }

        /// <summary>Adds a device folder with its identity file; returns the folder.</summary>
        public string AddDevice(string udid, string serial, string name = "Test iPhone", bool locked = false)
        {
            string folder = Path.Combine(Dir, "staging-" + serial);
            Directory.CreateDirectory(folder);
            Dictionary<object, object> d = new Dictionary<object, object>
            {
                { "Udid", udid }, { "SerialNumber", serial }, { "DeviceName", name },
                { "DeviceType", "iPhone10,3" }, { "ProductVersion", "15.4" }, { "PasscodeLocked", locked }
            };
            File.WriteAllBytes(Path.Combine(folder, "device.plist"), IPhoneConnectionListener.CreatePlistStringdata(d));
            string target = DeviceFolder(serial);
            Directory.Move(folder, target);
            return target;
        }

        public string DeviceFolder(string serial)
        {
            return Path.Combine(Devices, serial);
        }

        /// <summary>Connects a client to the given port, retrying while the program starts.</summary>
        public Client Connect(int port)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    Client c = new Client(port);
                    _clients.Add(c);
                    return c;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > end) throw;
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>Connects to the listener and waits for the device's IpodAdd ok; returns its CreateService client.</summary>
        public Client OpenDevice(string udid)
        {
            Client main = Main = Connect(Port);
            Dictionary<object, object> ok = main.ReceiveUntil(m => (string)m["Command"] == "IpodAdd" && (string)m["State"] == "ok" && (string)m["Udid"] == udid);
            Client create = Connect(int.Parse((string)ok["CreateService"]));
            Assert.AreEqual("CreateSerivce", create.Receive()["Command"]);
            return create;
        }

        private readonly Dictionary<string, Client> _creates = new Dictionary<string, Client>();

        /// <summary>
        /// Asks the device's CreateService for a named service and connects to it. The device's CreateService
        /// connection is opened once and kept, as the desktop client does: a second listener connection would
        /// wait for the first one to answer the listener's ShakeHands.
        /// </summary>
        public Client OpenService(string udid, string serviceName)
        {
            Client create;
            if (!_creates.TryGetValue(udid, out create)) _creates[udid] = create = OpenDevice(udid);
            create.Send(Client.Message("CreateService", udid, "ServiceName", serviceName));
            Dictionary<object, object> reply = create.Receive();
            Assert.AreEqual("CreateService", reply["Command"], "reply: " + Client.Describe(reply));
            Client service = Connect(int.Parse((string)reply["port"]));
            Assert.AreEqual("CreateSerivce", service.Receive()["Command"]);
            return service;
        }

        public void Dispose()
        {
            foreach (Client c in _clients) c.Dispose();
            try
            {
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>One client connection: eight hex digits of body length, then an XML property list.</summary>
    public sealed class Client : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;

        public Client(int port)
        {
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, port);
            _tcp.ReceiveTimeout = 20000;
            _stream = _tcp.GetStream();
        }

        /// <summary>A request with Command, Udid and further key/value pairs.</summary>
        public static Dictionary<object, object> Message(string command, string udid, params object[] pairs)
        {
            Dictionary<object, object> d = new Dictionary<object, object> { { "Command", command }, { "Udid", udid } };
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
            return d;
        }

        public void Send(object message)
        {
            SendRaw(IPhoneConnectionListener.CreatePlistStringdata(message));
        }

        public void SendRaw(byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes(body.Length.ToString("X8"));
            _stream.Write(head, 0, head.Length);
            _stream.Write(body, 0, body.Length);
        }

        public Dictionary<object, object> Receive()
        {
            int length = int.Parse(Encoding.ASCII.GetString(Read(8)), System.Globalization.NumberStyles.HexNumber);
            return (Dictionary<object, object>)IPhoneConnectionListener.ManagedPropertyListFromXMLData(Read(length));
        }

        /// <summary>Receives messages until one matches, skipping heartbeats and others.</summary>
        public Dictionary<object, object> ReceiveUntil(Func<Dictionary<object, object>, bool> match)
        {
            while (true)
            {
                Dictionary<object, object> m = Receive();
                if (match(m)) return m;
            }
        }

        /// <summary>Sends a request and returns the next reply that is not a heartbeat.</summary>
        public Dictionary<object, object> Ask(Dictionary<object, object> request)
        {
            Send(request);
            return ReceiveUntil(m => !"ShakeHands".Equals(m["Command"]));
        }

        /// <summary>True when the server has closed this connection.</summary>
        public bool IsClosedByServer()
        {
            try
            {
                return _stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException)
            {
                return true;
            }
        }

        private byte[] Read(int n)
        {
            byte[] buffer = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = _stream.Read(buffer, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return buffer;
        }

        public static string Describe(Dictionary<object, object> m)
        {
            return Encoding.UTF8.GetString(IPhoneConnectionListener.CreatePlistStringdata(m));
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }
}

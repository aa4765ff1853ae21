// Stand-in for the maker's device watcher (VelraLixClass.CPod): watches the devices folder named by the
// DevicesFolder setting; each subfolder with a device.plist is one connected device.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using VelraLixTools.SysLog;

namespace VelraLixClass.CPod
{
    /// <summary>Identity of a connected device, as reported when it connects.</summary>
    public class DeviceBaseInfo
    {
        public string Udid;
        public string Devicename;
        public string Devicetype;
        public string Serialnumber;
        public string Connecttype;
        /// <summary>Whether the client has been told that the device is starting.</summary>
        public bool IsSend;
    }

    /// <summary>What loading a device does; the folder device needs no more than the load itself.</summary>
    public class IPodLoadAction
    {
    }

    /// <summary>The loaded devices, by serial number.</summary>
    public partial class CIPodManager
    {
        private static readonly CIPodManager Instance = new CIPodManager();
        private readonly Dictionary<string, IPod> _pods = new Dictionary<string, IPod>();

        public static CIPodManager getInstence()
        {
            return Instance;
        }

        public IPod GetCIPodByKey(string serial)
        {
            lock (_pods)
            {
                IPod pod;
                return serial != null && _pods.TryGetValue(serial, out pod) ? pod : null;
            }
        }

        internal void Add(string serial, IPod pod)
        {
            lock (_pods) { _pods[serial] = pod; }
        }

        public void DestoryCIPodByKey(string serial)
        {
            lock (_pods) { _pods.Remove(serial); }
        }
    }

    public class CIPodConnect
    {
        public delegate void DeviceConnectedHandler(object sender, EventArgs e);
        public delegate void DeviceDisconnectedHandlder(object sender, EventArgs e);
        public delegate void IPodCreatedFinishedEventHander(string serialnumber);

        public event DeviceConnectedHandler OnIPodConnected;
        public event DeviceDisconnectedHandlder OnIPodDisconnected;
        public event IPodCreatedFinishedEventHander OnIPodCreatedFinished;

        private static readonly CIPodConnect Instance = new CIPodConnect();
        /// <summary>Device folders seen so far, with their serial numbers.</summary>
        private readonly Dictionary<string, string> _known = new Dictionary<string, string>();
        private readonly object _scanLock = new object();
        private Timer _timer;
        private string _folder;

        public static CIPodConnect GetInstance()
        {
            return Instance;
        }

        /// <summary>Checks that the devices folder can be watched, creating it if needed.</summary>
        public bool VerifyCigSupport()
        {
            string setting = ConfigurationManager.AppSettings["DevicesFolder"] ?? "devices";
            _folder = Path.GetFullPath(setting);
            Directory.CreateDirectory(_folder);
            return true;
        }

        /// <summary>The window handle of a native notification; folder changes need none.</summary>
        public void ListenForDeviceChanges(IntPtr handle)
        {
        }

        public void StartListen()
        {
            if (_folder == null) VerifyCigSupport();
            if (_timer == null) _timer = new Timer(o => Scan(), null, 500, 500);
        }

        /// <summary>Connects every device folder already there.</summary>
        public void ConnectedAllIPod(IPodLoadAction action)
        {
            Scan();
        }

        private void Scan()
        {
            lock (_scanLock)
            {
                try
                {
                    string[] now = Directory.GetDirectories(_folder)
                        .Where(d => File.Exists(Path.Combine(d, DeviceInfo.IdentityFile))).ToArray();
                    foreach (string gone in _known.Keys.Except(now).ToList())
                    {
                        string serial = _known[gone];
                        _known.Remove(gone);
                        DeviceDisconnectedHandlder h = OnIPodDisconnected;
                        if (h != null) h(serial, EventArgs.Empty);
                    }
                    foreach (string added in now.Except(_known.Keys).ToList())
                    {
                        Connect(added);
                    }
                }
                catch (Exception ex)
                {
                    LogMessager.WriteDebug("Scan " + ex.Message);
                }
            }
        }

        private void Connect(string folder)
        {
            DeviceInfo info;
            try
            {
                info = new DeviceInfo(folder);
            }
            catch (Exception)
            {
                return; // identity file still being written: taken on the next scan
            }
            _known[folder] = info.SerialNumber;
            DeviceConnectedHandler connected = OnIPodConnected;
            if (connected != null)
            {
                connected(new DeviceBaseInfo
                {
                    Udid = info.UniqueDeviceID,
                    Devicename = info.DeviceName,
                    Devicetype = info.DeviceType,
                    Serialnumber = info.SerialNumber,
                    Connecttype = info.ConnectType
                }, EventArgs.Empty);
            }
            if (info.PasscodeLocked)
            {
                IPhoneConnector.IPhoneConnectionListener.RaiseFailToConnect(info.UniqueDeviceID, "The device is locked with a passcode");
                return;
            }
            CIPodManager.getInstence().Add(info.SerialNumber, new IPod(folder));
            IPodCreatedFinishedEventHander finished = OnIPodCreatedFinished;
            if (finished != null) finished(info.SerialNumber);
        }
    }
}

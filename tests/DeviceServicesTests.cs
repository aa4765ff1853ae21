/*
 * Runs one device's information, settings and backup commands against a host and checks both the
 * reply and the files each command leaves in the device folder. Setup builds a fresh host with one
 * device, and teardown disposes it, so no test sees another's edits. A test first shapes the
 * device folder, usually through Identity. It then sends a single command over a new service
 * connection with Ask. Last, it compares the reply fields, or the plist files read back with
 * Plist, against values derived from what it wrote.
 */
using System.Collections.Generic;
using System.IO;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Device information, device settings and backup.</summary>
    [TestFixture]
    public class DeviceServicesTests
    {
        private ServiceHost _host;
        /// <summary>
        /// Local folder that AddDevice returns for the device; Identity and the app and backup
        /// tests read and write files inside it.
        /// </summary>
        private string _folder;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            // The name given here is what the base-info and backup replies later report as the
            // device name, until SetDeviceName changes it.
            _folder = _host.AddDevice("UDID-D", "SER-D", "Dev Phone");
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        /// <summary>Sets entries of the device's identity file.</summary>
        private void Identity(params object[] pairs)
        {
            // Reads the whole identity plist, overwrites or adds the given keys and writes it
            // back, so entries the test does not name keep their earlier values.
            string file = Path.Combine(_folder, "device.plist");
            // The cast assumes the identity file's root is a dictionary.
            Dictionary<object, object> d = (Dictionary<object, object>)IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(file));
            // Arguments are taken as key, value pairs; with an odd count the last key has no
            // partner and the loop stops before it.
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
            File.WriteAllBytes(file, IPhoneConnectionListener.CreatePlistStringdata(d));
            // Moves the write time one second ahead, so anything comparing modification times sees
            // a change even when two writes fall in the same second.
            File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddSeconds(1));
        }

        private Dictionary<object, object> Ask(string service, string command, params object[] pairs)
        {
            // Each call opens a new connection to the named service and waits for a single reply
            // to one message built from the command, the device id and the pairs.
            return _host.OpenService("UDID-D", service).Ask(Client.Message(command, "UDID-D", pairs));
        }

        private static Dictionary<object, object> Plist(string file)
        {
            return (Dictionary<object, object>)IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(file));
        }

        [Test]
        public void GetBaseInfoComputesCapacitiesFromTheDeviceFolder()
        {
            // An Applications/Cydia.app folder is present here, and the reply is expected to
            // report IsJailbreaked as true; the second test has no such folder and expects false.
            Directory.CreateDirectory(Path.Combine(_folder, "Applications", "Cydia.app"));
            File.WriteAllBytes(Path.Combine(_folder, "Applications", "Cydia.app", "bin"), new byte[3000]);
            Identity("TotalDiskCapacity", 100000L, "TotalSystemCapacity", 40000L, "DeviceColor", "black",
                "Battery", new Dictionary<object, object> { { "BatteryCurrentCapacity", 57 }, { "BatteryIsCharging", true } });
            // Measured after Identity has rewritten the file, so the length matches the file the
            // service finds in the folder.
            long identity = new FileInfo(Path.Combine(_folder, "device.plist")).Length;
            Dictionary<object, object> r = Ask("IpodBaseInfoService", "GetBaseInfo");
            Assert.AreEqual("GetBaseInfo", r["Command"]);
            Assert.AreEqual("Dev Phone", r["DeviceName"]);
            Assert.AreEqual("iPhone", r["Family"]);
            Assert.AreEqual("black", r["DeviceColor"]);
            Assert.AreEqual(57, r["CurrentCapacity"]);
            Assert.AreEqual(true, r["BarreyCharging"]);
            // Data capacity is total minus system capacity: 100000 - 40000 = 60000.
            Assert.AreEqual(60000, r["TotalDataCapacity"]);
            // Available space is data capacity less what the device folder holds: the 3000-byte
            // app file plus the identity file, giving 60000 - 3000 - identity.
            Assert.AreEqual(60000 - 3000 - identity, r["TotalDataAvailable"]);
            Assert.AreEqual(3000, r["MobileApplicationUsage"]);
            Assert.AreEqual(true, r["IsJailbreaked"]);
        }

        [Test]
        public void SetDeviceNameIsSeenByALaterRefreshBaseInfo()
        {
            // A non-empty name is answered with state ok and written into the identity file as
            // DeviceName.
            Assert.AreEqual("ok", Ask("DeviceConfigService", "SetDeviceName", "Name", "Renamed")["state"]);
            Assert.AreEqual("Renamed", Plist(Path.Combine(_folder, "device.plist"))["DeviceName"]);
            Dictionary<object, object> r = Ask("IpodBaseInfoService", "RefreshBaseInfo");
            Assert.AreEqual("Renamed", r["DeviceName"]);
            Assert.AreEqual(false, r["IsJailbreaked"]);
            // An empty name is answered with state off.
            Assert.AreEqual("off", Ask("DeviceConfigService", "SetDeviceName", "Name", "")["state"]);
        }

        [Test]
        public void GetBatterInfoReadsTheBatteryAndGasGaugeOfTheDevice()
        {
            // GasGauge and Battery are nested dictionaries; the reply takes values from both of
            // them.
            Identity("GasGauge", new Dictionary<object, object> { { "CycleCount", 312 }, { "DesignCapacity", 2716 }, { "FullChargeCapacity", 2400 } },
                "Battery", new Dictionary<object, object> { { "BatteryCurrentCapacity", 80 }, { "BatteryIsCharging", false },
                    { "BatteryIsFullyCharged", false }, { "ExternalPowerSourceConnected", true }, { "RequiredBatteryLevelForSoftwareUpdate", 50 } });
            Dictionary<object, object> r = Ask("IpodBaseInfoService", "GetBatterInfo");
            // The serial comes from the one passed to AddDevice, not from the identity entries set
            // above.
            Assert.AreEqual("SER-D", r["Serialnumber"]);
            // Numeric and boolean entries come back as strings, so 312 becomes "312" and true
            // becomes "True".
            Assert.AreEqual("312", r["CycleCount"]);
            Assert.AreEqual("2400", r["FullChargeCapacity"]);
            Assert.AreEqual("80", r["BatteryCurrentCapacity"]);
            Assert.AreEqual("True", r["ExternalPowerSourceConnected"]);
        }

        [Test]
        public void GetBatterInfoWithoutBatteryDataSendsOnlyTheDevice()
        {
            Dictionary<object, object> r = Ask("IpodBaseInfoService", "GetBatterInfo");
            Assert.AreEqual("GetBatterInfo", r["Command"]);
            // With no GasGauge or Battery entry the reply still names the command but carries no
            // battery fields.
            Assert.IsFalse(r.ContainsKey("CycleCount"));
        }

        [Test]
        public void GetDeviceDetailedDatasSendsTheIdentityEntries()
        {
            Identity("HardwareModel", "D201AP");
            Dictionary<object, object> r = Ask("IpodBaseInfoService", "GetDeviceDetailedDatas");
            Assert.AreEqual("SER-D", r["SerialNumber"]);
            Assert.AreEqual("D201AP", r["HardwareModel"]);
            // This test never sets ProductVersion, yet the reply is expected to carry "15.4".
            Assert.AreEqual("15.4", r["ProductVersion"]);
        }

        [Test]
        public void IsDevicepwdAsksAnIos8DeviceWhetherItIsLocked()
        {
            // The reply is the string "false" or "true", not a boolean; the identity file as
            // AddDevice leaves it gives "false".
            Assert.AreEqual("false", Ask("IpodBaseInfoService", "IsDevicepwd")["IsPwd"]);
            // With ProductVersion 8.4 the reply follows the PasscodeLocked entry, so flipping that
            // entry flips the answer.
            Identity("ProductVersion", "8.4", "PasscodeLocked", true);
            Assert.AreEqual("true", Ask("IpodBaseInfoService", "IsDevicepwd")["IsPwd"]);
            Identity("PasscodeLocked", false);
            Assert.AreEqual("false", Ask("IpodBaseInfoService", "IsDevicepwd")["IsPwd"]);
        }

        [Test]
        public void EncryptConfigTakesTheKeysOnlyWhenAllAreGiven()
        {
            byte[] key = { 1, 2, 3 };
            // For ConfigState 1 with isEncrypt, a request carrying only PersistentKey is answered
            // with off.
            Assert.AreEqual("off", Ask("DeviceConfigService", "EncryptConfig", "ConfigState", 1, "isEncrypt", true, "PersistentKey", key)["state"]);
            // With ProtectPrePem, KeybagData, PersistentKey and PubString all present, the same
            // request is answered with ok.
            Assert.AreEqual("ok", Ask("DeviceConfigService", "EncryptConfig", "ConfigState", 1, "isEncrypt", true, "ProtectPrePem", key,
                "KeybagData", key, "PersistentKey", key, "PubString", new byte[] { 65 }, "SubState", "2")["state"]);
            // ConfigState 5 and 2 succeed without any keys.
            Assert.AreEqual("ok", Ask("DeviceConfigService", "EncryptConfig", "ConfigState", 5, "SubState", "6")["state"]);
            Assert.AreEqual("ok", Ask("DeviceConfigService", "EncryptConfig", "ConfigState", 2)["state"]);
        }

        [Test]
        public void NewInfoPlistWritesTheDeviceAndItsAppsIntoTheBackup()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "iTunes_Control", "iTunes"));
            // Apps.plist holds an array of app dictionaries; only the CFBundleIdentifier of each
            // is expected in the backup.
            File.WriteAllBytes(Path.Combine(_folder, "iTunes_Control", "iTunes", "Apps.plist"), IPhoneConnectionListener.CreatePlistStringdata(
                new object[] { new Dictionary<object, object> { { "CFBundleIdentifier", "com.example.notes" }, { "CFBundleName", "Notes+" } } }));
            string backup = Path.Combine(_host.Dir, "backup");
            // The backup folder is not created beforehand, yet Info.plist must exist there after
            // the command.
            Assert.AreEqual("ok", Ask("BackUpService", "NewInfoPlist", "BackupPath", backup)["state"]);
            Dictionary<object, object> info = Plist(Path.Combine(backup, "Info.plist"));
            Assert.AreEqual("Dev Phone", info["Device Name"]);
            Assert.AreEqual("UDID-D", info["Unique Identifier"]);
            CollectionAssert.AreEqual(new object[] { "com.example.notes" }, (object[])info["Installed Applications"]);
        }

        [Test]
        public void RecoveryAppWritesAndRemovesTheRestoreList()
        {
            string backup = Path.Combine(_host.Dir, "backup");
            Directory.CreateDirectory(backup);
            // The backup's Applications dictionary maps bundle ids to app entries; RecoveryApp
            // looks up the requested id in it.
            File.WriteAllBytes(Path.Combine(backup, "Info.plist"), IPhoneConnectionListener.CreatePlistStringdata(new Dictionary<object, object>
            {
                { "Applications", new Dictionary<object, object> { { "com.a", new Dictionary<object, object> { { "CFBundleName", "A" } } }, { "com.b", new Dictionary<object, object>() } } }
            }));
            string restore = Path.Combine(_folder, "iTunesRestore", "RestoreApplications.plist");
            // An id missing from Applications gives fail and writes no restore list.
            Assert.AreEqual("fail", Ask("BackUpService", "RecoveryApp", "isRecoverApp", true, "BackupPath", backup, "Path", "com.missing")["state"]);
            Assert.IsFalse(File.Exists(restore));
            Assert.AreEqual("ok", Ask("BackUpService", "RecoveryApp", "isRecoverApp", true, "BackupPath", backup, "Path", "com.a")["state"]);
            // A found id gives ok and a restore plist whose only key is that id.
            CollectionAssert.AreEqual(new object[] { "com.a" }, Plist(restore).Keys);
            // With isRecoverApp false the command gives ok and deletes the restore list again.
            Assert.AreEqual("ok", Ask("BackUpService", "RecoveryApp", "isRecoverApp", false, "BackupPath", backup, "Path", "")["state"]);
            Assert.IsFalse(File.Exists(restore));
        }
    }
}

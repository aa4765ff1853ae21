/*
 * Checks how the host's main listener announces devices and how each device's CreateService port
 * hands out further service ports. Devices are added or removed by creating or deleting their
 * folders, and the main client reads announcements with ReceiveUntil, which skips other messages.
 * A device added before or after the main client connects is announced by an IpodAdd start and
 * then an IpodAdd ok that carries a CreateService port. The timing sleeps decide whether a device
 * exists before the main client connects, which changes what a locked device reports.
 */
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>The device listener and the per-device CreateService.</summary>
    [TestFixture]
    public class ListenerTests
    {
        private ServiceHost _host;

        [SetUp]
        public void Start() { _host = new ServiceHost(); }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        [Test]
        public void DeviceAddedWhileConnectedIsAnnouncedThenGivenAServicePort()
        {
            Client main = _host.Connect(_host.Port);
            // Waits so the main client is connected before the device appears, which is what makes
            // this an add while connected.
            System.Threading.Thread.Sleep(300);
            _host.AddDevice("UDID-A", "SER-A", "Anna's iPhone");
            Dictionary<object, object> start = main.ReceiveUntil(m => "IpodAdd".Equals(m["Command"]));
            Assert.AreEqual("start", start["State"]);
            Assert.AreEqual("Anna's iPhone", start["Devicename"]);
            Assert.AreEqual("iPhone10,3", start["Devicetype"]);
            Assert.AreEqual("SER-A", start["Serialnumber"]);
            Assert.AreEqual("USB", start["Connecttype"]);
            // A second IpodAdd follows the start; its ok state carries the CreateService port as a
            // string.
            Dictionary<object, object> ok = main.ReceiveUntil(m => "IpodAdd".Equals(m["Command"]));
            Assert.AreEqual("ok", ok["State"]);
            Client create = _host.Connect(int.Parse((string)ok["CreateService"]));
            Dictionary<object, object> hello = create.Receive();
            Assert.AreEqual("CreateSerivce", hello["Command"]);
            // The Udid field of the greeting holds the serial, SER-A, not the UDID.
            Assert.AreEqual("SER-A", hello["Udid"]);
        }

        [Test]
        public void DeviceAlreadyThereIsReportedToTheClientThatConnects()
        {
            _host.AddDevice("UDID-B", "SER-B");
            // Waits so the device is in place before any client connects; the announcement must
            // still reach the client that connects later.
            System.Threading.Thread.Sleep(1500);
            Client main = _host.Connect(_host.Port);
            Assert.AreEqual("start", main.ReceiveUntil(m => "IpodAdd".Equals(m["Command"]))["State"]);
            Assert.AreEqual("ok", main.ReceiveUntil(m => "IpodAdd".Equals(m["Command"]))["State"]);
        }

        [Test]
        public void LockedDeviceGetsPassWhenNoClientWasThereAndDevicepwdOtherwise()
        {
            _host.AddDevice("UDID-L1", "SER-L1", locked: true);
            System.Threading.Thread.Sleep(1500);
            Client main = _host.Connect(_host.Port);
            // A locked device that existed before the client connected is announced with state
            // pass.
            Dictionary<object, object> pass = main.ReceiveUntil(m => "IpodAdd".Equals(m["Command"]) && "pass".Equals(m["State"]));
            Assert.AreEqual("UDID-L1", pass["Udid"]);
            _host.AddDevice("UDID-L2", "SER-L2", locked: true);
            // A locked device added while the client is connected gets a devicepwd message
            // instead, with a lowercase udid key and a non-empty Error.
            Dictionary<object, object> pwd = main.ReceiveUntil(m => "devicepwd".Equals(m["Command"]));
            Assert.AreEqual("UDID-L2", pwd["udid"]);
            Assert.IsNotEmpty((string)pwd["Error"]);
        }

        [Test]
        public void RemovedDeviceIsDeletedAndItsServiceClosed()
        {
            _host.AddDevice("UDID-R", "SER-R");
            Client create = _host.OpenDevice("UDID-R");
            Client main = _host.Main;
            // Deleting the device folder removes the device.
            Directory.Delete(_host.DeviceFolder("SER-R"), true);
            Dictionary<object, object> del = main.ReceiveUntil(m => "IpodDelete".Equals(m["Command"]));
            Assert.AreEqual("UDID-R", del["Udid"]);
            // The removal must also close the CreateService connection opened above from the
            // server side.
            Assert.IsTrue(create.IsClosedByServer());
        }

        [Test]
        public void CreateServiceOpensANamedServiceAndRefusesBadRequests()
        {
            _host.AddDevice("UDID-C", "SER-C");
            Client create = _host.OpenDevice("UDID-C");
            // A request without ServiceName gets its own error text.
            Assert.AreEqual("服务名称为空", create.Ask(Client.Message("CreateService", "UDID-C"))["Text"]);
            // A request whose device id does not match the device of this port is refused with a
            // different text.
            Assert.AreEqual("命令不能识别", create.Ask(Client.Message("CreateService", "OTHER", "ServiceName", "CreateService"))["Text"]);
            // An unknown service name gets a third text.
            Assert.AreEqual("创建服务失败", create.Ask(Client.Message("CreateService", "UDID-C", "ServiceName", "NoSuchService"))["Text"]);
            Dictionary<object, object> reply = create.Ask(Client.Message("CreateService", "UDID-C", "ServiceName", "CreateService"));
            Assert.AreEqual("CreateService", reply["ServiceName"]);
            // Asking for CreateService itself returns a port that greets like the first one.
            Client service = _host.Connect(int.Parse((string)reply["port"]));
            Assert.AreEqual("CreateSerivce", service.Receive()["Command"]);
        }
    }
}

/*
 * Exercises ContactsService's contact and group commands on a simulated device, checking each
 * change by reading it back with GetContactsList. Run opens a new service per command, sends one
 * message and keeps reading while replies carry state "progress", so its list holds the progress
 * replies and ends at the first other reply. D builds a dictionary from alternating key and value
 * arguments, and Contacts extracts the Contactslist array from a reply. Added contacts receive
 * string keys from "1" in insertion order, which the edit, delete and group tests use to address
 * Ann ("1") and Bo ("2").
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Contacts and groups through ContactsService: AddressBook/Contacts.plist.</summary>
    [TestFixture]
    public class ContactsServiceTests
    {
        /// <summary>
        /// Serial differs from Udid only to keep the device distinct.
        /// </summary>
        private const string Udid = "UDID-C", Serial = "SER-C";
        private ServiceHost _host;
        private string _dev;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        /// <summary>Sends one command to a new ContactsService and returns every reply up to the final one.</summary>
        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            Client c = _host.OpenService(Udid, "ContactsService");
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                // A reply without a state, or with any state other than "progress", is the final
                // one.
                if (!m.TryGetValue("state", out state) || !"progress".Equals(state)) return all;
            }
        }

        private static Dictionary<object, object> D(params object[] kv)
        {
            Dictionary<object, object> d = new Dictionary<object, object>();
            // Pairs are read two at a time, so D("Key", "1", "FirstName", "Anna") yields two
            // entries; a repeated key keeps its later value, and an odd argument count makes kv[i
            // + 1] throw.
            for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        private Dictionary<object, object> List()
        {
            // ImgPath is required, since the request without it gets err; Last skips any progress
            // replies.
            return Run("GetContactsList", "ImgPath", _host.Dir).Last();
        }

        private static List<Dictionary<object, object>> Contacts(Dictionary<object, object> reply)
        {
            return ((object[])reply["Contactslist"]).Cast<Dictionary<object, object>>().ToList();
        }

        private void AddAnnAndBo()
        {
            // Ann, with one mobile number, is stored first and gets key "1"; Bo gets "2".
            Run("AddContactsList", "Contactslist", new object[]
            {
                D("FirstName", "Ann", "LastName", "Lee", "PhoneNumberList", new object[] { D("ContactCategory", "Contact_PhoneNumber", "Label", "mobile", "Value", "555-1234") }),
                D("FirstName", "Bo")
            });
        }

        [Test]
        public void AddContactsListStoresContactsThatGetContactsListReturns()
        {
            List<Dictionary<object, object>> replies = Run("AddContactsList", "Contactslist", new object[]
            {
                D("FirstName", "Ann", "LastName", "Lee", "PhoneNumberList", new object[] { D("ContactCategory", "Contact_PhoneNumber", "Label", "mobile", "Value", "555-1234") })
            });
            // The progress message counts position and total, then first and last name: "1/1 Ann
            // Lee".
            Assert.AreEqual("1/1 Ann Lee", replies.First(m => "progress".Equals(m["state"]))["msg"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            // The ok reply returns the stored contacts with their assigned Key.
            Assert.AreEqual("1", Contacts(replies.Last())[0]["Key"]);

            Dictionary<object, object> ann = Contacts(List()).Single();
            Assert.AreEqual("Ann", ann["FirstName"]);
            Dictionary<object, object> phone = (Dictionary<object, object>)((object[])ann["PhoneNumberList"])[0];
            Assert.AreEqual("555-1234", phone["Value"]);
        }

        [Test]
        public void EditContactsListChangesKnownContactsAndListsOnlyThem()
        {
            AddAnnAndBo();
            // Key "99" matches no contact; the reply lists only the key actually edited.
            Dictionary<object, object> reply = Run("EditContactsList", "Contactslist", new object[] { D("Key", "1", "FirstName", "Anna"), D("Key", "99", "FirstName", "Nobody") }).Last();
            CollectionAssert.AreEqual(new[] { "1" }, (object[])reply["Contactslist"]);
            CollectionAssert.AreEquivalent(new[] { "Anna", "Bo" }, Contacts(List()).Select(c => c["FirstName"]));
        }

        [Test]
        public void DeleteContactsListRemovesTheContacts()
        {
            AddAnnAndBo();
            // Removes Bo by key; the reply echoes the deleted keys.
            Dictionary<object, object> reply = Run("DeleteContactsList", "Contactslist", new object[] { D("Key", "2") }).Last();
            CollectionAssert.AreEqual(new[] { "2" }, (object[])reply["Contactslist"]);
            CollectionAssert.AreEqual(new[] { "Ann" }, Contacts(List()).Select(c => c["FirstName"]));
        }

        [Test]
        public void GroupsAreAddedRenamedAndDeleted()
        {
            AddAnnAndBo();
            // Members are contact keys; the service assigns the group's id.
            Dictionary<object, object> added = Run("AddGroupList", "GroupList", new object[] { D("GroupName", "Friends", "members", new object[] { "1" }) }).Last();
            Assert.AreEqual("ok", added["state"]);
            Dictionary<object, object> group = (Dictionary<object, object>)((object[])List()["GroupList"]).Single();
            Assert.AreEqual("Friends", group["GroupName"]);
            CollectionAssert.AreEqual(new[] { "1" }, (object[])group["members"]);
            // The assigned GroupId is read back because update and delete address groups by it.
            string id = (string)group["GroupId"];

            // Updating by GroupId replaces both name and member list.
            Assert.AreEqual("ok", Run("UpdateGroupList", "GroupList", new object[] { D("GroupId", id, "GroupName", "Family", "members", new object[] { "1", "2" }) }).Last()["state"]);
            group = (Dictionary<object, object>)((object[])List()["GroupList"]).Single();
            Assert.AreEqual("Family", group["GroupName"]);

            // A contact in two groups is listed with one GroupInfo.
            Assert.AreEqual("ok", Run("AddGroupList", "GroupList", new object[] { D("GroupName", "Work", "members", new object[] { "1" }) }).Last()["state"]);
            Dictionary<object, object> two = List();
            Assert.AreEqual("GetContactsList", two["Command"]);
            object[] groups = (object[])two["GroupList"];
            Assert.AreEqual(2, groups.Length);
            // Ann belongs to both groups but her GroupInfo is still one dictionary, not an array.
            Assert.IsInstanceOf<Dictionary<object, object>>(Contacts(two).Single(c => "1".Equals(c["Key"]))["GroupInfo"]);

            // Deletes every listed group by id, after which GroupList is absent from the listing
            // rather than empty.
            Assert.AreEqual("ok", Run("DeleteGroupList", "GroupList", groups.Select(g => (object)D("GroupId", ((Dictionary<object, object>)g)["GroupId"])).ToArray()).Last()["state"]);
            Assert.IsFalse(List().ContainsKey("GroupList"));
        }

        [Test]
        public void SyncSmsAddsTheContactsOfTheGivenFile()
        {
            string file = Path.Combine(_host.Dir, "sync.plist");
            // The sync file is an array of record dictionaries whose entity name marks them as
            // contacts.
            File.WriteAllBytes(file, IPhoneConnectionListener.CreatePlistStringdata(new object[]
            {
                D("RecordEntityName", "com.apple.contacts.Contact", "Key", "7", "RowID", 7, "FirstName", "Cy")
            }));
            Assert.AreEqual("ok", Run("SyncSms", "Path", file).Last()["state"]);
            CollectionAssert.AreEqual(new[] { "Cy" }, Contacts(List()).Select(c => c["FirstName"]));
        }

        [Test]
        public void SyncSmsOfAMissingFileIsAFileError()
        {
            // A missing file answers state "FileError" while Command stays "SyncSms".
            Dictionary<object, object> reply = Run("SyncSms", "Path", Path.Combine(_host.Dir, "none.plist")).Last();
            Assert.AreEqual("FileError", reply["state"]);
            Assert.AreEqual("SyncSms", reply["Command"]);
        }

        [Test]
        public void BadRequestsGetTheCodesAnswers()
        {
            // GetContactsList without ImgPath and AddContactsList without Contactslist both answer
            // err.
            Assert.AreEqual("err", Run("GetContactsList").Last()["Command"]);
            Assert.AreEqual("err", Run("AddContactsList").Last()["Command"]);

            string identity = Path.Combine(_dev, "device.plist");
            // Inserts an iCloudContacts true entry just before the Udid key in device.plist; this
            // depends on that file's text containing "<key>Udid</key>".
            File.WriteAllText(identity, File.ReadAllText(identity).Replace("<key>Udid</key>", "<key>iCloudContacts</key><true/><key>Udid</key>"));
            Dictionary<object, object> reply = List();
            // With that flag set the listing answers "cloudOpen" and carries no contacts.
            Assert.AreEqual("cloudOpen", reply["state"]);
            Assert.IsFalse(reply.ContainsKey("Contactslist"));
        }
    }
}

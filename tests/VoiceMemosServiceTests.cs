/*
 * Tests drive VoiceMemosService against a fake device folder that holds
 * Recordings/Recordings.plist and the .m4a files it names. Every test gets its own ServiceHost and
 * device from SetUp, and TearDown disposes them. A test seeds the folder, sends one command
 * through Run, and then checks the replies, the copied or deleted files and the rewritten plist.
 * Local maps device paths into the device folder, so the tests and the service see the same files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Voice memos through VoiceMemosService: Recordings/Recordings.plist and Recordings/.</summary>
    [TestFixture]
    public class VoiceMemosServiceTests
    {
        /// <summary>
        /// ListFile is a device path, so it is always passed through Local before it touches the
        /// disk.
        /// </summary>
        private const string Udid = "UDID-V", Serial = "SER-V", ListFile = "/Recordings/Recordings.plist";
        private ServiceHost _host;
        /// <summary>
        /// Root folder that AddDevice returns for the fake device; every device path resolves under
        /// it.
        /// </summary>
        private string _dev;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        /// <summary>Sends one command to a new VoiceMemosService and returns every reply up to the final one.</summary>
        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            // Each call opens a fresh client, so replies from one command can never leak into the
            // next Run.
            Client c = _host.OpenService(Udid, "VoiceMemosService");
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                // Handshake messages are not command replies, and Run skips them so that callers
                // can use Single() on a one-reply command.
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                // A reply with no state, such as an err reply, ends the loop, and so does ok or
                // off. Progress states like FileCopy keep it reading, so an export yields several
                // FileCopy entries followed by a final ok.
                if (!m.TryGetValue("state", out state) || "ok".Equals(state) || "off".Equals(state)) return all;
            }
        }

        /// <summary>
        /// The leading slash is trimmed because Path.Combine returns a rooted second argument
        /// unchanged, which would point "/Recordings/1.m4a" outside the device folder.
        /// </summary>
        private string Local(string devicePath) { return Path.Combine(_dev, devicePath.TrimStart('/')); }

        /// <summary>
        /// Plist numbers may decode as int or long, and converting both to long lets the asserts
        /// compare them one way.
        /// </summary>
        private static long L(object o) { return Convert.ToInt64(o); }

        /// <summary>Two memos with their files: Z_PK 3 (Pid 30, 5 bytes recorded) and Z_PK 4 (Pid 40, size not recorded, 3 bytes).</summary>
        private void TwoMemos()
        {
            Directory.CreateDirectory(Local("/Recordings"));
            File.WriteAllText(Local("/Recordings/1.m4a"), "hello");
            // The second file holds 3 bytes and has no Sizelength in its record, so its ByteCount
            // can only come from the file itself.
            File.WriteAllText(Local("/Recordings/2.m4a"), "bye");
            Dictionary<object, object>[] records =
            {
                new Dictionary<object, object> { { "Name", "Lecture" }, { "Path", "/Recordings/1.m4a" }, { "Pid", 30 }, { "Z_PK", 3 }, { "Sizelength", 5 }, { "Timelength", 4.5 }, { "Time", "2024-05-01 10:00:00" } },
                new Dictionary<object, object> { { "Name", "Call" }, { "Path", "/Recordings/2.m4a" }, { "Pid", 40 }, { "Z_PK", 4 }, { "Timelength", 2.0 } }
            };
            // The plist root is an array of record dictionaries, the same shape that ReadList
            // casts back.
            File.WriteAllBytes(Local(ListFile), IPhoneConnectionListener.CreatePlistStringdata(records));
        }

        private List<Dictionary<object, object>> ReadList()
        {
            // Decodes the device's plist array again, so tests can check which records a command
            // left behind.
            return ((object[])IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Local(ListFile)))).Cast<Dictionary<object, object>>().ToList();
        }

        [Test]
        public void GetVoiceMemosListsTheRecordingsAsTracks()
        {
            TwoMemos();
            Dictionary<object, object> reply = Run("GetVoiceMemos").Single();
            Assert.AreEqual("GetVoiceMemos", reply["Command"]);
            Assert.AreEqual(Serial, reply["Udid"]);
            List<Dictionary<object, object>> list = ((object[])reply["Trackslist"]).Cast<Dictionary<object, object>>().ToList();
            CollectionAssert.AreEqual(new[] { "Lecture", "Call" }, list.Select(t => t["Title"]));
            Assert.AreEqual(30, L(list[0]["DBId"]));
            // Z_PK comes back as the text "3", while DBId is the numeric Pid, 30.
            Assert.AreEqual("3", list[0]["Z_PK"]);
            // Length is the Timelength value 4.5 rendered as text.
            Assert.AreEqual("4.5", list[0]["Length"]);
            Assert.AreEqual("VoiceMemo", list[0]["MediaTypeName"]);
            Assert.AreEqual("/Recordings/1.m4a", list[0]["FilePath"]);
            Assert.AreEqual(5, L(((Dictionary<object, object>)list[0]["IPodTrackSize"])["ByteCount"]));
            // The 3 here is the length of "bye", which stands in for the missing Sizelength.
            Assert.AreEqual(3, L(((Dictionary<object, object>)list[1]["IPodTrackSize"])["ByteCount"]));
            // Comparing after ToLocalTime expects the Time text to round-trip as local wall-clock
            // time, 10:00.
            Assert.AreEqual(new DateTime(2024, 5, 1, 10, 0, 0), ((DateTime)list[0]["DateAdded"]).ToLocalTime());
        }

        [Test]
        public void GetVoiceMemosWithoutARecordingsListIsOff()
        {
            // No plist is written here, so the command's single reply is off and carries no
            // Trackslist.
            Dictionary<object, object> reply = Run("GetVoiceMemos").Single();
            Assert.AreEqual("off", reply["state"]);
            Assert.IsFalse(reply.ContainsKey("Trackslist"));
        }

        [Test]
        public void GetVoiceMemosOfAnEmptyListGivesAnEmptyTrackslist()
        {
            Directory.CreateDirectory(Local("/Recordings"));
            // An empty array plist must give an empty Trackslist rather than off.
            File.WriteAllBytes(Local(ListFile), IPhoneConnectionListener.CreatePlistStringdata(new object[0]));
            Dictionary<object, object> reply = Run("GetVoiceMemos").Single();
            CollectionAssert.IsEmpty((object[])reply["Trackslist"]);
        }

        [Test]
        public void ExportVoiceMemosCopiesTheFilesWithoutOverwriting()
        {
            TwoMemos();
            string dest = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(dest);
            // Call.m4a already exists, so the export must pick Call(0).m4a and leave "old" in
            // place.
            File.WriteAllText(Path.Combine(dest, "Call.m4a"), "old");
            // Each title maps to a dictionary from a DBId string (the Pid) to that memo's device
            // path.
            Dictionary<object, object> source = new Dictionary<object, object>
            {
                { "Lecture", new Dictionary<object, object> { { "30", "/Recordings/1.m4a" } } },
                { "Call", new Dictionary<object, object> { { "40", "/Recordings/2.m4a" } } }
            };
            List<Dictionary<object, object>> replies = Run("ExportVoiceMemos", "source", source, "destination", dest);
            // At least one FileCopy progress reply must come before the final ok.
            CollectionAssert.Contains(replies.Select(r => r["state"]), "FileCopy");
            Dictionary<object, object> ok = replies.Last();
            Assert.AreEqual("ok", ok["state"]);
            CollectionAssert.AreEquivalent(new[] { Path.Combine(dest, "Lecture.m4a"), Path.Combine(dest, "Call(0).m4a") }, (object[])ok["pathList"]);
            CollectionAssert.AreEquivalent(new[] { "30", "40" }, (object[])ok["DBId"]);
            Assert.AreEqual("hello", File.ReadAllText(Path.Combine(dest, "Lecture.m4a")));
            Assert.AreEqual("bye", File.ReadAllText(Path.Combine(dest, "Call(0).m4a")));
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(dest, "Call.m4a")));
        }

        [Test]
        public void ExportVoiceMemosRefusesANameOutsideTheDestination()
        {
            TwoMemos();
            string dest = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(dest);
            Dictionary<object, object> source = new Dictionary<object, object>
            {
                { "../escape", new Dictionary<object, object> { { "30", "/Recordings/1.m4a" } } }
            };
            Dictionary<object, object> reply = Run("ExportVoiceMemos", "source", source, "destination", dest).Last();
            Assert.AreEqual("err", reply["Command"]);
            StringAssert.Contains("Invalid file name", (string)reply["Text"]);
            // dest/../escape.m4a would resolve to _host.Dir/escape.m4a, so its absence shows
            // nothing was written.
            Assert.IsFalse(File.Exists(Path.Combine(_host.Dir, "escape.m4a")));
        }

        [Test]
        public void ExportVoiceMemosWithoutADestinationIsAnError()
        {
            TwoMemos();
            // Without a destination key, the only reply is an err.
            Dictionary<object, object> reply = Run("ExportVoiceMemos", "source", new Dictionary<object, object>()).Single();
            Assert.AreEqual("err", reply["Command"]);
        }

        [Test]
        public void DeleteVoiceMemosRemovesTheRecordAndItsFile()
        {
            TwoMemos();
            // dbidlist carries the Z_PK as text ("3"), not the Pid, and pathlist carries the
            // device path of the file to remove.
            Dictionary<object, object> reply = Run("DeleteVoiceMemos", "nodes", "Category_VoiceMemos",
                "dbidlist", new object[] { "3" }, "pathlist", new object[] { "/Recordings/1.m4a" }).Single();
            Assert.AreEqual("ok", reply["state"]);
            Assert.IsFalse(File.Exists(Local("/Recordings/1.m4a")));
            Assert.IsTrue(File.Exists(Local("/Recordings/2.m4a")));
            // Only the record with Z_PK 4 is left in the rewritten plist.
            CollectionAssert.AreEqual(new[] { 4L }, ReadList().Select(r => L(r["Z_PK"])));
            // Repeating the same delete finds no matching record and answers off.
            Assert.AreEqual("off", Run("DeleteVoiceMemos", "nodes", "Category_VoiceMemos",
                "dbidlist", new object[] { "3" }, "pathlist", new object[] { "/Recordings/1.m4a" }).Single()["state"], "already deleted");
        }

        [Test]
        public void DeleteVoiceMemosWithANonNumericIdChangesNothing()
        {
            TwoMemos();
            // A dbidlist entry that cannot be read as a number gives err, and both the file and
            // the two records stay.
            Dictionary<object, object> reply = Run("DeleteVoiceMemos", "nodes", "Category_VoiceMemos",
                "dbidlist", new object[] { "x" }, "pathlist", new object[] { "/Recordings/1.m4a" }).Single();
            Assert.AreEqual("err", reply["Command"]);
            Assert.IsTrue(File.Exists(Local("/Recordings/1.m4a")));
            Assert.AreEqual(2, ReadList().Count);
        }

        [Test]
        public void DeleteVoiceMemosWithoutPathlistIsAnError()
        {
            TwoMemos();
            // A dbidlist without pathlist is refused, and the plist keeps both records.
            Dictionary<object, object> reply = Run("DeleteVoiceMemos", "nodes", "Category_VoiceMemos", "dbidlist", new object[] { "3" }).Single();
            Assert.AreEqual("err", reply["Command"]);
            Assert.AreEqual(2, ReadList().Count);
        }
    }
}

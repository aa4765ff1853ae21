/*
 * Runs the notes, calendar and bookmark services against one device's folder, which holds each
 * collection as a plist array of record dictionaries. A test writes the records with Write, sends
 * one command with Run and reads the file back with Read. Run collects every reply up to the final
 * one, so a test can check the progress replies (ProgressFileName, AddTracks, EditTracks) as well
 * as the end state. Notes are listed as an array and keyed by NID, while calendar events and
 * bookmarks are listed as dictionaries keyed by their Id. In every AllMedia test a record added in
 * the request gets a number one above the highest existing id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Notes, calendar events and bookmarks through NoteService, CalendarService and BookmarkService.</summary>
    [TestFixture]
    public class InformationServicesTests
    {
        /// <summary>
        /// The fixed id and serial give AddDevice one device per test; Run puts the same id in
        /// every message.
        /// </summary>
        private const string Udid = "UDID-I", Serial = "SER-I";
        private ServiceHost _host;
        private string _dev;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            // The folder AddDevice returns is the device's file system root, and Local maps device
            // paths into it.
            _dev = _host.AddDevice(Udid, Serial);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        /// <summary>Sends one command to a new service and returns every reply up to the final one.</summary>
        private List<Dictionary<object, object>> Run(string service, string command, params object[] pairs)
        {
            // A new connection per call, so no reply from an earlier command can be mistaken for
            // one of this command.
            Client c = _host.OpenService(Udid, service);
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                // ShakeHands messages may arrive between replies; they are skipped and not
                // collected.
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                // A reply ends the exchange when it has no state, as the err reply does, or when
                // its state is ok or cloudOpen; progress states keep the loop reading.
                if (!m.TryGetValue("state", out state) || "ok".Equals(state) || "cloudOpen".Equals(state)) return all;
            }
        }

        /// <summary>
        /// Device paths start with a slash, which is trimmed, because Path.Combine would otherwise
        /// drop _dev and return the rooted path alone.
        /// </summary>
        private string Local(string devicePath) { return Path.Combine(_dev, devicePath.TrimStart('/')); }

        private void Write(string devicePath, params Dictionary<object, object>[] records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            // Records are written as a plist array, the layout every service here reads.
            File.WriteAllBytes(Local(devicePath), IPhoneConnectionListener.CreatePlistStringdata(records));
        }

        private object[] Read(string devicePath)
        {
            // Parses with the Claunia property list parser and converts the result to managed
            // objects; the cast expects the root to be an array.
            return (object[])IPhoneConnectionListener.FromNS(Claunia.PropertyList.PropertyListParser.Parse(Local(devicePath)));
        }

        private static Dictionary<object, object> D(params object[] kv)
        {
            Dictionary<object, object> d = new Dictionary<object, object>();
            // Takes key, value pairs; an odd count makes kv[i + 1] read past the end and throw.
            for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        private void TwoNotes()
        {
            // Each note holds both DateTime dates and numeric CreatedDate/ModifiedDate values; the
            // tests check only NID, Title and Content.
            Write("/Notes/Notes.plist",
                D("NID", "1", "Title", "Shopping", "Content", "milk", "DateCreated", new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), "DateModified", new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc), "CreatedDate", 1.5, "ModifiedDate", 2.5),
                D("NID", "2", "Title", "Ideas", "Content", "fly", "DateCreated", new DateTime(2024, 2, 2, 0, 0, 0, DateTimeKind.Utc), "DateModified", new DateTime(2024, 2, 3, 0, 0, 0, DateTimeKind.Utc), "CreatedDate", 3.0, "ModifiedDate", 4.0));
        }

        [Test]
        public void GetNoteListsTheNotesOfTheDevice()
        {
            TwoNotes();
            Dictionary<object, object> reply = Run("NoteService", "GetNote", "ArtworkPath", _host.Dir).Last();
            Assert.AreEqual("ok", reply["state"]);
            object[] list = (object[])reply["Trackslist"];
            // The list keeps the file order of the notes.
            CollectionAssert.AreEqual(new[] { "Shopping", "Ideas" }, list.Cast<Dictionary<object, object>>().Select(d => d["Title"]));
            Dictionary<object, object> first = (Dictionary<object, object>)list[0];
            Assert.AreEqual("milk", first["Content"]);
            Assert.AreEqual("1", first["NID"]);
            // Each listed note also carries a MediaTypeName of "Note".
            Assert.AreEqual("Note", first["MediaTypeName"]);
        }

        [Test]
        public void NoteAllMediaAddsEditsAndDeletesNotes()
        {
            TwoNotes();
            // One AllMedia request carries adds, edits and deletes together: adds have no NID,
            // edits and deletes name one.
            List<Dictionary<object, object>> replies = Run("NoteService", "AllMedia", "nodes", "Category_Note",
                "AddTracks", new object[] { D("Title", "Trip", "Content", "pack") },
                "EditTracks", new object[] { D("NID", "1", "Title", "Groceries", "Content", "bread") },
                "DeleteTracks", new object[] { D("NID", "2") });
            // The progress reply names the added note by its title.
            Assert.AreEqual("Trip", replies.First(m => "ProgressFileName".Equals(m["state"]))["fileName"]);
            Dictionary<object, object> added = (Dictionary<object, object>)((object[])replies.First(m => "AddTracks".Equals(m["state"]))["Trackslist"])[0];
            // The new note gets NID 3, one above the highest existing NID of 2.
            Assert.AreEqual("3", added["NID"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Dictionary<string, string> titles = Read("/Notes/Notes.plist").Cast<Dictionary<object, object>>().ToDictionary(d => (string)d["NID"], d => (string)d["Title"]);
            // Afterwards note 1 has its new title, note 2 is gone and note 3 holds the added note.
            CollectionAssert.AreEquivalent(new Dictionary<string, string> { { "1", "Groceries" }, { "3", "Trip" } }, titles);
        }

        [Test]
        public void ACollectionSyncedWithICloudIsNotServed()
        {
            TwoNotes();
            string identity = Path.Combine(_dev, "device.plist");
            // Inserts iCloudNotes = true by editing the XML text before the Udid key; if the file
            // has no such key, Replace changes nothing and the test fails.
            File.WriteAllText(identity, File.ReadAllText(identity).Replace("<key>Udid</key>", "<key>iCloudNotes</key><true/><key>Udid</key>"));
            Dictionary<object, object> reply = Run("NoteService", "GetNote", "ArtworkPath", _host.Dir).Last();
            Assert.AreEqual("cloudOpen", reply["state"]);
            // With the flag set, the reply ends in cloudOpen and lists no notes.
            Assert.IsFalse(reply.ContainsKey("Trackslist"));
        }

        [Test]
        public void GetWithoutArtworkPathIsAnError()
        {
            Dictionary<object, object> reply = Run("CalendarService", "GetCalendar").Last();
            // Without ArtworkPath the reply's command is err; it has no state, which is what lets
            // Run stop on it.
            Assert.AreEqual("err", reply["Command"]);
        }

        [Test]
        public void GetCalendarListsTheEventsByTheirIds()
        {
            Write("/Calendar/Calendar.plist", D("Id", "7", "Title", "Dentist", "Location", "Main St"), D("Id", "9", "Title", "Party"));
            Dictionary<object, object> reply = Run("CalendarService", "GetCalendar", "ArtworkPath", _host.Dir).Last();
            Assert.AreEqual("ok", reply["state"]);
            Dictionary<object, object> list = (Dictionary<object, object>)reply["Trackslist"];
            // Calendar events are listed as a dictionary keyed by their Id, not as an array.
            CollectionAssert.AreEquivalent(new[] { "7", "9" }, list.Keys);
            Assert.AreEqual("Main St", ((Dictionary<object, object>)list["7"])["Location"]);
        }

        [Test]
        public void CalendarAllMediaAddsEditsAndDeletesEvents()
        {
            Write("/Calendar/Calendar.plist", D("Id", "7", "Title", "Dentist"), D("Id", "9", "Title", "Party"));
            // Adds, edits and deletes are dictionaries keyed by event id; the add key new-1
            // matches no stored event.
            List<Dictionary<object, object>> replies = Run("CalendarService", "AllMedia", "nodes", "Category_Calendar",
                "AddTracks", D("new-1", D("Title", "Flight")),
                "EditTracks", D("7", D("Title", "Dentist at 9")),
                "DeleteTracks", D("9", D("Title", "Party")));
            Assert.AreEqual("Flight", replies.First(m => "ProgressFileName".Equals(m["state"]))["fileName"]);
            // The added event gets Id 10, one above 9, even though event 9 is deleted by the same
            // request.
            CollectionAssert.AreEqual(new[] { "10" }, ((Dictionary<object, object>)replies.First(m => "AddTracks".Equals(m["state"]))["Trackslist"]).Keys);
            Assert.IsNotNull(replies.FirstOrDefault(m => "EditTracks".Equals(m["state"])));
            Assert.AreEqual("ok", replies.Last()["state"]);
            Dictionary<string, string> titles = Read("/Calendar/Calendar.plist").Cast<Dictionary<object, object>>().ToDictionary(d => (string)d["Id"], d => (string)d["Title"]);
            // Event 7 has the edited title, 9 is gone and 10 holds the new event.
            CollectionAssert.AreEquivalent(new Dictionary<string, string> { { "7", "Dentist at 9" }, { "10", "Flight" } }, titles);
        }

        [Test]
        public void GetBookmarkListsTheBookmarks()
        {
            Write("/Safari/Bookmarks.plist", D("Id", "1", "Title", "News", "URL", "http://news.example"));
            Dictionary<object, object> reply = Run("BookmarkService", "GetBookmark", "ArtworkPath", _host.Dir).Last();
            Assert.AreEqual("ok", reply["state"]);
            Dictionary<object, object> list = (Dictionary<object, object>)reply["Trackslist"];
            Assert.AreEqual("http://news.example", ((Dictionary<object, object>)list["1"])["URL"]);
        }

        [Test]
        public void BookmarkAllMediaAddsAndDeletesBookmarks()
        {
            Write("/Safari/Bookmarks.plist", D("Id", "1", "Title", "News", "URL", "http://news.example"));
            // The add is keyed by a, a key no stored bookmark has; the delete is keyed by the
            // existing Id 1.
            List<Dictionary<object, object>> replies = Run("BookmarkService", "AllMedia", "nodes", "Category_Bookmark",
                "AddTracks", D("a", D("Title", "Wiki", "URL", "http://wiki.example")),
                "DeleteTracks", D("1", D("Title", "News")));
            Assert.AreEqual("Wiki", replies.First(m => "ProgressFileName".Equals(m["state"]))["fileName"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            object[] stored = Read("/Safari/Bookmarks.plist");
            Assert.AreEqual(1, stored.Length);
            Assert.AreEqual("http://wiki.example", ((Dictionary<object, object>)stored[0])["URL"]);
            // The new bookmark takes Id 2, above the highest Id of 1 that existed before, even
            // though bookmark 1 is deleted in the same request.
            Assert.AreEqual("2", ((Dictionary<object, object>)stored[0])["Id"]);
        }
    }
}

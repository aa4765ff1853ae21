/*
 * Exercises AppDocumentsService inside one app container on a simulated device. Setup writes an
 * Apps.plist record for com.example.notes and a Documents folder holding note.txt and
 * Drafts/d.txt, and creates a host-side "pc" folder as the local end. Each test sends one command
 * through Run and checks both the replies and the files on disk. Request paths start at /Documents
 * and are expected to resolve under Applications/AppKey, not the device root.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>AppDocumentsService inside one installed app's container, Applications/AppKey/.</summary>
    [TestFixture]
    public class AppDocumentsServiceTests
    {
        /// <summary>
        /// Serial differs from Udid so the tests can see that replies carry the serial under the
        /// "Udid" key.
        /// </summary>
        private const string Udid = "UDID-AD", Serial = "SER-AD", App = "com.example.notes";
        /// <summary>
        /// Created fresh for every test and disposed in Stop, so no device folder or connection
        /// carries over between tests.
        /// </summary>
        private ServiceHost _host;
        /// <summary>
        /// Client returned by OpenDevice; every command in this fixture is sent through it.
        /// </summary>
        private Client _create;
        /// <summary>
        /// _dev is the device folder, _docs the app's Documents folder inside it, and _local the
        /// host folder used as export destination and copy source.
        /// </summary>
        private string _dev, _docs, _local;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
            Directory.CreateDirectory(Path.Combine(_dev, "iTunes_Control", "iTunes"));
            // The single record's AppKey is the one Run sends, so the service can locate the
            // container; the unknown-app test depends on com.other having no record here.
            File.WriteAllBytes(Path.Combine(_dev, "iTunes_Control", "iTunes", "Apps.plist"), IPhoneConnectionListener.CreatePlistStringdata(
                new object[] { new Dictionary<object, object> { { "AppKey", App }, { "Title", "Notes" } } }));
            _docs = Path.Combine(_dev, "Applications", App, "Documents");
            Directory.CreateDirectory(Path.Combine(_docs, "Drafts"));
            // "notes" and "draft" are 5 bytes each, so note.txt reports bytecount 5 and exporting
            // all of Documents reports FileSize "10".
            File.WriteAllText(Path.Combine(_docs, "note.txt"), "notes");
            File.WriteAllText(Path.Combine(_docs, "Drafts", "d.txt"), "draft");
            _local = Path.Combine(_host.Dir, "pc");
            Directory.CreateDirectory(_local);
            _create = _host.OpenDevice(Udid);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            // The AppKey pair comes before the caller's pairs, so a test that passes its own
            // AppKey, as the unknown-app rename does, sends two AppKey pairs and expects the
            // unknown-app answer.
            return AllFileSystemServiceTests.Run(_host, _create, Udid, "AppDocumentsService", command, new object[] { "AppKey", App }.Concat(pairs).ToArray());
        }

        private static string[] Titles(Dictionary<object, object> reply)
        {
            // Keeps reply order, so CollectionAssert.AreEqual on the result also checks the order
            // of the listing.
            return ((object[])reply["FlieList"]).Select(o => (string)((Dictionary<object, object>)o)["Title"]).ToArray();
        }

        [Test]
        public void GetFilelistListsTheAppsDocumentsOrTheNearestFolderThatExists()
        {
            // With no CurrentPath the listing is of Documents itself, with the folder Drafts
            // expected before note.txt.
            Dictionary<object, object> reply = Run("GetFilelist").Single();
            Assert.AreEqual(Serial, reply["Udid"]);
            CollectionAssert.AreEqual(new[] { "Drafts", "note.txt" }, Titles(reply));
            Dictionary<object, object> note = (Dictionary<object, object>)((object[])reply["FlieList"])[1];
            Assert.AreEqual("/Documents/note.txt", note["FilePath"]);
            Assert.AreEqual(5, note["bytecount"]);
            // The requested path lies two levels below anything that exists, so the expected
            // listing is of Drafts, the nearest existing ancestor.
            Dictionary<object, object> up = Run("GetFilelist", "CurrentPath", "/Documents/Drafts/gone/deeper").Single();
            CollectionAssert.AreEqual(new[] { "d.txt" }, Titles(up));
            Assert.AreEqual("/Documents/Drafts", ((Dictionary<object, object>)((object[])up["FlieList"])[0])["Parent"]);
        }

        [Test]
        public void CreateFolderMakesItInTheContainer()
        {
            Assert.AreEqual("ok", Run("CreateFolder", "FolderName", "/Documents/New").Single()["state"]);
            Assert.IsTrue(Directory.Exists(Path.Combine(_docs, "New")));
            // A folder at the device root's Documents would mean the path was resolved without the
            // app container.
            Assert.IsFalse(Directory.Exists(Path.Combine(_dev, "Documents", "New")));
        }

        [Test]
        public void DeleteFileRemovesFromTheContainer()
        {
            // PathList is an array even for one path; the first reply echoes the name and the last
            // carries the final state.
            List<Dictionary<object, object>> replies = Run("DeleteFile", "PathList", new object[] { "/Documents/Drafts" });
            Assert.AreEqual("/Documents/Drafts", replies[0]["FileName"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.IsFalse(Directory.Exists(Path.Combine(_docs, "Drafts")));
            Assert.IsTrue(File.Exists(Path.Combine(_docs, "note.txt")));
        }

        [Test]
        public void RenameFileMovesInTheContainerAndRefusesAnExistingName()
        {
            Assert.AreEqual("ok", Run("RenameFile", "FilePath", "/Documents/note.txt", "NewPath", "/Documents/Drafts/n.txt").Single()["state"]);
            Assert.AreEqual("notes", File.ReadAllText(Path.Combine(_docs, "Drafts", "n.txt")));
            // The previous step moved note.txt to Drafts/n.txt, so this target already exists and
            // the rename is refused.
            Assert.AreEqual("off", Run("RenameFile", "FilePath", "/Documents/Drafts", "NewPath", "/Documents/Drafts/n.txt").Single()["state"]);
            Assert.AreEqual("off", Run("RenameFile", "FilePath", "/Documents/gone.txt", "NewPath", "/Documents/g.txt").Single()["state"], "missing source");
            Assert.AreEqual("off", Run("RenameFile", "AppKey", "com.example.none", "FilePath", "/Documents/Drafts/n.txt", "NewPath", "/Documents/m.txt").Single()["state"], "unknown app");
        }

        [Test]
        public void ExportFileCopiesOutOfTheContainer()
        {
            List<Dictionary<object, object>> replies = Run("ExportFile", "PathList", new object[] { "/Documents/note.txt" }, "destination", _local);
            // Each distinct stage is expected once and in this order, ending with ok.
            CollectionAssert.AreEqual(new[] { "FileSize", "FileCopy", "FileNum", "ok" }, AllFileSystemServiceTests.States(replies));
            // Export reports the size as the string "5", while CopyFilesToIPhone below reports a
            // number.
            Assert.AreEqual("5", replies[0]["FileSize"]);
            Assert.AreEqual("notes", File.ReadAllText(Path.Combine(_local, "note.txt")));
        }

        [Test]
        public void ExportFolderCopiesAFolderTreeOutOfTheContainer()
        {
            // ExportFolder takes separate File and Folder arrays; the folder keeps its own name
            // under destination, hence Documents/Drafts/d.txt.
            List<Dictionary<object, object>> replies = Run("ExportFolder", "File", new object[0], "Folder", new object[] { "/Documents" }, "destination", _local);
            Assert.AreEqual("10", replies[0]["FileSize"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.AreEqual("draft", File.ReadAllText(Path.Combine(_local, "Documents", "Drafts", "d.txt")));
        }

        [Test]
        public void CopyFilesToIPhoneCopiesIntoTheAppsDocuments()
        {
            File.WriteAllText(Path.Combine(_local, "in.txt"), "abc");
            // The source is a local absolute path; the target is the Documents root of the app.
            List<Dictionary<object, object>> replies = Run("CopyFilesToIPhone", "PathList", new object[] { Path.Combine(_local, "in.txt") });
            Assert.AreEqual(3, replies[0]["FileSize"]);
            // OkPath lists the container-relative path each copied file received.
            CollectionAssert.AreEqual(new[] { "/Documents/in.txt" }, (object[])replies.Last()["OkPath"]);
            Assert.AreEqual("abc", File.ReadAllText(Path.Combine(_docs, "in.txt")));
        }

        [Test]
        public void UnknownOrMissingAppKeyAndFailuresGetTheCodesAnswers()
        {
            // The shared helper is called directly here so a different AppKey, or none, can be
            // sent.
            List<Dictionary<object, object>> none = AllFileSystemServiceTests.Run(_host, _create, Udid, "AppDocumentsService", "GetFilelist", "AppKey", "com.other");
            CollectionAssert.IsEmpty((object[])none.Single()["FlieList"], "unknown app");
            // For an app with no record CreateFolder still answers ok, and the next line checks
            // nothing appeared at the device root.
            Assert.AreEqual("ok", AllFileSystemServiceTests.Run(_host, _create, Udid, "AppDocumentsService", "CreateFolder", "AppKey", "com.other", "FolderName", "/Documents/X").Single()["state"]);
            Assert.IsFalse(Directory.Exists(Path.Combine(_dev, "Documents", "X")));
            Assert.AreEqual("err", AllFileSystemServiceTests.Run(_host, _create, Udid, "AppDocumentsService", "GetFilelist").Single()["Command"], "missing AppKey");
            // A missing source produces one reply, with Command err, rather than progress stages.
            Assert.AreEqual("err", Run("ExportFile", "PathList", new object[] { "/Documents/none.txt" }, "destination", _local).Single()["Command"]);
            // The failed export left no app connection open: the device's own file system is at the device folder again.
            object[] root = (object[])AllFileSystemServiceTests.Run(_host, _create, Udid, "AllFileSystemService", "GetUFilelist").Single()["FlieList"];
            // Applications is a top-level folder of the device, not of any container, so seeing it
            // shows the listing starts at the device folder.
            CollectionAssert.Contains(root.Select(o => ((Dictionary<object, object>)o)["Title"]).ToArray(), "Applications");
        }
    }
}

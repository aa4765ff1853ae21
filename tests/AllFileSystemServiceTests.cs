/*
 * Drives AllFileSystemService against a temporary device folder. Each test asks the device client
 * for a service port, connects, sends one command and collects the replies until a final one.
 * Start seeds Docs/a.txt with five bytes and a fixed UTC write time, and Docs/Sub/b.txt with three
 * bytes. The sizes, dates and listing order in the assertions follow from that seed. Stop disposes
 * the host after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>AllFileSystemService on the device's file system, the device folder.</summary>
    [TestFixture]
    public class AllFileSystemServiceTests
    {
        /// <summary>
        /// Udid addresses the device in requests, while list replies carry the Serial under the
        /// Udid key, as the listing test checks.
        /// </summary>
        private const string Udid = "UDID-FS", Serial = "SER-FS";
        private ServiceHost _host;
        private Client _create;
        private string _dev, _local;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
            // _local plays the PC side: it is the export destination and holds the sources copied
            // to the device, all under the host's folder.
            _local = Path.Combine(_host.Dir, "pc");
            Directory.CreateDirectory(_local);
            Write("Docs/a.txt", "hello");
            Write("Docs/Sub/b.txt", "abc");
            // This fixed write time is expected back as ModifyDate 2021-03-04 05:06:07 in the
            // listing test.
            File.SetLastWriteTimeUtc(Path.Combine(_dev, "Docs", "a.txt"), new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            _create = _host.OpenDevice(Udid);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        private void Write(string rel, string text)
        {
            // rel is relative to the device folder; parent folders are created first so nested
            // paths like Docs/Sub/b.txt can be written.
            string p = Path.Combine(_dev, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }

        /// <summary>Sends one command to a new AllFileSystemService; returns the replies up to the last one.</summary>
        internal static List<Dictionary<object, object>> Run(ServiceHost host, Client create, string udid, string service, string command, params object[] pairs)
        {
            // Every call gets a fresh service instance: CreateService answers with the port as a
            // string, which is parsed before connecting.
            Dictionary<object, object> reply = create.Ask(Client.Message("CreateService", udid, "ServiceName", service));
            Client c = host.Connect(int.Parse((string)reply["port"]));
            // The first message on the new connection must be the CreateSerivce greeting; only
            // after it is the command sent.
            Assert.AreEqual("CreateSerivce", c.Receive()["Command"]);
            c.Send(Client.Message(command, udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                all.Add(m);
                object state;
                m.TryGetValue("state", out state);
                // Reading stops at an err Command or a final ok or off state. The two listing
                // commands stop after their single reply. Progress replies keep the loop reading.
                if ("err".Equals(m["Command"]) || "ok".Equals(state) || "off".Equals(state) || command == "GetUFilelist" || command == "GetFilelist")
                    return all;
            }
        }

        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            return Run(_host, _create, Udid, "AllFileSystemService", command, pairs);
        }

        internal static string[] States(List<Dictionary<object, object>> replies)
        {
            // Collapses a reply stream to its kinds in first-seen order: the state where there is
            // one, else the Command, so an err reply shows as err.
            return replies.Select(m => m.ContainsKey("state") ? (string)m["state"] : (string)m["Command"]).Distinct().ToArray();
        }

        [Test]
        public void GetUFilelistListsFoldersThenFilesOfThePath()
        {
            // Listing a folder gives one reply whose two entries come folder first (Sub), then the
            // file a.txt.
            Dictionary<object, object> reply = Run("GetUFilelist", "CurrentPath", "/Docs").Single();
            Assert.AreEqual(Serial, reply["Udid"]);
            object[] list = (object[])reply["FlieList"];
            Assert.AreEqual(2, list.Length);
            Dictionary<object, object> sub = (Dictionary<object, object>)list[0], file = (Dictionary<object, object>)list[1];
            Assert.AreEqual("Sub", sub["Title"]);
            Assert.AreEqual(true, sub["IsFolder"]);
            Assert.AreEqual("/Docs/Sub", sub["FilePath"]);
            Assert.AreEqual("a.txt", file["Title"]);
            Assert.AreEqual("/Docs/a.txt", file["FilePath"]);
            Assert.AreEqual("/Docs", file["Parent"]);
            // 5 is the byte length of hello; under 1 KB the display size is the byte count
            // followed by B.
            Assert.AreEqual(5, file["bytecount"]);
            Assert.AreEqual("5 B", file["ItemSize"]);
            Assert.AreEqual("2021-03-04 05:06:07", file["ModifyDate"]);
            Assert.AreEqual(false, file["IsFolder"]);

            // With no CurrentPath the root is listed, and it must show Docs alone.
            object[] root = (object[])Run("GetUFilelist").Single()["FlieList"];
            CollectionAssert.AreEqual(new[] { "Docs" }, root.Select(o => ((Dictionary<object, object>)o)["Title"]).ToArray(), "device.plist is not listed");
        }

        [Test]
        public void CreateFolderMakesTheFolder()
        {
            Assert.AreEqual("ok", Run("CreateFolder", "FolderName", "/Docs/New").Single()["state"]);
            Assert.IsTrue(Directory.Exists(Path.Combine(_dev, "Docs", "New")));
        }

        [Test]
        public void DeleteFileRemovesFilesAndFolders()
        {
            List<Dictionary<object, object>> replies = Run("DeleteFile", "PathList", new object[] { "/Docs/a.txt", "/Docs/Sub" });
            // One FileNum reply names each deleted path in request order, the folder included,
            // before the closing ok.
            CollectionAssert.AreEqual(new[] { "/Docs/a.txt", "/Docs/Sub" }, replies.Where(m => "FileNum".Equals(m["state"])).Select(m => m["FileName"]).ToArray());
            Assert.AreEqual("ok", replies.Last()["state"]);
            CollectionAssert.IsEmpty(Directory.GetFileSystemEntries(Path.Combine(_dev, "Docs")));
        }

        [Test]
        public void RenameFileMovesAndRefusesAnExistingName()
        {
            Assert.AreEqual("ok", Run("RenameFile", "FilePath", "/Docs/a.txt", "NewPath", "/Docs/c.txt").Single()["state"]);
            Assert.AreEqual("hello", File.ReadAllText(Path.Combine(_dev, "Docs", "c.txt")));
            Assert.IsFalse(File.Exists(Path.Combine(_dev, "Docs", "a.txt")));
            // Renaming onto an existing name, here the Sub folder, answers off and leaves the
            // source in place; a missing source is off as well.
            Assert.AreEqual("off", Run("RenameFile", "FilePath", "/Docs/c.txt", "NewPath", "/Docs/Sub").Single()["state"]);
            Assert.IsTrue(File.Exists(Path.Combine(_dev, "Docs", "c.txt")));
            Assert.AreEqual("off", Run("RenameFile", "FilePath", "/Docs/gone.txt", "NewPath", "/Docs/d.txt").Single()["state"], "missing source");
        }

        [Test]
        public void ExportFileCopiesWithSizeProgressAndNames()
        {
            List<Dictionary<object, object>> replies = Run("ExportFile", "PathList", new object[] { "/Docs/a.txt", "/Docs/Sub/b.txt" }, "destination", _local);
            CollectionAssert.AreEqual(new[] { "FileSize", "FileCopy", "FileNum", "ok" }, States(replies));
            // The total comes as a string: 5 bytes of hello plus 3 of abc gives 8; fileLength in
            // the first copy reply is a.txt's 5.
            Assert.AreEqual("8", replies[0]["FileSize"]);
            Assert.AreEqual("5", replies[1]["fileLength"]);
            Assert.AreEqual("hello", File.ReadAllText(Path.Combine(_local, "a.txt")));
            // Exported files land directly in the destination, so b.txt loses its Sub folder.
            Assert.AreEqual("abc", File.ReadAllText(Path.Combine(_local, "b.txt")));
        }

        [Test]
        public void ExportFolderCopiesFilesAndFolderTrees()
        {
            Write("top.txt", "12");
            List<Dictionary<object, object>> replies = Run("ExportFolder", "File", new object[] { "/top.txt" }, "Folder", new object[] { "/Docs" }, "destination", _local);
            // The total is 2 bytes of top.txt plus the whole Docs tree, 5 plus 3, giving 10;
            // folders keep their tree under the destination.
            Assert.AreEqual("10", replies[0]["FileSize"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.AreEqual("12", File.ReadAllText(Path.Combine(_local, "top.txt")));
            Assert.AreEqual("hello", File.ReadAllText(Path.Combine(_local, "Docs", "a.txt")));
            Assert.AreEqual("abc", File.ReadAllText(Path.Combine(_local, "Docs", "Sub", "b.txt")));
        }

        [Test]
        public void CopyFilesToIPhoneCopiesFilesAndFoldersIntoThePath()
        {
            File.WriteAllText(Path.Combine(_local, "x.txt"), "1234");
            Directory.CreateDirectory(Path.Combine(_local, "Pics", "In"));
            File.WriteAllText(Path.Combine(_local, "Pics", "In", "p.jpg"), "jpg");
            List<Dictionary<object, object>> replies = Run("CopyFilesToIPhone", "PathList", new object[] { Path.Combine(_local, "x.txt"), Path.Combine(_local, "Pics") }, "CurrentPath", "/Docs");
            // Here the total is a number, not a string: 4 bytes of x.txt plus 3 of p.jpg inside
            // the Pics tree gives 7.
            Assert.AreEqual(7, replies[0]["FileSize"]);
            // Each top-level item is reported under its device path below CurrentPath, and the
            // closing reply lists the same paths as OkPath.
            CollectionAssert.AreEqual(new[] { "/Docs/x.txt", "/Docs/Pics" }, replies.Where(m => "FileNum".Equals(m["state"])).Select(m => m["FileName"]).ToArray());
            CollectionAssert.AreEqual(new[] { "/Docs/x.txt", "/Docs/Pics" }, (object[])replies.Last()["OkPath"]);
            Assert.AreEqual("1234", File.ReadAllText(Path.Combine(_dev, "Docs", "x.txt")));
            Assert.AreEqual("jpg", File.ReadAllText(Path.Combine(_dev, "Docs", "Pics", "In", "p.jpg")));
        }

        [Test]
        public void BadRequestsGetTheCodesAnswers()
        {
            // A missing argument gives err, while an empty path list is a plain ok. An unknown
            // export source is err. Listing a path that does not exist gives an empty list rather
            // than an error.
            Assert.AreEqual("err", Run("RenameFile", "FilePath", "/Docs/a.txt").Single()["Command"], "missing NewPath");
            Assert.AreEqual("ok", Run("DeleteFile", "PathList", new object[0]).Single()["state"], "empty list");
            List<Dictionary<object, object>> missing = Run("ExportFile", "PathList", new object[] { "/Docs/none.txt" }, "destination", _local);
            Assert.AreEqual("err", missing.Single()["Command"], "unknown file");
            CollectionAssert.IsEmpty((object[])Run("GetUFilelist", "CurrentPath", "/Nowhere").Single()["FlieList"]);
        }
    }
}

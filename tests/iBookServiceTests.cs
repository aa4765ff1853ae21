/*
 * Tests drive iBookService against a fake device folder that keeps books in Books/Books.plist and
 * audio tracks in iTunes_Control/iTunes/Tracks.plist. Put and Write seed files and plists under
 * the device folder, Book builds one plist record, and Read decodes a plist array back into
 * records. MakeEpub builds a small epub zip on the host side to be added. Each test then issues
 * commands through Run, which collects replies until one without state or with ok or off, and
 * checks the replies, the plists and the files on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Books and audiobooks through iBookService.</summary>
    [TestFixture]
    public class iBookServiceTests
    {
        private const string Udid = "UDID-B", Serial = "SER-B";
        /// <summary>
        /// These paths have no leading slash, and Local works the same with or without one.
        /// </summary>
        private const string BooksFile = "Books/Books.plist", TracksFile = "iTunes_Control/iTunes/Tracks.plist";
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

        /// <summary>Sends one command to a new iBookService and returns every reply up to the final one.</summary>
        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            Client c = _host.OpenService(Udid, "iBookService");
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                if (!m.TryGetValue("state", out state) || "ok".Equals(state) || "off".Equals(state)) return all;
            }
        }

        private string Local(string devicePath) { return Path.Combine(_dev, devicePath.TrimStart('/')); }

        /// <summary>
        /// Creates the parent folder first, because a fresh device folder has no Books or
        /// iTunes_Control subfolders.
        /// </summary>
        private void Write(string devicePath, object root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllBytes(Local(devicePath), IPhoneConnectionListener.CreatePlistStringdata(root));
        }

        private List<Dictionary<object, object>> Read(string devicePath)
        {
            return ((object[])IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Local(devicePath)))).Cast<Dictionary<object, object>>().ToList();
        }

        /// <summary>
        /// Writes plain text at a device path, creating folders as needed, which is enough to stand
        /// in for book content and thumbnails.
        /// </summary>
        private void Put(string devicePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllText(Local(devicePath), content);
        }

        /// <summary>
        /// PersistentID is the id as text, and Artist is always "Ann"; type sets MediaType, which
        /// defaults to Books.
        /// </summary>
        private static Dictionary<object, object> Book(long id, string title, string path, string type = "Books")
        {
            return new Dictionary<object, object>
            {
                { "DBId", id }, { "PersistentID", id.ToString() }, { "Title", title }, { "Artist", "Ann" }, { "MediaType", type }, { "FilePath", path }
            };
        }

        /// <summary>An unpacked .epub (two files, 10 bytes) and a .pdf (4 bytes) in Books.plist.</summary>
        private void TwoBooks()
        {
            // A.epub is a folder here, an unpacked book: "applicatio" is 10 bytes and "<p>Call
            // me</p>" is 14, which gives the 24 bytes checked later.
            Put("/Books/A.epub/mimetype", "applicatio");
            Put("/Books/A.epub/OEBPS/c1.xhtml", "<p>Call me</p>");
            Put("/Books/B.pdf", "%PDF");
            // The PDF record uses the PDFBooks media type, which GetTracks reports back as
            // MediaTypeName.
            Write(BooksFile, new[] { Book(21, "Whale", "/Books/A.epub"), Book(22, "Paper", "/Books/B.pdf", "PDFBooks") });
        }

        private static List<Dictionary<object, object>> List(Dictionary<object, object> reply)
        {
            // Pulls the Trackslist array out of a reply as a list of record dictionaries.
            return ((object[])reply["Trackslist"]).Cast<Dictionary<object, object>>().ToList();
        }

        private static long L(object o) { return Convert.ToInt64(o); }

        /// <summary>A small .epub: container.xml naming an OPF with title and author.</summary>
        private string MakeEpub(string name, string title, string author)
        {
            // The epub is written under _host.Dir, outside the device folder, as a host-side file
            // to be added.
            string file = Path.Combine(_host.Dir, name);
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // Writes one zip entry with the given text, disposing the writer so the entry is
                // flushed before the archive closes.
                Action<string, string> add = (entry, text) => { using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text); };
                add("mimetype", "application/epub+zip");
                // container.xml points at OPS/book.opf, whose dc:title and dc:creator the add is
                // expected to read as Title and Artist.
                add("META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OPS/book.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
                add("OPS/book.opf", "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + title + "</dc:title><dc:creator>" + author + "</dc:creator></metadata></package>");
            }
            return file;
        }

        [Test]
        public void GetTracksListsBooksAndAudiobooksWithThumbnails()
        {
            TwoBooks();
            // Thumbnails are named by DBId, so only book 21 has one; book 22 must get no copied
            // artwork.
            Put("/Books/Thumbnails/21.png", "png!");
            Put("/iTunes_Control/Music/F00/T.m4b", "audio");
            Dictionary<object, object> audiobook = Book(31, "Told", "/iTunes_Control/Music/F00/T.m4b", "Audiobook");
            // This Audio track is absent from the expected titles, while the Audiobook in the same
            // Tracks.plist is listed.
            Dictionary<object, object> song = Book(32, "Song", "/iTunes_Control/Music/F00/S.mp3", "Audio");
            Write(TracksFile, new[] { audiobook, song });
            string art = Path.Combine(_host.Dir, "art");
            Directory.CreateDirectory(art);
            Dictionary<object, object> reply = Run("GetTracks", "ArtworkPath", art).Single();
            Assert.AreEqual("GetTracks", reply["Command"]);
            List<Dictionary<object, object>> list = List(reply);
            CollectionAssert.AreEquivalent(new[] { "Whale", "Paper", "Told" }, list.Select(t => t["Title"]));
            Dictionary<object, object> whale = list.Single(t => "Whale".Equals(t["Title"]));
            Assert.AreEqual(true, whale["FileIsExist"]);
            // NewByteCount for the unpacked folder is the sum of its files: 10 + 14 = 24.
            Assert.AreEqual(24, L(((Dictionary<object, object>)whale["IPodTrackSize"])["NewByteCount"]));
            Assert.AreEqual("Books", whale["MediaTypeName"]);
            // ArtworkPath in the reply is the bare file name, and the file itself is copied into
            // the art folder.
            Assert.AreEqual("21.png", whale["ArtworkPath"]);
            Assert.AreEqual("png!", File.ReadAllText(Path.Combine(art, "21.png")));
            Assert.IsFalse(File.Exists(Path.Combine(art, "22.png")));
            Assert.AreEqual("PDFBooks", list.Single(t => "Paper".Equals(t["Title"]))["MediaTypeName"]);
            Assert.AreEqual("Audiobook", list.Single(t => "Told".Equals(t["Title"]))["MediaTypeName"]);
        }

        [Test]
        public void GetTracksWithoutArtworkPathIsAnError()
        {
            TwoBooks();
            Dictionary<object, object> reply = Run("GetTracks").Single();
            Assert.AreEqual("err", reply["Command"]);
        }

        [Test]
        public void AddTracksUnpacksAnEpubAndCopiesAPdf()
        {
            string epub = MakeEpub("moby.epub", "Moby-Dick", "Herman Melville");
            string pdf = Path.Combine(_host.Dir, "Notes.pdf");
            File.WriteAllText(pdf, "%PDF-1.4");
            List<Dictionary<object, object>> replies = Run("AddTracks", "nodes", "Category_iBooks", "path", new object[] { epub, pdf });
            // TransferFileCount reports how many of the given paths will be transferred, here
            // both.
            Assert.AreEqual(2, L(replies.First(r => "TransferFileCount".Equals(r["state"]))["TransCount"]));
            // A FrackCreateCompleted reply comes for each book in order; the PDF, which has no
            // metadata, takes its file name without extension as its title.
            CollectionAssert.AreEqual(new[] { "Moby-Dick", "Notes" }, replies.Where(r => "FrackCreateCompleted".Equals(r["state"])).Select(r => r["Title"]));
            Dictionary<object, object> ok = replies.Last();
            Assert.AreEqual("ok", ok["state"]);
            Assert.AreEqual(2, List(ok).Count);
            List<Dictionary<object, object>> books = Read(BooksFile);
            Dictionary<object, object> moby = books.Single(b => "Moby-Dick".Equals(b["Title"]));
            Assert.AreEqual("Herman Melville", moby["Artist"]);
            Assert.AreEqual("Books", moby["MediaType"]);
            // PersistentID is stored as the DBId's text.
            Assert.AreEqual(L(moby["DBId"]).ToString(), moby["PersistentID"]);
            // The epub's FilePath on the device is a folder holding the unpacked entries, mimetype
            // among them.
            Assert.AreEqual("application/epub+zip", File.ReadAllText(Path.Combine(Local((string)moby["FilePath"]), "mimetype")));
            Dictionary<object, object> notes = books.Single(b => "Notes".Equals(b["Title"]));
            Assert.AreEqual("PDFBooks", notes["MediaType"]);
            Assert.AreEqual("%PDF-1.4", File.ReadAllText(Local((string)notes["FilePath"])));
            // Books must not appear in Tracks.plist: the file is either missing or empty.
            Assert.IsFalse(File.Exists(Local(TracksFile)) && Read(TracksFile).Count > 0);

            string m4b = Path.Combine(_host.Dir, "story.m4b");
            File.WriteAllText(m4b, "audio");
            // An .m4b goes through the same AddTracks command and then shows up in GetTracks as an
            // Audiobook.
            Assert.AreEqual("ok", Run("AddTracks", "nodes", "Category_iBooks", "path", new object[] { m4b }).Last()["state"]);
            Dictionary<object, object> story = List(Run("GetTracks", "ArtworkPath", _host.Dir).Single()).Single(t => "story".Equals(t["Title"]));
            Assert.AreEqual("Audiobook", story["MediaTypeName"]);
        }

        [Test]
        public void AddTracksOfAFileThatIsNoBookAddsNothing()
        {
            string text = Path.Combine(_host.Dir, "readme.txt");
            File.WriteAllText(text, "plain");
            List<Dictionary<object, object>> replies = Run("AddTracks", "nodes", "Category_iBooks", "path", new object[] { text });
            // A .txt file counts as 0 transfers, yet the command still ends ok with an empty list
            // and creates no Books.plist.
            Assert.AreEqual(0, L(replies.First(r => "TransferFileCount".Equals(r["state"]))["TransCount"]));
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.AreEqual(0, List(replies.Last()).Count);
            Assert.IsFalse(File.Exists(Local(BooksFile)));
        }

        [Test]
        public void AddTracksOfABrokenEpubEndsOff()
        {
            string bad = Path.Combine(_host.Dir, "bad.epub");
            File.WriteAllText(bad, "not a zip");
            string good = MakeEpub("good.epub", "Good", "Ann");
            // The good epub comes first, so the checks below show that its unpacked files and
            // record are not kept once bad.epub fails.
            Dictionary<object, object> off = Run("AddTracks", "nodes", "Category_iBooks", "path", new object[] { good, bad }).Last();
            Assert.AreEqual("off", off["state"]);
            StringAssert.Contains("bad.epub", (string)off["msg"]);
            Assert.IsFalse(File.Exists(Local(BooksFile)));
            // GetFileSystemEntries would throw on a missing folder, so this asserts that Books
            // exists and is empty.
            Assert.AreEqual(0, Directory.GetFileSystemEntries(Local("/Books")).Length);
            Assert.AreEqual(0, List(Run("GetTracks", "ArtworkPath", _host.Dir).Single()).Count);
        }

        [Test]
        public void UpdteTracksWritesTheEditedBookFields()
        {
            TwoBooks();
            string cover = Path.Combine(_host.Dir, "cover.png");
            File.WriteAllText(cover, "cover");
            // DBId is given as text; ArtworkPath is a host file that must be copied onto the
            // device.
            Dictionary<object, object> edit = new Dictionary<object, object> { { "DBId", "22" }, { "Title", "Paper II" }, { "Artist", "Bea" }, { "ArtworkPath", cover } };
            Dictionary<object, object> unknown = new Dictionary<object, object> { { "DBId", "999999" }, { "Title", "x" } };
            // The unknown id 999999 is skipped, so the reply list holds only the edited book.
            Dictionary<object, object> ok = Run("UpdteTracks", "nodes", "Category_iBooks", "dbidlist", new object[] { unknown, edit }).Last();
            Assert.AreEqual("ok", ok["state"]);
            Assert.AreEqual("Paper II", List(ok).Single()["Title"]);
            Dictionary<object, object> record = Read(BooksFile).Single(r => L(r["DBId"]) == 22);
            Assert.AreEqual("Paper II", record["Title"]);
            Assert.AreEqual("Bea", record["Artist"]);
            // DeviceArtworkPath is a device path, and the cover's bytes must be found there.
            Assert.AreEqual("cover", File.ReadAllText(Local((string)record["DeviceArtworkPath"])));
            // The other record keeps its title, so the edit touches only DBId 22.
            Assert.AreEqual("Whale", Read(BooksFile).Single(r => L(r["DBId"]) == 21)["Title"]);
        }

        [Test]
        public void UpdteTracksWithoutDbidlistIsAnError()
        {
            TwoBooks();
            // Without dbidlist, the only reply is an err.
            Assert.AreEqual("err", Run("UpdteTracks", "nodes", "Category_iBooks").Single()["Command"]);
        }

        [Test]
        public void DeleteTracksRemovesTheBookFolderThumbnailAndRecord()
        {
            TwoBooks();
            Put("/Books/Thumbnails/21.png", "png!");
            // Here dbidlist is a single string, not an array.
            Assert.AreEqual("ok", Run("DeleteTracks", "dbidlist", "21", "nodes", "Category_iBooks").Last()["state"]);
            Assert.IsFalse(Directory.Exists(Local("/Books/A.epub")));
            Assert.IsFalse(File.Exists(Local("/Books/Thumbnails/21.png")));
            // Only record 22 remains after the folder, the thumbnail and the record of 21 are
            // removed.
            CollectionAssert.AreEqual(new[] { 22L }, Read(BooksFile).Select(r => L(r["DBId"])));
        }

        [Test]
        public void DeleteTracksOfAnUnknownIdIsOff()
        {
            TwoBooks();
            // An id with no record answers off in a single reply and leaves both records in place.
            Dictionary<object, object> off = Run("DeleteTracks", "dbidlist", "99", "nodes", "Category_iBooks").Single();
            Assert.AreEqual("off", off["state"]);
            Assert.AreEqual(2, Read(BooksFile).Count);
        }

        [Test]
        public void ExportTracksZipsAnEpubAndCopiesAPdf()
        {
            TwoBooks();
            string target = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "Paper.pdf"), "old");
            // Each title maps its DBId to a device path, and a Size entry gives the byte total.
            Dictionary<object, object> source = new Dictionary<object, object>
            {
                { "Whale", new Dictionary<object, object> { { "21", "/Books/A.epub" }, { "Size", "24" } } },
                { "Paper", new Dictionary<object, object> { { "22", "/Books/B.pdf" }, { "Size", "4" } } }
            };
            List<Dictionary<object, object>> replies = Run("ExportTracks", "source", source, "destination", target);
            // Whale's two FileCopy replies add up to its Size, 12 + 12 = 24, and Paper reports 4.
            CollectionAssert.AreEqual(new[] { "12", "12", "4" }, replies.Where(r => "FileCopy".Equals(r["state"])).Select(r => r["byteCopy"]));
            Dictionary<object, object> ok = replies.Last();
            Assert.AreEqual("ok", ok["state"]);
            // Paper.pdf already exists, so the PDF goes to Paper(0.pdf form, Paper(0).pdf, while
            // the book folder is packed into Whale.epub.
            string epub = Path.Combine(target, "Whale.epub"), pdf = Path.Combine(target, "Paper(0).pdf");
            CollectionAssert.AreEqual(new[] { epub, pdf }, (object[])ok["pathList"]);
            CollectionAssert.AreEqual(new[] { "21", "22" }, (object[])ok["DBId"]);
            Assert.AreEqual("%PDF", File.ReadAllText(pdf));
            using (ZipArchive zip = ZipFile.OpenRead(epub))
            {
                // Entry names are relative to the book folder, in the order mimetype then
                // OEBPS/c1.xhtml.
                CollectionAssert.AreEqual(new[] { "mimetype", "OEBPS/c1.xhtml" }, zip.Entries.Select(e => e.FullName));
            }

            // An entry may give the size first; the existing file is still kept.
            source = new Dictionary<object, object> { { "Paper", new Dictionary<object, object> { { "Size", "4" }, { "22", "/Books/B.pdf" } } } };
            ok = Run("ExportTracks", "source", source, "destination", target).Last();
            // Paper.pdf and Paper(0).pdf now both exist, so the next free name is Paper(1).pdf.
            CollectionAssert.AreEqual(new[] { Path.Combine(target, "Paper(1).pdf") }, (object[])ok["pathList"]);
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(target, "Paper.pdf")));
        }

        [Test]
        public void ExportTracksOfABookNotOnTheDeviceIsAnError()
        {
            TwoBooks();
            string target = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(target);
            Dictionary<object, object> source = new Dictionary<object, object>
            {
                { "Gone", new Dictionary<object, object> { { "23", "/Books/C.epub" }, { "Size", "5" } } }
            };
            // /Books/C.epub does not exist on the device, so the export ends in err and writes no
            // Gone.epub.
            Assert.AreEqual("err", Run("ExportTracks", "source", source, "destination", target).Last()["Command"]);
            Assert.IsFalse(File.Exists(Path.Combine(target, "Gone.epub")));
        }
    }
}

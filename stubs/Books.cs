// Stand-in for the maker's book library (VelraLixClass.IBookManager, VelraLixClass.IPodDevice.FileSystems.DeviceZipClass):
// the device's books are Track records in Books/Books.plist, loaded into the device's track list (IPod.Tracks) and
// written back to that file when the list is saved. An .epub book is kept unpacked as the folder /Books/<id>.epub/
// (MediaType Books), a .pdf as the file /Books/<id>.pdf (PDFBooks); a book's PersistentID is its DBId and its thumbnail
// /Books/Thumbnails/<PersistentID>.png. Importing an .epub unpacks it and takes title and author from its OPF;
// exporting one zips the folder again. Audiobooks are the Audiobook tracks of Tracks.plist.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using VelraLixClass.CommonEnum;
using VelraLixClass.Parsers.iTunesDB;

namespace VelraLixClass
{
    public partial class IPod
    {
        public const string BooksFile = "/Books/Books.plist";
        public const string BookThumbnails = "/Books/Thumbnails/";

        /// <summary>True for a record of Books.plist (an .epub or .pdf book).</summary>
        internal static bool IsBookRecord(Track t)
        {
            return t.MediaType == MediaType.Books || t.MediaType == MediaType.PDFBooks;
        }

        /// <summary>The books of Books.plist; a record without a PersistentID takes its DBId.</summary>
        private List<Track> LoadBooks()
        {
            List<Track> books = LoadTracks(BooksFile);
            foreach (Track t in books)
                if (string.IsNullOrEmpty(t.PersistentID)) t.PersistentID = t.DBId.ToString();
            return books;
        }

        /// <summary>Writes the book records to Books.plist (not created while the device has no books).</summary>
        private void SaveBooks(IEnumerable<Track> books)
        {
            List<Dictionary<object, object>> records = books.Select(t => t.Fields).ToList();
            if (records.Count > 0 || FileSystem.FileExists(BooksFile)) DeviceStore.Save(FileSystem, BooksFile, records);
        }

        /// <summary>Whether a media file, or an unpacked book's folder, is on the device.</summary>
        private bool MediaExists(string devicePath)
        {
            return FileSystem.FileExists(devicePath) || FileSystem.DirectoryExists(devicePath);
        }

        /// <summary>Bytes of a media file, or of all files of an unpacked book's folder.</summary>
        private long MediaLength(string devicePath)
        {
            string local = FileSystem.LocalPath(devicePath);
            if (!Directory.Exists(local)) return new FileInfo(local).Length;
            return Directory.GetFiles(local, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>Deletes a track's file (a book's folder) and, for a book, its thumbnail.</summary>
        internal void DeleteMedia(Track t)
        {
            if (t.FileIsExist) FileSystem.DeleteItem(t.FilePath);
            string thumbnail = BookThumbnails + t.PersistentID + ".png";
            if (IsBookRecord(t) && !string.IsNullOrEmpty(t.PersistentID) && t.PersistentID.IndexOfAny(new[] { '/', '\\' }) < 0 && FileSystem.FileExists(thumbnail))
                FileSystem.DeleteFile(thumbnail);
        }
    }

    /// <summary>The device's books and audiobooks.</summary>
    public class IBookManager
    {
        private IPod _device;

        /// <summary>Books (Books.plist) and audiobooks (Tracks.plist) of the last RefreshBooksData.</summary>
        public List<Track> BookTracks { get; private set; }

        public IBookManager() { BookTracks = new List<Track>(); }

        public void initIBookManager(IPod device) { _device = device; }

        /// <summary>Takes the books from the device's track list (read again when its files changed).</summary>
        public void RefreshBooksData()
        {
            List<Track> books = _device.Tracks.BindingList.Where(t => IPod.IsBookRecord(t) || t.MediaType == MediaType.Audiobook).ToList();
            foreach (Track t in books)
            {
                // Artwork set through an edit (DeviceArtworkPath) comes before the book's thumbnail.
                string thumbnail = IPod.BookThumbnails + t.PersistentID + ".png";
                if (!string.IsNullOrEmpty(t.DeviceArtworkPath) && _device.FileSystem.FileExists(t.DeviceArtworkPath)) t.ArtworkFile = _device.FileSystem.LocalPath(t.DeviceArtworkPath);
                else if (!string.IsNullOrEmpty(t.PersistentID) && _device.FileSystem.FileExists(thumbnail)) t.ArtworkFile = _device.FileSystem.LocalPath(thumbnail);
            }
            BookTracks = books;
        }
    }
}

namespace VelraLixClass.Parsers.iTunesDB
{
    public partial class Track
    {
        /// <summary>Local file of the item's picture (set by IBookManager; not stored).</summary>
        internal string ArtworkFile;

        /// <summary>The item's picture, or null when it has none.</summary>
        public byte[] ArtworkByteData
        {
            get { return ArtworkFile != null && System.IO.File.Exists(ArtworkFile) ? System.IO.File.ReadAllBytes(ArtworkFile) : null; }
        }
    }
}

namespace VelraLixClass.IPodDevice.FileSystems
{
    /// <summary>Zips a device folder (an unpacked .epub book) into a local file.</summary>
    public class DeviceZipClass
    {
        public delegate void FileProcessValueHandler(double byteCopy);

        /// <summary>Raised after each file is added, with its bytes.</summary>
        public event FileProcessValueHandler FileProcessValueEvent;

        private readonly IPod _device;

        /// <summary>Files of the last folder zipped.</summary>
        public long EpubFileCount { get; private set; }

        public DeviceZipClass(IPod device) { _device = device; }

        /// <summary>
        /// Writes the folder's files to a zip at localPath, "mimetype" first and stored, as EPUB wants; a book kept as
        /// one file is copied as it is. Throws DirectoryNotFoundException when neither is on the device.
        /// </summary>
        public void CompressDeviceFolderFiles(string devicePath, string localPath)
        {
            string dir = _device.FileSystem.LocalPath(devicePath);
            if (File.Exists(dir))
            {
                EpubFileCount = 1;
                File.Copy(dir, localPath, false);
                Raise(new FileInfo(dir).Length);
                return;
            }
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("The book " + devicePath + " is not on the device.");
            string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .OrderBy(f => Path.GetFileName(f) == "mimetype" && Path.GetDirectoryName(f) == dir ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal).ToArray();
            EpubFileCount = files.Length;
            using (ZipArchive zip = ZipFile.Open(localPath, ZipArchiveMode.Create))
            {
                foreach (string f in files)
                {
                    string name = f.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                    zip.CreateEntryFromFile(f, name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                    Raise(new FileInfo(f).Length);
                }
            }
        }

        private void Raise(double bytes)
        {
            FileProcessValueHandler h = FileProcessValueEvent;
            if (h != null) h(bytes);
        }
    }
}

namespace VelraLixClass.Transfer.MediaTrans
{
    public partial class AirSync
    {
        /// <summary>The file error for a book file that is no EPUB, sent by the callers of CopyBookToDevice.</summary>
        private const string NotABookMessage = "The file {0} is not an EPUB book.";

        /// <summary>
        /// Puts a book file at t.FilePath: an .epub (or .ibooks) is unpacked into that folder and gives the title and author of
        /// its OPF, a .pdf is copied. Sets BookSize (the callers set PersistentID); an .epub that is no zip gives false (the callers report it).
        /// </summary>
        private bool CopyBookToDevice(string localFile, Track t)
        {
            t.BookSize = new FileInfo(localFile).Length;
            if (t.MediaType == MediaType.PDFBooks)
            {
                _ipod.FileSystem.CopyFileToDevice(localFile, t.FilePath);
                return true;
            }
            string folder = _ipod.FileSystem.LocalPath(t.FilePath);
            try
            {
                ZipFile.ExtractToDirectory(localFile, folder);
            }
            catch (InvalidDataException)
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                return false;
            }
            ReadOpf(folder, t);
            return true;
        }

        /// <summary>Title (dc:title) and author (dc:creator) from the package file named in META-INF/container.xml.</summary>
        private static void ReadOpf(string folder, Track t)
        {
            try
            {
                string container = Path.Combine(folder, "META-INF", "container.xml");
                if (!File.Exists(container)) return;
                XmlDocument doc = new XmlDocument();
                doc.Load(container);
                XmlElement root = doc.GetElementsByTagName("rootfile").OfType<XmlElement>().FirstOrDefault();
                if (root == null) return;
                string opf = Path.Combine(folder, root.GetAttribute("full-path").Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(opf)) return;
                doc.Load(opf);
                const string dc = "http://purl.org/dc/elements/1.1/";
                XmlNode title = doc.GetElementsByTagName("title", dc).Item(0), creator = doc.GetElementsByTagName("creator", dc).Item(0);
                if (title != null && title.InnerText.Trim().Length > 0) t.Title = title.InnerText.Trim();
                if (creator != null && creator.InnerText.Trim().Length > 0) t.Artist = creator.InnerText.Trim();
            }
            catch (XmlException)
            {
            }
        }
    }
}

namespace VelraLix.Transfer.PrepareData
{
    public partial class PrepareImport
    {
        /// <summary>A book file (BookFiles: stubs/AllMedia.cs), taken only into the books category.</summary>
        private bool IsBookFile(string ext)
        {
            return _node == Nodes.Category_iBooks && BookFiles.Contains(ext);
        }

        /// <summary>In the books category: PDFBooks for .pdf, Books for the other book files, Audiobook for audio; elsewhere the type given.</summary>
        private MediaType BookType(string ext, MediaType other)
        {
            if (_node != Nodes.Category_iBooks) return other;
            return ext == ".pdf" ? MediaType.PDFBooks : BookFiles.Contains(ext) ? MediaType.Books : MediaType.Audiobook;
        }
    }
}

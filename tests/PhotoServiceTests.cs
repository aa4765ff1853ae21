/*
 * Tests the photo commands of a separately started service by talking to it over its message
 * protocol, with a new service process and a fake device folder for each test. Setup creates the
 * host and the device folder. Run opens a PhotoService connection for one command and collects the
 * replies until a final state arrives. The file helpers map device paths into the device folder
 * and read or write its property-list library files. Library seeds a small camera roll and one
 * user album; each test then sends commands and checks both the replies and the files left on the
 * fake device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Albums and photos through PhotoService.</summary>
    [TestFixture]
    public class PhotoServiceTests
    {
        /// <summary>
        /// Udid goes into every request; Serial names the device folder that the host creates.
        /// </summary>
        private const string Udid = "UDID-P", Serial = "SER-P";
        /// <summary>
        /// Device-relative paths of the two library files, which Local resolves under the device
        /// folder.
        /// </summary>
        private const string PhotosFile = "PhotoData/Photos.plist", AlbumsFile = "PhotoData/Albums.plist";
        /// <summary>
        /// Reply states that end an exchange in Run. Progress states outside this list, such as
        /// TransferFileCount, FrackCreateCompleted or FileCopy, keep Run reading. Matching is exact
        /// and case sensitive, which is why both OK and ok appear.
        /// </summary>
        private static readonly string[] Final = { "OK", "ok", "off", "Error", "not", "FileError", "SyncCigError" };
        private ServiceHost _host;
        /// <summary>
        /// Device folder returned by AddDevice; every device path in these tests resolves under it.
        /// </summary>
        private string _dev;

        /// <summary>
        /// Runs before each test, so every test gets its own service process, temporary folder and
        /// device, and no library state carries over from another test.
        /// </summary>
        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
        }

        /// <summary>
        /// Kills the service process and deletes the temporary folder, device files included, after
        /// each test.
        /// </summary>
        [TearDown]
        public void Stop() { _host.Dispose(); }

        /// <summary>Sends one command to a new PhotoService and returns every reply up to the final one.</summary>
        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            // Each call opens a new service connection, but the host reuses the device's
            // CreateService connection, so all commands in one test reach the same running
            // service.
            Client c = _host.OpenService(Udid, "PhotoService");
            // The pairs alternate key and value, so Message drops an odd trailing item.
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                // Heartbeats are skipped and never returned to the caller.
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                // A reply without a state key also ends the exchange, which is how an error reply
                // with Command err comes back as the only element.
                if (!m.TryGetValue("state", out state) || Final.Contains(state)) return all;
            }
        }

        /// <summary>
        /// The leading slash is trimmed because Path.Combine returns its second argument alone when
        /// that argument is rooted. For example, /DCIM/100APPLE/IMG_0001.JPG becomes the device
        /// folder joined with DCIM/100APPLE/IMG_0001.JPG.
        /// </summary>
        private string Local(string devicePath) { return Path.Combine(_dev, devicePath.TrimStart('/')); }

        private void Write(string devicePath, object root)
        {
            // Creates the parent folders first, then writes the object in the same plist format
            // the client uses for messages.
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllBytes(Local(devicePath), IPhoneConnectionListener.CreatePlistStringdata(root));
        }

        private List<Dictionary<object, object>> Read(string devicePath)
        {
            // Expects the file's root to be an array of dictionaries; the casts throw if it is
            // anything else.
            return ((object[])IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Local(devicePath)))).Cast<Dictionary<object, object>>().ToList();
        }

        private void Put(string devicePath, string content)
        {
            // Writes plain text, so each file size equals the length of its string, which the
            // FileSize assertion relies on.
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllText(Local(devicePath), content);
        }

        /// <summary>
        /// The key doubles as the day of the month in CreateDate, so keys must stay between 1 and
        /// 31. Kind is stored only when given.
        /// </summary>
        private static Dictionary<object, object> Photo(int key, string path, string kind = null)
        {
            Dictionary<object, object> d = new Dictionary<object, object>
            {
                { "Key", key }, { "FilePath", path }, { "CreateDate", new DateTime(2022, 5, key, 10, 0, 0, DateTimeKind.Utc) }
            };
            if (kind != null) d["Kind"] = kind;
            return d;
        }

        private static Dictionary<object, object> Album(int key, string title, string type, params int[] photos)
        {
            // Photo keys are boxed into an object array so the plist writer sees an array; Uuid is
            // derived from the key.
            return new Dictionary<object, object>
            {
                { "Key", key }, { "Uuid", "U-" + key }, { "Title", title }, { "AlbumType", type }, { "Photos", photos.Cast<object>().ToArray() }
            };
        }

        /// <summary>A camera roll with a picture, a video and a live photo; a user album "Trip" with the picture.</summary>
        private void Library()
        {
            Put("/DCIM/100APPLE/IMG_0001.JPG", "jpeg1");
            // IMG_0001.MOV shares the base name of IMG_0001.JPG but has no photo entry. The export
            // tests expect it to travel with the picture as its live video.
            Put("/DCIM/100APPLE/IMG_0001.MOV", "live-video");
            Put("/DCIM/100APPLE/IMG_0002.MOV", "video22");
            Put("/DCIM/100APPLE/IMG_0003.HEIC", "heic3");
            // Photo 3 is marked Live. Photo 4 has an entry but no file on disk and belongs to no
            // album; it serves the panorama test.
            Write(PhotosFile, new[]
            {
                Photo(1, "/DCIM/100APPLE/IMG_0001.JPG"), Photo(2, "/DCIM/100APPLE/IMG_0002.MOV"), Photo(3, "/DCIM/100APPLE/IMG_0003.HEIC", "Live"),
                Photo(4, "/DCIM/100APPLE/IMG_0004.JPG", "Panoramas")
            });
            // Album 1 holds keys 1, 2 and 3; album 2, Trip, holds key 1 only.
            Write(AlbumsFile, new[] { Album(1, "Camera Roll", "CameraRoll", 1, 2, 3), Album(2, "Trip", "CustomerAlbum", 1) });
        }

        private static List<Dictionary<object, object>> List(object o) { return ((object[])o).Cast<Dictionary<object, object>>().ToList(); }

        /// <summary>
        /// Convert.ToInt32 accepts the keys whether they come back as integers or as strings.
        /// </summary>
        private static List<int> Keys(Dictionary<object, object> album) { return ((object[])album["Photos"]).Select(Convert.ToInt32).ToList(); }

        /// <summary>
        /// Expects the camera roll to be followed by a Live entry with key -999 that holds photo 3
        /// with PhotoType 5. PhotoCount 3 counts all three roll entries, the video included, while
        /// VideoCount counts only IMG_0002.MOV. Its FileSize of 7 is the length of video22. Album
        /// and photo keys come back as strings.
        /// </summary>
        [Test]
        public void GetPhotoListsTheAlbumsOfEachTypeWithTheirPhotos()
        {
            Library();
            Dictionary<object, object> reply = Run("GetPhoto", "AlbumType", "CameraRoll,CustomerAlbum").Single();
            Assert.AreEqual("OK", reply["state"]);
            Dictionary<object, object> types = (Dictionary<object, object>)reply["Albumlist"];
            List<Dictionary<object, object>> roll = List(types["CameraRoll"]);
            CollectionAssert.AreEqual(new[] { "CameraRoll", "Live" }, roll.Select(a => a["AlbumType"]));
            Assert.AreEqual("Camera Roll", roll[0]["Title"]);
            Assert.AreEqual("1", roll[0]["Key"]);
            Assert.AreEqual(3, Convert.ToInt32(roll[0]["PhotoCount"]));
            Assert.AreEqual(1, Convert.ToInt32(roll[0]["VideoCount"]));
            List<Dictionary<object, object>> photos = List(roll[0]["Photolist"]);
            CollectionAssert.AreEqual(new[] { "IMG_0001.JPG", "IMG_0002.MOV", "IMG_0003.HEIC" }, photos.Select(p => p["FileName"]));
            Assert.AreEqual(true, photos[1]["IsVideo"]);
            Assert.AreEqual(7, Convert.ToInt64(photos[1]["FileSize"]));
            Assert.AreEqual("/DCIM/100APPLE", photos[0]["Directory"]);
            Assert.AreEqual("-999", roll[1]["Key"]);
            Dictionary<object, object> live = List(roll[1]["Photolist"]).Single();
            Assert.AreEqual("3", live["Key"]);
            Assert.AreEqual("5", live["PhotoType"]);
            Dictionary<object, object> trip = List(types["CustomerAlbum"]).Single();
            Assert.AreEqual("Trip", trip["Title"]);
            Assert.AreEqual(false, trip["IsDeviceAlbum"]);
            Assert.AreEqual("Trip", List(trip["Photolist"]).Single()["AlbumTitle"]);
        }

        /// <summary>
        /// Without AlbumType the reply carries Command err and no state, so Run returns it as the
        /// only message.
        /// </summary>
        [Test]
        public void GetPhotoWithoutAlbumTypeAnswersWithAnError()
        {
            Library();
            Dictionary<object, object> reply = Run("GetPhoto").Single();
            Assert.AreEqual("err", reply["Command"]);
        }

        /// <summary>
        /// There is no Library call here, so the device has no library files. The requested type
        /// still gets an empty list under its own name, with state OK.
        /// </summary>
        [Test]
        public void GetPhotoOfATypeWithNoAlbumsGivesAnEmptyList()
        {
            Dictionary<object, object> reply = Run("GetPhoto", "AlbumType", "PhotoStream").Single();
            Assert.AreEqual("OK", reply["state"]);
            CollectionAssert.IsEmpty((object[])((Dictionary<object, object>)reply["Albumlist"])["PhotoStream"]);
        }

        /// <summary>
        /// The GetPhoto call loads the library first. Photo 4 is listed even though it has no file
        /// and no album.
        /// </summary>
        [Test]
        public void GetPanoramasListsThePanoramasOfTheLoadedLibrary()
        {
            Library();
            Run("GetPhoto", "AlbumType", "CameraRoll");
            Dictionary<object, object> reply = Run("GetPanoramas").Single();
            Assert.AreEqual("OK", reply["state"]);
            Dictionary<object, object> pano = List(reply["Photolist"]).Single();
            Assert.AreEqual(4, Convert.ToInt32(pano["Key"]));
            Assert.AreEqual("/DCIM/100APPLE/IMG_0004.JPG", pano["FilePath"]);
        }

        /// <summary>
        /// Two thumbnails exist for photo 1, and the test expects the 5-byte one rather than the
        /// 14-byte one. It is copied as IMG_ plus the PhotoKey, so IMG_1.JPG. Photo 9 has no entry
        /// and no thumbnail, so it maps to an empty string.
        /// </summary>
        [Test]
        public void GetThumbnailWritesTheSmallestThumbnailOrAnEmptyPath()
        {
            Library();
            Put("/PhotoData/Thumbnails/V2/DCIM/100APPLE/IMG_0001.JPG/5005.JPG", "small");
            Put("/PhotoData/Thumbnails/V2/DCIM/100APPLE/IMG_0001.JPG/5003.JPG", "the larger one");
            Run("GetPhoto", "AlbumType", "CameraRoll");
            string folder = Path.Combine(_host.Dir, "thumbs");
            Directory.CreateDirectory(folder);
            object[] items =
            {
                new Dictionary<object, object> { { "FilePath", "/DCIM/100APPLE/IMG_0001.JPG" }, { "Thumbnail", "/PhotoData/Thumbnails/V2/DCIM/100APPLE/IMG_0001.JPG" }, { "PhotoKey", "1" } },
                new Dictionary<object, object> { { "FilePath", "/DCIM/100APPLE/IMG_0009.JPG" }, { "Thumbnail", "/PhotoData/Thumbnails/V2/DCIM/100APPLE/IMG_0009.JPG" }, { "PhotoKey", "9" } }
            };
            // PhotoPath is the folder where the thumbnails are written; the single reply carries
            // Command GetAlbum.
            Dictionary<object, object> reply = Run("GetThumbnail", "PhotoPath", folder, "ThumbnailList", items).Single();
            Assert.AreEqual("GetAlbum", reply["Command"]);
            Dictionary<object, object> list = (Dictionary<object, object>)reply["ThumbnailList"];
            string thumb = Path.Combine(folder, "IMG_1.JPG");
            Assert.AreEqual(thumb, list["/DCIM/100APPLE/IMG_0001.JPG"]);
            Assert.AreEqual("small", File.ReadAllText(thumb));
            Assert.AreEqual("", list["/DCIM/100APPLE/IMG_0009.JPG"]);
        }

        /// <summary>
        /// New files continue from the highest existing number, 4, so they become IMG_0005 and
        /// IMG_0006, with png upper-cased to PNG. Album key 2 adds key 5 to Trip. Key 0 with the
        /// unknown name Pets creates a CustomerAlbum holding key 6. OriginalFileName keeps the
        /// source file's name.
        /// </summary>
        [Test]
        public void AddPhotoCopiesThePicturesIntoTheirAlbums()
        {
            Library();
            string a = Path.Combine(_host.Dir, "beach.jpg"), b = Path.Combine(_host.Dir, "cat.png");
            File.WriteAllText(a, "beach");
            File.WriteAllText(b, "cat");
            object[] paths =
            {
                new Dictionary<object, object> { { "path", a }, { "albumName", "Trip" }, { "albumsKey", "2" } },
                new Dictionary<object, object> { { "path", b }, { "albumName", "Pets" }, { "albumsKey", "0" } }
            };
            List<Dictionary<object, object>> replies = Run("AddPhoto", "path", paths);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.AreEqual(2, Convert.ToInt32(replies.First(r => "TransferFileCount".Equals(r["state"]))["TransCount"]));
            CollectionAssert.AreEqual(new[] { "/DCIM/100APPLE/IMG_0005.JPG", "/DCIM/100APPLE/IMG_0006.PNG" },
                replies.Where(r => "FrackCreateCompleted".Equals(r["state"])).Select(r => r["Title"]));
            Assert.AreEqual("beach", File.ReadAllText(Local("/DCIM/100APPLE/IMG_0005.JPG")));
            Assert.AreEqual("cat.png", Read(PhotosFile).Single(p => Convert.ToInt32(p["Key"]) == 6)["OriginalFileName"]);
            List<Dictionary<object, object>> albums = Read(AlbumsFile);
            CollectionAssert.AreEqual(new[] { 1, 5 }, Keys(albums.Single(x => "Trip".Equals(x["Title"]))));
            Dictionary<object, object> pets = albums.Single(x => "Pets".Equals(x["Title"]));
            Assert.AreEqual("CustomerAlbum", pets["AlbumType"]);
            CollectionAssert.AreEqual(new[] { 6 }, Keys(pets));
        }

        /// <summary>
        /// The missing file ends the exchange with FileError naming the file, and the library keeps
        /// its four entries.
        /// </summary>
        [Test]
        public void AddPhotoOfAMissingFileReportsAFileError()
        {
            Library();
            object[] paths = { new Dictionary<object, object> { { "path", Path.Combine(_host.Dir, "none.jpg") }, { "albumName", "Trip" }, { "albumsKey", "2" } } };
            Dictionary<object, object> last = Run("AddPhoto", "path", paths).Last();
            Assert.AreEqual("FileError", last["state"]);
            StringAssert.Contains("none.jpg", (string)last["msg"]);
            Assert.AreEqual(4, Read(PhotosFile).Count);
        }

        /// <summary>
        /// A non-numeric albumsKey gets an err reply; no library is set up for this test.
        /// </summary>
        [Test]
        public void AddPhotoWithABadAlbumKeyAnswersWithAnError()
        {
            object[] paths = { new Dictionary<object, object> { { "path", "x.jpg" }, { "albumName", "Trip" }, { "albumsKey", "two" } } };
            Assert.AreEqual("err", Run("AddPhoto", "path", paths).Single()["Command"]);
        }

        /// <summary>
        /// dbidlist maps album keys to photo keys, with DelteType 0. Taking key 1 out of Trip
        /// leaves its file in place. Taking key 2 out of the camera roll deletes IMG_0002.MOV and
        /// its library entry, which leaves keys 1, 3 and 4. Key 5 names no album but has an empty
        /// list, and the test expects it not to cause an error.
        /// </summary>
        [Test]
        public void DeletePhotosAlbumTakesPhotosOutOfAUserAlbumOrOffTheDevice()
        {
            Library();
            Dictionary<object, object> ids = new Dictionary<object, object> { { "2", new object[] { "1" } }, { "1", new object[] { "2" } }, { "5", new object[0] } };
            Dictionary<object, object> ok = Run("DeletePhotosAlbum", "DelteType", "0", "dbidlist", ids).Last();
            Assert.AreEqual("DeletePhotos", ok["Command"]);
            Assert.AreEqual("OK", ok["state"]);
            Assert.IsTrue(File.Exists(Local("/DCIM/100APPLE/IMG_0001.JPG")));
            Assert.IsFalse(File.Exists(Local("/DCIM/100APPLE/IMG_0002.MOV")));
            CollectionAssert.AreEqual(new[] { 1, 3, 4 }, Read(PhotosFile).Select(p => Convert.ToInt32(p["Key"])));
            List<Dictionary<object, object>> albums = Read(AlbumsFile);
            CollectionAssert.AreEqual(new[] { 1, 3 }, Keys(albums[0]));
            CollectionAssert.IsEmpty(Keys(albums[1]));
        }

        /// <summary>
        /// Album key 9 does not exist, so the exchange ends with Error and this exact message, and
        /// no photo is removed.
        /// </summary>
        [Test]
        public void DeletePhotosAlbumOfAnUnknownAlbumReportsAnError()
        {
            Library();
            Dictionary<object, object> ids = new Dictionary<object, object> { { "9", new object[] { "1" } } };
            Dictionary<object, object> last = Run("DeletePhotosAlbum", "DelteType", "0", "dbidlist", ids).Last();
            Assert.AreEqual("Error", last["state"]);
            Assert.AreEqual("No album with the key 9.", last["msg"]);
            Assert.AreEqual(4, Read(PhotosFile).Count);
        }

        /// <summary>
        /// IMG_1.JPG already exists in the target, so photo 1 is expected as IMG_1(0).JPG and its
        /// live video under the same name with .MOV. Photo 3 with IsEdit true yields both its
        /// original as IMG_3.HEIC and its edited render as IMG_3E.JPG, but no IMG_3E.MOV.
        /// </summary>
        [Test]
        public void ExportPhotoCopiesOriginalsEditsAndLiveVideosUnderFreeNames()
        {
            Library();
            Put("/PhotoData/Mutations/DCIM/100APPLE/IMG_0003/Adjustments/FullSizeRender.jpg", "edited");
            string target = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "IMG_1.JPG"), "old");
            object[] source =
            {
                new Dictionary<object, object> { { "Key", "1" }, { "Path", "/DCIM/100APPLE/IMG_0001.JPG" }, { "IsEdit", false } },
                new Dictionary<object, object> { { "Key", "3" }, { "Path", "/DCIM/100APPLE/IMG_0003.HEIC" }, { "IsEdit", true } }
            };
            List<Dictionary<object, object>> replies = Run("ExportPhoto", "source", source, "destination", target);
            Assert.AreEqual("ok", replies.Last()["state"]);
            CollectionAssert.Contains(replies.Select(r => r["state"]), "FileCopy");
            Assert.AreEqual("jpeg1", File.ReadAllText(Path.Combine(target, "IMG_1(0).JPG")));
            Assert.AreEqual("live-video", File.ReadAllText(Path.Combine(target, "IMG_1(0).MOV")));
            Assert.AreEqual("heic3", File.ReadAllText(Path.Combine(target, "IMG_3.HEIC")));
            Assert.AreEqual("edited", File.ReadAllText(Path.Combine(target, "IMG_3E.JPG")));
            Assert.IsFalse(File.Exists(Path.Combine(target, "IMG_3E.MOV")));
        }

        /// <summary>
        /// Without Library the source file does not exist, and the reply is err.
        /// </summary>
        [Test]
        public void ExportPhotoOfAMissingSourceAnswersWithAnError()
        {
            string target = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(target);
            object[] source = { new Dictionary<object, object> { { "Key", "7" }, { "Path", "/DCIM/100APPLE/IMG_0007.JPG" }, { "IsEdit", false } } };
            Assert.AreEqual("err", Run("ExportPhoto", "source", source, "destination", target).Single()["Command"]);
        }

        /// <summary>
        /// The picture's file is overwritten with the embedded bytes and the thumbnail path points
        /// to nothing on the device. The test checks only that the written thumbnail begins with
        /// the JPEG start-of-image marker FF D8.
        /// </summary>
        [Test]
        public void GetThumbnailScalesThePictureWhenTheDeviceHasNoThumbnail()
        {
            Library();
            File.WriteAllBytes(Local("/DCIM/100APPLE/IMG_0001.JPG"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg=="));
            Run("GetPhoto", "AlbumType", "CameraRoll");
            object[] items = { new Dictionary<object, object> { { "FilePath", "/DCIM/100APPLE/IMG_0001.JPG" }, { "Thumbnail", "/PhotoData/Thumbnails/V2/none" }, { "PhotoKey", "1" } } };
            Dictionary<object, object> reply = Run("GetThumbnail", "PhotoPath", _host.Dir, "ThumbnailList", items).Single();
            string thumb = (string)((Dictionary<object, object>)reply["ThumbnailList"])["/DCIM/100APPLE/IMG_0001.JPG"];
            byte[] jpeg = File.ReadAllBytes(thumb);
            CollectionAssert.AreEqual(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        }

        /// <summary>
        /// An album with an empty key list is accepted and reported as 0 deleted, and all four
        /// library entries remain.
        /// </summary>
        [Test]
        public void DeletePhotosAlbumWithEmptyListsDeletesNothing()
        {
            Library();
            Dictionary<object, object> ids = new Dictionary<object, object> { { "1", new object[0] } };
            Dictionary<object, object> ok = Run("DeletePhotosAlbum", "DelteType", "0", "dbidlist", ids).Last();
            Assert.AreEqual("OK", ok["state"]);
            Assert.AreEqual("0 photo(s) deleted.", ok["msg"]);
            Assert.AreEqual(4, Read(PhotosFile).Count);
        }

        /// <summary>
        /// Photo 3 is not in Trip, album 2, so the exchange ends with Error and Trip still holds
        /// only key 1.
        /// </summary>
        [Test]
        public void DeletePhotosAlbumOfAPhotoNotInTheAlbumReportsAnError()
        {
            Library();
            Dictionary<object, object> ids = new Dictionary<object, object> { { "2", new object[] { "3" } } };
            Dictionary<object, object> last = Run("DeletePhotosAlbum", "DelteType", "0", "dbidlist", ids).Last();
            Assert.AreEqual("Error", last["state"]);
            Assert.AreEqual("No photo with the key 3 in the album 2.", last["msg"]);
            CollectionAssert.AreEqual(new[] { 1 }, Keys(Read(AlbumsFile)[1]));
        }

        /// <summary>
        /// ExportPhoto1 takes a dictionary of key to device path instead of an array. With no name
        /// clashes in the destination, photo 1 and its live video keep IMG_1. Photo 3's edited
        /// render takes the original's place as IMG_3.JPG, and no HEIC is written.
        /// </summary>
        [Test]
        public void ExportPhoto1TakesTheEditedRenderInPlaceOfTheOriginal()
        {
            Library();
            Put("/PhotoData/Mutations/DCIM/100APPLE/IMG_0003/Adjustments/FullSizeRender.jpg", "edited");
            Dictionary<object, object> source = new Dictionary<object, object> { { "1", "/DCIM/100APPLE/IMG_0001.JPG" }, { "3", "/DCIM/100APPLE/IMG_0003.HEIC" } };
            Assert.AreEqual("ok", Run("ExportPhoto1", "source", source, "destination", _host.Dir).Last()["state"]);
            Assert.AreEqual("jpeg1", File.ReadAllText(Path.Combine(_host.Dir, "IMG_1.JPG")));
            Assert.AreEqual("live-video", File.ReadAllText(Path.Combine(_host.Dir, "IMG_1.MOV")));
            Assert.AreEqual("edited", File.ReadAllText(Path.Combine(_host.Dir, "IMG_3.JPG")));
            Assert.IsFalse(File.Exists(Path.Combine(_host.Dir, "IMG_3.HEIC")));
        }

        /// <summary>
        /// Without an earlier GetPhoto, GetPanoramas answers OK with an empty list even though
        /// Photos.plist is on the device.
        /// </summary>
        [Test]
        public void GetPanoramasBeforeAnyGetPhotoListsNothing()
        {
            Library();
            Dictionary<object, object> reply = Run("GetPanoramas").Single();
            Assert.AreEqual("OK", reply["state"]);
            CollectionAssert.IsEmpty((object[])reply["Photolist"]);
        }

        /// <summary>
        /// The empty albumName with album key 1 adds the new IMG_0005.GIF as key 5 to the camera
        /// roll, after keys 1, 2 and 3.
        /// </summary>
        [Test]
        public void AddPhotoOnADeviceBeforeIos5GoesThroughTheFileImporter()
        {
            Library();
            Dictionary<object, object> identity = (Dictionary<object, object>)IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Path.Combine(_dev, "device.plist")));
            // Replaces the 15.4 version that AddDevice writes into device.plist, so the service
            // sees an older device.
            identity["ProductVersion"] = "4.3.5";
            File.WriteAllBytes(Path.Combine(_dev, "device.plist"), IPhoneConnectionListener.CreatePlistStringdata(identity));
            string a = Path.Combine(_host.Dir, "old.gif");
            File.WriteAllText(a, "gif");
            object[] paths = { new Dictionary<object, object> { { "path", a }, { "albumName", "" }, { "albumsKey", "1" } } };
            Assert.AreEqual("ok", Run("AddPhoto", "path", paths).Last()["state"]);
            Assert.AreEqual("gif", File.ReadAllText(Local("/DCIM/100APPLE/IMG_0005.GIF")));
            CollectionAssert.AreEqual(new[] { 1, 2, 3, 5 }, Keys(Read(AlbumsFile)[0]));
        }
    }
}

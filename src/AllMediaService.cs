/*
 * Handles one "AllMedia" request from a client for a connected device and carries it through to a
 * finished sync. ReadMessage decodes the request dictionary and applies playlist and
 * track-metadata edits directly to the device. It then collects files to import and tracks to
 * delete, choosing the wire format by the category node, and passes them to an AirSync run. The
 * run's progress, error and completion events go back to the client as dictionaries tagged with
 * Command and the device Udid. The calling thread blocks on a ManualResetEvent until a completion
 * or error handler signals it, and then the service closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelraLixClass;
using VelraLix.Transfer.PrepareData;
using VelraLixClass.Transfer.MediaTrans;
using VelraLix.Transfer.MediaTransfer;
using VelraLixClass.Parsers.iTunesDB;
using System.Windows.Forms;
using System.Threading;
using VelraLixClass.Transfer.FileBackUp;
using VelraLixClass.Parsers.iTunesCDB;
using VelraLixClass.Parsers.iTunesCDB.Sync;
using VelraLixClass.Parsers.Photo;
using VelraLixClass.DataTypes;
using CommonEnum = VelraLixClass.CommonEnum;
namespace MacIosService
{
    /// <summary>
    /// Processes a single request per ReadMessage call and relies on the device field, Receive,
    /// SendData, SendErr, HasCommand and Close from ServiceBase.
    /// </summary>
    public class AllMediaService : ServiceBase
    {
        /// <summary>
        /// Lookup table from message IDs to display text. GetMessageText fills it on first use, so
        /// it stays null until that method runs.
        /// </summary>
        Dictionary<string, string> msglist;
        public AllMediaService()
        {

        }

        /// <summary>
        /// Maps a media-type name from the request to MediaType by exact, case-sensitive
        /// comparison. Any string that matches none of the names, including null or a different
        /// casing, falls through to VoiceMemo. For example, "Photo" gives MediaType.Photo, while
        /// "photo" gives VoiceMemo.
        /// </summary>
        private MediaType ToMediaType(string s)
        {
            if (s == "App")
            {
                return MediaType.App;
            }
            if (s == "Audio")
            {
                return MediaType.Audio;
            }
            if (s == "AudioAndVideo")
            {
                return MediaType.AudioAndVideo;
            }
            if (s == "Audiobook")
            {
                return MediaType.Audiobook;
            }
            if (s == "Books")
            {
                return MediaType.Books;
            }
            if (s == "HomeVideo")
            {
                return MediaType.HomeVideo;
            }
            if (s == "iTunesU")
            {
                return MediaType.iTunesU;
            }
            if (s == "iTunesUGroup")
            {
                return MediaType.iTunesUGroup;
            }
            if (s == "iTunesUVideo")
            {
                return MediaType.iTunesUVideo;
            }
            if (s == "MusicVideo")
            {
                return MediaType.MusicVideo;
            }
            if (s == "PDFBooks")
            {
                return MediaType.PDFBooks;
            }
            if (s == "Photo")
            {
                return MediaType.Photo;
            }
            if (s == "Podcast")
            {
                return MediaType.Podcast;
            }
            if (s == "Ringtone")
            {
                return MediaType.Ringtone;
            }
            if (s == "TVAndMusic")
            {
                return MediaType.TVAndMusic;
            }
            if (s == "TVShow")
            {
                return MediaType.TVShow;
            }
            if (s == "Video")
            {
                return MediaType.Video;
            }
            if (s == "VideoPodcast")
            {
                return MediaType.VideoPodcast;
            }
            if (s == "VoiceMemo")
            {
                return MediaType.VoiceMemo;
            }
            // This is the fallback for every unmatched name, so an unknown type is imported as a
            // voice memo.
            return MediaType.VoiceMemo;
        }
        /// <summary>
        /// Maps the request's "nodes" string to a category node by exact, case-sensitive
        /// comparison. The node value decides which add and delete formats ReadMessage expects and
        /// which import call it makes.
        /// </summary>
        private VelraLixClass.CommonEnum.Nodes ToNodes(string s)
        {
            if (s == "Category_Playlist")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Playlist;
            }
            if (s == "Category_AllMedia")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_AllMedia;
            }
            if (s == "Category_iBooks")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_iBooks;
            }
            if (s == "Category_Movies")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Movies;
            }
            if (s == "Category_Music")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Music;
            }
            if (s == "Category_MusicVideo")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_MusicVideo;
            }
            if (s == "Category_HomeVideo")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_HomeVideo;
            }
            if (s == "Category_PodCasts")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_PodCasts;
            }
            if (s == "Category_Ringtone")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Ringtone;
            }
            if (s == "Category_TVShow")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_TVShow;
            }
            if (s == "Category_VoiceMemos")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_VoiceMemos;
            }
            if (s == "Category_Audiobook")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Audiobook;
            }
            if (s == "Category_FileSystem")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_FileSystem;
            }
            if (s == "Category_Applications")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Applications;
            }
            if (s == "Category_iTunesLib")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_iTunesLib;
            }
            if (s == "Category_iTunesU")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_iTunesU;
            }
            if (s == "Category_Storage")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Storage;
            }
            if (s == "Category_Photos")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Photos;
            }
            if (s == "Category_Bookmark")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Bookmark;
            }
            if (s == "Category_Note")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Note;
            }
            if (s == "Category_Contact")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Contact;
            }
            if (s == "Category_Calendar")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Calendar;
            }
            // Any unrecognised or null node name ends up here. The request is then handled as
            // Category_Calendar and goes through the default add and delete branches.
            return CommonEnum.Nodes.Category_Calendar;
        }
      /// <summary>
      /// Reads one request and, when its command is "AllMedia", runs the whole sync. The steps go
      /// in this order: playlist deletes, track removes and adds on playlists, renames, metadata
      /// edits, collecting files to add, collecting deletions, preparing the import, building
      /// AirSync and wiring its events, PrepareData, new-playlist assignment, and finally
      /// NewstartProgress. After that it waits for a terminal event.
      /// </summary>
      public  override void ReadMessage()
        {
            // The lock is held for the whole sync, including the WaitOne at the end. A second
            // ReadMessage call on the same instance therefore blocks until the current sync
            // finishes.
            lock (this)
            {
                try
                {
                    // Only a Dictionary<object, object> payload is processed. Any other result, or
                    // null, makes the method return without replying and without calling Close.
                    Dictionary<object, object> dic = Receive() as Dictionary<object, object>;
                    if (dic != null)
                    {
                        // The literal "Command" key is read right after this check, so HasCommand
                        // must guarantee that the key exists.
                        if (this.HasCommand(dic))
                        {
                            string command = dic["Command"].ToString();
                            // Every other command value is ignored silently.
                            if (command == "AllMedia")
                            {
                                List<string> _addPaths = new List<string>();
                                // The same PrepareImport object accumulates the paths to convert
                                // and the prepared tracks for this request. Its PrepareTracks list
                                // is later handed to AirSync and cleared again by the completion
                                // handler.
                                PrepareImport _import = PrepareImport.getInstence();
                                // The request must carry a "nodes" key. If it is missing, the
                                // indexer throws KeyNotFoundException, which the outer catch
                                // reports through SendErr.
                                VelraLixClass.CommonEnum.Nodes _nodes = this.ToNodes(dic["nodes"].ToString());
                                _import.InitPrepareData(this.device, _nodes);
                                Dictionary<object, object> listPlaylist = null;
                                // Starts unsignalled. Only the error, completion and SyncCig
                                // handlers call Set, and the WaitOne near the end releases only
                                // after one of them has run.
                                ManualResetEvent syncDone = new ManualResetEvent(false);
                                // This first pass over "AddUpdatePlaylist" only collects new local
                                // files. Each value is an object[] of entries, and any entry that
                                // does not parse as a nonzero long is taken as a file path to
                                // import. Assigning the entries to playlists happens in the second
                                // pass after PrepareData, once those files exist as tracks.
                                if (dic.ContainsKey("AddUpdatePlaylist"))
                                {

                                    listPlaylist = dic["AddUpdatePlaylist"] as Dictionary<object, object>;
                                    // listPlaylist is kept in the outer variable because the
                                    // second pass iterates it again. A value that is not a
                                    // Dictionary<object, object> leaves it null, and this foreach
                                    // then throws, which the outer catch reports.
                                    foreach (var item in listPlaylist)
                                    {
                                        object[] l = item.Value as object[];
                                        if (l != null)
                                        {
                                            foreach (var t in l)
                                            {
                                                long trackId = 0;
                                                long.TryParse(t.ToString(), out trackId);
                                                // TryParse leaves trackId at 0 on failure. So both
                                                // "0" and a path such as "C:\a.mp3" count as paths
                                                // here, while "57" is treated as an existing track
                                                // ID and skipped.
                                                if (trackId == 0)
                                                {
                                                    // Dedupes by exact string match, so the same path
                                                    // listed under two playlists is imported only once.
                                                    List<string> lst = _addPaths.FindAll(delegate(string ss) { return ss == t.ToString(); });
                                                    if (lst.Count <= 0)
                                                    {
                                                        _addPaths.Add(t.ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // The value is a comma-separated list of playlist IDs, for example
                                // "12,40". Unknown IDs are skipped. A token that is not a number,
                                // including the empty string produced by an empty value or by
                                // "12,", makes long.Parse throw, and the whole request is aborted
                                // through the outer catch.
                                if (dic.ContainsKey("DeletePlayIdlist"))
                                {
                                    string[] removelst = dic["DeletePlayIdlist"].ToString().Split(',');
                                    foreach (var item in removelst)
                                    {
                                        Playlist removePlaylist = device.Playlists.GetPlaylistById(long.Parse(item));

                                        if (removePlaylist != null)
                                        {
                                            // The false argument is passed to Playlists.Remove as
                                            // is; what it controls is defined by that method.
                                            this.device.Playlists.Remove(removePlaylist, false);
                                        }
                                    }
                                }

                                // Maps a playlist ID key to an object[] of track IDs to take out
                                // of that playlist. Missing playlists and missing tracks are
                                // skipped, but every ID must parse as a long.
                                if (dic.ContainsKey("RemoveTrackToPlaylist"))
                                {
                                    Dictionary<object, object> removetrackPlaylist = dic["RemoveTrackToPlaylist"] as Dictionary<object, object>;
                                    foreach (var item in removetrackPlaylist)
                                    {
                                        Playlist removetrackPlayList = device.Playlists.GetPlaylistById(long.Parse(item.Key.ToString()));
                                        if (removetrackPlayList != null)
                                        {
                                            object[] idlst = item.Value as object[];
                                            // idlst is used without a null check, so a value that
                                            // is not an object[] throws once a matching playlist
                                            // is found.
                                            for (int j = 0; j < idlst.Length; j++)
                                            {
                                                Track transTrack = device.Tracks.GetTrack(long.Parse(idlst[j].ToString()));
                                                if (transTrack != null)
                                                {
                                                    removetrackPlayList.RemoveTrack(transTrack);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Same shape as the removal block: playlist ID key to an object[]
                                // of existing track IDs, which are appended to that playlist.
                                // Removals run first, so an ID listed in both blocks ends up
                                // added.
                                if (dic.ContainsKey("AddTrackToPlaylist"))
                                {
                                    Dictionary<object, object> addtrackPlaylist = dic["AddTrackToPlaylist"] as Dictionary<object, object>;
                                    foreach (var item in addtrackPlaylist)
                                    {
                                        Playlist addtrackPlayList = device.Playlists.GetPlaylistById(long.Parse(item.Key.ToString()));
                                        object[] idlst = item.Value as object[];
                                        if (addtrackPlayList != null)
                                        {
                                            for (int j = 0; j < idlst.Length; j++)
                                            {
                                                Track transTrack = device.Tracks.GetTrack(long.Parse(idlst[j].ToString()));
                                                if (transTrack != null)
                                                {
                                                    addtrackPlayList.AddTrack(transTrack);
                                                }
                                            }
                                        }
                                    }
                                }

                                List<Track> updatedTracks = null;

                                // Maps a playlist ID key to its new name. The value's ToString()
                                // becomes the name, and unknown IDs are ignored.
                                if (dic.ContainsKey("UpdatePlaylist"))
                                {
                                    Dictionary<object, object> playlistNames = dic["UpdatePlaylist"] as Dictionary<object, object>;
                                    foreach (KeyValuePair<object, object> playlistinfo in playlistNames)
                                    {
                                        Playlist updatePlaylist = device.Playlists.GetPlaylistById(long.Parse(playlistinfo.Key.ToString()));
                                        if (updatePlaylist != null)
                                        {
                                            updatePlaylist.Name = playlistinfo.Value.ToString();
                                        }
                                    }
                                }
                                // Always a fresh list here, so the updatedTracks != null check
                                // near the end always passes. Edited tracks reach AirSync by being
                                // appended to _progress.AddTracks.
                                updatedTracks = new List<Track>();
                                // The key is spelled "UpdteTracks" and must match the client
                                // exactly. Each entry maps a track ID to a dictionary of fields,
                                // and only the keys present are overwritten.
                                if (dic.ContainsKey("UpdteTracks"))
                                {
                                    Dictionary<object, object> updateTracks = dic["UpdteTracks"] as Dictionary<object, object>;
                                    foreach (KeyValuePair<object, object> trackinfo in updateTracks)
                                    {
                                        Track srcTrack = device.Tracks.GetTrack(long.Parse(trackinfo.Key.ToString()));
                                        if (srcTrack != null)
                                        {
                                            Dictionary<object, object> attinfoPairs = trackinfo.Value as Dictionary<object, object>;
                                            // The track is flagged as updated before any field is
                                            // set, even if the attribute dictionary holds none of
                                            // the known keys.
                                            srcTrack.IsUpdate = true;
                                            if (attinfoPairs.ContainsKey("Year"))
                                            {
                                                // Year must parse as a uint. A negative or empty
                                                // value throws and aborts the request through the
                                                // outer catch.
                                                srcTrack.Year = uint.Parse(attinfoPairs["Year"].ToString());
                                            }
                                            if (attinfoPairs.ContainsKey("Title"))
                                            {
                                                srcTrack.Title = attinfoPairs["Title"].ToString();
                                            }
                                            if (attinfoPairs.ContainsKey("Album"))
                                            {
                                                srcTrack.Album = attinfoPairs["Album"].ToString();
                                            }
                                            if (attinfoPairs.ContainsKey("Artist"))
                                            {
                                                srcTrack.Artist = attinfoPairs["Artist"].ToString();
                                            }
                                            if (attinfoPairs.ContainsKey("Composer"))
                                            {
                                                srcTrack.Composer = attinfoPairs["Composer"].ToString();
                                            }
                                            if (attinfoPairs.ContainsKey("Comment"))
                                            {
                                                srcTrack.Comment = attinfoPairs["Comment"].ToString();
                                            }
                                            if (attinfoPairs.ContainsKey("AlbumArtist"))
                                            {
                                                srcTrack.AlbumArtist = attinfoPairs["AlbumArtist"].ToString();
                                            }
                                            // The same Track object that device.Tracks holds is
                                            // collected here, so the edits already apply to the
                                            // device's list. The later append to AddTracks makes
                                            // them part of the sync and of the completion reply.
                                            updatedTracks.Add(srcTrack);
                                        }
                                    }
                                }

                                // Chooses how "AddTracks" is read. For movies, books and
                                // audiobooks each entry is a dictionary with LocalPath,
                                // ArtworkPath and MediaTypeName. For every other node, each entry
                                // is a plain path string.
                                switch (_nodes)
                                {
                                    case VelraLixClass.CommonEnum.Nodes.Category_Movies:
                                    case VelraLixClass.CommonEnum.Nodes.Category_iBooks:
                                    case VelraLixClass.CommonEnum.Nodes.Category_Audiobook:
                                        // mediaTypes and artworkPaths are filled in step with the
                                        // entries, so the three-argument PrepareImportTracks
                                        // receives aligned lists for the items taken from
                                        // AddTracks.
                                        List<MediaType> mediaTypes = new List<MediaType>();
                                        List<string> artworkPaths = new List<string>();
                                        if (dic.ContainsKey("AddTracks"))
                                        {
                                            object[] _lstaddPaths = dic["AddTracks"] as object[];
                                            foreach (var addpath in _lstaddPaths)
                                            {


                                                // Every entry must be a dictionary holding all three
                                                // keys. A null value for any of them makes ToString
                                                // throw, and the request aborts.
                                                Dictionary<object, object> trackToAdd = addpath as Dictionary<object, object>;
                                                _addPaths.Add(trackToAdd["LocalPath"].ToString());
                                                artworkPaths.Add(trackToAdd["ArtworkPath"].ToString());
                                                mediaTypes.Add(ToMediaType(trackToAdd["MediaTypeName"].ToString()));

                                            }
                                            // For these three nodes the import is prepared right
                                            // here. That is why the later switch skips the
                                            // single-argument PrepareImportTracks call for them.
                                            _import.PrepareImportTracks(_addPaths.ToArray(), artworkPaths.ToArray(), mediaTypes);
                                        }
                                        break;

                                    default:

                                        // In the default branch a path is added only if it is
                                        // non-empty and not already collected. A path listed both
                                        // under a playlist and in AddTracks is therefore imported
                                        // once.
                                        if (dic.ContainsKey("AddTracks"))
                                        {
                                            object[] _lstaddPaths = dic["AddTracks"] as object[];
                                            foreach (var item in _lstaddPaths)
                                            {
                                                if (!string.IsNullOrEmpty(item.ToString()))
                                                {
                                                    List<string> lst = _addPaths.FindAll(delegate(string ss) { return ss == item.ToString(); });
                                                    if (lst.Count <= 0)
                                                    {
                                                        _addPaths.Add(item.ToString());
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                                // Collects the tracks passed to AirSync as deletions. Tracks that
                                // exist on the device are also removed from device.Tracks right
                                // away, before the sync starts.
                                List<Track> delTracks = new List<Track>();
                                switch (_nodes)
                                {
                                    default:
                                        // The default format is a comma-separated string of track
                                        // DB IDs. Empty tokens are skipped here, so "5,,7" deletes
                                        // tracks 5 and 7, but a non-numeric token still throws.
                                        if (dic.ContainsKey("DeleteTracks"))
                                        {
                                            string[] removelst = dic["DeleteTracks"].ToString().Split(',');
                                            foreach (var item in removelst)
                                            {
                                                if (!string.IsNullOrEmpty(item))
                                                {
                                                    Track remTrack = device.Tracks.GetTrack(long.Parse(item));
                                                    if (remTrack != null)
                                                    {

                                                        delTracks.Add(remTrack);
                                                        // The Track is kept in delTracks after it is removed
                                                        // from device.Tracks, so AirSync still receives the
                                                        // object for the device-side deletion.
                                                        device.Tracks.Remove(remTrack);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    // Ringtones are deleted from an object[] of dictionaries. An
                                    // entry whose DBId matches a device track is handled like a
                                    // normal delete. Otherwise a new Track is built from the
                                    // entry's fields, so the file can still be named for deletion.
                                    case VelraLixClass.CommonEnum.Nodes.Category_Ringtone:
                                        if (dic.ContainsKey("DeleteTracks"))
                                        {
                                            object[] removelst = dic["DeleteTracks"] as object[];
                                            foreach (var item in removelst)
                                            {
                                                Dictionary<object, object> dis = item as Dictionary<object, object>;
                                                // "DBId" must exist in every entry or the indexer
                                                // throws. A null or non-numeric value becomes 0
                                                // through TryParse, and 0 is then looked up like any
                                                // other ID.
                                                string curId = dis["DBId"] != null ? dis["DBId"].ToString() : string.Empty;
                                                Track remTrack = new Track();
                                                long dbId = 0;
                                                long.TryParse(curId, out dbId);
                                                remTrack.DBId = dbId;
                                                Track srcTrack = device.Tracks.GetTrack(dbId);
                                                if (srcTrack != null)
                                                {

                                                    delTracks.Add(srcTrack);
                                                    device.Tracks.Remove(srcTrack);
                                                    // A matched track skips the field copying below,
                                                    // because the device's own Track already carries
                                                    // that data.
                                                    continue;
                                                }
                                             
                                                    // Each field is copied only when its key is present.
                                                    // A present key with a null value becomes an empty
                                                    // string, except IsPurchaseFile, which becomes
                                                    // false.
                                                    if (dis.ContainsKey("Album"))
                                                    {
                                                        remTrack.Album = dis["Album"] != null ? dis["Album"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("Artist"))
                                                    {
                                                        remTrack.Artist = dis["Artist"] != null ? dis["Artist"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("Genre"))
                                                    {
                                                        remTrack.Genre = dis["Genre"] != null ? dis["Genre"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("Title"))
                                                    {
                                                        remTrack.Title = dis["Title"] != null ? dis["Title"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("IsPurchaseFile"))
                                                    {
                                                        remTrack.IsPurchaseFile = dis["IsPurchaseFile"] != null ? bool.Parse(dis["IsPurchaseFile"].ToString()) : false;
                                                    }

                                                    if (dis.ContainsKey("FilePath"))
                                                    {
                                                        remTrack.MediaType = MediaType.Ringtone;
                                                        remTrack.FilePath = dis["FilePath"] != null ? dis["FilePath"].ToString() : string.Empty;
                                                        // FileIsExist records whether the ringtone path
                                                        // currently exists on the device file system. It is
                                                        // set only when the request supplies "FilePath".
                                                        if (!this.device.FileSystem.FileExists(remTrack.FilePath))
                                                        {
                                                            remTrack.FileIsExist = false;
                                                        }
                                                        else
                                                        {
                                                            remTrack.FileIsExist = true;
                                                        }
                                                    }
                                                    remTrack.IsVideo = false;
                                                    // Unlike the optional fields, "BookSize" is read
                                                    // without a ContainsKey check, so an entry without
                                                    // it throws KeyNotFoundException. A null value gives
                                                    // 0.
                                                    remTrack.BookSize = dis["BookSize"] != null ? long.Parse(dis["BookSize"].ToString()) : 0;
                                                    delTracks.Add(remTrack);
                                            }
                                        }
                                        break;
                                    // Books are matched by "PersistentID", which is parsed and
                                    // used as the DB ID. For a match with a nonzero ID, the device
                                    // track is removed and its thumbnail deleted. For an ID that
                                    // is unmatched or 0, a new Track is built from the entry, its
                                    // device path is worked out, and its thumbnail is deleted in
                                    // the same way.
                                    case CommonEnum.Nodes.Category_iBooks:
                                        if (dic.ContainsKey("DeleteTracks"))
                                        {
                                            object[] removelst = dic["DeleteTracks"] as object[];
                                            foreach (var item in removelst)
                                            {
                                                Dictionary<object, object> dis = item as Dictionary<object, object>;
                                                string filePath = string.Empty;
                                                // A missing "PersistentID" key throws. A null value
                                                // becomes an empty ID, and TryParse then gives pid =
                                                // 0.
                                                string persistentId = dis["PersistentID"] != null ? dis["PersistentID"].ToString() : string.Empty;
                                                Track remTrack = new Track() { PersistentID = persistentId };
                                                long pid = 0;
                                                long.TryParse(persistentId, out pid);
                                                remTrack.DBId = pid;
                                                Track srcTrack = device.Tracks.GetTrack(pid);
                                                // The pid != 0 test stops an entry without a usable
                                                // ID from matching whatever track GetTrack returns
                                                // for 0.
                                                if (srcTrack != null && pid != 0)
                                                {
                                                    delTracks.Add(srcTrack);
                                                    device.Tracks.Remove(srcTrack);
                                                    RemoveKPDFArtworkImage(srcTrack);
                                                    continue;
                                                }
                                             
                                                    if (dis.ContainsKey("Album"))
                                                    {
                                                        remTrack.Album = dis["Album"] != null ? dis["Album"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("Artist"))
                                                    {
                                                        remTrack.Artist = dis["Artist"] != null ? dis["Artist"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("Genre"))
                                                    {
                                                        remTrack.Genre = dis["Genre"] != null ? dis["Genre"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("Title"))
                                                    {
                                                        remTrack.Title = dis["Title"] != null ? dis["Title"].ToString() : string.Empty;
                                                    }

                                                    if (dis.ContainsKey("IsPurchaseFile"))
                                                    {
                                                        remTrack.IsPurchaseFile = dis["IsPurchaseFile"] != null ? bool.Parse(dis["IsPurchaseFile"].ToString()) : false;
                                                    }

                                                    // The client sends a Windows-style relative path,
                                                    // and it is rebuilt as a device path here. Without
                                                    // "FilePath", filePath stays empty, and the book is
                                                    // classed as a non-PDF book whose directory check
                                                    // runs on the empty string.
                                                    if (dis.ContainsKey("FilePath"))
                                                    {
                                                        bool isPurchaseFile = remTrack.IsPurchaseFile;
                                                        filePath = dis["FilePath"] != null ? dis["FilePath"].ToString() : string.Empty;
                                                        if (isPurchaseFile)
                                                        {
                                                            // Example: the purchased file
                                                            // "Books\Purchases\Title.pdf" becomes
                                                            // "/Books/Purchases/Title.pdf". Only the exact
                                                            // prefix with backslashes is stripped, so any other
                                                            // backslashes stay in the name.
                                                            filePath = "/Books/Purchases/" + filePath.Replace("Books\\Purchases\\", string.Empty);
                                                            remTrack.IsPurchaseFile = isPurchaseFile;
                                                        }
                                                        else
                                                        {
                                                            // Example: "Books\Title.epub" becomes
                                                            // "/Books/Title.epub".
                                                            filePath = "/Books/" + filePath.Replace("Books\\", string.Empty);
                                                        }
                                                    }
                                                    // The extension check ignores case. PDFs are single
                                                    // files and are checked with FileExists. Every other
                                                    // book path is checked with DirectoryExists.
                                                    if (filePath.ToLower().EndsWith(".pdf"))
                                                    {
                                                        remTrack.MediaType = MediaType.PDFBooks;
                                                        if (!this.device.FileSystem.FileExists(filePath))
                                                        {
                                                            remTrack.FileIsExist = false;
                                                        }
                                                        else
                                                        {
                                                            remTrack.FileIsExist = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        remTrack.MediaType = MediaType.Books;
                                                        if (!this.device.FileSystem.DirectoryExists(filePath))
                                                        {
                                                            remTrack.FileIsExist = false;
                                                        }
                                                        else
                                                        {
                                                            remTrack.FileIsExist = true;
                                                        }

                                                    }
                                                    remTrack.PersistentID = persistentId;
                                                    remTrack.FilePath = filePath;
                                                    remTrack.IsVideo = false;
                                                    remTrack.BookSize = dis["BookSize"] != null ? long.Parse(dis["BookSize"].ToString()) : 0;
                                                    delTracks.Add(remTrack);
                                                    // The thumbnail is deleted for unmatched books too,
                                                    // using the PersistentID string set above.
                                                    RemoveKPDFArtworkImage(remTrack);
                                            }
                                        }
                                        break;
                                }

                                // Runs the plain path import for every node that did not handle
                                // its own adds. Photos are excluded here because photo files are
                                // imported album by album in the "Photos" block.
                                switch (_nodes)
                                {
                                    case VelraLixClass.CommonEnum.Nodes.Category_Movies:
                                    case VelraLixClass.CommonEnum.Nodes.Category_iBooks:
                                    case VelraLixClass.CommonEnum.Nodes.Category_Audiobook:
                                    case CommonEnum.Nodes.Category_Photos:
                                        break;
                                    default:
                                        // _addPaths holds the playlist paths from the first pass
                                        // and, for these nodes, the AddTracks paths as well. An
                                        // empty array is still passed through when nothing was
                                        // requested.
                                        _import.PrepareImportTracks(_addPaths.ToArray());
                                        break;
                                }

                                // Hands the raw "PhotosAddPaths" array to the shared photo path
                                // helper, where the photo sync can read it. Nothing else in this
                                // method reads it.
                                if (dic.ContainsKey("PhotosAddPaths"))
                                {
                                    PhotoImageSyncPathHelper _pathhelper = PhotoImageSyncPathHelper.getInstence();
                                    object[] pathlst = dic["PhotosAddPaths"] as object[];
                                    _pathhelper.Paths = pathlst;
                                }

                                AirSync _progress=null;
                                // The presence of "Photos" decides which AirSync is built,
                                // whatever the node. In this mode the file imports and deletions
                                // collected above are not passed to AirSync.
                                if (dic.ContainsKey("Photos"))
                                {
                                    List<NewTrack> newTracks = new List<NewTrack>();
                                    PrepareImport _importphoto = PrepareImport.getInstence();
                                    PhotoOperateInfo info = PhotoOperateInfo.getInstence();
                                    // The shared PhotoOperateInfo is reset before the albums are
                                    // read, so earlier photo operations are not carried into this
                                    // sync.
                                    info.SyncPhotoList.Clear();
                                    info.ReleaseData();
                                    object[] lstAlbumkeyitems = dic["Photos"] as object[];
                                    foreach (var item in lstAlbumkeyitems)
                                    {
                                        Dictionary<object, object> albumInfo = item as Dictionary<object, object>;
                                        // AlbumKey, AlbumName and IsCreateAlbums are overwritten
                                        // on the shared info for every album, so after the loop
                                        // they hold the last album's values. Each AddRemovePhotos
                                        // call passes its own key explicitly.
                                        int key = int.Parse(albumInfo["AlbumKey"].ToString());
                                        info.AlbumKey = key;
                                        info.AlbumName = albumInfo["AlbumTitle"].ToString();
                                        // An AlbumKey of -1000 sets IsCreateAlbums to true.
                                        info.IsCreateAlbums = int.Parse(albumInfo["AlbumKey"].ToString()) == -1000 ? true : false;
                                        // When IsDelete is true, every photo key listed in the
                                        // album is queued for removal under that album's key, and
                                        // the IsAdd flags are not read.
                                        if (bool.Parse(albumInfo["IsDelete"].ToString()))
                                        {
                                            object[] lstpicitems = albumInfo["Photolist"] as object[];

                                            List<int> lstpicatts = new List<int>();
                                            foreach (var pitem in lstpicitems)
                                            {
                                                Dictionary<object, object> picinfo = pitem as Dictionary<object, object>;
                                                int picAttkey = int.Parse(picinfo["Key"].ToString());
                                                lstpicatts.Add(picAttkey);
                                            }
                                            info.AddRemovePhotos(lstpicatts, key);
                                        }
                                        else
                                        {
                                            object[] lstpicitems = albumInfo["Photolist"] as object[];
                                            // InitPrepareData runs again for each album that is
                                            // not deleted. This prepares the importer for photos
                                            // before that album's paths are converted.
                                            _importphoto.InitPrepareData(this.device, CommonEnum.Nodes.Category_Photos);
                                            List<string> addPhotoPaths = new List<string>();
                                            List<int> lstpicRemove = new List<int>();
                                            foreach (var pitem in lstpicitems)
                                            {
                                                Dictionary<object, object> picinfo = pitem as Dictionary<object, object>;
                                                string path = picinfo["FilePath"].ToString();
                                                int picAttkey = int.Parse(picinfo["Key"].ToString());
                                                // Each photo entry needs FilePath, Key and IsAdd.
                                                // IsAdd true queues the file for import, and false
                                                // queues the key for removal.
                                                if (bool.Parse(picinfo["IsAdd"].ToString()) == true)
                                                {
                                                    addPhotoPaths.Add(path);
                                                }
                                                else
                                                {
                                                    lstpicRemove.Add(picAttkey);

                                                }
                                            }
                                            _importphoto.PrepareImportTracks(addPhotoPaths.ToArray());
                                            // The album's prepared tracks are copied into
                                            // newTracks right after its import call, so the photos
                                            // of every album are collected before the next album's
                                            // InitPrepareData.
                                            newTracks.AddRange(_importphoto.PrepareTracks);
                                            if (lstpicRemove.Count > 0)
                                            {
                                                // Removals inside an album that is not being deleted
                                                // are registered with -999999 as the album key, not
                                                // the album's own key.
                                                info.AddRemovePhotos(lstpicRemove, -999999);
                                            }
                                        }
                                    }
                                    // Photo sync passes null for deletions, because photo removals
                                    // go through PhotoOperateInfo instead. The node name is always
                                    // "Category_Photos" here.
                                    _progress = new AirSync(this.device, null, newTracks, SyncCtrType.SyncCigUTF8, CommonEnum.Nodes.Category_Photos.ToString());
                                }
                                else
                                {
                                    // The normal media sync gets the collected deletions and the
                                    // importer's prepared tracks, labelled with the request's node
                                    // name.
                                    _progress = new AirSync(this.device, delTracks, _import.PrepareTracks, SyncCtrType.SyncCigUTF8, _nodes.ToString());
                                }
                                // Reports each track created on the device. The
                                // "FrackCreateCompleted" value must match what the client expects,
                                // so it is kept spelled as it is.
                                _progress.TrackCreateCompletedEvent += delegate(object track)
                                {
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "FrackCreateCompleted");
                                    // The object's type is chosen from _nodes, not from whether
                                    // "Photos" was present. With the photos node the object is
                                    // read as PhotoModel, and with any other node as Track.
                                    if (_nodes != CommonEnum.Nodes.Category_Photos)
                                    {
                                        sendmsg.Add("Title", (track as Track).Title);
                                    }
                                    else
                                    {
                                        sendmsg.Add("Title", (track as PhotoModel).AlbumTitle);
                                    }
                                    this.SendData(sendmsg);
                                };

                                // Passes the raw byte counts through as strings. The client works
                                // out any percentage itself.
                                _progress.ProgressValueEvent += delegate(long transVal, long totalsize)
                                {
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "FrackTransConnt");
                                    sendmsg.Add("transVal", transVal.ToString());
                                    sendmsg.Add("totalsize", totalsize.ToString());
                                    this.SendData(sendmsg);
                                };

                                // Reports a file error with its text resolved through
                                // GetMessageText and with state "off".
                                AbstractProgress.FileErrorMessageHandler fileerrmsghandler = delegate(string messID, object[] parms)
                               {
                                   string _msg = GetMessageText(messID, parms);
                                   Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                   sendmsg.Add("Command", "AllMedia");
                                   sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                   sendmsg.Add("msg", _msg);
                                   sendmsg.Add("state", "off");
                                   this.SendData(sendmsg);
                                   // A missing-file error is reported but does not release the
                                   // wait, so the sync keeps going past that file. Any other error
                                   // text signals syncDone, and ReadMessage then closes.
                                   if (_msg != "MSG_COM_File_Not_Exist")
                                   {

                                       syncDone.Set();
                                   }
                               };
                                _progress.FileErrorMessageEvent += fileerrmsghandler;
                                int _currCount = 0;
                                int _totalCount = 0;
                                // The total count includes the files AirSync transfers plus the
                                // conversions and apps counted by the importer.
                                _progress.TransferFileCountEvent += delegate(double transCount)
                                {
                                    // Example: 5 transferred files, 2 tracks to convert and 1 app
                                    // give _totalCount = 8. Both captured counters belong to this
                                    // request only.
                                    _totalCount = ((int)transCount) + _import.ConvertTracks.Count + _import.TransApps.Count;
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "TransferFileCount");
                                    sendmsg.Add("TransCount", _totalCount);
                                    this.SendData(sendmsg);
                                };
                                AbstractProgress.ProgressFileNameHandler fileNamehandler = delegate(string fileName)
                                {
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "ProgressFileName");
                                    sendmsg.Add("fileName", fileName);
                                    this.SendData(sendmsg);
                                };
                                _progress.ProgressFileNameEvent += fileNamehandler;
                                // Each call counts one more finished file and sends the running
                                // percentage as a string.
                                _progress.FileTotalProgressMessageEvent += delegate(string messID, object[] parms)
                                {
                                    _currCount++;
                                    // Worked through: with _totalCount 8, the third call gives 3 /
                                    // 8 * 100 = 37.5, and the cast truncates this to 37.
                                    uint percent = (uint)((double)_currCount / (double)_totalCount * 100);
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "FileTotalProgress");
                                    sendmsg.Add("num", percent.ToString());
                                    this.SendData(sendmsg);
                                };
                                // Marks the end of the transfer. It builds the Trackslist reply
                                // from AddTracks, which also holds the metadata-edited tracks, and
                                // clears the importer's prepared lists.
                                _progress.FileProgressCompleteEvent += delegate(string messID, object[] parms)
                                {
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    // GetTracksObj fills only the Trackslist key. Command, Udid
                                    // and state are added below, and only in the non-app case.
                                    GetTracksObj(sendmsg, _progress.AddTracks);
                                    _import.PrepareTracks.Clear();
                                    _import.PreparePlaylists.Clear();
                                    // When apps were part of the import, the wait is released
                                    // without sending the "ok" reply and its track list.
                                    if (_import.TransApps.Count > 0)
                                    {
                                        syncDone.Set();
                                        return;
                                    }
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "ok");
                                    this.SendData(sendmsg);
                                    syncDone.Set();
                                };
                                // Reports a SyncCig failure and always releases the wait.
                                _progress.SyncCigErrorMsgEvent += delegate(int errorCode)
                                {
                                    Dictionary<object, object> sendmsg = new Dictionary<object, object>();
                                    sendmsg.Add("Command", "AllMedia");
                                    sendmsg.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                                    sendmsg.Add("state", "SyncCigError");
                                    // Only codes -2 and -1 get a message text. Any other code
                                    // sends state "SyncCigError" with no "msg" key.
                                    if (errorCode == -2)
                                    {
                                        sendmsg.Add("msg", "Import failed, please make sure your network connection is working.");
                                    }
                                    else if (errorCode == -1)
                                    {
                                        sendmsg.Add("msg", "Import failed, please contact us for a solution.");
                                    }
                                    this.SendData(sendmsg);
                                    syncDone.Set();
                                };
                                // PrepareData runs before the second playlist pass, which then
                                // matches path entries against _progress.AddTracks as it stands
                                // after this call.
                                _progress.PrepareData();



                                // The second pass assigns tracks to playlists. A key that parses
                                // as a nonzero long selects an existing playlist. Otherwise, or
                                // when no playlist has that ID, a new playlist is created and
                                // named after the key string.
                                if (dic.ContainsKey("AddUpdatePlaylist"))
                                {
                                    foreach (KeyValuePair<object, object> item in listPlaylist)
                                    {
                                        // Example: the key "Road Trip" fails to parse, so a
                                        // playlist named "Road Trip" is created. The key "42" with
                                        // no playlist 42 creates a playlist named "42".
                                        long key = 0;
                                        long.TryParse(item.Key.ToString(), out key);
                                        Playlist playlist = null;
                                        if (key != 0)
                                        {
                                            playlist = device.Playlists.GetPlaylistById(key);
                                        }
                                        if (playlist == null)
                                        {
                                            playlist = device.Playlists.Add(item.Key.ToString());
                                        }
                                        if (playlist != null)
                                        {
                                            object[] idlst = item.Value as object[];
                                            if (idlst != null)
                                            {
                                                foreach (var t in idlst)
                                                {
                                                    long trackId = 0;
                                                    long.TryParse(t.ToString(), out trackId);
                                                    // Path entries are matched by exact string equality
                                                    // with SrcFilePath. Every matching AddTracks item is
                                                    // added, so the match depends on the first-pass path
                                                    // and SrcFilePath agreeing character for character.
                                                    if (trackId == 0)
                                                    {
                                                        for (int i = 0; i < _progress.AddTracks.Count; i++)
                                                        {
                                                            if (t.ToString() == _progress.AddTracks[i].SrcFilePath)
                                                            {
                                                                playlist.AddTrack(_progress.AddTracks[i]);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Numeric entries refer to tracks already on the
                                                        // device. IDs that are not found are skipped.
                                                        Track trans = device.Tracks.GetTrack(trackId);
                                                        if (trans != null)
                                                        {
                                                            playlist.AddTrack(trans);
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }


                                }
                                if (updatedTracks != null)
                                {
                                    _progress.AddTracks.AddRange(updatedTracks);
                                }
                                // Starts the transfer. The events wired above report back to the
                                // client while this thread waits.
                                _progress.NewstartProgress();
                                // Blocks the thread, while it still holds the lock, until the
                                // error, completion or SyncCig handler calls Set. Close then ends
                                // the session.
                                syncDone.WaitOne();
                                Close();
                            }
                        }
                    }
                }
                catch (SystemException ec)
                {
                    // Every SystemException from the steps above ends up here: parse errors,
                    // missing keys and null references. It is logged and sent to the client, and
                    // then the session closes. Device changes already made before the throw are
                    // not rolled back here.
                    VelraLixTools.SysLog.LogMessager.WriteDebug("ReadMessage" + ec.Message);
                    SendErr(ec.Message);
                    Close();
                }
            }
        }
        /// <summary>
        /// Converts a track size into a small dictionary for the reply, and returns null when there
        /// is no size.
        /// </summary>
        object ToIPodTrackSize(IPodTrackSize size)
        {
            if (size != null)
            {
                return new Dictionary<object, object>()
                {
                    {"ByteCount",size.ByteCount},
                    {"ReviseSize",size.ReviseSize},
                    {"TrackSizeMB",size.TrackSizeMB}
                };
            }
            return null;
        }
        /// <summary>
        /// Serialises tracks into a fresh "Trackslist" list on reply, replacing any earlier value.
        /// String fields are written only when they are non-empty, while numeric, date and flag
        /// fields are always written.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> reply, List<Track> sourceTracks)
        {
            try
            {
                // The list is created before the loop. If an exception stops the loop, the bare
                // catch below swallows it and reply keeps the entries added so far, or an empty
                // list when sourceTracks is null.
                reply["Trackslist"] = new List<object>();
                for (int i = 0; i < sourceTracks.Count; i++)
                {
                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    // Always true, whatever the track's own FileIsExist value.
                    dic.Add("FileIsExist", true);
                    if (!string.IsNullOrEmpty(sourceTracks[i].FilePath))
                    {
                        dic.Add("FilePath", sourceTracks[i].FilePath);
                    }
                    if (sourceTracks[i].FileSize != null)
                    {
                        dic.Add("IPodTrackSize", ToIPodTrackSize(sourceTracks[i].FileSize));
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Album))
                    {
                        dic.Add("Album", sourceTracks[i].Album);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].AlbumArtist))
                    {
                        dic.Add("AlbumArtist", sourceTracks[i].AlbumArtist);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Artist))
                    {
                        dic.Add("Artist", sourceTracks[i].Artist);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].SrcFilePath))
                    {
                        dic.Add("LocalPath", sourceTracks[i].SrcFilePath);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].PackageHash))
                    {
                        dic.Add("PackageHash", sourceTracks[i].PackageHash);
                    }
                    // The track's LocalPath takes precedence over SrcFilePath under the same
                    // "LocalPath" key. Example: SrcFilePath "C:\in\a.mp3" and LocalPath
                    // "C:\conv\a.m4a" give LocalPath "C:\conv\a.m4a" in the reply.
                    if (!string.IsNullOrEmpty(sourceTracks[i].LocalPath) && sourceTracks[i].LocalPath.Length > 0)
                    {
                        if (dic.ContainsKey("LocalPath"))
                        {
                            dic.Remove("LocalPath");
                        }
                        dic.Add("LocalPath", sourceTracks[i].LocalPath);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].ArtworkPath))
                    {
                        dic.Add("ArtworkPath", sourceTracks[i].ArtworkPath);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Comment))
                    {
                        dic.Add("Comment", sourceTracks[i].Comment);
                    }
                    dic.Add("AudioChannels", sourceTracks[i].AudioChannels);
                    dic.Add("Bitrate", sourceTracks[i].Bitrate);
                    dic.Add("BookmarkTime", sourceTracks[i].BookmarkTime);
                    dic.Add("BookSize", sourceTracks[i].BookSize);
                    if (!string.IsNullOrEmpty(sourceTracks[i].Composer))
                    {
                        dic.Add("Composer", sourceTracks[i].Composer);
                    }
                    // Date fields are sent through their DateTime property, not as the track's
                    // original objects.
                    dic.Add("DateAdded", sourceTracks[i].DateAdded.DateTime);
                    dic.Add("DateLastModified", sourceTracks[i].DateLastModified.DateTime);
                    dic.Add("DateLastPlayed", sourceTracks[i].DateLastPlayed.DateTime);
                    dic.Add("DBId", sourceTracks[i].DBId);
                    if (!string.IsNullOrEmpty(sourceTracks[i].DescriptionText))
                    {
                        dic.Add("DescriptionText", sourceTracks[i].DescriptionText);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].DeviceArtworkPath))
                    {
                        dic.Add("DeviceArtworkPath", sourceTracks[i].DeviceArtworkPath);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].FileType))
                    {
                        dic.Add("FileType", sourceTracks[i].FileType);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Genre))
                    {
                        dic.Add("Genre", sourceTracks[i].Genre);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].GUID))
                    {
                        dic.Add("GUID", sourceTracks[i].GUID);
                    }
                    dic.Add("IsDirty", sourceTracks[i].IsDirty);
                    dic.Add("MediaTypeName", sourceTracks[i].MediaType.ToString());
                    // SampleRate, PlayCount, Length and TotalDiscCount are sent as strings, while
                    // the other numeric fields are sent in their own types.
                    dic.Add("SampleRate", sourceTracks[i].SampleRate.ToString());

                    dic.Add("PlayCount", sourceTracks[i].PlayCount.ToString());
                    if (!string.IsNullOrEmpty(sourceTracks[i].Title))
                    {
                        dic.Add("Title", sourceTracks[i].Title);
                    }
                    if (sourceTracks[i].Length != null)
                    {
                        dic.Add("Length", sourceTracks[i].Length.ToString());
                    }
                    dic.Add("TotalDiscCount", sourceTracks[i].TotalDiscCount.ToString());
                    dic.Add("TrackNumber", sourceTracks[i].TrackNumber);
                    dic.Add("Year", sourceTracks[i].Year);
                    (reply["Trackslist"] as List<object>).Add(dic);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Resolves a message ID to display text. Known IDs come from msglist,
        /// "MSG_COM_Transfer_Result" with parameters becomes "MSG_Transfer_Success", and any
        /// unknown ID is returned unchanged. Parameters are applied with string.Format only when
        /// there is at least one.
        /// </summary>
        public string GetMessageText(string message, params object[] parms)
        {
            // Writes the incoming ID, not the resolved text, to the console.
            Console.WriteLine(message);
            // Fills the table on first use. Its four entries are the only IDs that get translated.
            if (msglist == null)
            {
                msglist = new Dictionary<string, string>();
                msglist.Add("ImportSync_id_1", "Preparing Sync, Please wait...");
                msglist.Add("ImportSync_id_20", "Preparing Transfer..");
                msglist.Add("ImportSync_id_2", "Device Preparing Data, Please wait...");
                msglist.Add("MSG_COM_Update_DataBase", "Updating database data, please wait…");
            }
            string text;
            // params normally gives an empty array. parms is null only when a caller explicitly
            // passes null, which the file error event can do, and then the else branch runs.
            if (parms != null && !string.IsNullOrEmpty(message))
            {
                if (message == "MSG_COM_Transfer_Result")
                {
                    text = "MSG_Transfer_Success";
                }
                else
                {
                    try
                    {
                        // An ID that is not in the table throws KeyNotFoundException, which is
                        // caught below so the ID itself becomes the text.
                        text = this.msglist[message];
                    }
                    catch
                    {
                        text = message;
                    }
                }
                if (string.IsNullOrEmpty(text))
                {
                    text = message;
                }
                // Example: "ImportSync_id_20" with one parameter formats "Preparing Transfer.."
                // and returns it unchanged, because the text has no placeholders. A text with a
                // placeholder but no matching parameter would throw FormatException to the caller.
                if (parms.Length > 0)
                {
                    text = string.Format(text, parms);
                }
            }
            else
            {
                // With null parms or an empty message, the text is the message itself, null
                // included. A non-empty message is still looked up in the table.
                text = message;
                if (!string.IsNullOrEmpty(text))
                {
                    try
                    {
                        text = this.msglist[message];
                    }
                    catch
                    {
                        text = message;
                    }
                }
            }
            return text;
        }
        /// <summary>
        /// Deletes a book's thumbnail from "/Books/Thumbnails/" if it exists. The file name comes
        /// from PersistentID or, when that is empty, from DBId. Nothing is deleted when no usable
        /// name can be formed.
        /// </summary>
        public void RemoveKPDFArtworkImage(Track bookTrack)
        {
            if (bookTrack == null)
            {
                return;
            }
            string imageFile = "/Books/Thumbnails/";
            // A non-empty PersistentID always wins over DBId, even if DBId is also set.
            if (bookTrack.PersistentID != null && bookTrack.PersistentID.Length > 0)
            {
                // An ID containing '/' or '\' would reach outside the Thumbnails folder, so such
                // IDs skip deletion entirely.
                if (bookTrack.PersistentID.IndexOfAny(new char[] { '/', '\\' }) >= 0)
                {
                    return;
                }
                // Example: PersistentID "98765" gives "/Books/Thumbnails/98765.png".
                imageFile += bookTrack.PersistentID + ".png";
            }
            else
            {
                // Falls back to the numeric ID, so DBId 314 gives "/Books/Thumbnails/314.png".
                // With both IDs empty or 0, the method returns without touching the device.
                if (bookTrack.DBId != 0)
                {
                    imageFile += bookTrack.DBId + ".png";
                }
                else
                {
                    return;
                }
            }
            // Checking first means a missing thumbnail is skipped quietly and DeleteFile is called
            // only for a file that exists.
            if (!device.FileSystem.FileExists(imageFile))
            {
                return;
            }
           device.FileSystem.DeleteFile(imageFile);
        }
    }



}

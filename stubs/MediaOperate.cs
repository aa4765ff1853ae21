// Stand-in for the maker's media procedures (VelraLixClass.Transfer.MediaOperate): playlist edits and track
// deletion carried out on the device folder's lists (Tracks.plist, Playlists.plist, Ringtones.plist) and files.
// A procedure runs on the caller's thread and ends with ProcedureCompeleteEvent or ProcedureErrorEvent; it never
// raises ProductLimitShowEvent, which belongs to the product's licence check.
using System;
using System.Collections.Generic;
using System.Linq;
using VelraLixClass.Parsers.iTunesDB;

namespace VelraLixClass.Transfer.MediaOperate
{
    public enum OperateEnum { AddTracks, RemoveTracks }

    public abstract class AbstractProcedure
    {
        public delegate void ProductLimitShowHandle(IPod pod, string shareDialogName);
        public delegate void ProcedureMessageHandler(string messID, object[] parms);
        public delegate void ProcedureCompeleteHandler(string messID, object[] parms);
        public delegate void ProcedureErrorHandler(string messID, object[] parms);

        public event ProductLimitShowHandle ProductLimitShowEvent;
        public event ProcedureMessageHandler ProcedureMessageEvent;
        public event ProcedureCompeleteHandler ProcedureCompeleteEvent;
        public event ProcedureErrorHandler ProcedureErrorEvent;

        protected readonly IPod Device;

        protected AbstractProcedure(IPod device) { Device = device; }

        /// <summary>Runs the procedure; an exception becomes ProcedureErrorEvent with its message.</summary>
        public void StartProcedure()
        {
            string error;
            object[] parms = null;
            try
            {
                ProcedureMessageHandler m = ProcedureMessageEvent;
                if (m != null) m("MSG_COM_Update_DataBase", null);
                string done = Run(out error, out parms);
                if (error == null)
                {
                    ProcedureCompeleteHandler c = ProcedureCompeleteEvent;
                    if (c != null) c(done, parms);
                    return;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                parms = null;
            }
            ProcedureErrorHandler e = ProcedureErrorEvent;
            if (e != null) e(error, parms);
        }

        /// <summary>Does the work; returns the completion message, or sets error (message with parms).</summary>
        protected abstract string Run(out string error, out object[] parms);

        internal static List<Playlist> LoadPlaylists(IPod device)
        {
            return DeviceStore.Load(device.FileSystem, IPod.PlaylistsFile).Select(d => new Playlist(d)).ToList();
        }

        internal static void SavePlaylists(IPod device, List<Playlist> playlists)
        {
            DeviceStore.Save(device.FileSystem, IPod.PlaylistsFile, playlists.Select(p => p.Fields).ToList());
            device.RefreshMusic();
        }
    }

    /// <summary>Creates, renames or deletes playlists, or adds tracks to or removes them from one.</summary>
    public class PlaylistOperate : AbstractProcedure
    {
        private enum Job { Create, Rename, Delete, Tracks }

        private readonly Job _job;
        private readonly string _name;
        private readonly long _id;
        private readonly List<long> _ids;
        private readonly List<Track> _tracks;
        private readonly OperateEnum _operate;

        /// <summary>Creates a user playlist with the name.</summary>
        public PlaylistOperate(IPod device, string name) : base(device) { _job = Job.Create; _name = name; }

        /// <summary>Renames the playlist.</summary>
        public PlaylistOperate(IPod device, long playlistId, string name) : base(device) { _job = Job.Rename; _id = playlistId; _name = name; }

        /// <summary>Deletes the playlists; with deleteTracks their tracks would go too, which this stand-in refuses.</summary>
        public PlaylistOperate(IPod device, List<long> playlistIds, bool deleteTracks) : base(device)
        {
            _job = Job.Delete;
            _ids = playlistIds;
            if (deleteTracks) throw new NotSupportedException("Deleting a playlist's tracks with it is not supported.");
        }

        public PlaylistOperate(IPod device, List<Track> tracks, long playlistId) : this(device, tracks, playlistId, OperateEnum.AddTracks) { }

        public PlaylistOperate(IPod device, List<Track> tracks, long playlistId, OperateEnum operate) : base(device)
        {
            _job = Job.Tracks;
            _tracks = tracks;
            _id = playlistId;
            _operate = operate;
        }

        protected override string Run(out string error, out object[] parms)
        {
            error = null;
            parms = null;
            List<Playlist> playlists = LoadPlaylists(Device);
            if (_job == Job.Create)
            {
                if (string.IsNullOrEmpty(_name)) { error = "The playlist name is empty."; return null; }
                Playlist p = new Playlist(new Dictionary<object, object>());
                p.Id = Device.NewId();
                p.Name = _name;
                p.Fields["IsUserDefinedPlaylist"] = true;
                p.TrackIds = new List<long>();
                playlists.Add(p);
                SavePlaylists(Device, playlists);
                parms = new object[] { _name, p.Id };
                return "Playlist {0} created with id {1}.";
            }
            if (_job == Job.Delete)
            {
                int n = playlists.RemoveAll(p => _ids.Contains(p.Id) && !p.IsMaster);
                if (n == 0) { error = "No playlist with the id {0}."; parms = new object[] { string.Join(",", _ids) }; return null; }
                SavePlaylists(Device, playlists);
                parms = new object[] { n };
                return "{0} playlist(s) deleted.";
            }
            Playlist target = playlists.Find(p => p.Id == _id);
            if (target == null) { error = "No playlist with the id {0}."; parms = new object[] { _id }; return null; }
            if (_job == Job.Rename)
            {
                if (string.IsNullOrEmpty(_name)) { error = "The playlist name is empty."; return null; }
                target.Name = _name;
                SavePlaylists(Device, playlists);
                parms = new object[] { _name };
                return "Playlist renamed to {0}.";
            }
            List<long> ids = target.TrackIds;
            int count = 0;
            foreach (Track t in _tracks)
            {
                if (_operate == OperateEnum.AddTracks && !ids.Contains(t.DBId)) { ids.Add(t.DBId); count++; }
                if (_operate == OperateEnum.RemoveTracks && ids.Remove(t.DBId)) count++;
            }
            target.TrackIds = ids;
            SavePlaylists(Device, playlists);
            parms = new object[] { count, target.Name };
            return _operate == OperateEnum.AddTracks ? "{0} track(s) added to {1}." : "{0} track(s) removed from {1}.";
        }
    }

    /// <summary>
    /// Deletes tracks: their files, their records in Tracks.plist, their ids in the playlists and, for ringtones,
    /// their entries in Ringtones.plist. Voice memos are deleted through RecordingFile before, so their placeholder
    /// tracks only count.
    /// </summary>
    public class DeleteTrack : AbstractProcedure
    {
        private readonly List<Track> _tracks;

        public DeleteTrack(IPod device, List<Track> tracks, string node) : base(device) { _tracks = tracks; }

        protected override string Run(out string error, out object[] parms)
        {
            error = null;
            HashSet<long> ids = new HashSet<long>(_tracks.Select(t => t.DBId));
            List<Track> all = Device.Tracks.BindingList;
            foreach (Track t in all.Where(t => ids.Contains(t.DBId)))
            {
                Device.DeleteMedia(t);
                if (t.MediaType == MediaType.Ringtone) MediaTrans.RingtoneList.Remove(Device, t);
            }
            all.RemoveAll(t => ids.Contains(t.DBId));
            Device.SaveTracks();
            List<Playlist> playlists = LoadPlaylists(Device);
            foreach (Playlist p in playlists) p.TrackIds = p.TrackIds.Where(id => !ids.Contains(id)).ToList();
            SavePlaylists(Device, playlists);
            parms = new object[] { _tracks.Count };
            return "{0} item(s) deleted.";
        }
    }
}

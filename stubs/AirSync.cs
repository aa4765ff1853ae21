// Stand-in for the maker's sync engine (VelraLixClass.Transfer.MediaTrans.AirSync): the device is a folder, so a
// "sync" works on its files at once. The constructor and members each service calls lie in partial files beside
// this one; this part holds the passcode check that IpodBaseInfoService uses.
using System;
using VelraLixClass.Transfer.MediaTrans.AbstractProgress;

namespace VelraLixClass.Transfer.MediaTrans
{
    public enum SyncCtrType { AIRSYNC_IMPORTFILE, AIRSYNC_UPDATEFILEINFO, AddOrUpdate, AddTrack, Cancel, ContrType_exchange, Sync, SyncCigUTF8, UpdateTrack }

    /// <summary>The categories as the sync engine names them (the same list as VelraLixClass.CommonEnum.Nodes).</summary>
    public static partial class CommonEnum
    {
        public enum Nodes { AllMedia, Applications, Audiobook, Bookmark, Calendar, Category_AllMedia, Category_Applications, Category_Audiobook, Category_Bookmark, Category_Calendar, Category_Contact, Category_FileSystem, Category_HomeVideo, Category_Movies, Category_Music, Category_MusicVideo, Category_Note, Category_Photos, Category_Playlist, Category_PodCasts, Category_Ringtone, Category_Storage, Category_TVShow, Category_VoiceMemos, Category_iBooks, Category_iTunesLib, Category_iTunesU, Contacts, FileSystem, HomeVideo, LibraryPhoto, Movies, Music, MusicVideo, Node_Contact, Note, Photos, Playlist, PodCasts, Ringtone, Storage, TVShow, VoiceMemos, device, iBooks, iTunesLib, iTunesU }
    }

    public partial class AirSync
    {
        private readonly IPod _ipod;
        private readonly SyncCtrType _type;

        /// <summary>Raised when the device asks for its passcode before a sync; the argument is the device.</summary>
        public event InputPassCodeMessageHandler InputPassCodeMessageEvent;

        /// <summary>Called when the device lets the sync through without a passcode.</summary>
        public Action YesPwd;

        public AirSync(IPod ipod, SyncCtrType type, CommonEnum.Nodes node, object tracks)
        {
            _ipod = ipod;
            _type = type;
            _items = tracks;
        }

        /// <summary>What the four-argument constructor was given to transfer (ContrType_exchange: the photos, stubs/Photos.cs).</summary>
        private readonly object _items;

        /// <summary>Starts the sync: a device whose identity file now says PasscodeLocked asks for its passcode.</summary>
        public override void startProgress()
        {
            bool locked = new DeviceInfo(((IPhoneConnector.IPhone)_ipod.FileSystem.GetProvider()).RootPath).PasscodeLocked;
            if (locked)
            {
                InputPassCodeMessageHandler h = InputPassCodeMessageEvent;
                if (h != null) h(_ipod);
            }
            else
            {
                if (YesPwd != null) YesPwd();
                Transfer();
            }
        }

        /// <summary>The transfer itself, in the partial file stubs/MediaTransfer.cs.</summary>
        partial void Transfer();
    }
}

namespace VelraLixClass.Transfer.MediaTrans.AbstractProgress
{
    public delegate void InputPassCodeMessageHandler(IPod ipod);
}

// Stand-in for the maker's libraries as the voice memo service names them: WinModelHelper.CommonEnum, the category
// list under the name VoiceMemosService uses.
namespace WinModelHelper
{
    /// <summary>Categories of the device's content (the same list as VelraLixClass.CommonEnum.Nodes).</summary>
    public static class CommonEnum
    {
        public enum Nodes { AllMedia, Applications, Audiobook, Bookmark, Calendar, Contacts, FileSystem, HomeVideo, Movies, Music, MusicVideo, Note, Photos, Playlist, PodCasts, Ringtone, Storage, TVShow, VoiceMemos, iBooks, iTunesLib, iTunesU }
    }
}

namespace VelraLixClass.Parsers.Recordings
{
    public partial class RecordingFile
    {
        /// <summary>Points the handle at the device whose Recordings/ it reads and changes.</summary>
        public void initDevice(IPod device) { _device = device; }
    }
}

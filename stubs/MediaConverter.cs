// Stand-in for the maker's media converter (VelraLixClass.Converter.ConvertTools.MediaConverter): no encoder is
// available, so it converts nothing: each queued file is copied UNCHANGED into the output folder, and an
// EncodePopupEvent says so for each file.
using System.Collections.Generic;
using System.IO;
using VelraLixClass.CommonEnum;

namespace VelraLixClass.CommonEnum
{
    public enum ErrorLevelEnum { Info, Warning, Error }
}

namespace VelraLixClass.Converter.ConvertTools
{
    public class MediaConverter
    {
        public delegate void EncodeProgressHandler(string FileName, long currItemDateTime, long currItemTotalDateTime, long currDateTime, long TotalDateTime, double singleProgressValue, double totalProgressValue);
        public delegate void EncodeProgressMessageHandler(string fileName);
        public delegate void EncodePopupHandler(string messID, ErrorLevelEnum errLevel, object[] parms);
        public delegate void AllEncodeFinishedHandler(string messID, object[] parms);

        public event EncodeProgressHandler EncodeProgressEvent;
        public event EncodeProgressMessageHandler EncodeProgressMessageEvent;
        public event EncodePopupHandler EncodePopupEvent;
        public event AllEncodeFinishedHandler AllEncodeFinishedEvent;

        private static readonly MediaConverter _instance = new MediaConverter();
        private readonly List<string> _queue = new List<string>();

        public List<string> OutputPathList = new List<string>();

        public static MediaConverter getInstence() { return _instance; }

        /// <summary>Files queued for conversion.</summary>
        public string[] ConvertDescrQueue { get { return _queue.ToArray(); } }

        /// <summary>Queues an existing file whose kind (video or audio) may be converted.</summary>
        public bool CreateConvertInfo(string path, bool supportVideoConvert, bool supportAudioConvert, bool supportVideo, bool supportAudio)
        {
            if (!File.Exists(path) || !(supportVideoConvert || supportAudioConvert)) return false;
            _queue.Add(path);
            return true;
        }

        /// <summary>Nothing to clean: this stand-in makes no thumbnails.</summary>
        public void CleanConvertThumbnail() { }

        /// <summary>Copies each queued file unchanged into the folder and reports it, then reports the end.</summary>
        public void ConvertMedia(string folder, bool isRingtone)
        {
            string[] queue = ConvertDescrQueue;
            for (int i = 0; i < queue.Length; i++)
            {
                string name = Path.GetFileName(queue[i]);
                if (EncodeProgressMessageEvent != null) EncodeProgressMessageEvent(name);
                string target = Path.Combine(folder, name);
                File.Copy(queue[i], target, true);
                OutputPathList.Add(target);
                if (EncodePopupEvent != null) EncodePopupEvent("{0} was copied unchanged: no converter is available.", ErrorLevelEnum.Warning, new object[] { name });
                if (EncodeProgressEvent != null) EncodeProgressEvent(name, 0, 0, 0, 0, 100, 100.0 * (i + 1) / queue.Length);
            }
            if (AllEncodeFinishedEvent != null) AllEncodeFinishedEvent("MSG_COM_Transfer_Completed", null);
        }

        public void ReInit()
        {
            _queue.Clear();
            OutputPathList = new List<string>();
        }
    }
}

// Stand-in for the maker's logging library (VelraLixTools.SysLog): appends lines to a log file beside the program.
using System;
using System.IO;

namespace VelraLixTools.SysLog
{
    public static class LogMessager
    {
        public enum LogMessageType { Debug, Info, Err, Error }

        private static readonly object Sync = new object();

        public static void WriteDebug(string msg) { Write(msg, LogMessageType.Debug); }

        public static void WriteInfo(string msg) { Write(msg, LogMessageType.Info); }

        public static void Write(string msg, LogMessageType type)
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MacIosService.log");
                lock (Sync)
                {
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, type, msg, Environment.NewLine));
                }
            }
            catch (IOException) { }
        }
    }
}

// Stand-in for the maker's tool library (VelraLixTools.Tool.CommonTools, VelraLixTools.Plist.PListReadWrite):
// the program's temp folder and plist file reading through plist-cil.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace VelraLixTools.Tool
{
    public static class CommonTools
    {
        /// <summary>The program's temp folder for a name (a device serial): TEMP/ProgramAppName/name, created.</summary>
        public static string GetProgramTempPath(string name)
        {
            string app = string.IsNullOrEmpty(RegisterInfo.SoftwareInfo.ProgramAppName) ? "MacIosService" : RegisterInfo.SoftwareInfo.ProgramAppName;
            string path = Path.Combine(Path.GetTempPath(), app, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace VelraLixTools.Plist
{
    public static class PListReadWrite
    {
        /// <summary>Reads a plist file (XML or binary): dicts become Dictionary&lt;string, object&gt;, arrays object[].</summary>
        public static object readPlist(string path)
        {
            return Convert(PropertyListParser.Parse(path));
        }

        private static object Convert(NSObject o)
        {
            if (o is NSDictionary) return ((NSDictionary)o).ToDictionary(e => e.Key, e => Convert(e.Value));
            if (o is NSArray) return ((NSArray)o).Select(Convert).ToArray();
            return IPhoneConnector.IPhoneConnectionListener.FromNS(o);
        }
    }
}

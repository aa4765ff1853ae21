// Stand-in for the maker's test helpers (TestDEMO): opening one installed app's container on the device.
// An app is installed when iTunes_Control/iTunes/Apps.plist holds a record (dict) with its AppKey; its
// container is the device folder Applications/<AppKey>/ (with Documents/ in it). While it is open, the
// device's file system paths (IPhone.RootPath) point into the container, on the thread that opened it.
using System.Collections.Generic;
using System.IO;
using IPhoneConnector;
using VelraLixClass;
using VelraLixClass.IPodDevice.FileSystems;

namespace TestDEMO
{
    public static class AppContainer
    {
        public const string AppsList = "/iTunes_Control/iTunes/Apps.plist";
        public const string ContainersFolder = "/Applications/";

        /// <summary>Opens the app's container; false when no installed app has this key.</summary>
        public static bool AppConnection(this IPhone phone, string appKey)
        {
            phone.CloseRoot();
            IPodFileSystem fs = new IPodFileSystem(phone);
            foreach (Dictionary<object, object> app in DeviceStore.Load(fs, AppsList))
            {
                object key;
                if (app.TryGetValue("AppKey", out key) && appKey != null && appKey == key as string)
                {
                    string container = fs.LocalPath(ContainersFolder + appKey);
                    Directory.CreateDirectory(Path.Combine(container, "Documents"));
                    phone.OpenRoot(container);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Points the file system back at the device folder.</summary>
        public static void CloseAppConnection(this IPhone phone)
        {
            phone.CloseRoot();
        }
    }
}

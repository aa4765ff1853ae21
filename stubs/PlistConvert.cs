// Stand-in for the maker's connector library (IPhoneConnector): plist framing helpers handed on to plist-cil,
// the failure events of the connection layer, and IPhone, the handle of one device folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;

namespace IPhoneConnector
{
    public static partial class IPhoneConnectionListener
    {
        public delegate void FailToConnectHandler(string udid, string errMsg);
        public delegate void OpenServiceFaildHandler();

        public static event FailToConnectHandler FailToConnect;
        public static event OpenServiceFaildHandler OpenServiceFaildEvent;

        internal static void RaiseFailToConnect(string udid, string errMsg)
        {
            FailToConnectHandler h = FailToConnect;
            if (h != null) h(udid, errMsg);
        }

        internal static void RaiseOpenServiceFaild()
        {
            OpenServiceFaildHandler h = OpenServiceFaildEvent;
            if (h != null) h();
        }

        public static string CreatePlistString(object o)
        {
            return ToNS(o).ToXmlPropertyList();
        }

        public static byte[] CreatePlistStringdata(object o)
        {
            return Encoding.UTF8.GetBytes(CreatePlistString(o));
        }

        /// <summary>Parses XML plist bytes; null when they are no property list.</summary>
        public static object ManagedPropertyListFromXMLData(byte[] data)
        {
            try
            {
                return FromNS(PropertyListParser.Parse(data));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static NSObject ToNS(object o)
        {
            if (o == null) return new NSString(string.Empty);
            if (o is NSObject) return (NSObject)o;
            if (o is string) return new NSString((string)o);
            if (o is bool) return new NSNumber((bool)o);
            if (o is Enum) return new NSNumber(Convert.ToInt64(o));
            if (o is byte[]) return new NSData((byte[])o);
            if (o is DateTime) return new NSDate((DateTime)o);
            if (o is float || o is double || o is decimal) return new NSNumber(Convert.ToDouble(o));
            if (o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint || o is long || o is ulong)
                return new NSNumber(Convert.ToInt64(o));
            if (o is IDictionary)
            {
                NSDictionary dic = new NSDictionary();
                foreach (DictionaryEntry e in (IDictionary)o) dic.Add(e.Key.ToString(), ToNS(e.Value));
                return dic;
            }
            if (o is IEnumerable)
            {
                List<NSObject> items = new List<NSObject>();
                foreach (object item in (IEnumerable)o) items.Add(ToNS(item));
                return new NSArray(items.ToArray());
            }
            return new NSString(o.ToString());
        }

        public static object FromNS(NSObject o)
        {
            if (o is NSDictionary)
            {
                Dictionary<object, object> dic = new Dictionary<object, object>();
                foreach (KeyValuePair<string, NSObject> e in (NSDictionary)o) dic[e.Key] = FromNS(e.Value);
                return dic;
            }
            if (o is NSArray) return ((NSArray)o).Select(FromNS).ToArray();
            if (o is NSString) return ((NSString)o).Content;
            if (o is NSData) return ((NSData)o).Bytes;
            if (o is NSDate) return ((NSDate)o).Date;
            if (o is NSNumber)
            {
                NSNumber n = (NSNumber)o;
                if (n.isBoolean()) return n.ToBool();
                if (n.isInteger())
                {
                    long l = n.ToLong();
                    if (l >= int.MinValue && l <= int.MaxValue) return (int)l;
                    return l;
                }
                return n.ToDouble();
            }
            return o == null ? null : o.ToString();
        }
    }

    /// <summary>The connection to one device; here the device is a folder.</summary>
    public partial class IPhone
    {
        public string DeviceId { get; private set; }

        private string _rootPath;

        /// <summary>The device folder, root of the phone's file system; on a thread that has an app's container
        /// open (TestDEMO.AppContainer), that container.</summary>
        public string RootPath { get { return OpenedRoot ?? _rootPath; } private set { _rootPath = value; } }

        public IPhone(string deviceId, string rootPath)
        {
            DeviceId = deviceId;
            RootPath = rootPath;
        }
    }
}

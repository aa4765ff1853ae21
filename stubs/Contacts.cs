// Stand-in for the maker's contact library (VelraLixClass.Parsers.Information...): the device's contacts and
// groups are one XML property list, AddressBook/Contacts.plist (an array of dicts: contacts with RecordEntityName
// com.apple.contacts.Contact, groups with com.apple.contacts.Group), and a contact's photo is the file its Image
// names (AddressBook/Images/<Key>.<ext>). A contact record holds the fields the client sees (FirstName, Key,
// RowID, ..., and the lists PhoneNumberList, EmailAddressList, IMList, RelatedNameList, UrlList, AddressLit,
// DateList of dicts); a group holds GroupId, GroupName and members (contact Keys). New contacts and groups get the
// next free RowID / GroupId; an edit replaces the contact's lists and keeps the fields it doesn't give.
// iCloud contacts are on when device.plist says iCloudContacts true. The contact sync (AirSync Node_Contact)
// takes contacts and groups from a property list file of the same shape: Sync names the file, AddOrUpdate
// adds its records or replaces the device's records with the same Key / GroupId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VelraLixClass.Parsers.Information;
using VelraLixClass.Parsers.Information.Interface;
using VelraLixClass.Parsers.Information.Service;
using Category = VelraLixClass.Transfer.MediaTrans.CommonEnum.ContactInfoCategoryEnum;

namespace VelraLixClass.Parsers.Information
{
    /// <summary>One contact.</summary>
    public class ContactEntity
    {
        public DateTime? Birthday;
        public string CompanyName, Department, DisplayAsCompany, FirstName, FirstNameYomi, JobTitle, Key, LastName,
            LastNameYomi, MiddleName, Nickname, Notes, RecordEntityName, Suffix, Title;
        /// <summary>The photo's bytes (read from the device).</summary>
        public byte[] Image;
        /// <summary>A local picture to store as the photo; the client's own id of the contact.</summary>
        public string ImagePath, CID;
        public int RowID;
        public List<ContactKeyValueEntity> EmailAddressList, PhoneNumberList, RelatedNameList, UrlList;
        public List<ContactIMEntity> IMList;
        public List<ContactAddressEntity> AddressLit;
        public List<ContactDateEntity> DateList;
    }

    /// <summary>The fields every contact detail has.</summary>
    public abstract class ContactDetailEntity
    {
        public Category ContactCategory;
        public string ContactKey, Key, Label, Type, RecordEntityName;
    }

    public class ContactKeyValueEntity : ContactDetailEntity
    {
        public string Value;
        public ContactKeyValueEntity(string recordEntityName) { RecordEntityName = recordEntityName; }
    }

    public class ContactIMEntity : ContactDetailEntity { public string Service, UID, User; }

    public class ContactDateEntity : ContactDetailEntity { public DateTime? Value; }

    public class ContactAddressEntity : ContactDetailEntity { public string City, Country, CountryCode, PostalCode, State, Street, UID; }

    /// <summary>One group; members holds a List&lt;object&gt; of contact Keys.</summary>
    public class GroupInfo
    {
        public string GroupId, GroupName;
        public object members = new List<object>();

        /// <summary>A group written into a reply as it stands (not as a dict) appears as its id.</summary>
        public override string ToString() { return GroupId ?? string.Empty; }
    }
}

namespace VelraLixClass.Transfer.MediaTrans
{
    public static partial class CommonEnum
    {
        /// <summary>Kinds of contact detail; 0 is no kind.</summary>
        public enum ContactInfoCategoryEnum { FT_PhoneNum = 1, FT_Mail, FT_URL, FT_IM, FT_RelatedName, FT_ADDRESS, FT_Date, FT_Invaild }
    }

    public partial class AirSync
    {
        /// <summary>The file a contact Sync named, per device folder, until the AddOrUpdate that applies it.</summary>
        private static readonly Dictionary<string, string> PendingContactFiles = new Dictionary<string, string>();
        private readonly bool _contacts;
        private readonly string _sourcePath;

        /// <summary>Raised when a contact AddOrUpdate has been applied.</summary>
        public event AbstractProgress.SyncFinishedHandler SyncFinishedEvent;

        /// <summary>A Sync of the node from the file at sourcePath.</summary>
        public AirSync(IPod ipod, SyncCtrType type, CommonEnum.Nodes node, object tracks, string sourcePath) : this(ipod, type, node, tracks)
        {
            _contacts = node == CommonEnum.Nodes.Node_Contact || node == CommonEnum.Nodes.Contacts;
            _sourcePath = sourcePath;
        }

        /// <summary>An AddOrUpdate of the node: applies what the last Sync named.</summary>
        public AirSync(IPod ipod, SyncCtrType type, CommonEnum.Nodes node) : this(ipod, type, node, null, null) { }

        private void SyncContacts()
        {
            string root = _ipod.FileSystem.LocalPath("/");
            if (_type == SyncCtrType.Sync)
            {
                lock (PendingContactFiles) PendingContactFiles[root] = _sourcePath;
                OnComplete();
                return;
            }
            string file;
            lock (PendingContactFiles)
            {
                PendingContactFiles.TryGetValue(root, out file);
                PendingContactFiles.Remove(root);
            }
            object[] records = null;
            try
            {
                if (file != null && File.Exists(file))
                    records = IPhoneConnector.IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(file)) as object[];
            }
            catch (IOException) { }
            if (records == null)
            {
                OnError("The file {0} can't be read.", file);
                return;
            }
            Service_Contact sc = new Service_Contact { devicePod = _ipod };
            List<Dictionary<object, object>> all = sc.Load();
            foreach (Dictionary<object, object> r in records.OfType<Dictionary<object, object>>())
            {
                if (Service_Contact.IsGroup(r))
                {
                    GroupInfo g = Service_Contact.ToGroup(r);
                    if (all.Any(x => Service_Contact.IsGroup(x) && Service_Contact.Str(x, "GroupId") == g.GroupId)) sc.UpdateGroup(new List<GroupInfo> { g });
                    else sc.InsertGroup(new List<GroupInfo> { g });
                }
                else
                {
                    ContactEntity c = Service_Contact.ToContact(r, null);
                    if (c.Key != null && all.Any(x => !Service_Contact.IsGroup(x) && Service_Contact.Str(x, "Key") == c.Key)) sc.ModifyContacts(new List<ContactEntity> { c });
                    else sc.InsertContacts(new List<ContactEntity> { c });
                }
            }
            AbstractProgress.SyncFinishedHandler h = SyncFinishedEvent;
            if (h != null) h(_ipod);
        }
    }
}

namespace VelraLixClass.Transfer.MediaTrans.AbstractProgress
{
    public delegate void SyncFinishedHandler(IPod ipod);
}

namespace IPhoneConnector
{
    public partial class IPhone
    {
        /// <summary>Whether the device's home screen is to restart when the connection closes (nothing to restart here).</summary>
        public bool RestartSpringBoard { get; private set; }

        public void InitRestartDeviceSpringBoard(bool restart) { RestartSpringBoard = restart; }

        public void CloseRestartDeviceconnect() { RestartSpringBoard = false; }
    }
}

namespace VelraLixClass.Parsers.Information.Interface
{
    public interface IContactBase
    {
        List<ContactEntity> QueryContacts();
    }

    public interface IServiceContact : IContactBase
    {
        IPod devicePod { get; set; }
        /// <summary>The groups, filled by QueryContacts.</summary>
        List<GroupInfo> GroupList { get; }
        bool CheckIsIcloudOpen();
        object getContactObject();
        List<ContactEntity> InsertContacts(List<ContactEntity> contacts);
        bool ModifyContacts(List<ContactEntity> contacts);
        bool DeleteContacts(List<ContactEntity> contacts);
        List<GroupInfo> InsertGroup(List<GroupInfo> groups);
        bool UpdateGroup(List<GroupInfo> groups);
        bool DeleteGroup(List<GroupInfo> groups);
    }
}

namespace VelraLixClass.Parsers.Information.Factory
{
    /// <summary>Makes the information services; the other services lie in partial files beside this one.</summary>
    public static partial class InformationFactory
    {
        public static IServiceContact CreateServiceContact() { return new Service_Contact(); }
    }
}

namespace VelraLixClass.Parsers.Information.Service
{
    /// <summary>Contacts and groups over AddressBook/Contacts.plist.</summary>
    public class Service_Contact : IServiceContact
    {
        public const string File = "/AddressBook/Contacts.plist", Images = "/AddressBook/Images/";
        public const string ContactEntityName = "com.apple.contacts.Contact", GroupEntityName = "com.apple.contacts.Group";

        public delegate void AddContactHandler(string msg);
        /// <summary>Raised before each contact InsertContacts adds: "n/total name".</summary>
        public event AddContactHandler AddContactEvent;

        public IPod devicePod { get; set; }
        public List<GroupInfo> GroupList { get; private set; }

        private static readonly string[] Texts = typeof(ContactEntity).GetFields()
            .Where(f => f.FieldType == typeof(string) && f.Name != "ImagePath" && f.Name != "CID").Select(f => f.Name).ToArray();

        /// <summary>List key, detail type, record entity name and category of each list of a contact.</summary>
        private static readonly object[][] Lists =
        {
            new object[] { "PhoneNumberList", typeof(ContactKeyValueEntity), "com.apple.contacts.Phone Number", Category.FT_PhoneNum },
            new object[] { "EmailAddressList", typeof(ContactKeyValueEntity), "com.apple.contacts.Email Address", Category.FT_Mail },
            new object[] { "UrlList", typeof(ContactKeyValueEntity), "com.apple.contacts.URL", Category.FT_URL },
            new object[] { "RelatedNameList", typeof(ContactKeyValueEntity), "com.apple.contacts.Related Name", Category.FT_RelatedName },
            new object[] { "IMList", typeof(ContactIMEntity), "com.apple.contacts.IM", Category.FT_IM },
            new object[] { "AddressLit", typeof(ContactAddressEntity), "com.apple.contacts.Street Address", Category.FT_ADDRESS },
            new object[] { "DateList", typeof(ContactDateEntity), "com.apple.contacts.Date", Category.FT_Date },
        };

        public object getContactObject() { return this; }

        public bool CheckIsIcloudOpen()
        {
            return devicePod.DeviceInfo.Get("iCloudContacts", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        internal List<Dictionary<object, object>> Load() { return DeviceStore.Load(devicePod.FileSystem, File); }

        private void Save(List<Dictionary<object, object>> records) { DeviceStore.Save(devicePod.FileSystem, File, records); }

        internal static string Str(Dictionary<object, object> r, string key)
        {
            object o;
            return r.TryGetValue(key, out o) && o != null ? o.ToString() : null;
        }

        internal static bool IsGroup(Dictionary<object, object> r) { return Str(r, "RecordEntityName") == GroupEntityName; }

        public List<ContactEntity> QueryContacts()
        {
            List<Dictionary<object, object>> all = Load();
            GroupList = all.Where(IsGroup).Select(ToGroup).ToList();
            return all.Where(r => !IsGroup(r)).Select(r => ToContact(r, devicePod)).ToList();
        }

        public List<ContactEntity> InsertContacts(List<ContactEntity> contacts)
        {
            if (contacts == null) return null;
            List<Dictionary<object, object>> all = Load();
            int row = all.Where(r => !IsGroup(r)).Select(r => r.ContainsKey("RowID") ? Convert.ToInt32(r["RowID"]) : 0).DefaultIfEmpty(0).Max();
            for (int i = 0; i < contacts.Count; i++)
            {
                ContactEntity c = contacts[i];
                AddContactHandler h = AddContactEvent;
                if (h != null) h(string.Format("{0}/{1} {2}", i + 1, contacts.Count, string.Join(" ", new[] { c.FirstName, c.LastName }.Where(s => !string.IsNullOrEmpty(s)))));
                c.RowID = ++row;
                c.Key = c.RowID.ToString();
                c.RecordEntityName = ContactEntityName;
                Dictionary<object, object> r = new Dictionary<object, object>();
                Write(c, r);
                all.Add(r);
            }
            Save(all);
            return contacts;
        }

        public bool ModifyContacts(List<ContactEntity> contacts)
        {
            if (contacts == null) return false;
            List<Dictionary<object, object>> all = Load();
            bool found = true;
            foreach (ContactEntity c in contacts)
            {
                Dictionary<object, object> r = all.FirstOrDefault(x => !IsGroup(x) && c.Key != null && Str(x, "Key") == c.Key);
                if (r == null) { found = false; continue; }
                c.RowID = r.ContainsKey("RowID") ? Convert.ToInt32(r["RowID"]) : 0;
                Write(c, r);
            }
            Save(all);
            return found;
        }

        public bool DeleteContacts(List<ContactEntity> contacts)
        {
            if (contacts == null) return false;
            List<Dictionary<object, object>> all = Load();
            HashSet<string> keys = new HashSet<string>(contacts.Where(c => c.Key != null).Select(c => c.Key));
            foreach (Dictionary<object, object> r in all.Where(r => !IsGroup(r) && keys.Contains(Str(r, "Key"))).ToList())
            {
                string image = Str(r, "Image");
                if (image != null && devicePod.FileSystem.FileExists(image)) devicePod.FileSystem.DeleteFile(image);
                all.Remove(r);
            }
            foreach (Dictionary<object, object> g in all.Where(IsGroup))
                g["members"] = Members(g).Where(m => !keys.Contains(m.ToString())).ToArray();
            Save(all);
            return keys.Count > 0;
        }

        public List<GroupInfo> InsertGroup(List<GroupInfo> groups)
        {
            List<Dictionary<object, object>> all = Load();
            int id = all.Where(IsGroup).Select(g => { int n; return int.TryParse(Str(g, "GroupId"), out n) ? n : 0; }).DefaultIfEmpty(0).Max();
            foreach (GroupInfo g in groups)
            {
                g.GroupId = (++id).ToString();
                Dictionary<object, object> r = new Dictionary<object, object> { { "RecordEntityName", GroupEntityName } };
                WriteGroup(g, r, all);
                all.Add(r);
            }
            Save(all);
            return groups;
        }

        public bool UpdateGroup(List<GroupInfo> groups)
        {
            List<Dictionary<object, object>> all = Load();
            bool found = true;
            foreach (GroupInfo g in groups)
            {
                Dictionary<object, object> r = all.FirstOrDefault(x => IsGroup(x) && g.GroupId != null && Str(x, "GroupId") == g.GroupId);
                if (r == null) { found = false; continue; }
                WriteGroup(g, r, all);
            }
            Save(all);
            return found;
        }

        public bool DeleteGroup(List<GroupInfo> groups)
        {
            List<Dictionary<object, object>> all = Load();
            HashSet<string> ids = new HashSet<string>(groups.Where(g => g.GroupId != null).Select(g => g.GroupId));
            int removed = all.RemoveAll(r => IsGroup(r) && ids.Contains(Str(r, "GroupId")));
            Save(all);
            return removed > 0;
        }

        /// <summary>Name (when given) and members (the Keys of contacts the device has) of a group.</summary>
        private static void WriteGroup(GroupInfo g, Dictionary<object, object> r, List<Dictionary<object, object>> all)
        {
            r["GroupId"] = g.GroupId;
            if (g.GroupName != null) r["GroupName"] = g.GroupName;
            HashSet<string> keys = new HashSet<string>(all.Where(x => !IsGroup(x)).Select(x => Str(x, "Key")).Where(k => k != null));
            r["members"] = ((List<object>)g.members).Select(m => m.ToString()).Where(keys.Contains).Distinct().ToArray();
        }

        private static IEnumerable<object> Members(Dictionary<object, object> g)
        {
            object o;
            return g.TryGetValue("members", out o) && o is object[] ? (object[])o : new object[0];
        }

        internal static GroupInfo ToGroup(Dictionary<object, object> r)
        {
            GroupInfo g = new GroupInfo { GroupId = Str(r, "GroupId"), GroupName = Str(r, "GroupName") };
            ((List<object>)g.members).AddRange(Members(r));
            return g;
        }

        /// <summary>A contact record as an entity; with a device, its photo's bytes are read.</summary>
        internal static ContactEntity ToContact(Dictionary<object, object> r, IPod device)
        {
            ContactEntity c = new ContactEntity();
            foreach (string name in Texts) typeof(ContactEntity).GetField(name).SetValue(c, Str(r, name));
            object o;
            if (r.TryGetValue("Birthday", out o) && o is DateTime) c.Birthday = (DateTime)o;
            c.RowID = r.ContainsKey("RowID") ? Convert.ToInt32(r["RowID"]) : 0;
            string image = Str(r, "Image");
            if (device != null && image != null && device.FileSystem.FileExists(image))
                c.Image = System.IO.File.ReadAllBytes(device.FileSystem.LocalPath(image));
            else if (device == null) c.ImagePath = image;
            foreach (object[] list in Lists)
            {
                System.Collections.IList details = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType((Type)list[1]));
                object[] items = r.TryGetValue((string)list[0], out o) ? o as object[] : null;
                foreach (Dictionary<object, object> d in (items ?? new object[0]).OfType<Dictionary<object, object>>())
                {
                    ContactDetailEntity e = (Type)list[1] == typeof(ContactKeyValueEntity)
                        ? new ContactKeyValueEntity((string)list[2]) : (ContactDetailEntity)Activator.CreateInstance((Type)list[1]);
                    e.RecordEntityName = (string)list[2];
                    e.ContactCategory = (Category)list[3];
                    foreach (FieldInfo f in e.GetType().GetFields())
                    {
                        if (f.FieldType == typeof(string) && f.Name != "RecordEntityName") f.SetValue(e, Str(d, f.Name));
                        else if (f.FieldType == typeof(DateTime?) && d.TryGetValue(f.Name, out o) && o is DateTime) f.SetValue(e, (DateTime?)(DateTime)o);
                    }
                    details.Add(e);
                }
                typeof(ContactEntity).GetField((string)list[0]).SetValue(c, details);
            }
            return c;
        }

        /// <summary>Writes an entity into its record: the texts it gives, its lists (replaced), its photo when ImagePath is a local file.</summary>
        private void Write(ContactEntity c, Dictionary<object, object> r)
        {
            foreach (string name in Texts)
            {
                string v = (string)typeof(ContactEntity).GetField(name).GetValue(c);
                if (v != null) r[name] = v;
            }
            r["RecordEntityName"] = ContactEntityName;
            r["RowID"] = c.RowID;
            if (c.Birthday.HasValue) r["Birthday"] = c.Birthday.Value;
            if (!string.IsNullOrEmpty(c.ImagePath) && System.IO.File.Exists(c.ImagePath))
            {
                string old = Str(r, "Image");
                if (old != null && devicePod.FileSystem.FileExists(old)) devicePod.FileSystem.DeleteFile(old);
                string image = Images + c.Key + Path.GetExtension(c.ImagePath).ToLowerInvariant();
                devicePod.FileSystem.CopyFileToDevice(c.ImagePath, image);
                r["Image"] = image;
            }
            foreach (object[] list in Lists)
            {
                System.Collections.IList details = (System.Collections.IList)typeof(ContactEntity).GetField((string)list[0]).GetValue(c);
                List<object> items = new List<object>();
                int n = 0;
                foreach (ContactDetailEntity e in details ?? new List<object>())
                {
                    e.ContactKey = c.Key;
                    e.Key = c.Key + "." + list[0] + "." + n++;
                    e.RecordEntityName = (string)list[2];
                    e.ContactCategory = (Category)list[3];
                    Dictionary<object, object> d = new Dictionary<object, object>();
                    foreach (FieldInfo f in e.GetType().GetFields())
                    {
                        object v = f.GetValue(e);
                        if (v != null && f.Name != "RecordEntityName" && f.Name != "ContactCategory") d[f.Name] = v;
                    }
                    items.Add(d);
                }
                r[(string)list[0]] = items.ToArray();
            }
        }
    }
}

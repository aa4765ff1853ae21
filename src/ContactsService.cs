/*
 * Answers one request per ReadMessage call from a desktop manager about the contacts on a connected
 * iPhone. The request is a dictionary whose Command entry selects one task: listing contacts and
 * groups; adding, updating or deleting groups; adding, editing or deleting contacts; or a two-step
 * sync from a file. ConversionObj, ConversionGroupObj and the To* readers turn incoming contact and
 * group dictionaries into ContactEntity and GroupInfo objects, which are handed to an
 * IServiceContact from InformationFactory bound to device. Results go back through
 * ConversionContactsObj and the Add* helpers as nested dictionaries that hold only non-empty
 * fields. Final replies carry Command, the device's SerialNumberForHashing as Udid and a state,
 * and Close follows only when SendData returns true.
 */
using VelraLixClass;
using VelraLixClass.Common;
using VelraLixClass.Parsers.Information;
using VelraLixClass.Parsers.Information.Factory;
using VelraLixClass.Parsers.Information.Interface;
using VelraLixClass.Parsers.Information.Service;
using VelraLixClass.Track;
using VelraLixClass.Transfer;
using VelraLixClass.Transfer.MediaTrans;
using VelraLixTools;
using VelraLixTools.SysLog;
using IPhoneConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MacIosService
{
    /// <summary>
    /// Handles every contact command inside ReadMessage; the other members only convert between
    /// request or reply dictionaries and the contact entity types, and keep no state of their own
    /// between calls.
    /// </summary>
    public class ContactsService : ServiceBase
    {
        public ContactsService()
            : base()
        {

        }
        /// <summary>
        /// 响应命令
        /// </summary>
        public override void ReadMessage()
        {
            // Locking the instance makes a second ReadMessage call on the same service wait until
            // this one is finished, and that includes the whole blocking wait of a SyncSms run.
            lock (this)
            {
                try
                {
                    // The as cast turns anything that is not a dictionary into null, so such a
                    // request gets the same error reply and Close as a request that is empty.
                    Dictionary<object, object> Request = Receive() as Dictionary<object, object>;//read
                    if (Request != null)//0
                    {
                        // When HasCommand returns false nothing is sent and Close is not called,
                        // and the same holds for a Command value that matches none of the branches
                        // below.
                        if (this.HasCommand(Request))//1
                        {
                            string vCmd = Request["Command"].ToString();//2
                            // Commands are matched by exact, case-sensitive string comparison, so
                            // getcontactslist would match no branch and get no reply.
                            if ("GetContactsList" == vCmd)//cmd1
                            {
                                #region cmd1 获取联系人列表

                                // A new contact service object is created for this request and
                                // bound to device before any call on it; when the factory returns
                                // null, no reply is sent and the connection is left open.
                                IServiceContact vContact = InformationFactory.CreateServiceContact();//Main Service Interface to read Contact
                                if (vContact != null)//3
                                {
                                    // ImgPath is read before any device work, so a request without
                                    // it raises KeyNotFoundException, which the catch below logs
                                    // and sends back as an error before closing.
                                    string vImgPath = Request["ImgPath"].ToString();
                                    vContact.devicePod = device;//connect IPod
                                    Dictionary<object, object> sendObj = new Dictionary<object, object>();
                                    sendObj.Add("Command", "GetContactsList");
                                    sendObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    // With iCloud contacts turned on, the reply carries state
                                    // cloudOpen and has neither Contactslist nor GroupList;
                                    // otherwise Contactslist is always present, and it stays empty
                                    // when QueryContacts returns null.
                                    if (!vContact.CheckIsIcloudOpen())
                                    {
                                        sendObj["Contactslist"] = new List<object>();
                                        // QueryContacts is reached through the IContactBase view
                                        // of the same object, and vContact.GroupList is read only
                                        // after this call has returned.
                                        List<ContactEntity> AllContacts = (vContact as IContactBase).QueryContacts();

                                        if (AllContacts != null)//5
                                        {
                                            for (int i = 0; i < AllContacts.Count; i++)
                                            {
                                                Dictionary<object, object> objs = new Dictionary<object, object>();
                                                #region 联系人基本属性
                                                // Each contact becomes a dictionary that holds only
                                                // fields with a value: empty or null strings and a
                                                // missing Birthday are left out, while RowID is
                                                // always present, even when it is 0.
                                                if (AllContacts[i].Birthday.HasValue)
                                                    objs.Add("Birthday", AllContacts[i].Birthday.Value);
                                                if (!string.IsNullOrEmpty(AllContacts[i].CompanyName))
                                                    objs.Add("CompanyName", AllContacts[i].CompanyName);
                                                if (!string.IsNullOrEmpty(AllContacts[i].Department))
                                                    objs.Add("Department", AllContacts[i].Department);
                                                if (!string.IsNullOrEmpty(AllContacts[i].DisplayAsCompany))
                                                    objs.Add("DisplayAsCompany", AllContacts[i].DisplayAsCompany);
                                                if (!string.IsNullOrEmpty(AllContacts[i].FirstName))
                                                    objs.Add("FirstName", AllContacts[i].FirstName);
                                                if (!string.IsNullOrEmpty(AllContacts[i].FirstNameYomi))
                                                    objs.Add("FirstNameYomi", AllContacts[i].FirstNameYomi);

                                                // A photo is written only when its target path
                                                // resolves inside ImgPath; a Key such as ../x would
                                                // resolve one level above the folder, so that
                                                // contact is sent without an Image entry and no file
                                                // is written.
                                                if (AllContacts[i].Image != null && IsInsideFolder(vImgPath, vImgPath + "/" + AllContacts[i].Key + ".png"))
                                                {
                                                    // The file is named after the contact Key with a png
                                                    // extension; FileMode.Create replaces an existing
                                                    // file of the same name, so listing twice into the
                                                    // same folder overwrites the earlier photos.
                                                    string vpath = vImgPath + "/" + AllContacts[i].Key + ".png";
                                                    using (FileStream file = new FileStream(vpath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                    {
                                                        file.Write(AllContacts[i].Image, 0, AllContacts[i].Image.Length);
                                                    }
                                                    // The reply carries the path of the saved file, not
                                                    // the image bytes, so the manager reads the photo
                                                    // from disk.
                                                    objs.Add("Image", vpath);
                                                }
                                                if (!string.IsNullOrEmpty(AllContacts[i].JobTitle))
                                                    objs.Add("JobTitle", AllContacts[i].JobTitle);
                                                if (!string.IsNullOrEmpty(AllContacts[i].Key))
                                                    objs.Add("Key", AllContacts[i].Key);
                                                if (!string.IsNullOrEmpty(AllContacts[i].LastName))
                                                    objs.Add("LastName", AllContacts[i].LastName);
                                                if (!string.IsNullOrEmpty(AllContacts[i].LastNameYomi))
                                                    objs.Add("LastNameYomi", AllContacts[i].LastNameYomi);
                                                if (!string.IsNullOrEmpty(AllContacts[i].MiddleName))
                                                    objs.Add("MiddleName", AllContacts[i].MiddleName);
                                                if (!string.IsNullOrEmpty(AllContacts[i].Nickname))
                                                    objs.Add("Nickname", AllContacts[i].Nickname);
                                                if (!string.IsNullOrEmpty(AllContacts[i].Notes))
                                                    objs.Add("Notes", AllContacts[i].Notes);
                                                if (!string.IsNullOrEmpty(AllContacts[i].RecordEntityName))
                                                    objs.Add("RecordEntityName", AllContacts[i].RecordEntityName);
                                                objs.Add("RowID", AllContacts[i].RowID);
                                                if (!string.IsNullOrEmpty(AllContacts[i].Suffix))
                                                    objs.Add("Suffix", AllContacts[i].Suffix);
                                                if (!string.IsNullOrEmpty(AllContacts[i].Title))
                                                    objs.Add("Title", AllContacts[i].Title);

                                                #endregion

                                                // Each list below is added under its key only when
                                                // it has at least one entry, so an absent key means
                                                // an empty or null list on the entity.
                                                AddContactKeyValueEntity(AllContacts[i].EmailAddressList, objs, "EmailAddressList");//添加邮箱
                                                AddContactIMEntity(AllContacts[i].IMList, objs, "IMList");//添加socail
                                                AddContactKeyValueEntity(AllContacts[i].PhoneNumberList, objs, "PhoneNumberList");//添加电话
                                                AddContactKeyValueEntity(AllContacts[i].RelatedNameList, objs, "RelatedNameList");//添加关系链
                                                AddContactKeyValueEntity(AllContacts[i].UrlList, objs, "UrlList");//添加URL
                                                AddContactAddressEntity(AllContacts[i].AddressLit, objs, "AddressLit");//添加地址
                                                AddContactDateEntity(AllContacts[i].DateList, objs, "DateList");//添加日期

                                                (sendObj["Contactslist"] as List<object>).Add(objs);
                                            }
                                            //分组处理
                                            if (vContact.GroupList != null&&vContact.GroupList.Count>0)
                                            {
                                                // GroupList is added only when the service reports
                                                // at least one group; otherwise the reply has no
                                                // GroupList key at all.
                                                sendObj["GroupList"] = new List<object>();

                                                for (int i = 0; i < vContact.GroupList.Count; i++)
                                                {
                                                    Dictionary<object, object> objs = new Dictionary<object, object>();
                                                    if (!string.IsNullOrEmpty(vContact.GroupList[i].GroupName))
                                                        objs.Add("GroupName", vContact.GroupList[i].GroupName);
                                                    if (!string.IsNullOrEmpty(vContact.GroupList[i].GroupId))
                                                        objs.Add("GroupId", vContact.GroupList[i].GroupId);
                                                    // members is read as a List<object>; when it is
                                                    // empty the group dictionary gets no members entry,
                                                    // and no contact is tagged with this group.
                                                    if (((List<object>)vContact.GroupList[i].members).Count > 0)
                                                    {
                                                        List<object> memberList = new List<object>();
                                                        objs.Add("members", memberList);
                                                        for (int j = 0; j < ((List<object>)vContact.GroupList[i].members).Count; j++)
                                                        {
                                                            memberList.Add(((List<object>)vContact.GroupList[i].members)[j]);
                                                        }
                                                    }

                                                    (sendObj["GroupList"] as List<object>).Add(objs);

                                                    // Each listed contact whose Key equals a member of
                                                    // this group gets a GroupInfo dictionary with the
                                                    // group's name and id; with 3 groups, 200 contacts
                                                    // and 10 members each, this does 3 × 200 × 10 = 6000
                                                    // string comparisons. A contact in several groups keeps the last one.
                                                    List<object> ContactLists = sendObj["Contactslist"] as List<object>;
                                                    for (int k = 0; k < ContactLists.Count; k++)
                                                    {
                                                        Dictionary<object, object> ContactObj = ContactLists[k] as Dictionary<object, object>;
                                                        for (int j = 0; j < ((List<object>)vContact.GroupList[i].members).Count; j++)
                                                        {
                                                            // Every contact dictionary is expected to hold a Key
                                                            // entry here, and member values are compared with it
                                                            // by their ToString text.
                                                            if (ContactObj["Key"].ToString() == ((List<object>)vContact.GroupList[i].members)[j].ToString())
                                                            {
                                                                Dictionary<object, object> groupInfo = new Dictionary<object, object>();
                                                                ContactObj["GroupInfo"] = groupInfo;
                                                                if (!string.IsNullOrEmpty(vContact.GroupList[i].GroupName))
                                                                    groupInfo.Add("GroupName", vContact.GroupList[i].GroupName);
                                                                if (!string.IsNullOrEmpty(vContact.GroupList[i].GroupId))
                                                                    groupInfo.Add("GroupId", vContact.GroupList[i].GroupId);
                                                            }
                                                        }
                                                    }

                                                }

                                            }
                                            // The entity list is cleared only after every value
                                            // has been copied into sendObj, so the reply built
                                            // above keeps its contents.
                                            AllContacts.Clear();
                                            AllContacts = null;
                                        }
                                    }
                                    else
                                    {
                                        sendObj.Add("state", "cloudOpen");
                                    }
                                    if (this.SendData(sendObj))//close
                                        this.Close();
                                }
                                #endregion
                            }
                            else if ("AddGroupList".Equals(vCmd))
                            {
                                // The direct cast needs GroupList to be an object array, so any
                                // other type raises InvalidCastException and is handled by the
                                // catch; a null value gets the error reply below, without Close.
                                object[] AddGroupList = (object[])Request["GroupList"];
                                if (AddGroupList != null)
                                {
                                    // ConversionGroupObj returns null for an empty array; in that
                                    // case no reply is sent and the connection is not closed.
                                    List<GroupInfo> ventity = ConversionGroupObj(AddGroupList);
                                    if (ventity != null)
                                    {
                                        IServiceContact vContact = InformationFactory.CreateServiceContact();
                                        vContact.devicePod = device;
                                        // The list returned by InsertGroup replaces the request
                                        // list and goes into the reply as GroupInfo objects, not
                                        // converted into dictionaries the way contacts are.
                                        ventity = vContact.InsertGroup(ventity);

                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "AddGroupList");
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        Response.Add("GroupList", ventity);
                                        Response.Add("state", "ok");

                                        if (this.SendData(Response))//send
                                            this.Close();
                                    }
                                }
                                else
                                    this.SendErr("分组为空");
                            }
                            else if ("UpdateGroupList".Equals(vCmd))
                            {
                                object[] EditGroupList = (object[])Request["GroupList"];
                                if (EditGroupList != null)
                                {
                                    List<GroupInfo> vGroupList = ConversionGroupObj(EditGroupList);
                                    if (vGroupList != null)
                                    {
                                        IServiceContact vContact = InformationFactory.CreateServiceContact();
                                        vContact.devicePod = device;
                                        // The outcome of UpdateGroup is not read here, so state ok
                                        // is reported once the call returns without an exception.
                                        vContact.UpdateGroup(vGroupList);

                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "UpdateGroupList");
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        Response.Add("state", "ok");
                                        if (this.SendData(Response))//send
                                            this.Close();
                                    }
                                }
                                else
                                    this.SendErr("分组为空");
                            }
                            else if ("SyncSms".Equals(vCmd))
                            {
                                // Closable is cleared before either sync step starts.
                                Closable = false;
                                // The request thread waits on this event until the second sync
                                // step reports either success or a file error.
                                ManualResetEvent waitHandle = new ManualResetEvent(false);
                                string sourcePath = Request["Path"].ToString();
                                // First step: a Sync run for the contact node that reads from the
                                // Path given in the request.
                                AirSync iProgress = new AirSync(device, SyncCtrType.Sync, CommonEnum.Nodes.Node_Contact, null, sourcePath);
                                AbstractProgress.FileProgressCompleteHandle func = null;
                                // func is declared first and assigned here so that the handler can
                                // remove itself; the second step therefore starts at most once,
                                // even if the first run reports completion again.
                                func = delegate (string messID, object[] parms)
                                {
                                    iProgress.FileProgressCompleteEvent -= func;
                                    // A fixed 500 ms pause separates the end of the first run from
                                    // the start of the second, and it runs on whichever thread
                                    // raised the completion.
                                    Thread.Sleep(500);
                                    // Second step: an AddOrUpdate run for the contact node,
                                    // without a source path.
                                    AirSync AddProgress = new AirSync(device, SyncCtrType.AddOrUpdate, CommonEnum.Nodes.Node_Contact);
                                    AddProgress.SyncFinishedEvent += delegate(IPod ipod)
                                    {
                                        // On success, InitRestartDeviceSpringBoard(true) and
                                        // CloseRestartDeviceconnect are called on the device's
                                        // IPhone object before the ok reply is sent.
                                        IPhone iPhone = ipod.iPhoneObject;
                                        iPhone.InitRestartDeviceSpringBoard(true);
                                        iPhone.CloseRestartDeviceconnect();

                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "SyncSms");
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        Response.Add("state", "ok");
                                        if (this.SendData(Response))//send
                                            this.Close();
                                        // Setting the event releases the thread blocked in
                                        // WaitOne; it is set after the reply is attempted, whether
                                        // or not SendData succeeded.
                                        waitHandle.Set();
                                    };
                                    // A file error also ends the wait, with state FileError and
                                    // msg err in place of ok.
                                    AddProgress.FileErrorMessageEvent += delegate(string mess, object[] errParms)
                                    {
                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "SyncSms");
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        Response.Add("state", "FileError");
                                        Response.Add("msg", "err");
                                        if (this.SendData(Response))//send
                                            this.Close();
                                        waitHandle.Set();
                                    };
                                    AddProgress.startProgress();
                                };
                                // The handler is attached before startProgress, so a completion
                                // raised while starting is not missed.
                                iProgress.FileProgressCompleteEvent += func;
                                iProgress.startProgress();
                                // WaitOne has no timeout: if neither SyncFinishedEvent nor
                                // FileErrorMessageEvent fires, this call and the lock it holds
                                // stay blocked.
                                waitHandle.WaitOne();
                            }
                            else if ("DeleteGroupList".Equals(vCmd))
                            {
                                object[] DeleteGroups = (object[])Request["GroupList"];
                                if (DeleteGroups != null)
                                {
                                    List<string> DeleteGroupList = new List<string>();
                                    List<GroupInfo> vGroupList = ConversionGroupObj(DeleteGroups);
                                    if (vGroupList != null)
                                    {
                                        IServiceContact vContact = InformationFactory.CreateServiceContact();
                                        vContact.devicePod = device;
                                        // DeleteGroup is given the converted groups and its result
                                        // is not read; the ok reply follows once it returns.
                                        vContact.DeleteGroup(vGroupList);

                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "DeleteGroupList");
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        Response.Add("GroupList", DeleteGroupList);
                                        Response.Add("state", "ok");
                                        if (this.SendData(Response))//send
                                            this.Close();
                                    }
                                }
                                else
                                    this.SendErr("分组为空");
                            }
                            else if ("AddContactsList".Equals(vCmd))
                            {
                                // Contactslist must be an object array of contact dictionaries; a
                                // null value gets an error reply followed by Close.
                                object[] AddContacts = (object[])Request["Contactslist"];
                                if (AddContacts != null)
                                {
                                    // ConversionObj turns each request dictionary into a
                                    // ContactEntity, and an empty array gives null.
                                    List<ContactEntity> ventity = ConversionObj(AddContacts);
                                    IServiceContact vContact = InformationFactory.CreateServiceContact();
                                    if (vContact != null)
                                    {
                                        vContact.devicePod = device;
                                        // Progress messages are only available when the underlying
                                        // contact object is a Service_Contact.
                                        object contactObject = vContact.getContactObject();

                                        if (contactObject is Service_Contact)
                                        {
                                            Service_Contact sc = contactObject as Service_Contact;
                                            // Each progress message is forwarded at once as a
                                            // reply with state progress; the SendData result is
                                            // ignored and Close is not called, so the connection
                                            // stays open for the final reply.
                                            Service_Contact.AddContactHandler handle = delegate (string msg)
                                            {
                                                Dictionary<object, object> Progress = new Dictionary<object, object>();
                                                Progress.Add("Command", "AddContactsList");
                                                Progress.Add("state", "progress");
                                                Progress.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                Progress.Add("msg", msg);
                                                this.SendData(Progress);//send
                                            };
                                            // The handler is attached only for the duration of
                                            // InsertContacts and removed right after it returns.
                                            sc.AddContactEvent += handle;//event
                                            // InsertContacts runs only in this branch; when the
                                            // contact object is of another type, the final reply
                                            // echoes the converted request entities.
                                            ventity = vContact.InsertContacts(ventity);
                                            sc.AddContactEvent -= handle;//event
                                        }

                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "AddContactsList");
                                        // The final reply is built by ConversionContactsObj, which
                                        // sends ImagePath and CID as they stand on each entity,
                                        // unlike the listing, which writes photo files.
                                        Response.Add("Contactslist", this.ConversionContactsObj(ventity));
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        Response.Add("state", "ok");
                                        if (this.SendData(Response))//send
                                            this.Close();
                                    }
                                }
                                else
                                {
                                    // Unlike the group commands, the contact commands call Close
                                    // after their error reply.
                                    this.SendErr("联系人为空");
                                    this.Close();
                                }
                            }
                            else if ("EditContactsList".Equals(vCmd))
                            {
                                object[] EditContacts = (object[])Request["Contactslist"];
                                List<object> EditedKeys = new List<object>();
                                if (EditContacts != null)
                                {
                                    List<ContactEntity> vEditEntities = ConversionObj(EditContacts) ?? new List<ContactEntity>();
                                    // Contacts are modified one at a time, each with a new service
                                    // object and a one-item list, so each success can be told
                                    // apart from the others.
                                    for (int i = 0; i < vEditEntities.Count; i++)
                                    {
                                        IServiceContact vContact = InformationFactory.CreateServiceContact();
                                        if (vContact != null)
                                        {
                                            vContact.devicePod = device;
                                            List<ContactEntity> eslist = new List<ContactEntity>();
                                            eslist.Add(vEditEntities[i]);
                                            if (vContact.ModifyContacts(eslist))
                                            {
                                                // Only the Keys of contacts whose ModifyContacts
                                                // call returned true go back; for example, 5
                                                // requested and 4 modified gives a Contactslist of 4
                                                // keys.
                                                EditedKeys.Add(vEditEntities[i].Key);
                                            }
                                        }
                                    }
                                    Dictionary<object, object> Response = new Dictionary<object, object>();
                                    Response.Add("Command", "EditContactsList");
                                    Response.Add("Contactslist", EditedKeys);
                                    Response.Add("state", "ok");
                                    Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    if (this.SendData(Response))//send
                                        this.Close();
                                }
                                else
                                {
                                    this.SendErr("联系人为空");
                                    this.Close();
                                }
                            }
                            else if ("DeleteContactsList".Equals(vCmd))
                            {
                                object[] DeleteContacts = (object[])Request["Contactslist"];
                                if (DeleteContacts != null)
                                {
                                    List<object> DeleteContactsList = new List<object>();
                                    List<ContactEntity> vDeleteEntities = ConversionObj(DeleteContacts) ?? new List<ContactEntity>();
                                    IServiceContact vContact = InformationFactory.CreateServiceContact();
                                    if (vContact != null)
                                    {
                                        vContact.devicePod = device;
                                        // The reply lists the Key of every requested contact, in
                                        // request order; the outcome of DeleteContacts is not
                                        // read.
                                        vContact.DeleteContacts(vDeleteEntities);
                                        for (int i = 0; i < vDeleteEntities.Count; i++)
                                            DeleteContactsList.Add(vDeleteEntities[i].Key);

                                        Dictionary<object, object> Response = new Dictionary<object, object>();
                                        Response.Add("Command", "DeleteContactsList");
                                        Response.Add("Contactslist", DeleteContactsList);
                                        Response.Add("state", "ok");
                                        Response.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        if (this.SendData(Response))//send
                                            this.Close();
                                    }
                                }
                                else
                                {
                                    this.SendErr("联系人为空");
                                    this.Close();
                                }
                            }
                        }
                    }
                    else
                    {
                        this.SendErr("包为空");
                        this.Close();
                    }
                }
                catch (System.SystemException e)
                {
                    // SystemException covers the casts, missing keys, null references and file
                    // errors raised above; the message is logged, sent back as the error text, and
                    // the connection is closed.
                    LogMessager.WriteDebug("ReadMessage" + e.Message);
                    this.SendErr(e.Message);
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Tells whether path, once made absolute, lies under folder. The base gets exactly one
        /// trailing separator, so C:\img and C:\img\ both become C:\img\; C:\img\a.png then passes
        /// while C:\img2\a.png does not. The comparison ignores case, an empty or null folder
        /// stands for the root of the current drive, and GetFullPath throws ArgumentException for
        /// invalid path characters.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "/" : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds GroupInfo objects from request dictionaries, copying GroupId, GroupName and
        /// members where present. An empty array gives null rather than an empty list, and callers
        /// treat null as nothing to do.
        /// </summary>
        public List<GroupInfo> ConversionGroupObj(object[] list)
        {
            List<GroupInfo> ReGroupList = null;
            if (list.Length > 0)
            {
                ReGroupList = new List<GroupInfo>();

                for (int i = 0; i < list.Length; i++)
                {
                    GroupInfo gobj = new GroupInfo();
                    // Each element must be a dictionary, and members, when present, an object
                    // array; otherwise a null reference is raised, which ReadMessage catches.
                    Dictionary<object, object> gdic = list[i] as Dictionary<object, object>;
                    if (gdic.ContainsKey("GroupId"))
                        gobj.GroupId = gdic["GroupId"].ToString();
                    if (gdic.ContainsKey("GroupName"))
                        gobj.GroupName = gdic["GroupName"].ToString();
                    if (gdic.ContainsKey("members"))
                    {
                        object[] memberArray = gdic["members"] as object[];
                        // Members are appended to the list the new GroupInfo already holds, read
                        // as List<object> the same way GetContactsList reads it.
                        for (int j = 0; j < memberArray.Length; j++)
                        {
                            ((List<object>)gobj.members).Add(memberArray[j]);
                        }
                    }
                    ReGroupList.Add(gobj);
                }
            }

            return ReGroupList;
        }
        #region 对联系人转换对象相关方法

        /// <summary>
        /// Turns entities into reply dictionaries with the same field rules as the listing in
        /// ReadMessage, except that the photo is the ImagePath string and CID is included. The
        /// result is a List&lt;object&gt;, empty for an empty input.
        /// </summary>
        private object ConversionContactsObj(List<ContactEntity> AllContacts)
        {
            List<object> vSendContacts = new List<object>();
            for (int i = 0; i < AllContacts.Count; i++)
            {
                Dictionary<object, object> objs = new Dictionary<object, object>();
                #region 联系人基本属性
                if (AllContacts[i].Birthday.HasValue)
                    objs.Add("Birthday", AllContacts[i].Birthday.Value);
                if (!string.IsNullOrEmpty(AllContacts[i].CompanyName))
                    objs.Add("CompanyName", AllContacts[i].CompanyName);
                if (!string.IsNullOrEmpty(AllContacts[i].Department))
                    objs.Add("Department", AllContacts[i].Department);
                if (!string.IsNullOrEmpty(AllContacts[i].DisplayAsCompany))
                    objs.Add("DisplayAsCompany", AllContacts[i].DisplayAsCompany);
                if (!string.IsNullOrEmpty(AllContacts[i].FirstName))
                    objs.Add("FirstName", AllContacts[i].FirstName);
                if (!string.IsNullOrEmpty(AllContacts[i].FirstNameYomi))
                    objs.Add("FirstNameYomi", AllContacts[i].FirstNameYomi);
                if (!string.IsNullOrEmpty(AllContacts[i].ImagePath))
                    objs.Add("Image", AllContacts[i].ImagePath);
                if (!string.IsNullOrEmpty(AllContacts[i].JobTitle))
                    objs.Add("JobTitle", AllContacts[i].JobTitle);
                if (!string.IsNullOrEmpty(AllContacts[i].Key))
                    objs.Add("Key", AllContacts[i].Key);
                if (!string.IsNullOrEmpty(AllContacts[i].CID))
                    objs.Add("CID", AllContacts[i].CID);
                if (!string.IsNullOrEmpty(AllContacts[i].LastName))
                    objs.Add("LastName", AllContacts[i].LastName);
                if (!string.IsNullOrEmpty(AllContacts[i].LastNameYomi))
                    objs.Add("LastNameYomi", AllContacts[i].LastNameYomi);
                if (!string.IsNullOrEmpty(AllContacts[i].MiddleName))
                    objs.Add("MiddleName", AllContacts[i].MiddleName);
                if (!string.IsNullOrEmpty(AllContacts[i].Nickname))
                    objs.Add("Nickname", AllContacts[i].Nickname);
                if (!string.IsNullOrEmpty(AllContacts[i].Notes))
                    objs.Add("Notes", AllContacts[i].Notes);
                if (!string.IsNullOrEmpty(AllContacts[i].RecordEntityName))
                    objs.Add("RecordEntityName", AllContacts[i].RecordEntityName);
                objs.Add("RowID", AllContacts[i].RowID);
                if (!string.IsNullOrEmpty(AllContacts[i].Suffix))
                    objs.Add("Suffix", AllContacts[i].Suffix);
                if (!string.IsNullOrEmpty(AllContacts[i].Title))
                    objs.Add("Title", AllContacts[i].Title);

                #endregion

                AddContactKeyValueEntity(AllContacts[i].EmailAddressList, objs, "EmailAddressList");//添加邮箱
                AddContactIMEntity(AllContacts[i].IMList, objs, "IMList");//添加socail
                AddContactKeyValueEntity(AllContacts[i].PhoneNumberList, objs, "PhoneNumberList");//添加电话
                AddContactKeyValueEntity(AllContacts[i].RelatedNameList, objs, "RelatedNameList");//添加关系链
                AddContactKeyValueEntity(AllContacts[i].UrlList, objs, "UrlList");//添加URL
                AddContactAddressEntity(AllContacts[i].AddressLit, objs, "AddressLit");//添加地址
                AddContactDateEntity(AllContacts[i].DateList, objs, "DateList");//添加日期

                vSendContacts.Add(objs);
            }
            return vSendContacts;
        }
        /// <summary>
        /// Adds a list of IM dictionaries under name, or nothing when the list is null or empty.
        /// Strings are copied only when non-empty, and ContactCategory is sent as its enum text,
        /// skipped only when that text is 0.
        /// </summary>
        private void AddContactIMEntity(List<ContactIMEntity> list, Dictionary<object, object> obj, string name)
        {
            if (list != null && list.Count > 0)
            {
                List<object> AddList = new List<object>();
                for (int i = 0; i < list.Count; i++)
                {
                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    if (list[i].ContactCategory.ToString() != "0")
                        dic.Add("ContactCategory", list[i].ContactCategory.ToString());
                    if (!string.IsNullOrEmpty(list[i].ContactKey))
                        dic.Add("ContactKey", list[i].ContactKey);
                    if (!string.IsNullOrEmpty(list[i].Key))
                        dic.Add("Key", list[i].Key);
                    if (!string.IsNullOrEmpty(list[i].Label))
                        dic.Add("Label", list[i].Label);
                    if (!string.IsNullOrEmpty(list[i].RecordEntityName))
                        dic.Add("RecordEntityName", list[i].RecordEntityName);
                    if (!string.IsNullOrEmpty(list[i].Service))
                        dic.Add("Service", list[i].Service);
                    if (!string.IsNullOrEmpty(list[i].UID))
                        dic.Add("UID", list[i].UID);
                    if (!string.IsNullOrEmpty(list[i].User))
                        dic.Add("User", list[i].User);
                    if (!string.IsNullOrEmpty(list[i].Type))
                        dic.Add("Type", list[i].Type);
                    AddList.Add(dic);
                }
                obj.Add(name, AddList);
            }
        }
        /// <summary>
        /// Same rules as AddContactIMEntity, used for email, phone, related name and URL entries,
        /// with Value added only when it is non-empty.
        /// </summary>
        private void AddContactKeyValueEntity(List<ContactKeyValueEntity> list, Dictionary<object, object> obj, string name)
        {
            if (list != null && list.Count > 0)
            {
                List<object> AddList = new List<object>();
                for (int i = 0; i < list.Count; i++)
                {
                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    if (list[i].ContactCategory.ToString() != "0")
                        dic.Add("ContactCategory", list[i].ContactCategory.ToString());
                    if (!string.IsNullOrEmpty(list[i].ContactKey))
                        dic.Add("ContactKey", list[i].ContactKey);
                    if (!string.IsNullOrEmpty(list[i].Key))
                        dic.Add("Key", list[i].Key);
                    if (!string.IsNullOrEmpty(list[i].Label))
                        dic.Add("Label", list[i].Label);
                    if (!string.IsNullOrEmpty(list[i].RecordEntityName))
                        dic.Add("RecordEntityName", list[i].RecordEntityName);
                    if (!string.IsNullOrEmpty(list[i].Type))
                        dic.Add("Type", list[i].Type);
                    if (!string.IsNullOrEmpty(list[i].Value))
                        dic.Add("Value", list[i].Value);
                    AddList.Add(dic);
                }
                obj.Add(name, AddList);
            }
        }
        /// <summary>
        /// Same rules as the other Add helpers; Value is added only when the nullable date has a
        /// value, and it is stored as the date itself.
        /// </summary>
        private void AddContactDateEntity(List<ContactDateEntity> list, Dictionary<object, object> obj, string name)
        {
            if (list != null && list.Count > 0)
            {
                List<object> AddList = new List<object>();
                for (int i = 0; i < list.Count; i++)
                {
                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    if (list[i].ContactCategory.ToString() != "0")
                        dic.Add("ContactCategory", list[i].ContactCategory.ToString());
                    if (!string.IsNullOrEmpty(list[i].ContactKey))
                        dic.Add("ContactKey", list[i].ContactKey);
                    if (!string.IsNullOrEmpty(list[i].Key))
                        dic.Add("Key", list[i].Key);
                    if (!string.IsNullOrEmpty(list[i].Label))
                        dic.Add("Label", list[i].Label);
                    if (!string.IsNullOrEmpty(list[i].RecordEntityName))
                        dic.Add("RecordEntityName", list[i].RecordEntityName);
                    if (!string.IsNullOrEmpty(list[i].Type))
                        dic.Add("Type", list[i].Type);
                    if (list[i].Value.HasValue)
                        dic.Add("Value", list[i].Value);
                    AddList.Add(dic);
                }
                obj.Add(name, AddList);
            }
        }
        /// <summary>
        /// Same rules as the other Add helpers, with City, Country, CountryCode, PostalCode, State,
        /// Street and UID each added only when non-empty.
        /// </summary>
        private void AddContactAddressEntity(List<ContactAddressEntity> list, Dictionary<object, object> obj, string name)
        {
            if (list != null && list.Count > 0)
            {
                List<object> AddList = new List<object>();
                for (int i = 0; i < list.Count; i++)
                {
                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    if (list[i].ContactCategory.ToString() != "0")
                        dic.Add("ContactCategory", list[i].ContactCategory.ToString());
                    if (!string.IsNullOrEmpty(list[i].ContactKey))
                        dic.Add("ContactKey", list[i].ContactKey);
                    if (!string.IsNullOrEmpty(list[i].Key))
                        dic.Add("Key", list[i].Key);
                    if (!string.IsNullOrEmpty(list[i].Label))
                        dic.Add("Label", list[i].Label);
                    if (!string.IsNullOrEmpty(list[i].RecordEntityName))
                        dic.Add("RecordEntityName", list[i].RecordEntityName);
                    if (!string.IsNullOrEmpty(list[i].Type))
                        dic.Add("Type", list[i].Type);
                    #region Address
                    if (!string.IsNullOrEmpty(list[i].City))
                        dic.Add("City", list[i].City);
                    if (!string.IsNullOrEmpty(list[i].Country))
                        dic.Add("Country", list[i].Country);
                    if (!string.IsNullOrEmpty(list[i].CountryCode))
                        dic.Add("CountryCode", list[i].CountryCode);
                    if (!string.IsNullOrEmpty(list[i].PostalCode))
                        dic.Add("PostalCode", list[i].PostalCode);
                    if (!string.IsNullOrEmpty(list[i].State))
                        dic.Add("State", list[i].State);
                    if (!string.IsNullOrEmpty(list[i].Street))
                        dic.Add("Street", list[i].Street);
                    #endregion
                    if (!string.IsNullOrEmpty(list[i].UID))
                        dic.Add("UID", list[i].UID);
                    AddList.Add(dic);
                }
                obj.Add(name, AddList);
            }
        }
        #endregion

        #region 对象转换
        /// <summary>
        /// Builds a ContactEntity from each request dictionary, copying only the keys that are
        /// present, so absent fields keep the entity's defaults. An empty array gives null, and an
        /// element that is not a dictionary raises a null reference at its first ContainsKey call.
        /// </summary>
        private List<ContactEntity> ConversionObj(object[] list)
        {
            if (list.Length > 0)
            {
                List<ContactEntity> ReList = new List<ContactEntity>();

                for (int i = 0; i < list.Length; i++)
                {
                    ContactEntity vContacts = new ContactEntity();
                    Dictionary<object, object> objs = list[i] as Dictionary<object, object>;

                    #region 基本
                    // Birthday must arrive as a boxed DateTime or as null; any other type, such as
                    // a date string, raises InvalidCastException.
                    if (objs.ContainsKey("Birthday"))
                        vContacts.Birthday = (DateTime?)objs["Birthday"];
                    if (objs.ContainsKey("CompanyName"))
                        vContacts.CompanyName = objs["CompanyName"].ToString();
                    if (objs.ContainsKey("Department"))
                        vContacts.Department = objs["Department"].ToString();
                    if (objs.ContainsKey("DisplayAsCompany"))
                        vContacts.DisplayAsCompany = objs["DisplayAsCompany"].ToString();
                    if (objs.ContainsKey("FirstName"))
                        vContacts.FirstName = objs["FirstName"].ToString();
                    if (objs.ContainsKey("FirstNameYomi"))
                        vContacts.FirstNameYomi = objs["FirstNameYomi"].ToString();
                    // The Image key is read back into ImagePath, which is the field
                    // ConversionContactsObj sends under Image.
                    if (objs.ContainsKey("Image"))
                        vContacts.ImagePath = objs["Image"].ToString();
                    if (objs.ContainsKey("JobTitle"))
                        vContacts.JobTitle = objs["JobTitle"].ToString();
                    if (objs.ContainsKey("Key"))
                        vContacts.Key = objs["Key"].ToString();
                    if (objs.ContainsKey("CID"))
                        vContacts.CID = objs["CID"].ToString();
                    if (objs.ContainsKey("LastName"))
                        vContacts.LastName = objs["LastName"].ToString();
                    if (objs.ContainsKey("LastNameYomi"))
                        vContacts.LastNameYomi = objs["LastNameYomi"].ToString();
                    if (objs.ContainsKey("MiddleName"))
                        vContacts.MiddleName = objs["MiddleName"].ToString();
                    if (objs.ContainsKey("Nickname"))
                        vContacts.Nickname = objs["Nickname"].ToString();
                    if (objs.ContainsKey("Notes"))
                        vContacts.Notes = objs["Notes"].ToString();
                    if (objs.ContainsKey("RowID"))
                    {
                        // RowID is parsed from its text, so both the number 12 and the string "12"
                        // give 12, while a value that does not parse, such as abc, leaves 0.
                        int rowId = 0;
                        int.TryParse(objs["RowID"].ToString(), out rowId);
                        vContacts.RowID = rowId;
                    }
                    if (objs.ContainsKey("Suffix"))
                        vContacts.Suffix = objs["Suffix"].ToString();
                    if (objs.ContainsKey("Title"))
                        vContacts.Title = objs["Title"].ToString();

                    // The lists are always set, to empty lists when a key is missing, and each
                    // key-value kind passes its own fixed string to the ContactKeyValueEntity
                    // constructor.
                    vContacts.EmailAddressList = ToContactKeyValueEntity(objs, "EmailAddressList", "com.apple.contacts.Email Address");
                    vContacts.IMList = ToContactIMEntity(objs, "IMList");
                    vContacts.PhoneNumberList = ToContactKeyValueEntity(objs, "PhoneNumberList", "com.apple.contacts.Phone Number");
                    vContacts.RelatedNameList = ToContactKeyValueEntity(objs, "RelatedNameList", "com.apple.contacts.Related Name");
                    vContacts.UrlList = ToContactKeyValueEntity(objs, "UrlList", "com.apple.contacts.URL");
                    vContacts.AddressLit = ToContactAddressEntity(objs, "AddressLit");
                    vContacts.DateList = ToContactDateEntity(objs, "DateList");
                    #endregion

                    ReList.Add(vContacts);
                }
                return ReList;
            }
            return null;
        }

        /// <summary>
        /// Reads the address dictionaries under name into entities, and a missing key gives an
        /// empty list. Unlike the IM, date and key-value readers, no Type-to-other rule is applied
        /// here, and RecordEntityName, which the Add helpers send, is not read back.
        /// </summary>
        private List<ContactAddressEntity> ToContactAddressEntity(Dictionary<object, object> obj, string name)
        {
            List<ContactAddressEntity> vret = new List<ContactAddressEntity>();
            if (obj.ContainsKey(name))
            {
                // The value under name must be an object array; any other type becomes null, and
                // reading its Length raises a null reference.
                object[] list = obj[name] as object[];
                if (list.Length > 0)
                {
                    for (int i = 0; i < list.Count(); i++)
                    {
                        ContactAddressEntity vobj = new ContactAddressEntity();
                        Dictionary<object, object> objs = list[i] as Dictionary<object, object>;
                        #region
                        // ContactCategory text is turned into the enum by ToCategoryEnum.
                        if (objs.ContainsKey("ContactCategory"))
                            vobj.ContactCategory = this.ToCategoryEnum(objs["ContactCategory"]);
                        if (objs.ContainsKey("ContactKey"))
                            vobj.ContactKey = objs["ContactKey"].ToString();
                        if (objs.ContainsKey("Key"))
                            vobj.Key = objs["Key"].ToString();
                        if (objs.ContainsKey("Label"))
                            vobj.Label = objs["Label"].ToString();
                        if (objs.ContainsKey("Type"))
                            vobj.Type = (objs["Type"].ToString());

                        if (objs.ContainsKey("City"))
                            vobj.City = objs["City"].ToString();
                        if (objs.ContainsKey("Country"))
                            vobj.Country = objs["Country"].ToString();
                        if (objs.ContainsKey("CountryCode"))
                            vobj.CountryCode = objs["CountryCode"].ToString();
                        if (objs.ContainsKey("PostalCode"))
                            vobj.PostalCode = objs["PostalCode"].ToString();
                        if (objs.ContainsKey("State"))
                            vobj.State = objs["State"].ToString();
                        if (objs.ContainsKey("Street"))
                            vobj.Street = objs["Street"].ToString();
                        if (objs.ContainsKey("UID"))
                            vobj.UID = objs["UID"].ToString();
                        #endregion
                        vret.Add(vobj);
                    }
                }
            }
            return vret;
        }
        /// <summary>
        /// Maps seven fixed category texts to the enum by exact, case-sensitive match on ToString;
        /// any other text, for example contact_date in lower case, gives FT_Invaild.
        /// </summary>
        private CommonEnum.ContactInfoCategoryEnum ToCategoryEnum(object obj)
        {
            if (obj.ToString() == "Contact_Date")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_Date;
            }
            if (obj.ToString() == "Contact_EmailAddressNumber")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_Mail;
            }
            if (obj.ToString() == "Contact_IM")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_IM;
            }
            if (obj.ToString() == "Contact_PhoneNumber")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_PhoneNum;
            }
            if (obj.ToString() == "Contact_RelatedName")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_RelatedName;
            }
            if (obj.ToString() == "Contact_StreetAddress")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_ADDRESS;
            }
            if (obj.ToString() == "Contact_URL")
            {
                return CommonEnum.ContactInfoCategoryEnum.FT_URL;
            }
            return CommonEnum.ContactInfoCategoryEnum.FT_Invaild;
        }

        /// <summary>
        /// Reads IM dictionaries the same way the address reader does, adding Service, UID and
        /// User, and applies the Type-to-other rule.
        /// </summary>
        private List<ContactIMEntity> ToContactIMEntity(Dictionary<object, object> obj, string name)
        {
            List<ContactIMEntity> vret = new List<ContactIMEntity>();
            if (obj.ContainsKey(name))
            {
                object[] list = obj[name] as object[];
                if (list.Length > 0)
                {
                    for (int i = 0; i < list.Count(); i++)
                    {
                        ContactIMEntity vobj = new ContactIMEntity();
                        Dictionary<object, object> objs = list[i] as Dictionary<object, object>;
                        #region
                        if (objs.ContainsKey("ContactCategory"))
                            vobj.ContactCategory = ToCategoryEnum(objs["ContactCategory"]);
                        if (objs.ContainsKey("ContactKey"))
                            vobj.ContactKey = objs["ContactKey"].ToString();
                        if (objs.ContainsKey("Key"))
                            vobj.Key = objs["Key"].ToString();
                        if (objs.ContainsKey("Label"))
                            vobj.Label = objs["Label"].ToString();
                        if (objs.ContainsKey("Type"))
                            vobj.Type = objs["Type"].ToString();

                        if (objs.ContainsKey("Service"))
                            vobj.Service = objs["Service"].ToString();
                        if (objs.ContainsKey("UID"))
                            vobj.UID = objs["UID"].ToString();
                        if (objs.ContainsKey("User"))
                            vobj.User = objs["User"].ToString();

                        // When Type equals Label it is replaced with other: Label home with Type
                        // home becomes Type other, while Label home with Type work is kept. Two
                        // null values also compare equal here.
                        if (vobj.Type == vobj.Label)
                            vobj.Type = "other";
                        #endregion
                        vret.Add(vobj);
                    }
                }
            }
            return vret;
        }
        /// <summary>
        /// Reads date entries like the IM reader, applying the same Type-to-other rule.
        /// </summary>
        private List<ContactDateEntity> ToContactDateEntity(Dictionary<object, object> obj, string name)
        {
            List<ContactDateEntity> vret = new List<ContactDateEntity>();
            if (obj.ContainsKey(name))
            {
                object[] list = obj[name] as object[];
                if (list.Length > 0)
                {
                    for (int i = 0; i < list.Count(); i++)
                    {
                        ContactDateEntity vobj = new ContactDateEntity();
                        Dictionary<object, object> objs = list[i] as Dictionary<object, object>;
                        #region
                        if (objs.ContainsKey("ContactCategory"))
                            vobj.ContactCategory = ToCategoryEnum(objs["ContactCategory"]);
                        if (objs.ContainsKey("ContactKey"))
                            vobj.ContactKey = objs["ContactKey"].ToString();
                        if (objs.ContainsKey("Key"))
                            vobj.Key = objs["Key"].ToString();
                        if (objs.ContainsKey("Label"))
                            vobj.Label = objs["Label"].ToString();
                        if (objs.ContainsKey("Type"))
                            vobj.Type = objs["Type"].ToString();

                        // Value must be a boxed DateTime or null; any other type makes the cast
                        // throw InvalidCastException.
                        if (objs.ContainsKey("Value"))
                            vobj.Value = (DateTime?)objs["Value"];

                        if (vobj.Type == vobj.Label)
                            vobj.Type = "other";
                        #endregion
                        vret.Add(vobj);
                    }
                }
            }
            return vret;
        }
        /// <summary>
        /// Reads key-value entries like the other readers; recordEntityName is handed to each new
        /// ContactKeyValueEntity, and Value is taken as text.
        /// </summary>
        private List<ContactKeyValueEntity> ToContactKeyValueEntity(Dictionary<object, object> obj, string name, string recordEntityName)
        {
            List<ContactKeyValueEntity> vret = new List<ContactKeyValueEntity>();
            if (obj.ContainsKey(name))
            {
                object[] list = obj[name] as object[];
                if (list.Length > 0)
                {
                    for (int i = 0; i < list.Count(); i++)
                    {
                        ContactKeyValueEntity vobj = new ContactKeyValueEntity(recordEntityName);
                        Dictionary<object, object> objs = list[i] as Dictionary<object, object>;
                        #region
                        if (objs.ContainsKey("ContactCategory"))
                            vobj.ContactCategory = ToCategoryEnum(objs["ContactCategory"]);
                        if (objs.ContainsKey("ContactKey"))
                            vobj.ContactKey = objs["ContactKey"].ToString();
                        if (objs.ContainsKey("Key"))
                            vobj.Key = objs["Key"].ToString();
                        if (objs.ContainsKey("Label"))
                            vobj.Label = objs["Label"].ToString();
                        if (objs.ContainsKey("Type"))
                            vobj.Type = objs["Type"].ToString();

                        if (objs.ContainsKey("Value"))
                            vobj.Value = objs["Value"].ToString();

                        // Same Type-to-other rule as in the IM and date readers.
                        if (vobj.Type == vobj.Label)
                            vobj.Type = "other";
                        #endregion
                        vret.Add(vobj);
                    }
                }
            }
            return vret;
        }
        #endregion
    }
}

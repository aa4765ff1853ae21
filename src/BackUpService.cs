/*
 * Handles backup requests that arrive as dictionaries: it either builds an info plist for a backup
 * folder or stages or removes an application restore plist on the device. ReadMessage takes one
 * message from Receive and branches on its "Command" value. It builds a reply holding the command
 * name, the device's SerialNumberForHashing as "Udid" and a "state" of "ok" or "fail", then closes
 * only if SendData succeeds. The exchange runs under a lock on the instance, so overlapping calls
 * are handled one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VelraLixClass;
using VelraLixClass.Parsers.Backup;
using VelraLixTools.SysLog;
namespace MacIosService
{
    public class BackUpService : ServiceBase
    {
        public BackUpService()
        {
        }
        public override void ReadMessage()
        {
            lock (this)
            {
                try
                {
                    // A message that is not a Dictionary<object, object> becomes null here and
                    // falls through to the error reply at the end.
                    Dictionary<object, object> dic = Receive() as Dictionary<object, object>;
                    if (dic != null)
                    {
                        // When HasCommand is false, or the command matches neither known name,
                        // nothing is sent and Close is not called.
                        if (HasCommand(dic))
                        {
                            string command = dic["Command"].ToString();

                            if (command == "NewInfoPlist")
                            {
                                string backup = dic["BackupPath"].ToString();

                                Dictionary<object, object> dicRes = new Dictionary<object, object>();
                                dicRes.Add("Command", "NewInfoPlist");
                                dicRes.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                // Failures while creating the plist are caught here, so the client
                                // still gets a normal reply with state "fail" rather than going
                                // through the outer error path.
                                try
                                {
                                    InfoPlistCreator creator = new InfoPlistCreator();
                                    creator.CreateInfoPlist(device, backup);
                                    dicRes.Add("state", "ok");
                                }
                                catch (Exception)
                                {
                                    dicRes.Add("state", "fail");
                                }

                                // Close runs only when SendData returns true, so a failed send
                                // leaves the service open.
                                if (this.SendData(dicRes))
                                {
                                    Close();
                                }
                                  
                            }
                            else if (command == "RecoveryApp")
                            {
                                string restoreFolder = "/iTunesRestore";
                                string restorePlistPath = "/iTunesRestore/RestoreApplications.plist";
                                
                                // These lookups and the bool cast throw on a missing key or a
                                // wrong type, and those exceptions reach the outer SystemException
                                // handler rather than the inner one.
                                bool isRecoverApp = (bool)dic["isRecoverApp"];
                                string backup = dic["BackupPath"].ToString();
                                string backupAppString = dic["Path"].ToString();
                                Dictionary<object, object> dicRes = new Dictionary<object, object>();
                                dicRes.Add("Command", "RecoveryApp");
                                dicRes.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                if (isRecoverApp)
                                {
                                    try
                                    {
                                        InfoPlistCreator creator = new InfoPlistCreator();
                                        string appPlistPath = creator.CreateApplicationPlist(device,backup,backupAppString);
                                        // The state is set to "ok" before the device-side copy. If
                                        // a later step throws, the catch replaces it through the
                                        // indexer, because a second Add for the same key would
                                        // throw.
                                        dicRes.Add("state", "ok");

                                        if (!device.FileSystem.DirectoryExists(restoreFolder))
                                        {
                                            device.FileSystem.CreateDirectory(restoreFolder);
                                        }

                                        // Any earlier restore plist is deleted before the newly
                                        // created one is copied to the same path.
                                        if (device.FileSystem.FileExists(restorePlistPath))
                                        {
                                            device.FileSystem.DeleteFile(restorePlistPath);
                                        }
                                        device.FileSystem.CopyFileToDevice(appPlistPath, restorePlistPath);
                                    }
                                    catch (Exception)
                                    {
                                        dicRes["state"] = "fail";
                                    }
                                }
                                else
                                {

                                    // When isRecoverApp is false the staged restore plist is
                                    // cleared, and the state is "ok" whether or not a file
                                    // existed. This branch has no inner try, so device errors go
                                    // to the outer handler.
                                    dicRes.Add("state", "ok");
                                    if (device.FileSystem.FileExists(restorePlistPath))
                                    {
                                        device.FileSystem.DeleteFile(restorePlistPath);
                                    }
                                }

                                if (this.SendData(dicRes))
                                {
                                    Close();
                                }
                               

                            }
                        }
                    }
                    else
                    {
                        // An empty or wrongly typed message gets an error reply, and the session
                        // is closed.
                        SendErr("包为空");
                        Close();
                    }



                }
                catch (SystemException e)
                {
                    LogMessager.WriteDebug("ReadMessage" + e.Message);
                    SendErr(e.Message);
                    Close();
                }


            }

        }
    }
}

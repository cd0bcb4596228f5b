/*
 * Static helpers for the plug-in: choice of language resources, creating a folder and sharing it
 * through WMI, Smart Client notices, ping reachability, checking a zone's arming against partition
 * bit masks, recursive text dumps of parsed messages, and window fades through user32
 * AnimateWindow. resMgr is the only shared state. InitLanguageResource must run before anything
 * that reads it, such as CheckSharedFolder or the add-panel control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using CalroVan.Common;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace CalroVan
{
    public static class Helper
    {
        /// <summary>
        /// Language resources of the plug-in; null until InitLanguageResource runs.
        /// </summary>
        public static ResourceManager resMgr;

        /// <summary>
        /// Milliseconds that IsOnline waits for a ping reply.
        /// </summary>
        private const int PING_TIMEOUT = 1000;
        /// <summary>
        /// Duration in milliseconds of FadeIN and FadeOUT.
        /// </summary>
        private const int FADE_TIME = 200;
        /// <summary>
        /// Win32 AnimateWindow flags: AW_BLEND gives the fade and is combined with AW_ACTIVATE to
        /// show a window or with AW_HIDE to hide it.
        /// </summary>
        private const int AW_HIDE = 0x00010000;
        private const int AW_ACTIVATE = 0x00020000;
        private const int AW_BLEND = 0x00080000;

        [DllImport("user32.dll")]
        private static extern bool AnimateWindow(IntPtr hWnd, int time, int flags);

        /// <summary>
        /// Italian UI culture loads Lang_IT, every other culture Lang_EN.
        /// </summary>
        public static void InitLanguageResource()
        {
            // Only the language part of the culture counts, so it-IT and it-CH both load Italian.
            if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToUpper().Equals("IT"))
                resMgr = Languages.Lang_IT.ResourceManager;
            else
                resMgr = Languages.Lang_EN.ResourceManager;
        }

        /// <summary>
        /// Creates the event-record folder if needed and shares it under shareName.
        /// </summary>
        public static void CheckSharedFolder(string shareName, string path)
        {
            try
            {
                // CreateDirectory also creates missing parent folders. If creation fails, the
                // error is logged and no share is attempted.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error creating folder {path}: {e.Message}");
                return;
            }

            try
            {
                // Get throws ManagementException when no share has this name, and creation
                // follows. If a share with the name exists, the method returns without checking
                // which path it points to.
                using (ManagementObject existing = new ManagementObject($"Win32_Share.Name='{shareName}'"))
                {
                    try
                    {
                        existing.Get();
                        return;
                    }
                    catch (ManagementException) { }
                }

                using (ManagementClass shares = new ManagementClass("Win32_Share"))
                {
                    ManagementBaseObject input = shares.GetMethodParameters("Create");
                    // Trailing backslashes are stripped before the path goes to
                    // Win32_Share.Create, so C:\Records\ is passed as C:\Records.
                    input["Path"] = path.TrimEnd('\\');
                    input["Name"] = shareName;
                    // Type 0 is a disk-drive share in Win32_Share.
                    input["Type"] = 0;
                    // A null resMgr throws here; the outer catch logs it as a sharing error.
                    input["Description"] = resMgr.GetString("SharedFolderDescription");
                    ManagementBaseObject result = shares.InvokeMethod("Create", input, null);
                    // Create reports failure through ReturnValue instead of throwing, so any
                    // nonzero code is logged along with the path and share name.
                    if (Convert.ToUInt32(result["ReturnValue"]) != 0)
                        Logger.Log(Logger.LogMsgType.Error, $"Error sharing folder {path} as {shareName}: {result["ReturnValue"]}");
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error sharing folder {path} as {shareName}: {e.Message}");
            }
        }

        /// <summary>
        /// Shows a notice in the Smart Client's message bar.
        /// </summary>
        public static void ShowInfoMessage(string text, SmartClientMessageDataType type)
        {
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.SmartClientMessageCommand,
                new SmartClientMessageData { Message = text, MessageType = type, IsClosable = true }));
        }

        /// <summary>
        /// True when the address answers a ping.
        /// </summary>
        public static bool IsOnline(string ip)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // A reply that does not arrive within PING_TIMEOUT gives a non-success status.
                    // Exceptions, such as an unresolvable name or a null address, also count as
                    // offline.
                    return ping.Send(ip, PING_TIMEOUT).Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Current local time as text that DateTime.TryParse reads back.
        /// </summary>
        public static string GetCurrentDateTime()
        {
            return DateTime.Now.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// True when a partition of the zone's PartitionMask (decimal, bit n-1 for partition n) is armed.
        /// </summary>
        public static bool IsZoneArmed(SecuritySystem system, Item zoneItem, Zone zone)
        {
            // When the caller has no Zone, it is looked up by the item's ObjectId in the system's
            // zone list.
            if (zone == null)
                zone = system.ElencoZone.Find(X => X.ItemID.Equals(zoneItem.FQID.ObjectId));
            // A missing zone or a mask that is not a decimal integer counts as not armed. For
            // example, PartitionMask "5" is binary 101 and selects partitions 1 and 3.
            if (zone == null || !int.TryParse(zone.Config.PartitionMask, out int mask))
                return false;

            foreach (Partition partition in system.ElencoPartizioni)
            {
                // Partitions whose KS_ID is not a positive integer are skipped. For KS_ID 3 the
                // test reads bit 2 (value 4), so with mask 5 the zone is armed if partition 3's
                // ArmingState contains "A".
                if (int.TryParse(partition.Config.KS_ID, out int id) && id > 0 && (mask & (1 << (id - 1))) != 0
                    && partition.Status.ArmingState.Contains("A"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Readable text of a parsed message, nested dictionaries and arrays included.
        /// </summary>
        public static string DictionaryToString(Dictionary<string, object> dictionary)
        {
            // For instance, a=1 and b holding [2, a dictionary with c="x"] give {a=1, b=[2,
            // {c=x}]}.
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, object> pair in dictionary)
                parts.Add(pair.Key + "=" + ValueToString(pair.Value));
            return "{" + string.Join(", ", parts) + "}";
        }

        private static string ValueToString(object value)
        {
            // The dictionary test must come first, because a Dictionary is also IEnumerable and
            // would otherwise print as a list of key-value pairs.
            if (value is Dictionary<string, object> dict)
                return DictionaryToString(dict);
            // Strings are excluded because they enumerate as characters and should print as text.
            if (value is IEnumerable list && !(value is string))
            {
                List<string> items = new List<string>();
                foreach (object o in list)
                    items.Add(ValueToString(o));
                return "[" + string.Join(", ", items) + "]";
            }
            // Null values print as the word null, so an entry such as key=null stays visible.
            return value?.ToString() ?? "null";
        }

        /// <summary>
        /// handle must belong to a window; the blend fade takes FADE_TIME milliseconds.
        /// </summary>
        public static void FadeIN(IntPtr handle)
        {
            AnimateWindow(handle, FADE_TIME, AW_ACTIVATE | AW_BLEND);
        }

        public static void FadeOUT(IntPtr handle)
        {
            AnimateWindow(handle, FADE_TIME, AW_HIDE | AW_BLEND);
        }
    }
}

/*
 * Keeps the projector's settings as static values, most of them stored as strings under
 * HKCU\SOFTWARE\DynamicsVideo. Init opens that key for writing and reports failure; a persisted
 * property used before a successful Init or Install finds the key unset and throws. Install
 * creates the key with default values only when it does not exist yet. Getters parse the stored
 * string and fall back to a default when the value is missing, while setters write the value as a
 * string and flush the key at once. AudioMode, ShowBorder, VideoRotation, VideoScrewX and
 * VideoScrewY live in memory only and reset with each process.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace RealtimeVideoProjector
{
    class Settings
    {
        /// <summary>
        /// Shared by every persisted property; opened writable by Init or Install.
        /// </summary>
        static RegistryKey key;

        /// <summary>
        /// Returns false and writes a message to the event log when the key cannot be opened or
        /// does not exist.
        /// </summary>
        public static bool Init()
        {
            try
            {
                // A missing DynamicsVideo key yields null, which is handled below; exceptions such
                // as denied access are caught here instead.
                key = Registry.CurrentUser.OpenSubKey("SOFTWARE").OpenSubKey("DynamicsVideo", true);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("JallerelSkinanalyzerService", ex.Message);
                return (false);
            }
            if (key == null)
            {
                EventLog.WriteEntry("JallerelSkinanalyzerService", "Registrykey 'HKCU/SOFTWARE/DynamicsVideo' does not Exsist.");
                return (false);
            }
            return true;
        }
        /// <summary>
        /// Defaults are written only when the key is missing; an existing key is left untouched,
        /// and any exception is ignored.
        /// </summary>
        public static void Install()
        {
            try
            {
                key = Registry.CurrentUser.OpenSubKey("SOFTWARE").OpenSubKey("DynamicsVideo", true);
                if (key == null)
                {
                    key = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                    // Create writes only values that are not already present, so a partly filled
                    // key keeps the values it has.
                    key = CreateOrOpen(key, "DynamicsVideo");
                    Create(key, "LastLaserProjector", "0");
                    Create(key, "FriendlyName", "");
                    Create(key, "Path", @"c:\temp");
                    Create(key, "MonitorNumber", "1");
                    Create(key, "VideoWidth", "1");
                    Create(key, "VideoHeight", "1");
                    Create(key, "VideoShiftX", "1");
                    Create(key, "VideoShiftY", "1");
                    Create(key, "Windowed", "false");
                    Create(key, "LoadInRam", "true");
                    Create(key, "WinSizeX", "400");
                    Create(key, "WinSizeY", "300");
                    Create(key, "WinPosX", "200");
                    Create(key, "WinPosY", "200");
                }
            }
            catch { }
        }

        private static RegistryKey CreateOrOpen(RegistryKey key, string subkey)
        {
            RegistryKey retKey;

            retKey = key.OpenSubKey(subkey, true);
            if (retKey == null)
                retKey = key.CreateSubKey(subkey);
            return retKey;
        }

        /// <summary>
        /// The string is used as a value name under key; an existing value is kept whatever its
        /// content.
        /// </summary>
        private static void Create(RegistryKey key, string subkey, Object value)
        {
            Object cur;

            cur = key.GetValue(subkey);
            if (cur == null)
                key.SetValue(subkey, value);
        }

        /// <summary>
        /// A missing value reads as 1, the same as the installed default; the number is stored as
        /// decimal text.
        /// </summary>
        public static int MonitorNumber
        {
            get
            {
                Object value = key.GetValue("MonitorNumber");
                if (value == null)
                    return 1;
                return Convert.ToInt32(value);
            }
            set
            {
                key.SetValue("MonitorNumber", value.ToString());
                key.Flush();
            }
        }

        /// <summary>
        /// Values are written and parsed with the current culture, so 1.5 is stored as 1.5 or 1,5
        /// depending on it.
        /// </summary>
        public static double VideoWidth
        {
            get
            {
                Object value = key.GetValue("VideoWidth");
                if (value == null)
                    return 1;
                return Convert.ToDouble(value);
            }
            set
            {
                key.SetValue("VideoWidth", value.ToString());
                key.Flush();
            }
        }
        public static double VideoHeight
        {
            get
            {
                Object value = key.GetValue("VideoHeight");
                if (value == null)
                    return 1;
                return Convert.ToDouble(value);
            }
            set
            {
                key.SetValue("VideoHeight", value.ToString());
                key.Flush();
            }
        }
        public static double VideoShiftX
        {
            get
            {
                Object value = key.GetValue("VideoShiftX");
                if (value == null)
                    return 1;
                return Convert.ToDouble(value);
            }
            set
            {
                key.SetValue("VideoShiftX", value.ToString());
                key.Flush();
            }
        }
        public static double VideoShiftY
        {
            get
            {
                Object value = key.GetValue("VideoShiftY");
                if (value == null)
                    return 1;
                return Convert.ToDouble(value);
            }
            set
            {
                key.SetValue("VideoShiftY", value.ToString());
                key.Flush();
            }
        }
        /// <summary>
        /// A missing value reads as false, but a value that does not parse as a boolean reads as
        /// true. ToString stores True or False, which Convert.ToBoolean reads back regardless of
        /// case.
        /// </summary>
        public static bool Windowed
        {
            get
            {
                try
                {
                    Object value = key.GetValue("Windowed");
                    if (value == null)
                        return false;
                    return Convert.ToBoolean(value);
                }
                catch
                {
                    return (true);
                }
            }
            set
            {
                key.SetValue("Windowed", value.ToString());
                key.Flush();
            }
        }
        /// <summary>
        /// True both when missing and when unparsable, so only a stored false selects the streaming
        /// mode in DynamicsVideo.
        /// </summary>
        public static bool LoadInRam
        {
            get
            {
                try
                {
                    Object value = key.GetValue("LoadInRam");
                    if (value == null)
                        return true;
                    return Convert.ToBoolean(value);
                }
                catch
                {
                    return (true);
                }
            }
            set
            {
                key.SetValue("LoadInRam", value.ToString());
                key.Flush();
            }
        }


        /// <summary>
        /// Stored as given; a missing value reads as c:\temp, the same as the installed default.
        /// </summary>
        public static string Path
        {
            get
            {
                Object value = key.GetValue("Path");
                if (value == null)
                    return @"c:\temp";
                return Convert.ToString(value);
            }
            set
            {
                key.SetValue("Path", value);
                key.Flush();
            }
        }

        public static string FriendlyName
        {
            get
            {
                Object value = key.GetValue("FriendlyName");
                if (value == null)
                    return "";
                return Convert.ToString(value);
            }
            set
            {
                key.SetValue("FriendlyName", value);
                key.Flush();
            }
        }


        public static int LastLaserProjector
        {
            get
            {
                Object value = key.GetValue("LastLaserProjector");
                if (value == null)
                    return 0;
                return Convert.ToInt32(value);
            }
            set
            {
                key.SetValue("LastLaserProjector", value.ToString());
                key.Flush();
            }
        }

        /// <summary>
        /// This and the next four auto-properties hold their value only in memory; nothing here
        /// writes them to the registry.
        /// </summary>
        public static int AudioMode
        {
            get;
            set;
        }

        public static bool ShowBorder
        {
            get;
            set;
        }

        public static double VideoRotation
        {
            get;
            set;
        }

        public static double VideoScrewY
        {
            get;
            set;
        }

        public static double VideoScrewX
        {
            get;
            set;
        }





        /// <summary>
        /// A missing value reads as 0 for this and the next three window properties, although
        /// Install writes 400, 300, 200 and 200.
        /// </summary>
        public static int WinSizeX
        {
            get
            {
                Object value = key.GetValue("WinSizeX");
                if (value == null)
                    return 0;
                return Convert.ToInt32(value);
            }
            set
            {
                key.SetValue("WinSizeX", value.ToString());
                key.Flush();
            }
        }
        public static int WinSizeY
        {
            get
            {
                Object value = key.GetValue("WinSizeY");
                if (value == null)
                    return 0;
                return Convert.ToInt32(value);
            }
            set
            {
                key.SetValue("WinSizeY", value.ToString());
                key.Flush();
            }
        }
        public static int WinPosY
        {
            get
            {
                Object value = key.GetValue("WinPosY");
                if (value == null)
                    return 0;
                return Convert.ToInt32(value);
            }
            set
            {
                key.SetValue("WinPosY", value.ToString());
                key.Flush();
            }
        }
        public static int WinPosX
        {
            get
            {
                Object value = key.GetValue("WinPosX");
                if (value == null)
                    return 0;
                return Convert.ToInt32(value);
            }
            set
            {
                key.SetValue("WinPosX", value.ToString());
                key.Flush();
            }
        }
    }
}

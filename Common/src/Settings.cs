/*
 * Keeps a fixed table of settings, each with a key, a value type and whether the remote may edit
 * it, and stores each value as text in its own file under Config.SettingsPath. SaveSetting writes
 * that text. GetSetting parses it back into the setting's type, or falls back to DefaultValue.
 * ToString gathers the editable settings into JSON for the remote. Nothing is cached: every read
 * goes to disk, so a file changed by another process shows on the next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common
{
    /// <summary>
    /// Each setting is one text file in the settings folder, named by its number, and is read
    /// again on every call. A missing or unreadable file gives the setting's default.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The remote reads and sends settings by these numbers. 12 and 33 are the console GUID
        /// and licence files that the launcher reads from the same folder.
        /// </summary>
        public enum SettingsType
        {
            OwnerPassword = 1,
            ConsoleName = 2,
            SecureApi = 3,
            HidePreloadedClasses = 4,
            VideoPlaylist = 5,
            RotatingClasses = 6,
            ScheduleLeadTimeMins = 7,
            ClassSummaryDelay = 8,
            PrimaryScreen = 9,
            ScaleType = 10,
            ThemeType = 11,
            TimerSound = 13,
            TimerEndSound = 14,
            TileFocus = 15,
            ClassSummaryHighlight = 16,
            ScaleComPort = 17,
            Language = 18,
            ShowHearts = 19,
            VideoInRotation = 20
        }

        /// <summary>
        /// One entry per SettingsType member, in the constructor's order, which ToString sends as
        /// Sort. GetSetting overwrites an entry's Value on each read, so this list is shared state
        /// that keeps changing.
        /// </summary>
        private List<SettingType> _settings = new List<SettingType>();

        public System.Resources.ResourceManager Strings = new System.Resources.ResourceManager("Common.Resources.Strings", typeof(Settings).Assembly);

        public Settings()
        {
            // The third argument marks what the remote may edit; settings added with false never
            // appear in ToString's output.
            Add(SettingsType.OwnerPassword, typeof(string), false);
            Add(SettingsType.ConsoleName, typeof(string), true);
            Add(SettingsType.SecureApi, typeof(bool), true);
            Add(SettingsType.HidePreloadedClasses, typeof(bool), true);
            Add(SettingsType.VideoPlaylist, typeof(List<string>), true);
            Add(SettingsType.RotatingClasses, typeof(string), false);
            Add(SettingsType.ScheduleLeadTimeMins, typeof(int), true);
            Add(SettingsType.ClassSummaryDelay, typeof(int), true);
            Add(SettingsType.PrimaryScreen, typeof(int), true);
            Add(SettingsType.ScaleType, typeof(int), true);
            Add(SettingsType.ThemeType, typeof(int), true);
            Add(SettingsType.TimerSound, typeof(string), true);
            Add(SettingsType.TimerEndSound, typeof(string), true);
            Add(SettingsType.TileFocus, typeof(string), true);
            Add(SettingsType.ClassSummaryHighlight, typeof(string), true);
            // Its list of ports needs WMI, so the remote does not list it.
            Add(SettingsType.ScaleComPort, typeof(string), false);
            Add(SettingsType.Language, typeof(string), true);
            Add(SettingsType.ShowHearts, typeof(int), true);
            Add(SettingsType.VideoInRotation, typeof(int), true);
        }

        private void Add(SettingsType key, Type type, bool userEdit)
        {
            _settings.Add(new SettingType(key, null, type, userEdit));
        }

        private static string FilePath(SettingsType key)
        {
            // There is no extension: ScaleType, number 10, lives in a file named 10 in the
            // settings folder.
            return Config.SettingsPath + "\\" + ((int)key).ToString();
        }

        public static void SaveSetting(SettingsType key, object value)
        {
            // Invariant culture writes the same text on any machine: true is written as True, and
            // a number never gets a decimal comma. Convert.ToString turns null into an empty
            // string, which an int or bool setting reads back as its default.
            string text = value is List<string> ? string.Join(",", (List<string>)value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            // A failed write is only logged to the console; no exception reaches the caller.
            try
            {
                File.WriteAllText(FilePath(key), text);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not save setting " + key.ToString() + ": " + ex.Message);
            }
        }

        public object GetSetting(SettingsType key)
        {
            SettingType setting = _settings.Find(s => s.Key == key);
            // The default goes in first, so a missing file, a failed read or text that does not
            // convert all leave it as the result.
            setting.Value = DefaultValue(setting);
            FileInfo file = new FileInfo(FilePath(key));
            if (file.Exists)
            {
                try
                {
                    string text = File.ReadAllText(file.FullName);
                    if (setting.Type == typeof(List<string>))
                    {
                        // RemoveEmptyEntries drops blanks: an empty file gives an empty list, and
                        // a,,b gives two items.
                        setting.Value = text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }
                    else
                    {
                        // Invariant culture matches SaveSetting. Text that does not parse as the
                        // type, such as 5.5 for an int or yes for a bool, throws and keeps the
                        // default.
                        setting.Value = Convert.ChangeType(text, setting.Type, CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not read setting " + key.ToString());
                }
            }
            return setting.Value;
        }

        private static object DefaultValue(SettingType setting)
        {
            // These four take, as an int, the first member that Enum.GetValues returns, which
            // orders by value rather than by declaration. They never reach the allowed-values rule
            // below, so VideoInRotation's own allowed values play no part in its default.
            switch (setting.Key)
            {
                case SettingsType.ScaleType:
                    return (int)Enum.GetValues(typeof(Structures.ScaleModel)).GetValue(0);
                case SettingsType.ThemeType:
                    return (int)Enum.GetValues(typeof(Structures.ThemeType)).GetValue(0);
                case SettingsType.ShowHearts:
                    return (int)Enum.GetValues(typeof(Structures.RainingHeartsSetting)).GetValue(0);
                case SettingsType.VideoInRotation:
                    return (int)Enum.GetValues(typeof(Structures.AdVideo)).GetValue(0);
            }
            if (setting.Type == typeof(bool))
            {
                return false;
            }
            if (setting.Type == typeof(List<string>))
            {
                return new List<string>();
            }
            // Otherwise the first allowed value wins: ScheduleLeadTimeMins, allowed 1, 5, 10 and
            // 15, defaults to 1.
            object[] allowedValues = setting.AllowedValues;
            if (allowedValues != null && allowedValues.Length > 0)
            {
                return allowedValues[0];
            }
            return "";
        }

        /// <summary>
        /// The user-editable settings as the remote's settings page reads them. A list is sent as
        /// its comma-separated text, the form in which the remote sends it back.
        /// </summary>
        public override string ToString()
        {
            Structures.SettingForJSONArray settingsForJSON = new Structures.SettingForJSONArray();
            // The ref argument goes through this local, so anything GetString does to the
            // reference leaves the Strings field as it was.
            System.Resources.ResourceManager strings = Strings;
            for (int i = 0; i < _settings.Count; i++)
            {
                if (_settings[i].UserEdit)
                {
                    object value = GetSetting(_settings[i].Key);
                    if (value is List<string>)
                    {
                        value = string.Join(",", (List<string>)value);
                    }
                    object[] allowedValues = _settings[i].AllowedValues;
                    // Sort is the index in _settings, which is the constructor's order. The label
                    // is looked up by the member's name, and AllowedValues is copied into a new
                    // object array or stays null.
                    settingsForJSON.Add(new Structures.SettingForJSON()
                    {
                        Key = (int)_settings[i].Key,
                        Type = _settings[i].Type.Name,
                        Value = value,
                        Label = Utilities.GetString(_settings[i].Key.ToString(), ref strings),
                        AllowedValues = allowedValues?.Cast<object>().ToArray(),
                        Sort = i
                    });
                }
            }
            settingsForJSON.Sort();
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.SettingForJSONArray));
            ser.WriteObject(stream, settingsForJSON);
            string jsonString = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return jsonString;
        }
    }
}

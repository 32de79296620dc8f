/*
 * Describes one application setting: its key, current value, value type, whether the user may edit
 * it, and an optional parent name. AllowedValues maps the key to the choices a settings editor can
 * offer. These are fixed numeric lists for some keys and enum member names for scale, theme,
 * sound, tile focus, heart and video keys. Summary highlights get localized resource keys, and COM
 * ports and languages get lists fetched from other helpers. Keys with no case return null rather
 * than an empty array.
 */
using Common.Enums;
using System;
using System.Linq;

namespace Common
{
    public class SettingType
    {
        public Settings.SettingsType Key { get; set; }
        public object Value { get; set; }
        public Type Type { get; set; }
        public bool UserEdit { get; set; }

        /// <summary>
        /// Parent is a public field, unlike the other members, and the constructor overwrites its
        /// empty default with the parent argument, which also defaults to empty.
        /// </summary>
        public string Parent = "";

        public SettingType(Settings.SettingsType key, object value, Type type, bool userEdit = false, string parent = "")
        {
            Key = key;
            Value = value;
            Type = type;
            UserEdit = userEdit;
            Parent = parent;
        }

        public object[] AllowedValues
        {
            get
            {
                // Every case that returns values first replaces this empty array with one sized to
                // the matching enum.
                var values = new object[0];
                switch (Key)
                {
                    // Numeric choices are boxed ints, so a caller comparing a stored value against
                    // them with Equals must hold an int, not a long or a string.
                    case Settings.SettingsType.ScheduleLeadTimeMins:
                        return new object[] { 1,
                                              5,
                                              10,
                                              15 };
                    case Settings.SettingsType.ClassSummaryDelay:
                        return new object[] { 10,
                                              20,
                                              30,
                                              45,
                                              60,
                                              120,
                                              180,
                                              240,
                                              300 };
                    case Settings.SettingsType.PrimaryScreen:
                        return new object[] { 0, 1 };
                    case Settings.SettingsType.ScaleType:
                        // The first loop only counts enum members to size the array, and the
                        // second fills it with each member's name in the order Enum.GetValues
                        // returns them. With three members, i reaches 3 and slots 0 to 2 are
                        // filled. The variable i is declared in this section, but all switch
                        // sections share one scope, so later sections reuse it after resetting it
                        // to 0.
                        int i = 0;
                        foreach (Structures.ScaleModel model in Enum.GetValues(typeof(Structures.ScaleModel))) { i++; }
                        values = new object[i];
                        i = 0;
                        foreach (Structures.ScaleModel model in Enum.GetValues(typeof(Structures.ScaleModel)))
                        {
                            values[i] = model.ToString();
                            i++;
                        }
                        return values;
                    case Settings.SettingsType.ThemeType:
                        i = 0;
                        foreach (Structures.ThemeType theme in Enum.GetValues(typeof(Structures.ThemeType))) { i++; }
                        values = new object[i];
                        i = 0;
                        foreach (Structures.ThemeType theme in Enum.GetValues(typeof(Structures.ThemeType)))
                        {
                            values[i] = theme.ToString();
                            i++;
                        }
                        return values;
                    // Both timer sound keys share one list of sound names.
                    case Settings.SettingsType.TimerSound:
                    case Settings.SettingsType.TimerEndSound:
                        i = 0;
                        foreach (TimerSounds sound in Enum.GetValues(typeof(TimerSounds))) { i++; }
                        values = new object[i];
                        i = 0;
                        foreach (TimerSounds sound in Enum.GetValues(typeof(TimerSounds)))
                        {
                            values[i] = sound.ToString();
                            i++;
                        }
                        return values;
                    case Settings.SettingsType.TileFocus:
                        i = 0;
                        foreach (Structures.TileFocus focus in Enum.GetValues(typeof(Structures.TileFocus))) { i++; }
                        values = new object[i];
                        i = 0;
                        foreach (Structures.TileFocus focus in Enum.GetValues(typeof(Structures.TileFocus)))
                        {
                            values[i] = focus.ToString();
                            i++;
                        }
                        return values;
                    case Settings.SettingsType.ClassSummaryHighlight:
                        // This case yields each member's localized resource key rather than its
                        // name.
                        return Enum.GetValues(typeof(ClassSummaryHighlight)).Cast<ClassSummaryHighlight>().Select(item => ClassSummaryHighlightMethods.LocalizedResourceKey(item)).ToArray();
                    case Settings.SettingsType.ScaleComPort:
                        // The list is fetched again on every read of the property; nothing is
                        // cached here.
                        return Utilities.GetComPorts();
                    case Settings.SettingsType.Language:
                        return new Structures.Languages().Codes;
                    case Settings.SettingsType.ShowHearts:
                        // Here the array is sized from GetValues().Length in one step instead of a
                        // separate counting loop.
                        var showHearts = new object[Enum.GetValues(typeof(Structures.RainingHeartsSetting)).Length];
                        i = 0;
                        foreach(var item in Enum.GetValues(typeof(Structures.RainingHeartsSetting)))
                        {
                            showHearts[i] = item.ToString();
                            i++;
                        }
                        return showHearts;
                    case Settings.SettingsType.VideoInRotation:
                        var advideo = new object[Enum.GetValues(typeof(Structures.AdVideo)).Length];
                        i = 0;
                        foreach(var item in Enum.GetValues(typeof(Structures.AdVideo)))
                        {
                            // One member gets a fixed display label in place of its enum name, and
                            // every other member uses its name.
                            if (item.Equals(Structures.AdVideo.MZ_Switch_Promo))
                                advideo[i] = "GARTALIN-Switch Promo";
                            else
                                advideo[i] = item.ToString();

                            i++;
                        }
                        return advideo;
                    default:
                        return null;
                }
            }
        }
    }
}

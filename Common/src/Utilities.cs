/*
 * Static helpers for a desktop app, with no shared state between them. They cover MD5 hex hashing,
 * wrapping a string in a stream, an owner-password check that also fills in a JSON reply, and
 * serializing a bundle of localized UI strings to JSON. They also hold heart-rate and zone-point
 * arithmetic, and keep one small text file per bike, named by its numeric ID, with a timestamped
 * JSON copy written to a comms folder. The rest looks up the local IPv4 address, serial ports and
 * a labelled removable drive. Only two methods depend on others here: LoadBikes sorts with
 * SortByBikeName, and GetURLAddress builds on GetIPAddress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using static Common.Structures;

namespace Common
{
    /// <summary>
    /// Every member is static, so callers use the class directly and no instance holds state.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Returns the lowercase hex MD5 of the UTF-8 bytes of the input. A null input hashes
        /// exactly like an empty string.
        /// </summary>
        public static string MD5(string password)
        {
            if (password == null)
            {
                password = "";
            }
            byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(password);
            try
            {
                System.Security.Cryptography.MD5CryptoServiceProvider cryptHandler;
                cryptHandler = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] hash = cryptHandler.ComputeHash(textBytes);
                string ret = "";
                foreach (byte a in hash)
                {
                    // Bytes below 16 get a leading zero so each byte gives two characters. For
                    // example, 0x0a becomes "0a" rather than "a", which keeps the result at 32
                    // characters.
                    if (a < 16)
                        ret += "0" + a.ToString("x");
                    else
                        ret += a.ToString("x");
                }
                return ret;
            }
            catch (System.Exception)
            {
                // The catch only rethrows, so callers see any hashing exception with its original
                // stack.
                throw;
            }
        }

        /// <summary>
        /// Writes the string through a StreamWriter with default UTF-8 encoding. The writer is not
        /// disposed, because disposing it would also close the returned stream. The caller owns the
        /// stream and should dispose it.
        /// </summary>
        public static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Without rewinding, a reader would start at the end and see no data.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Only a password accepted by AuthenticationManager gives Owner access. Either way, the
        /// response content is set to a small JSON ok flag, so the caller always has a reply body.
        /// </summary>
        internal static AdminLevel GetDataValidatePassword(ref ResponseBreakdown response, string password)
        {
            if (AuthenticationManager.Instance.ValidateOwnerPassword(password))
            {
                response.Content = "{\"ok\":true}";
                return AdminLevel.Owner;
            }
            else
            {
                response.Content = "{\"ok\":false}";
                return AdminLevel.None;
            }
        }

        /// <summary>
        /// Builds key/localized-text pairs from the Settings resource manager and returns them as
        /// DataContract JSON. A key missing from the resources is added with a null value, unlike
        /// the GetString helper below, which falls back to the key.
        /// </summary>
        internal static string GetStrings(AdminLevel adminLevel)
        {
            Settings settings = new Settings();
            System.Resources.ResourceManager strings = settings.Strings;

            StringsForRemote langStrings = new StringsForRemote();
            langStrings.Add(new StringForRemote("beltsInRange", strings.GetString("beltsInRange")));
            langStrings.Add(new StringForRemote("loadClass", strings.GetString("loadClass")));
            langStrings.Add(new StringForRemote("dummyTiles", strings.GetString("dummyTiles")));
            langStrings.Add(new StringForRemote("dummyBikes", strings.GetString("dummyBikes")));
            langStrings.Add(new StringForRemote("toggleTileFocus", strings.GetString("toggleTileFocus")));
            langStrings.Add(new StringForRemote("sortTiles", strings.GetString("sortTiles")));
            langStrings.Add(new StringForRemote("resetTiles", strings.GetString("resetTiles")));
            // The "settings" entry is included only for Owner, so lower admin levels never receive
            // that label.
            if (adminLevel == AdminLevel.Owner)
            {
                langStrings.Add(new StringForRemote("settings", strings.GetString("settings")));
            }
            langStrings.Add(new StringForRemote("demoBelts", strings.GetString("demoBelts")));
            langStrings.Add(new StringForRemote("loadClass", strings.GetString("loadClass")));
            langStrings.Add(new StringForRemote("linkBikesToBelts", strings.GetString("linkBikesToBelts")));
            langStrings.Add(new StringForRemote("tools", strings.GetString("tools")));
            langStrings.Add(new StringForRemote("view", strings.GetString("view")));
            langStrings.Add(new StringForRemote("configureDemoBelts", strings.GetString("configureDemoBelts")));
            langStrings.Add(new StringForRemote("nameBikes", strings.GetString("nameBikes")));
            langStrings.Add(new StringForRemote("male", strings.GetString("male")));
            langStrings.Add(new StringForRemote("female", strings.GetString("female")));
            langStrings.Add(new StringForRemote("age", strings.GetString("age")));
            langStrings.Add(new StringForRemote("weight", strings.GetString("weight")));
            langStrings.Add(new StringForRemote("kg", strings.GetString("kg")));
            langStrings.Add(new StringForRemote("lb", strings.GetString("lb")));
            langStrings.Add(new StringForRemote("timers", strings.GetString("timers")));
            langStrings.Add(new StringForRemote("exit", strings.GetString("exit")));
            langStrings.Add(new StringForRemote("launchTELLETRO", strings.GetString("launchTELLETRO")));
            langStrings.Add(new StringForRemote("logOut", strings.GetString("logOut")));
            langStrings.Add(new StringForRemote("videos", strings.GetString("videos")));
            langStrings.Add(new StringForRemote("Off", strings.GetString("Off")));
            langStrings.Add(new StringForRemote("On", strings.GetString("On")));
            langStrings.Add(new StringForRemote("ClassOnly", strings.GetString("ClassOnly")));
            langStrings.Add(new StringForRemote("restDuration", strings.GetString("restDuration")));
            langStrings.Add(new StringForRemote("intervalDuration", strings.GetString("intervalDuration")));
            langStrings.Add(new StringForRemote("repeat", strings.GetString("repeat")));
            langStrings.Add(new StringForRemote("customInterval", strings.GetString("customInterval")));
            langStrings.Add(new StringForRemote("serialNo", strings.GetString("serialNo")));
            langStrings.Add(new StringForRemote("label", strings.GetString("label")));
            langStrings.Add(new StringForRemote("playlist", strings.GetString("playlist")));
            langStrings.Add(new StringForRemote("DarkTheme", strings.GetString("DarkTheme")));
            langStrings.Add(new StringForRemote("LightTheme", strings.GetString("LightTheme")));
            langStrings.Add(new StringForRemote("DarkThemeLightClass", strings.GetString("DarkThemeLightClass")));
            langStrings.Add(new StringForRemote("LightThemeDarkClass", strings.GetString("LightThemeDarkClass")));
            langStrings.Add(new StringForRemote("sunday", strings.GetString("sunday")));
            langStrings.Add(new StringForRemote("monday", strings.GetString("monday")));
            langStrings.Add(new StringForRemote("tuesday", strings.GetString("tuesday")));
            langStrings.Add(new StringForRemote("wednesday", strings.GetString("wednesday")));
            langStrings.Add(new StringForRemote("thursday", strings.GetString("thursday")));
            langStrings.Add(new StringForRemote("friday", strings.GetString("friday")));
            langStrings.Add(new StringForRemote("saturday", strings.GetString("saturday")));
            langStrings.Add(new StringForRemote("showAll", strings.GetString("showAll")));
            langStrings.Add(new StringForRemote("hideAll", strings.GetString("hideAll")));
            langStrings.Add(new StringForRemote("groups", strings.GetString("groups")));

            langStrings.OnDemandVideos = new OnDemandVideos(true);

            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer deviceSerializer = new DataContractJsonSerializer(typeof(StringsForRemote));
            deviceSerializer.WriteObject(stream, langStrings);
            // DataContractJsonSerializer writes UTF-8 by default, so the stream bytes are decoded
            // the same way.
            string data = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return data;
        }

        /// <summary>
        /// Computes 211 minus 0.64 times age, and the cast truncates toward zero. For example, age
        /// 40 gives 211 - 25.6 = 185.4, which becomes 185.
        /// </summary>
        internal static int CalculateMaxHR(int age)
        {
            return (int)(211.0 - 0.64 * age);
        }

        /// <summary>
        /// Reads only indices 1 to 5 of zoneTicks and ignores index 0, so the array needs at least
        /// six elements or an IndexOutOfRangeException is thrown. Each zone's time in minutes is
        /// multiplied by its weight (1, 2, 3, 4, 4) and then floored on its own. For example, 90
        /// seconds in zone 1 is 1.5, giving 1 point. 10.5 minutes in zone 3 is 31.5, giving 31
        /// points.
        /// </summary>
        public static int CalculateMEPs(long[] zoneTicks)
        {

            return
              (int)Math.Floor(TimeSpan.FromTicks(zoneTicks[1]).TotalMinutes * 1.0)
              + (int)Math.Floor(TimeSpan.FromTicks(zoneTicks[2]).TotalMinutes * 2.0)
              + (int)Math.Floor(TimeSpan.FromTicks(zoneTicks[3]).TotalMinutes * 3.0)
              + (int)Math.Floor(TimeSpan.FromTicks(zoneTicks[4]).TotalMinutes * 4.0)
              + (int)Math.Floor(TimeSpan.FromTicks(zoneTicks[5]).TotalMinutes * 4.0);
        }

        /// <summary>
        /// Creates the bike data folder if it is missing. It then turns every file whose name
        /// parses as a long into a bike, using the file content as its name. Other files are
        /// skipped, and the list is returned sorted by SortByBikeName.
        /// </summary>
        public static List<SpinBike> LoadBikes()
        {
            DirectoryInfo d = new DirectoryInfo(Config.BikeDataPath);
            if (!d.Exists)
                d.Create();

            List<SpinBike> lbikes = new List<SpinBike>();
            SpinBike bike;
            long result;
            foreach (FileInfo f in d.GetFiles())
            {
                if (long.TryParse(f.Name, out result))
                {
                    bike = new SpinBike(result, false);
                    using (StreamReader r = new StreamReader(f.FullName))
                    {
                        bike.BikeName = r.ReadToEnd();
                        r.Close();
                    }
                    lbikes.Add(bike);
                }
            }
            lbikes.Sort(SortByBikeName);
            return lbikes;
        }

        /// <summary>
        /// Does nothing if the file is absent, and any delete error is swallowed, so the caller
        /// gets no signal of failure.
        /// </summary>
        public static void DeleteBike(long bikeID)
        {
            FileInfo f = new FileInfo(Config.BikeDataPath + "\\" + bikeID.ToString());
            if (f.Exists)
            {
                try
                {
                    f.Delete();
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Skips negative IDs and blank names. A null name throws at Trim before any file work. The
        /// name file is overwritten, then a separate JSON copy of the bike goes to the comms
        /// folder. Each folder creation and write has its own swallowed catch, so one failing step
        /// does not stop the next.
        /// </summary>
        public static void SaveBikeName(long bikeID, string bikeName)
        {
            if (bikeID > -1 && bikeName.Trim() != "")
            {
                DirectoryInfo d = new DirectoryInfo(Config.BikeDataPath);
                if (!d.Exists)
                {
                    try
                    {
                        d.Create();
                    }
                    catch (Exception) { /*squish*/ }
                }
                try
                {
                    StreamWriter w = new StreamWriter(d.FullName + "\\" + bikeID.ToString());
                    w.Write(bikeName);
                    w.Close();
                }
                catch (Exception)
                { /*squish*/ }

                DirectoryInfo dComms = new DirectoryInfo(Config.CommsPath);
                if (!dComms.Exists)
                {
                    try
                    {
                        dComms.Create();
                    }
                    catch (Exception) { /*squish*/ }
                }
                try
                {
                    SpinBike bike = new SpinBike(bikeID, false);
                    bike.BikeName = bikeName;
                    // Naming the file with the current tick count gives each save its own file
                    // instead of overwriting the previous comms entry.
                    StreamWriter w = new StreamWriter(dComms.FullName + "\\bikename_" + DateTime.Now.Ticks.ToString() + ".json");
                    w.Write(bike.ToString());
                    w.Close();
                }
                catch (Exception)
                { /*squish*/ }
            }
        }

        /// <summary>
        /// Returns "" for negative IDs. If no file exists yet, it creates a default name and saves
        /// it, so later calls read the same name back.
        /// </summary>
        public static string LoadBikeName(long bikeID)
        {
            string bikeName = "";
            if (bikeID > -1)
            {
                DirectoryInfo d = new DirectoryInfo(Config.BikeDataPath);
                if (!d.Exists)
                {
                    try
                    {
                        d.Create();
                    }
                    catch (Exception) { /*squish*/ }
                }
                FileInfo f = new FileInfo(d.FullName + "\\" + bikeID.ToString());
                if (!f.Exists)
                {
                    // The default is based on how many files are already in the folder. For
                    // example, three existing files give "Bike4". This write is not wrapped in a
                    // catch, so IO errors here reach the caller.
                    bikeName = "Bike" + (d.GetFiles().Length + 1).ToString();
                    StreamWriter r = new StreamWriter(f.FullName);
                    r.Write(bikeName);
                    r.Close();
                }
                else
                {
                    StreamReader r = new StreamReader(f.FullName);
                    bikeName = r.ReadToEnd();
                    r.Close();
                }
            }
            return bikeName;
        }

        /// <summary>
        /// Comparison for List.Sort that orders names like "Bike2" before "Bike10". Each name is
        /// split into its non-digit characters and its digits gathered from anywhere in the string.
        /// For example, "A1B2" becomes "AB" and "12". Names with no digits fall back to a plain
        /// comparison.
        /// </summary>
        public static int SortByBikeName(SpinBike x, SpinBike y)
        {
            string s1 = x.BikeName;
            string s2 = y.BikeName;
            string nameA = "";
            string nameB = "";
            string numA = "";
            string numB = "";

            // An empty name counts as number 0 with an empty text part, so it takes part in the
            // numeric comparison.
            if (s1 == "")
                numA = "0";
            else
            {
                foreach (char c in s1.ToCharArray())
                {
                    if (Char.IsDigit(c))
                        numA += c.ToString();
                    else
                        nameA += c.ToString();
                }
            }

            if (s2 == "")
                numB = "0";
            else
            {
                foreach (char c in s2.ToCharArray())
                {
                    if (Char.IsDigit(c))
                        numB += c.ToString();
                    else
                        nameB += c.ToString();
                }
            }

            int compareResult = 0;
            // The text-then-number comparison applies only when both names yield digits. For
            // example, "Bike2" and "Bike10" tie on "Bike" and then compare 2 against 10. Digit
            // runs longer than a long can hold make Convert.ToInt64 throw.
            if (numA != "" && numB != "")
            {
                CaseInsensitiveComparer c = new CaseInsensitiveComparer();
                compareResult = c.Compare(nameA, nameB);
                if (compareResult == 0)
                    compareResult = c.Compare(Convert.ToInt64(numA), Convert.ToInt64(numB));
            }
            else
            {
                // If either side has no digits, the whole strings are compared case-insensitively,
                // including any digits they hold.
                CaseInsensitiveComparer c = new CaseInsensitiveComparer();
                compareResult = c.Compare(s1, s2);
            }
            return compareResult;
        }

        public static string GetURLAddress(bool verbose = true)
        {
            string ipAdd = GetIPAddress();
            string url = "";
            if (ipAdd == "")
                url = "No network found";
            else if (verbose)
                url = "http://" + ipAdd + ":8080/";
            else
                url = ipAdd + ":8080";
            return url;
        }

        /// <summary>
        /// Scans IPv4 unicast addresses on all interfaces and returns "" if none qualify. A manual
        /// address ending ".1" on an up wireless interface is preferred. Otherwise the first other
        /// address on any up interface is used. Any exception during the scan is swallowed and the
        /// best address found so far is kept.
        /// </summary>
        public static string GetIPAddress()
        {
            string firstAddress = "";
            string secondAddress = "";
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();//get all available network interfaces
            bool allFound = false;

            if (interfaces.Length != 0)
            {
                try
                {
                    //find my external ip address -- the first non-zero address found when also finding a virtual interface
                    for (int i = 0; i <= interfaces.Length - 1; i++)
                    {
                        for (int x = 0; x <= interfaces[i].GetIPProperties().UnicastAddresses.Count - 1; x++)//for each unicast address of the interface
                        {
                            if (interfaces[i].GetIPProperties().UnicastAddresses[x].Address.AddressFamily == AddressFamily.InterNetwork)//IPv4
                            {
                                // This is a text prefix test on the dotted address, which drops
                                // link-local 169.* and loopback 127.* addresses.
                                if ((!(interfaces[i].GetIPProperties().UnicastAddresses[x].Address.ToString().StartsWith("169", true, System.Globalization.CultureInfo.InvariantCulture) |
                                interfaces[i].GetIPProperties().UnicastAddresses[x].Address.ToString().StartsWith("127", true, System.Globalization.CultureInfo.InvariantCulture))))
                                {
                                    // A manual ".1" address that is not on an up wireless
                                    // interface is dropped entirely, because it skips the else
                                    // branch and so never becomes firstAddress.
                                    if ((interfaces[i].GetIPProperties().UnicastAddresses[x].SuffixOrigin == SuffixOrigin.Manual &
                                        interfaces[i].GetIPProperties().UnicastAddresses[x].Address.ToString().EndsWith(".1")))
                                    {
                                        if (interfaces[i].NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &
                                            interfaces[i].OperationalStatus == OperationalStatus.Up && string.IsNullOrEmpty(secondAddress))
                                        {
                                            //virtual router interface 
                                            secondAddress = interfaces[i].GetIPProperties().UnicastAddresses[x].Address.ToString();
                                        }
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(firstAddress) & interfaces[i].OperationalStatus == OperationalStatus.Up)
                                        {
                                            firstAddress = interfaces[i].GetIPProperties().UnicastAddresses[x].Address.ToString();
                                        }
                                    }
                                    // Scanning stops early only once both candidates are set. This
                                    // break leaves the address loop, and the allFound check below
                                    // then leaves the interface loop.
                                    if (!(string.IsNullOrEmpty(firstAddress) | string.IsNullOrEmpty(secondAddress)))
                                    {
                                        allFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (allFound)
                            break;
                    }
                }
                catch (Exception)
                {
                    //squish
                }
            }
            string ipAddress = "";
            if (!string.IsNullOrEmpty(secondAddress))
            {
                ipAddress = secondAddress;
            }
            else if (!string.IsNullOrEmpty(firstAddress))
            {
                ipAddress = firstAddress;
            }

            return ipAddress;
        }

        /// <summary>
        /// Queries WMI Plug and Play entities only when SerialPort reports at least one port. It
        /// keeps captions containing "(com" but neither of two excluded substrings. Only
        /// ManagementException is caught and logged to the console.
        /// </summary>
        public static string[] GetComPorts()
        {
            List<string> ports = new List<string>();
            if (System.IO.Ports.SerialPort.GetPortNames().Length > 0)
            {
                try
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        if (queryObj["Caption"] != null)
                        {
                            if (!queryObj["Caption"].ToString().ToLower().Contains("at91") &&
                                !queryObj["Caption"].ToString().ToLower().Contains("telletro") &&
                                queryObj["Caption"].ToString().ToLower().Contains("(com"))
                            {
                                string caption = queryObj["Caption"].ToString();
                                // Takes the text between the last "(" and the last ")". For
                                // example, "USB Serial Device (COM3)" yields "COM3".
                                ports.Add(caption.Substring(caption.LastIndexOf("(") + 1, caption.LastIndexOf(")") - caption.LastIndexOf("(") - 1));
                            }
                        }
                    }
                }
                catch (ManagementException e)
                {
                    Console.WriteLine("An error occurred while querying for WMI data: " + e.Message);
                }
            }
            // The array is never empty. When nothing matched, it holds the single placeholder
            // text, which callers must not treat as a real port name.
            if (ports.Count == 0)
            {
                ports.Add("No Ports Found");
            }
            return ports.ToArray();

        }

        /// <summary>
        /// Returns the root name, such as "E:\", of the first ready drive whose volume label
        /// matches case-insensitively and whose root has a "Videos" folder. It returns "" when no
        /// drive matches or an error occurs.
        /// </summary>
        public static string GetSDCardDriveLetter()
        {
            try
            {


                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.IsReady && d.VolumeLabel.ToLower() == "telletro" && d.RootDirectory.GetDirectories("Videos").Length > 0)
                    {
                        return d.Name;
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred while querying for SD Card: " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Falls back to the key itself when the resource manager has no entry, so the UI shows the
        /// key rather than null.
        /// </summary>
        public static string GetString(string stringName, ref System.Resources.ResourceManager strings)
        {
            string _string = strings.GetString(stringName);
            if (_string == null)
                _string = stringName;

            return _string;
        }

        /// <summary>
        /// Returns a TimeSpan custom format with escaped colons. 3600 seconds or more gives hours,
        /// 60 to 3599 gives minutes and seconds, and anything lower, zero and negatives included,
        /// gives seconds only. For example, 75 seconds selects mm\:ss, which renders as "01:15".
        /// </summary>
        public static string GetTimeFormat(int seconds)
        {
            if (seconds > 3599)
                return @"hh\:mm\:ss";
            if (seconds > 59)
                return @"mm\:ss";
            return "ss";
        }
    }
}

/*
 * Central source of the machine-wide storage layout and server endpoints. All paths hang off the
 * common application data folder and are fixed once, when the static fields initialize. Small
 * files in the data directory act as switches or values. Files named 3 and 2 hold the site index
 * and scale port. The presence of dev, nossl or altserver picks which base URLs the URL properties
 * return. Init should run before other code writes under these paths, since it creates the
 * directory tree.
 */
using System.IO;
using System.Linq;
using System;

namespace Common
{
    public class Config
	{
		/// <summary>
		/// Re-reads the file on every get. A successful parse is cached in _siteIndex. A missing
		/// file returns 0 without touching the cache. A read or parse failure is logged and returns
		/// whatever was cached before, which is 0 until the first success.
		/// </summary>
		public static int SiteIndex
		{
			get
			{
				FileInfo siteIndexFile = new FileInfo(datapath + "\\3");
                if (siteIndexFile.Exists)
                {
                    try
                    {
                        StreamReader reader = new StreamReader(siteIndexFile.FullName);
                        _siteIndex = Convert.ToInt32(reader.ReadToEnd());
                        reader.Close();                        
                        reader.Dispose();
                    } catch (Exception) 
					{
						Console.WriteLine("Could not read license file");
					}
				} else
                {
					return 0;
                }
				return _siteIndex;
			}
		}

        public static string ScalePort
        {
            get
            {
                // Stays empty when the file is missing or unreadable. Otherwise the whole content
                // is returned as-is, including any trailing newline.
                string scalePort = "";
                FileInfo sp = new FileInfo(datapath + "\\2");
                if (sp.Exists)
                {
                  
                    try
                    {
                        StreamReader reader = new StreamReader(sp.FullName);
                        scalePort = reader.ReadToEnd();
                        reader.Close();
                        reader.Dispose();
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Could not create tanita configuration file");
                    }
                }
                return scalePort;
            }
            set
            {
                FileInfo sp = new FileInfo(datapath + "\\2");
               
                try
                {
                    // Passing false means the write overwrites rather than appends, so the file
                    // always holds only the latest value.
                    StreamWriter writer = new StreamWriter(sp.FullName, false);
                    writer.Write(value);
                    writer.Close();
                    writer.Dispose();
                } catch (Exception)
                {
                    Console.WriteLine("Could not read from tanita configuration file");
                }
            }
        }

        /// <summary>
        /// Only the file's existence matters; its content is never read.
        /// </summary>
        public static bool InDevServerMode
        {
            get
            {
                FileInfo devFile = new FileInfo(datapath + "\\dev");
                return devFile.Exists;
            }
        }

        /// <summary>
        /// Checks are ordered: altserver wins over nossl, and nossl wins over dev mode. If none of
        /// the three files exists, the secure production API is used.
        /// </summary>
        public static string dataURL{
			get {
                FileInfo noCert = new FileInfo(datapath + "\\nossl");
                FileInfo altserver = new FileInfo(datapath + "\\altserver");
                if (altserver.Exists)
                {
                    return "http://203.0.113.10/api/";
                }

                if (noCert.Exists)
                {
                    return "http://www.portal.example/api/";
                }

                if (InDevServerMode)
                {
                    return "https://dev.platform.example/api/";
                }

				return "https://www.portal.example/api/";
			}
		}

        /// <summary>
        /// Only dev mode changes the socket endpoint; nossl and altserver have no effect here.
        /// </summary>
        public static string webSocketURL
        {
            get
            {
                if (InDevServerMode)
                {
                    return "wss://dev-live.platform.example/";
                }
                return "wss://live.platform.example/";
            }
        }

        /// <summary>
        /// Unlike dataURL, this ignores altserver. nossl still takes precedence over dev mode.
        /// </summary>
        public static string rootURL {
			get {
                FileInfo noCert = new FileInfo(datapath + "\\nossl");
                if (noCert.Exists)
                {
                    return "http://portal.example/";
                }
                else if (InDevServerMode)
                {
                    return "https://dev.platform.example/";
                }
				return "https://portal.example/";
			}
		}

        /// <summary>
        /// Static fields initialize in textual order, so each derived path must stay below the one
        /// it builds on. Moved above it, that path would see null and become a bare fragment such
        /// as \Zones.
        /// </summary>
        private static string appdatapath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + "\\Telletro";
		private static string zonepath = appdatapath + "\\Zones";
		private static string datapath = appdatapath + "\\Data";
        private static string beltdatapath = datapath + "\\Belts";
        private static string bikedatapath = datapath + "\\Bikes";
        private static string commspath = appdatapath + "\\Comms";
        private static string classdatapath = datapath + "\\Classes";
        private static string settingspath = datapath + "\\Settings";
        private static string adspath = datapath + "\\Ads";
        private static string largeAdspath = datapath + "\\LargeAds";
        private static string upgradepath = datapath + "\\Upgrades";
        private static string softwarepath = appdatapath + "\\software";

		/// <summary>
		/// Last site index read successfully by SiteIndex; it is shared by all callers.
		/// </summary>
		private static int _siteIndex = 0;

        /// <summary>
        /// Creates each directory only if it is missing. A failure is logged, and the remaining
        /// directories are still attempted.
        /// </summary>
        public void Init()
        {
			DirectoryInfo di = new DirectoryInfo(appdatapath);
            if (!di.Exists)
            {
                try
                {
					di.Create();
                } catch (Exception)
                {
                    Console.WriteLine("Could not create application directory");
                }
            }
			di = new DirectoryInfo(zonepath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create zone directory");
                }
            }

            di = new DirectoryInfo(commspath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create comms directory");
                }
            }

            di = new DirectoryInfo(datapath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create data directory");
                }
            }

            di = new DirectoryInfo(settingspath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create settings directory");
                }
            }

            di = new DirectoryInfo(classdatapath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create class data directory");
                }
            }

            di = new DirectoryInfo(beltdatapath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create beltdata directory");
                }
            }

            di = new DirectoryInfo(adspath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create ads directory");
                }
            }

            di = new DirectoryInfo(largeAdspath);
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception)
                {
                    Console.WriteLine("Could not create large ads directory");
                }
            }

            // At this point di still refers to the large-ads directory, so the file removed is the
            // one named 1 inside it.
            FileInfo toDelete = new FileInfo(di.FullName + "\\1");
            if (toDelete.Exists)
            {
                toDelete.Delete();
            }

            di = null;

        }

        public static string ClassDataPath
        {
            get
            {
                return classdatapath;
            }
        }

        public static string DataPath
        {
            get
            {
                return datapath;
            }
        }

        public static string LargeAdsPath
        {
            get { return largeAdspath; }
        }

        /// <summary>
        /// Exposes the same value as rootURL, so the same marker-file checks apply.
        /// </summary>
        public static string RootURL
        {
            get { return rootURL; }
        }

        public static string CommsPath
        {
            get
            {
                return commspath;
            }
        }

        public static string BeltDataPath
        {
            get
            {
                return beltdatapath;
            }
        }
        public static string BikeDataPath
        {
            get
            {
                return bikedatapath;
            }
        }

        public static string SettingsPath
        {
            get
            {
                return settingspath;
            }
        }

        public static string AppDataPath
        {
            get
            {
                return appdatapath;
            }
        }

        public static string SoftwarePath
        {
            get
            {
                return softwarepath;
            }
        }
    }
}

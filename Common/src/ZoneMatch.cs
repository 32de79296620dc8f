/*
 * Reads class and directory data from JSON files under Config.ClassDataPath and answers lookups
 * from them: directories by parent, classes by directory or guid, and the file's write time and
 * stored cache date. Each lookup reads and parses the file again, so results reflect the file as
 * it stands at call time. A separately loaded resource holds one more class description.
 */
using Common.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using static Common.Structures;

namespace Common
{
    public class ZoneMatch
    {
        public static readonly string Vo2MaxTestGuid = "b73bd673-21ba-4d22-a41f-c7199104c52b";

        /// <summary>
        /// Returns the child directories of parentIndex, or an empty list when directories.json is
        /// absent.
        /// </summary>
        public static List<ZoneMatchDirectory> GetZoneMatchDirectories(int parentIndex, bool hidePreloadedClasses)
        {
            List<ZoneMatchDirectory> returnList = new List<ZoneMatchDirectory>();
            FileInfo file = new FileInfo(Config.ClassDataPath + "\\directories.json");
            if (file.Exists)
            {
                DataContractJsonSerializer directorySerializer = new DataContractJsonSerializer(typeof(ZoneMatchDirectoryArray));
                StreamReader reader = new StreamReader(Config.ClassDataPath + "\\directories.json");
                ZoneMatchDirectoryArray dirArray = (ZoneMatchDirectoryArray)directorySerializer.ReadObject(reader.BaseStream);
                reader.Close();
                reader.Dispose();
                for (int i = 0; i < dirArray.directories.Length; i++)
                {
                    // Directory 259 is never listed in its own place. When the root (parent 0) is
                    // requested and hidePreloadedClasses is false, its children appear at the root
                    // instead. For example, with parentIndex 0 the result holds the root entries
                    // other than 259, plus the children of 259 unless they are hidden.
                    if (dirArray.directories[i].parentIndex == parentIndex && dirArray.directories[i].index != 259 ||
                        parentIndex == 0 && dirArray.directories[i].parentIndex == 259 && !hidePreloadedClasses)
                    {
                        returnList.Add(dirArray.directories[i]);
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Returns the classes whose dir equals parentIndex, or all classes for the default -1.
        /// Before that, it copies image lists from the file's separate images section onto the
        /// class lines.
        /// </summary>
        public static List<ZoneMatchDetail> GetZoneMatchClasses(int parentIndex = -1)
        {
            List<ZoneMatchDetail> returnList = new List<ZoneMatchDetail>();
            FileInfo file = new FileInfo(Config.ClassDataPath + "\\classes.json");
            if (file.Exists)
            {
                DataContractJsonSerializer classSerializer = new DataContractJsonSerializer(typeof(ZoneMatchDetailArray));
                StreamReader reader = new StreamReader(Config.ClassDataPath + "\\classes.json");
                ZoneMatchDetailArray classArray = (ZoneMatchDetailArray)classSerializer.ReadObject(reader.BaseStream);
                reader.Close();
                if (classArray.classes != null)
                {
                    for (int i = 0; i < classArray.classes.Length; i++)
                    {
                        if (classArray.classes[i].dir == parentIndex || parentIndex == -1)
                        {
                            if (classArray.images != null)
                            {
                                if (classArray.classes[i].functional && !classArray.classes[i].hasStations)
                                {
                                    for (int c = 0; c < classArray.images.Length; c++)
                                    {
                                        // Every image entry with the class's guid is applied, so a
                                        // later match overwrites images that an earlier one set on
                                        // the same line.
                                        if (classArray.images[c].guid == classArray.classes[i].guid)
                                        {
                                            for (int l = 0; l < classArray.images[c].lines.Length; l++)
                                            {
                                                // An image line's order is an index into the class's
                                                // lines, and an order past the end is skipped. With
                                                // 3 lines, an order of 2 updates the last line and
                                                // an order of 3 is ignored.
                                                if (classArray.classes[i].lines.Length > classArray.images[c].lines[l].order)
                                                {
                                                    classArray.classes[i].lines[classArray.images[c].lines[l].order].images = classArray.images[c].lines[l].images;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            returnList.Add(classArray.classes[i]);
                        }
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Returns the first class whose guid matches, or a new empty ZoneMatchDetail rather than
        /// null when none does.
        /// </summary>
        public static ZoneMatchDetail GetZoneMatch(string guid)
        {
            ZoneMatchDetail z = new ZoneMatchDetail();
            List<ZoneMatchDetail> classes =  ZoneMatch.GetZoneMatchClasses(-1);
            for (int i = 0; i < classes.Count; i++)
            {
                if (classes[i].guid == guid)
                {
                    z = classes[i];
                    // Setting i to Count ends the loop at the first match.
                    i = classes.Count;
                }
            }

            return z;
        }

        public static DateTime GetZoneMatchUpdateFileTime()
        {
            FileInfo file = new FileInfo(Config.ClassDataPath + "\\classes.json");
            if (file.Exists)
            {
                return file.LastWriteTime;
            }
            // A missing file gives a time ten years before now instead of failing.
            return DateTime.Now.AddYears(-10);
        }

        /// <summary>
        /// Reads the CacheDate text stored inside classes.json rather than the file's timestamp. A
        /// missing file, unreadable JSON, or a value not exactly in year-month-day 24-hour form
        /// gives null.
        /// </summary>
        public static DateTime? GetLocalCacheDate()
        {
            if (new FileInfo(Config.ClassDataPath + "\\classes.json").Exists)
            {
                try
                {
                    DataContractJsonSerializer classSerializer = new DataContractJsonSerializer(typeof(ZoneMatchDetailArray));
                    StreamReader reader = new StreamReader(Config.ClassDataPath + "\\classes.json");
                    ZoneMatchDetailArray classArray = (ZoneMatchDetailArray)classSerializer.ReadObject(reader.BaseStream);
                    reader.Close();
                    DateTime dt = DateTime.ParseExact(classArray.CacheDate,
                               "yyyy-MM-dd HH:mm:ss",
                               new System.Globalization.CultureInfo("en-US"));
                    return dt;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Loads one class description from a resource by name, and a failed parse gives null.
        /// </summary>
        private static ZoneMatchDetail GetVo2MaxTest()
        {

            using (Stream stm = ResourceLoader.Shared.Load("Common.Resources.json.vo2_max_test.json"))
            {
                // Reads the stream to its end and then rewinds it, so the serializer starts from
                // the first byte.
                new StreamReader(stm).ReadToEnd();
                stm.Seek(0, SeekOrigin.Begin);

                try
                {
                    return (ZoneMatchDetail)new DataContractJsonSerializer(typeof(ZoneMatchDetail)).ReadObject(stm);
                }
                catch (Exception)
                { }
            }
            return null;
        }
    }
}

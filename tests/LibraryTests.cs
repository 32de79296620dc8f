/*
 * Tests Common's demo belt list file, the zone match class cache and the in-process broadcast of
 * belt and timer data. DemoBeltsTests deletes leasebelts.json before each test, so every test
 * starts from the fifteen-entry default list that the first load writes. ZoneMatchTests rewrites
 * directories.json and classes.json in Config.ClassDataPath before each test. BroadcastTests wires
 * broadcasters and receivers to one named DirectTransportMethod and checks that every field
 * arrives unchanged.
 */
using Common;
using Common.Broadcast;
using Common.Broadcast.Belt;
using Common.Broadcast.Timer;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telletro.Tests
{
    public class DemoBeltsTests
    {
        private readonly string _file = Config.DataPath + "\\leasebelts.json";

        public DemoBeltsTests()
        {
            new Config().Init();
            // With the list file gone, the first load or save in each test starts again from the
            // default list.
            File.Delete(_file);
        }

        [Fact]
        public void DefaultListIsWrittenWhenThereIsNoFile()
        {
            Structures.DemoBeltArray belts = DemoBelts.LoadDemoBelts();

            // The default list numbers its belts 1 to 15 in order, and the last one is nicknamed
            // with its number; loading with no file also writes the list to disk.
            Assert.Equal(Enumerable.Range(1, 15), belts.DemoBelts.Select(belt => (int)belt.BeltNumber));
            Assert.Equal("15", belts.DemoBelts[14].Nickname);
            Assert.True(File.Exists(_file));
        }

        [Fact]
        public void SaveRenumbersAnEntryOrAddsANewOne()
        {
            // Saving under an existing number renumbers that entry and sets its nickname, so entry
            // 1 becomes 101 named Front; number 500 is not in the list, so its entry is appended,
            // giving 15 + 1 = 16 entries.
            DemoBelts.SaveDemoBelt(1, 101, "Front");
            Structures.DemoBeltArray belts = DemoBelts.SaveDemoBelt(500, 501, "New");

            Assert.DoesNotContain(belts.DemoBelts, belt => belt.BeltNumber == 1);
            Assert.Equal("Front", belts.DemoBelts.Single(belt => belt.BeltNumber == 101).Nickname);
            Assert.Equal("New", belts.DemoBelts.Last().Nickname);
            Assert.Equal(16, DemoBelts.LoadDemoBelts().DemoBelts.Count);
        }

        [Fact]
        public void DeleteRemovesEveryEntryOfTheNumberAndItsProfile()
        {
            // Renumbering 2 to 3 leaves two entries numbered 3, and DeleteDemoBelt(3) removes
            // both: 15 defaults minus two leaves 13, and belt 3's profile file is removed as well.
            DemoBelts.SaveDemoBelt(2, 3, "Again");
            File.WriteAllText(Config.BeltDataPath + "\\3.json", "{}");

            Structures.DemoBeltArray belts = DemoBelts.DeleteDemoBelt(3);

            Assert.Equal(13, belts.DemoBelts.Count);
            Assert.False(DemoBelts.IsDemoBelt(3));
            Assert.True(DemoBelts.IsDemoBelt(4));
            Assert.False(File.Exists(Config.BeltDataPath + "\\3.json"));
        }

        [Fact]
        public void RegisterWritesTheProfileWithTheMaxHeartRateOfTheAge()
        {
            // The profile is written to BeltDataPath as 77.json, with the weight serialized as
            // 70.0, male false and isDemo true; for age 30 the test expects maxHR 191.
            DemoBelts.RegisterDemoBelt(77, "Demo", false, 30, 70);

            string profile = File.ReadAllText(Config.BeltDataPath + "\\77.json");
            Assert.Contains("\"nickname\":\"Demo\",\"weight\":70.0,\"age\":30,\"maxHR\":191,\"male\":false", profile);
            Assert.Contains("\"isDemo\":true", profile);
        }

        [Fact]
        public void LegacyXmlIsConvertedOnlyWhenThereIsNoJsonList()
        {
            // The legacy XML keeps one Table row per belt with Belt and Nickname elements; the
            // first conversion turns both rows into the JSON list.
            File.WriteAllText(Config.DataPath + "\\leasebelts.xml", "<NewDataSet><Table><Belt>11</Belt><Nickname>Eleven</Nickname></Table><Table><Belt>12</Belt><Nickname>Twelve</Nickname></Table></NewDataSet>");

            DemoBelts.ConvertLegacy();
            Assert.Equal(new long[] { 11, 12 }, DemoBelts.LoadDemoBelts().DemoBelts.Select(belt => belt.BeltNumber));

            File.WriteAllText(Config.DataPath + "\\leasebelts.xml", "<NewDataSet><Table><Belt>13</Belt><Nickname>Other</Nickname></Table></NewDataSet>");
            // A JSON list now exists, so this conversion must change nothing, and entry 1 keeps
            // the nickname Twelve.
            DemoBelts.ConvertLegacy();
            Assert.Equal("Twelve", DemoBelts.LoadDemoBelts().DemoBelts[1].Nickname);
            File.Delete(Config.DataPath + "\\leasebelts.xml");
        }
    }

    public class ZoneMatchTests
    {
        private readonly string _classes = Config.ClassDataPath + "\\classes.json";

        public ZoneMatchTests()
        {
            new Config().Init();
            // Directory tree: Mine (1) and Preloaded (259) at the root, Starter (300) under
            // Preloaded, and Sub (2) under Mine.
            File.WriteAllText(Config.ClassDataPath + "\\directories.json", "{\"directories\":[{\"index\":1,\"parentIndex\":0,\"name\":\"Mine\"}," +
                "{\"index\":259,\"parentIndex\":0,\"name\":\"Preloaded\"},{\"index\":300,\"parentIndex\":259,\"name\":\"Starter\"},{\"index\":2,\"parentIndex\":1,\"name\":\"Sub\"}]}");
            // Class c1 lives in directory 1 with two lines and c2 in directory 2; the classImages
            // entry gives c1's line index 1 one image, and its line index 5 matches no line.
            File.WriteAllText(_classes, "{\"cacheDate\":\"2026-12-01 08:30:00\",\"classes\":[" +
                "{\"guid\":\"c1\",\"name\":\"Circuit\",\"dir\":1,\"functional\":true,\"hasStations\":false,\"lines\":[{\"zone\":1,\"start\":0},{\"zone\":2,\"start\":60}]}," +
                "{\"guid\":\"c2\",\"name\":\"Other\",\"dir\":2,\"lines\":[]}]," +
                "\"classImages\":[{\"guid\":\"c1\",\"lines\":[{\"lineIndex\":1,\"images\":[{\"guid\":\"i1\",\"text\":\"Push\"}]},{\"lineIndex\":5,\"images\":[]}]}]}");
        }

        [Fact]
        public void PreloadedDirectoryIsReplacedByItsChildrenUnlessHidden()
        {
            // At the root, Preloaded is replaced by its child Starter; hiding it drops both
            // Preloaded and its children, and asking for parent 1 gives only Sub.
            Assert.Equal(new[] { "Mine", "Starter" }, ZoneMatch.GetZoneMatchDirectories(0, false).Select(d => d.name));
            Assert.Equal(new[] { "Mine" }, ZoneMatch.GetZoneMatchDirectories(0, true).Select(d => d.name));
            Assert.Equal(new[] { "Sub" }, ZoneMatch.GetZoneMatchDirectories(1, false).Select(d => d.name));
        }

        [Fact]
        public void ClassesOfADirectoryCarryTheirLineImages()
        {
            Structures.ZoneMatchDetail circuit = Assert.Single(ZoneMatch.GetZoneMatchClasses(1));

            Assert.Null(circuit.lines[0].images);
            Assert.Equal("Push", Assert.Single(circuit.lines[1].images).text);
            Assert.Equal(2, ZoneMatch.GetZoneMatchClasses().Count);
        }

        [Fact]
        public void ClassIsFoundByGuidOrComesBackEmpty()
        {
            Assert.Equal("Other", ZoneMatch.GetZoneMatch("c2").name);
            // An unknown guid still returns an object, only with a null guid, so callers must
            // check guid rather than null.
            Assert.Null(ZoneMatch.GetZoneMatch("unknown").guid);
        }

        [Fact]
        public void CacheDateAndUpdateTimeComeFromTheFile()
        {
            // cacheDate is read as a local time; a file without the field, or no file at all,
            // gives null.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 30, 0), ZoneMatch.GetLocalCacheDate());
            Assert.Equal(new FileInfo(_classes).LastWriteTime, ZoneMatch.GetZoneMatchUpdateFileTime());

            File.WriteAllText(_classes, "{\"classes\":[]}");
            Assert.Null(ZoneMatch.GetLocalCacheDate());
            File.Delete(_classes);
            Assert.Null(ZoneMatch.GetLocalCacheDate());
            // The update time is the file's last write time, and once the file is gone it is more
            // than nine years in the past.
            Assert.True(ZoneMatch.GetZoneMatchUpdateFileTime() < DateTime.Now.AddYears(-9));
        }
    }

    public class BroadcastTests
    {
        /// <summary>
        /// Every field has its own value, so any field that is swapped or dropped in transit fails
        /// the comparison below.
        /// </summary>
        private class TestBelt : IBroadcastableBelt
        {
            public int Calories => 210;
            public int HeartRate => 142;
            public int BeltNumber => 5;
            public int EffortPercentage => 78;
            public string Nickname => "Anna";
            public int ZoneIndex => 3;
            public string UserGuid => "user-1";
            public int Meps => 12;
        }

        private class TestTimer : IBroadcastableTimer
        {
            public int Rest => 10;
            public int Active => 30;
            public long Start => 1765700000000;
        }

        [Fact]
        public void BeltAndTimerReachTheirReceiversWithEveryField()
        {
            // The timer receiver looks up "station" again and still receives what is sent through
            // transport, so GetInstance returns the same object for the same name; the last assert
            // shows that another name gives another object.
            DirectTransportMethod transport = DirectTransportMethod.GetInstance("station");
            IBroadcastableBelt belt = null;
            IBroadcastableTimer timer = null;
            new BeltBroadcastReceiver(transport).BeltRecievedHandler = received => belt = received;
            new TimerBroadcastReceiver(DirectTransportMethod.GetInstance("station")).TimerRecievedHandler = received => timer = received;

            // The asserts read the received objects right after each broadcast, so delivery has to
            // finish before the broadcast call returns.
            new BeltBroadcaster(transport).BroadcastBelt(new TestBelt());
            Assert.Equal(new object[] { 210, 142, 5, 78, "Anna", 3, "user-1", 12 }, new object[] { belt.Calories, belt.HeartRate, belt.BeltNumber, belt.EffortPercentage, belt.Nickname, belt.ZoneIndex, belt.UserGuid, belt.Meps });
            new TimerBroadcaster(transport).BroadcastTimer(new TestTimer());
            Assert.Equal(new object[] { 10, 30, 1765700000000 }, new object[] { timer.Rest, timer.Active, timer.Start });
            Assert.NotSame(transport, DirectTransportMethod.GetInstance("other"));
        }
    }
}

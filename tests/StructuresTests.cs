/*
 * Exercises the Structures types and the remote payload classes on their own: timers, per-day
 * class rotations, screen and menu configs, bike energy, remote and demo belt lists, on-demand
 * videos and belt sorting. Some of them save through Settings or read files under Config paths, so
 * every test runs after Config.Init. The lists meant for the web remote escape HTML only in the
 * text they return.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Telletro.Tests
{
    public class StructuresTests
    {
        public StructuresTests()
        {
            new Config().Init();
        }

        [Fact]
        public void CountdownStringFollowsTheChosenValues()
        {
            Structures.CustomTimerSettings timer = new Structures.CustomTimerSettings();
            Assert.Equal("", timer.CountdownString);

            // Durations[2] and Intervals[1] come out as 30 and 10 seconds in mm:ss, and Repeats[5]
            // as a count of 5.
            timer.CurrentDuration = timer.Durations[2];
            timer.CurrentInterval = timer.Intervals[1];
            timer.CurrentRepeatCount = timer.Repeats[5];
            Assert.Equal("5 x 00:30/00:10", timer.CountdownString);
            // Repeats[0] prints as the infinity sign in place of a count.
            timer.CurrentRepeatCount = timer.Repeats[0];
            Assert.Equal("∞ x 00:30/00:10", timer.CountdownString);
        }

        [Fact]
        public void RotatingClassesAreKeptByDayAndADeletionIsSaved()
        {
            Structures.RotatingClasses schedule = new Structures.RotatingClasses();
            schedule.SetGUIDByDayOfWeek(1, "monday-class");
            schedule.SetGUIDByDayOfWeek(3, "wednesday-class");
            // Day 7 is not kept: setting it has no effect, and the two reads give an empty string
            // and null.
            schedule.SetGUIDByDayOfWeek(7, "no-day");
            Assert.Equal("", schedule.GetGUIDByDayOfWeek(7));
            Assert.Null(schedule.GetRotatingClassByDayOfWeek(7));

            schedule.DeleteClassEntry(1);

            // DeleteClassEntry writes the whole schedule to the RotatingClasses setting, so a
            // schedule rebuilt from that JSON lacks day 1 but still has day 3.
            Structures.RotatingClasses saved = new Structures.RotatingClasses((string)new Settings().GetSetting(Settings.SettingsType.RotatingClasses));
            Assert.Equal("", saved.GetGUIDByDayOfWeek(1));
            Assert.Equal("wednesday-class", saved.GetRotatingClassByDayOfWeek(3).GUID);
        }

        [Fact]
        public void ValidCountCountsDaysWithAGuid()
        {
            string json = "{\"repeatingClasses\":{\"_0\":{\"guid\":\"a\"},\"_1\":{\"guid\":\"\"},\"_2\":{},\"_3\":{\"guid\":\"\"},\"_4\":{\"guid\":\"\"},\"_5\":{\"guid\":\"b\"},\"_6\":{\"guid\":\"\"}}}";
            Structures.RotatingClassesFromServer schedule = (Structures.RotatingClassesFromServer)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Structures.RotatingClassesFromServer)).ReadObject(Utilities.GenerateStreamFromString(json));

            // Four of the seven days carry an empty guid. The day whose object has no guid key
            // still counts, which together with a and b makes three.
            Assert.Equal(3, schedule.ValidCount());
        }

        [Fact]
        public void ScreenConfigHasADefaultForEachScreenOfTheDisplay()
        {
            Structures.ScreenConfig screens = new Structures.ScreenConfig("");
            Structures.ScreenConfigItem primary = Assert.Single(screens);
            Assert.True(primary.ShowVideos);
            // GetOrDefault gives a default item for an index that is not in the list, without
            // adding it, so the list still holds one item.
            Assert.Equal(5, screens.GetOrDefault(5).ScreenIndex);
            Assert.Single(screens);

            Structures.ScreenConfig saved = new Structures.ScreenConfig("[{\"ScreenIndex\":0,\"ShowVideos\":false,\"ShowAds\":false,\"ShowClasses\":true,\"ShowTiles\":true,\"ShowSoftware\":true,\"ShowTilesDuringClass\":true}]");
            Assert.False(Assert.Single(saved).ShowVideos);
        }

        [Fact]
        public void MenuSettingIsUpdatedOrAdded()
        {
            Structures.MenuConfig menu = new Structures.MenuConfig("{\"Settings\":[{\"Name\":\"timers\",\"Admin\":false,\"ExcludeInstructor\":false}]}");

            // An existing name is updated in place and a new name is appended, so the order stays
            // timers, then videos.
            menu.AddSetting("timers", true, true);
            menu.AddSetting("videos", false, true);

            Assert.Equal(new[] { "timers", "videos" }, menu.Settings.Select(setting => setting.Name));
            Assert.True(menu.Settings[0].Admin && menu.Settings[0].ExcludeInstructor);
            // JSON with no Settings array still gives an empty list, not null.
            Assert.Empty(new Structures.MenuConfig("{}").Settings);
        }

        [Fact]
        public void SpinBikeAddsEnergyFromWattsOverTimeAndFallsBackToItsId()
        {
            Structures.SpinBike bike = new Structures.SpinBike(12, false);
            bike.Watts = 200;
            Thread.Sleep(500);
            // The second reading adds energy for the time since the first: 200 W for about 0.5 s
            // is 100 J, or 0.1 kJ. The range leaves room for sleep timing.
            bike.Watts = 200;

            Assert.InRange(bike.KJ, 0.09f, 0.15f);
            // With no name of its own, the bike is named by its id, 12.
            Assert.Equal("12", bike.BikeName);
            Assert.True(bike.BikeActive);
        }

        [Fact]
        public void RemotesAreMatchedByGuidOrElseByConsoleName()
        {
            Structures.RemoteDetailsArray remotes = new Structures.RemoteDetailsArray();
            remotes.Add(new Structures.RemoteDetails { Guid = "g1", ConsoleName = "Studio <1>" });
            remotes.Add(new Structures.RemoteDetails { Guid = "g1", ConsoleName = "Renamed" });
            remotes.Add(new Structures.RemoteDetails { Guid = "", ConsoleName = "Studio <1>" });
            remotes.Add(new Structures.RemoteDetails { Guid = "g2", ConsoleName = "Studio <1>" });

            // Four adds leave two entries, and the first keeps its console name unescaped. Only
            // the web response turns the angle brackets into HTML entities.
            Assert.Equal(2, remotes.Remotes.Count);
            Assert.Contains("Studio &lt;1&gt;", remotes.ToWebRemoteResponse());
            Assert.Equal("Studio <1>", remotes.Remotes[0].ConsoleName);

            // East of UTC a remote's default Received date cannot be written, so every try fails.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Clearing the cache makes TimeZoneInfo read the local zone again from the changed TZ
            // variable.
            TimeZoneInfo.ClearCachedData();
            try
            {
                remotes.Remotes.Add(new Structures.RemoteDetails());
                // The call runs on a task with a 10 s wait, so tries that never stopped would fail
                // the test instead of hanging it. The result must be empty.
                Task<string> json = Task.Run(() => remotes.ToString());
                Assert.True(json.Wait(10000));
                Assert.Equal("", json.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void DemoBeltNicknamesAreEscapedInACopyOnly()
        {
            Structures.DemoBeltArray belts = new Structures.DemoBeltArray();
            belts.DemoBelts.Add(new Structures.DemoBelt(1, "<b>Anna</b>"));

            // The returned JSON has the nickname HTML-escaped, with the slash written as \/, while
            // the belt in the list keeps the raw text.
            Assert.Equal("{\"DemoBelts\":[{\"BeltNumber\":1,\"Nickname\":\"&lt;b&gt;Anna&lt;\\/b&gt;\"}]}", belts.ToWebRemoteResponse());
            Assert.Equal("<b>Anna</b>", belts.DemoBelts[0].Nickname);
        }

        [Fact]
        public void OnDemandVideosAreLoadedFromVideosJson()
        {
            string folder = Config.SoftwarePath + "\\Content\\OnDemandVideo";
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "\\videos.json", "[{\"duration\":3700,\"guid\":\"v1\",\"name\":\"Ride\",\"label\":\"Long ride\",\"external\":true}]");

            // Passing true loads videos.json from the folder written above; the parameterless
            // constructor loads nothing.
            Structures.OnDemandVideos videos = new Structures.OnDemandVideos(true);
            Assert.Equal("Long ride", videos.VideoNameFromGUID("v1"));
            Assert.Equal("<Not Found>", videos.VideoNameFromGUID("v2"));
            // DurationText formats seconds as hh:mm:ss: 3700 s is 1 h, 1 min and 40 s, giving
            // 01:01:40.
            Assert.Equal("01:01:40", videos[0].DurationText);
            Assert.Empty(new Structures.OnDemandVideos());

            // Broken JSON yields an empty list rather than an exception.
            File.WriteAllText(folder + "\\videos.json", "[{");
            Assert.Empty(new Structures.OnDemandVideos(true));
        }

        [Fact]
        public void BeltsSortOnScreenFirstThenByNicknameThenHighestNumber()
        {
            Structures.RemoteBeltDataArray belts = new Structures.RemoteBeltDataArray();
            belts.Add(new Structures.RemoteBeltData { belt = 1, nickname = "Anna" });
            belts.Add(new Structures.RemoteBeltData { belt = 2, nickname = "Zed", onScreen = true });
            belts.Add(new Structures.RemoteBeltData { belt = 3, nickname = "Anna" });

            // On-screen belts come first, then nicknames in order, then the higher belt number.
            // Belt 2 is on screen, and of the two Annas, belt 3 goes before belt 1.
            belts.Sort();

            Assert.Equal(new long[] { 2, 3, 1 }, belts.Belts.Select(belt => belt.belt));
        }

        [Fact]
        public void RemotePayloadsUseTheirWireKeys()
        {
            // ToString writes keys in alphabetical order, with UserGuid under the wire key
            // fullGuid. A default belt gives null for fullGuid but an empty nickname.
            Assert.Equal("{\"beltNumber\":5,\"calories\":210,\"effort\":78,\"fullGuid\":\"u1\",\"heartRate\":142,\"meps\":12,\"nickname\":\"Anna\",\"zone\":3}",
                new MZRemoteBelt { BeltNumber = 5, Calories = 210, Effort = 78, UserGuid = "u1", HeartRate = 142, MEPs = 12, Nickname = "Anna", Zone = 3 }.ToString());
            Assert.Equal("[{\"beltNumber\":0,\"calories\":0,\"effort\":0,\"fullGuid\":null,\"heartRate\":0,\"meps\":0,\"nickname\":\"\",\"zone\":0}]", new MZRemoteBelts { new MZRemoteBelt() }.ToString());
            Assert.Equal("{\"active\":30,\"rest\":10,\"start\":1765700000000}", new MZRemoteTimer { Active = 30, Rest = 10, Start = 1765700000000 }.ToString());
        }
    }
}

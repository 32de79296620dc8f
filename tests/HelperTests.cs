/*
 * xUnit tests that pin the Common helpers' behaviour on concrete inputs, from parsing and timing
 * helpers to downloads from a local TestServer and files under Config's folders. xUnit makes a new
 * instance for each test, so the constructor's Config.Init runs before every test. Several tests
 * write and delete shared files, so they rely on xUnit running the tests of one class one after
 * another.
 */
using Common;
using Common.Enums;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Telletro.Tests
{
    public class HelperTests
    {
        public HelperTests()
        {
            new Config().Init();
        }

        [Fact]
        public void AssignGroupsDropsEntriesWithoutAGroupAndLooksBeltsUp()
        {
            // Group 0 and a group that is not a number leave their belts without a group, as the
            // nulls for 9 and 10 show. Belt 7 keeps group 2 even though its neighbour x is not a
            // number.
            AssignGroupsRequest request = new AssignGroupsRequest("1:5,6 2:7,x 0:9 x:10 3:abc 4");

            Assert.Equal(1, request.GroupForBelt(6));
            Assert.Equal(2, request.GroupForBelt(7));
            Assert.Null(request.GroupForBelt(9));
            Assert.Null(request.GroupForBelt(10));
            Assert.Null(request.GroupForBelt(999));
            Assert.Equal(3, request.GroupCount);
        }

        [Fact]
        public void BackoffDoublesOnFailureUpToTheMaximumAndShrinksOnSuccess()
        {
            // The asserts trace the wait: up to 200 ms after one failure, held at 400 after three,
            // 300 after one success and 100 after five more. Each range allows 50 ms for time
            // passing before the assert.
            BackoffManager backoff = new BackoffManager(new BackoffInfo(400, 100));
            Assert.True(backoff.ShouldAttempt());

            backoff.AttemptFailed();
            Assert.False(backoff.ShouldAttempt());
            Assert.InRange(backoff.MillisUntilNextAllowedRequest, 150, 200);
            backoff.AttemptFailed();
            backoff.AttemptFailed();
            Assert.InRange(backoff.MillisUntilNextAllowedRequest, 350, 400);
            backoff.AttemptSucceeded();
            Assert.InRange(backoff.MillisUntilNextAllowedRequest, 250, 300);
            for (int i = 0; i < 5; i++)
            {
                backoff.AttemptSucceeded();
            }
            Assert.InRange(backoff.MillisUntilNextAllowedRequest, 50, 100);
            Thread.Sleep(150);
            Assert.True(backoff.ShouldAttempt());

            backoff.AllowRetryIn(1000);
            Assert.False(backoff.ShouldAttempt());
        }

        [Fact]
        public void EntitlementsAreReadAndWrittenAsNumbers()
        {
            // SmartStation differs from the member's name only in case, so the lookup ignores
            // case; unknown text gives null.
            Assert.Equal(Entitlement.Smartstation, EntitlementMethods.FromString("SmartStation"));
            Assert.Null(EntitlementMethods.FromString("other"));
            // Each entitlement is written as the number 43981. Reading skips the entry that is not
            // a number and the empty one after the last comma.
            Assert.Equal("43981,43981", new List<Entitlement> { Entitlement.Smartstation, Entitlement.Smartstation }.ToSettingsString());
            Assert.Equal(Entitlement.Smartstation, Assert.Single(EntitlementMethods.FromSettingsString("43981,bad,")));
        }

        [Fact]
        public void FileDownloaderReportsProgressAndErrors()
        {
            using (TestServer server = new TestServer(8098))
            {
                string file = Path.Combine(Path.GetTempPath(), "downloads", "file.txt");
                List<FileDownloader.State> states = new List<FileDownloader.State>();
                double progress = -1;
                server.Answer = new string('x', 100000);

                Assert.Equal(FileDownloader.State.Complete, new FileDownloader().DownloadFile(server.Url + "file.txt", file, (percent, state) => { states.Add(state); progress = percent; }).Result);
                Assert.Equal(server.Answer, File.ReadAllText(file));
                Assert.Equal(FileDownloader.State.Complete, states.Last());
                Assert.Equal(100, progress);

                server.Status = 404;
                states.Clear();
                // A 404 gives Error with exactly one callback and no progress reports; the first
                // download's file is already at this path.
                Assert.Equal(FileDownloader.State.Error, new FileDownloader().DownloadFile(server.Url + "file.txt", file, (percent, state) => states.Add(state)).Result);
                Assert.Equal(FileDownloader.State.Error, Assert.Single(states));
            }
        }

        [Fact]
        public void UtilitiesHashSortAndCount()
        {
            // This is the lowercase hex of the well-known MD5 test vector for abc; null hashes
            // like the empty string.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utilities.MD5("abc"));
            Assert.Equal(Utilities.MD5(""), Utilities.MD5(null));

            // Ids run 1 to 4 in list order, so the nameless bike is 4 and its name reads back as
            // 4.
            List<Structures.SpinBike> bikes = new[] { "Bike10", "bike2", "Alpha", "" }.Select((name, i) => new Structures.SpinBike(i + 1, false) { BikeName = name }).ToList();
            bikes.Sort(Utilities.SortByBikeName);
            // The order ignores case and compares numbers inside names by value, so bike2 comes
            // before Bike10, and 4 leads.
            Assert.Equal(new[] { "4", "Alpha", "bike2", "Bike10" }, bikes.Select(bike => bike.BikeName));

            long minute = TimeSpan.FromMinutes(1).Ticks;
            // The expected 140 is written as one term for each of the five 10-minute entries; the
            // first entry, 60 minutes, adds no term.
            Assert.Equal(10 + 20 + 30 + 40 + 40, Utilities.CalculateMEPs(new[] { 60 * minute, 10 * minute, 10 * minute, 10 * minute, 10 * minute, 10 * minute }));
            // Formats switch at exactly 3600 and 60 seconds; the colons are escaped as TimeSpan
            // custom formats need.
            Assert.Equal(new[] { @"hh\:mm\:ss", @"mm\:ss", "ss" }, new[] { 3600, 60, 59 }.Select(Utilities.GetTimeFormat));
        }

        [Fact]
        public void BikesAreSavedLoadedRenamedAndDeleted()
        {
            Directory.CreateDirectory(Config.BikeDataPath);
            Directory.Delete(Config.BikeDataPath, true);

            // An unknown bike gets a name and is saved: bike 8 shows in LoadBikes below and goes
            // away with DeleteBike.
            Assert.Equal("Bike1", Utilities.LoadBikeName(8));
            Utilities.SaveBikeName(9, "Front");
            Utilities.SaveBikeName(9, "Back");
            Utilities.SaveBikeName(10, " ");
            // The second save replaces the first, and a name of only blanks saves no bike 10.
            Assert.Equal(new[] { "Back", "Bike1" }, Utilities.LoadBikes().Select(bike => bike.BikeName));
            Utilities.DeleteBike(8);
            Assert.Equal(new long[] { 9 }, Utilities.LoadBikes().Select(bike => bike.BikeId));
        }

        [Fact]
        public void MarkerFilesChooseTheServersInTheirOrder()
        {
            // Each marker is added on top of the earlier ones, so the asserts show altserver
            // winning over nossl and nossl over dev. The URLs change with no further Init, so the
            // marker files are looked at again on these reads.
            string[] markers = { "altserver", "nossl", "dev" };
            try
            {
                Assert.Equal("https://www.portal.example/api/", Config.dataURL);
                Assert.Equal("https://portal.example/", Config.rootURL);
                File.WriteAllText(Config.DataPath + "\\dev", "");
                Assert.Equal("https://dev.platform.example/api/", Config.dataURL);
                Assert.Equal("wss://dev-live.platform.example/", Config.webSocketURL);
                File.WriteAllText(Config.DataPath + "\\nossl", "");
                Assert.Equal("http://www.portal.example/api/", Config.dataURL);
                Assert.Equal("http://portal.example/", Config.rootURL);
                File.WriteAllText(Config.DataPath + "\\altserver", "");
                Assert.Equal("http://203.0.113.10/api/", Config.dataURL);
                Assert.Equal("http://portal.example/", Config.RootURL);
            }
            finally
            {
                // Removing every marker restores the default servers for other tests, which the
                // last assert checks.
                markers.ToList().ForEach(marker => File.Delete(Config.DataPath + "\\" + marker));
            }
            Assert.Equal("wss://live.platform.example/", Config.webSocketURL);
        }

        [Fact]
        public void SiteIndexAndScalePortAreReadFromTheirFiles()
        {
            File.Delete(Config.DataPath + "\\3");
            Assert.Equal(0, Config.SiteIndex);
            File.WriteAllText(Config.DataPath + "\\3", "7");
            Assert.Equal(7, Config.SiteIndex);
            File.WriteAllText(Config.DataPath + "\\3", "seven");
            // Text that does not parse keeps the 7 read before instead of falling back to 0.
            Assert.Equal(7, Config.SiteIndex);
            File.Delete(Config.DataPath + "\\3");

            Config.ScalePort = "COM3";
            Assert.Equal("COM3", Config.ScalePort);
        }

        [Fact]
        public void NotificationAndZoomConfigsRoundTripThroughTheirSettingsText()
        {
            NotificationConfig notification = NotificationConfig.FromSettingsString(new NotificationConfig { Host = "http://studio", UserName = "u", Password = "p" }.ToSettingsString());
            Assert.Equal(new[] { "http://studio", "u", "p" }, new[] { notification.Host, notification.UserName, notification.Password });
            Assert.True(notification.IsValid);
            notification.Password = "";
            Assert.False(notification.IsValid);
            // Broken JSON gives null rather than an exception, and hand-written JSON with the keys
            // host, password and user_name is read.
            Assert.Null(NotificationConfig.FromSettingsString("{broken"));
            Assert.True(NotificationConfig.FromSettingsString("{\"host\":\"http://studio\",\"password\":\"p\",\"user_name\":\"u\"}").IsValid);

            ZoomConfig zoom = ZoomConfig.FromSettingsString(new ZoomConfig { ClientId = "id", ClientSecret = "secret" }.ToSettingsString());
            Assert.Equal("secret", zoom.ClientSecret);
            Assert.True(zoom.IsValid);
            Assert.False(new ZoomConfig { ClientId = "id" }.IsValid);
            Assert.Null(ZoomConfig.FromSettingsString("{broken"));
            Assert.Equal("secret", ZoomConfig.FromSettingsString("{\"client_id\":\"id\",\"client_secret\":\"secret\"}").ClientSecret);
        }

        [Fact]
        public void ZoomJwtIsSignedWithTheSecretAndLasts48Hours()
        {
            string[] parts = new ZoomConfig { ClientId = "id", ClientSecret = "secret" }.AuthenticationJwt.Split('.');

            Assert.Equal(3, parts.Length);
            Assert.Equal("{\"alg\":\"HS256\",\"typ\":\"JWT\"}", Encoding.UTF8.GetString(FromBase64Url(parts[0])));
            JObject payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            Assert.Equal("id", (string)payload["sdkKey"]);
            Assert.Equal("id", (string)payload["appKey"]);
            // 172800 seconds is 48 hours from issue to expiry, and tokenExp repeats exp.
            Assert.Equal(172800, (long)payload["exp"] - (long)payload["iat"]);
            Assert.Equal((long)payload["exp"], (long)payload["tokenExp"]);
            Assert.InRange((long)payload["iat"], DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The signature is HMAC-SHA256 of the first two parts joined by a dot, keyed with the
            // secret's UTF-8 bytes, as HS256 in the header names.
            Assert.Equal(new HMACSHA256(Encoding.UTF8.GetBytes("secret")).ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])), FromBase64Url(parts[2]));
        }

        /// <summary>
        /// Each part of a JWT is base64url text without padding.
        /// </summary>
        private static byte[] FromBase64Url(string part)
        {
            Assert.DoesNotMatch("[+/=]", part);
            string base64 = part.Replace('-', '+').Replace('_', '/');
            // Padding restores a multiple of 4: a 22-character part gets (4 - 2) % 4 = 2 signs,
            // and a 24-character part gets (4 - 0) % 4 = 0.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        [Fact]
        public void HighlightKeysAndAllowedValues()
        {
            Assert.Equal("AverageEffort", ClassSummaryHighlightMethods.LocalizedResourceKey(ClassSummaryHighlight.AverageEffort));
            Assert.Equal("meps", ClassSummaryHighlightMethods.LocalizedResourceKey(ClassSummaryHighlight.Meps));
            // Meps maps to lowercase meps while AverageEffort keeps its name, and 9 cast to the
            // enum gives an empty key.
            Assert.Equal("", ClassSummaryHighlightMethods.LocalizedResourceKey((ClassSummaryHighlight)9));

            // Allowed values follow the key, not the Type argument: VideoInRotation, typed int,
            // lists text names, and ConsoleName has none.
            Assert.Equal(new object[] { 1, 5, 10, 15 }, new SettingType(Settings.SettingsType.ScheduleLeadTimeMins, null, typeof(int)).AllowedValues);
            Assert.Equal(new object[] { "Off", "All_I_Need", "This_is_Telletro", "playlist", "This_is_Telletro_for_Clubs", "GARTALIN-Switch Promo" }, new SettingType(Settings.SettingsType.VideoInRotation, null, typeof(int)).AllowedValues);
            Assert.Null(new SettingType(Settings.SettingsType.ConsoleName, null, typeof(string)).AllowedValues);
        }
    }
}

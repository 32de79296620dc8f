/*
 * Tests the NetworkApi request layer against a TestServer on port 8097 that records the last
 * request and its body and replies with a settable status and answer. Each test builds a named
 * request, or the generic Request with a test config and endpoint, blocks on Fetch through Result,
 * then checks the method, path, headers and JSON body the server saw, along with the parsed
 * Result. Named requests reach the test server through OverrideUri. xUnit makes a new instance per
 * test and calls Dispose after it, so each test gets a fresh server on the same port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Telletro.NetworkApi;
using Telletro.NetworkApi.Notifications.Models;
using Telletro.NetworkApi.Notifications.Requests;
using Telletro.NetworkApi.Telletro.Models;
using Telletro.NetworkApi.Telletro.Requests;
using Telletro.NetworkApi.TelletroNew.Models;
using Telletro.NetworkApi.TelletroNew.Requests;
using Xunit;
using Cloud = Telletro.NetworkApi.Telletro.Config;
using CloudNew = Telletro.NetworkApi.TelletroNew.Config;
using NotificationServer = Telletro.NetworkApi.Notifications.Config;

namespace Telletro.Tests
{
    public class NetworkApiTests : IDisposable
    {
        private readonly TestServer _server = new TestServer(8097);

        private class TestConfig : IConfig
        {
            public string Host { get; set; }
            /// <summary>
            /// Each read builds a new HttpClient, unlike the notification config, which hands back
            /// one shared client.
            /// </summary>
            public HttpClient HttpClient => new HttpClient();
            public Dictionary<string, string> Headers => new Dictionary<string, string> { { "X-Test", "1" } };
        }

        private class TestEndpoint : IEndpoint
        {
            public string Path { get; set; }
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private Uri At(string path)
        {
            return new Uri(_server.Url + path);
        }

        [Fact]
        public void ConnectionTestSendsTheBasicCredentialsAndAnEmptyAnswerIsOk()
        {
            // The server URL ends with a slash and the request path begins with one, so the slash
            // is trimmed to avoid doubling it.
            NotificationServer.Instance.Configure(_server.Url.TrimEnd('/'), "user", "pass");

            Result<NullResponseBody> result = new ConnectionTestRequest().Fetch().Result;

            Assert.Equal("GET", _server.Request.HttpMethod);
            Assert.Equal("/software/connection_test", _server.Request.Url.PathAndQuery);
            // The Authorization header is the Basic scheme the test expects for the user and pass
            // given to Configure.
            Assert.Equal("Basic dXNlcjpwYXNz", _server.Request.Headers["Authorization"]);
            // An empty answer still counts as OK and is turned into a NullResponseBody value.
            Assert.True(result.IsOk);
            Assert.IsType<NullResponseBody>(result.Value);
            Assert.Same(NotificationServer.Instance.HttpClient, NotificationServer.Instance.HttpClient);
        }

        [Fact]
        public void ClassEventsArePostedWithTheirPropertyNames()
        {
            NotificationServer.Instance.Configure(_server.Url.TrimEnd('/'), "user", "pass");

            Assert.True(new PostClassEventRequest(new ClassWillStartNotificationEvent("Climb", 60, 2700)).Fetch().Result.IsOk);
            Assert.Equal("POST", _server.Request.HttpMethod);
            Assert.Equal("/software/events/class", _server.Request.Url.PathAndQuery);
            Assert.StartsWith("application/json", _server.Request.ContentType);
            // Event properties are posted in snake_case, with delays and durations serialized as
            // decimals (60 becomes 60.0), and event_id comes from the event type.
            Assert.Equal("{\"delay_seconds\":60.0,\"duration_seconds\":2700.0,\"event_id\":\"class_will_start\",\"class_name\":\"Climb\"}", _server.Body);

            // The null third argument is left out of the JSON, while the colour is sent.
            new PostClassEventRequest(new ClassZoneWillChangeNotificationEvent("Climb", 5, null, "#ff0000")).Fetch().Wait();
            Assert.Equal("{\"delay_seconds\":5.0,\"color\":\"#ff0000\",\"event_id\":\"class_zone_will_change\",\"class_name\":\"Climb\"}", _server.Body);
        }

        [Fact]
        public void BookingInfoIsReadWithItsBookingsAndDetails()
        {
            Cloud.Instance.ApplyLiveConfig("LIC-1", "guid-1");
            Cloud.Instance.SetHeaders(new Dictionary<string, string> { { "X-Console", "LIC-1" } });
            _server.Answer = "{\"data\":{\"bookings\":{\"booked\":[{\"usrGUID\":\"u1\",\"device\":5,\"group\":2},{\"usrGUID\":\"u2\",\"device\":6}]}," +
                "\"details\":{\"exclusive\":true,\"liveBoardId\":7,\"dateTimeUTC\":1765700000,\"classInstanceGUID\":\"ci-1\",\"liveVideoUrl\":\"http://video.example/1\"}}}";
            // OverrideUri sends the request to the test server, yet ToString still returns the URL
            // built from the cloud config.
            BookingInfoRequest request = new BookingInfoRequest("sched-1", "2026-12-14") { OverrideUri = At("bookinginfo") };

            BookingInfo booking = request.Fetch().Result.Value.Data;

            Assert.Equal("https://fitcloud.example:api/v1/console/classes/bookinginfo/", request.ToString());
            Assert.Equal("GET", _server.Request.HttpMethod);
            Assert.Equal("LIC-1", _server.Request.Headers["X-Console"]);
            // A booking without a group gets a null AssignedGroup, device maps to DeviceId, and
            // dateTimeUTC maps to StartTimestamp.
            Assert.Equal(2, booking.Bookings.Booked[0].AssignedGroup);
            Assert.Null(booking.Bookings.Booked[1].AssignedGroup);
            Assert.Equal(6, booking.Bookings.Booked[1].DeviceId);
            Assert.Equal("ci-1", booking.Details.ClassInstanceGuid);
            Assert.Equal(1765700000, booking.Details.StartTimestamp);
        }

        [Fact]
        public void BurstUploadPostsTheSamples()
        {
            _server.Answer = "{}";
            BurstUpload burst = new BurstUpload { BurstTime = "2026-12-14 10:00:00", Belt = 5, FacilityIndex = 3, Samples = new List<BurstUploadSample> { new BurstUploadSample { Date = "2026-12-14 10:00:01", HeartRate = 120 } } };

            Assert.True(new BurstUploadRequest(burst) { OverrideUri = At("burst") }.Fetch().Result.IsOk);

            Assert.Equal("POST", _server.Request.HttpMethod);
            // Property names map to short JSON keys: Samples to hrs, Date to d, HeartRate to h,
            // FacilityIndex to site.
            Assert.Equal("{\"burstTime\":\"2026-12-14 10:00:00\",\"belt\":5,\"hrs\":[{\"d\":\"2026-12-14 10:00:01\",\"h\":120}],\"site\":3}", _server.Body);
        }

        [Fact]
        public void ManifestIsReadWithItsFiles()
        {
            // The byte count 3000000000 is larger than an int can hold, so LengthBytes must keep
            // it without overflow; path maps to TargetPath and altURL to SourceUrl.
            _server.Answer = "{\"directories\":[{\"path\":\"\\\\Content\",\"fileDetails\":[{\"altURL\":\"http://files.example/a.mp4\",\"name\":\"a.mp4\",\"bytes\":3000000000,\"version\":\"2\",\"external\":true}]}]}";

            Manifest manifest = new ManifestRequest() { OverrideUri = At("manifest") }.Fetch().Result.Value;

            Assert.Equal("GET", _server.Request.HttpMethod);
            ManifestFileDetail file = manifest.Directories[0].SourceFileList[0];
            Assert.Equal("\\Content", manifest.Directories[0].TargetPath);
            Assert.Equal("http://files.example/a.mp4", file.SourceUrl);
            Assert.Equal(3000000000, file.LengthBytes);
            Assert.True(file.IsExternal);
        }

        [Fact]
        public void BeltDataIsReadWithItsSampleRate()
        {
            CloudNew.Instance.SetHeaders(new Dictionary<string, string> { { "X-Console", "LIC-2" } });
            _server.Answer = "{\"nickname\":\"Anna\",\"weight\":61.5,\"age\":34,\"maxHR\":189,\"male\":false,\"config\":{\"hr\":{\"sample\":5}}}";

            BeltData belt = new BeltDataRequest(5) { OverrideUri = At("beltdata") }.Fetch().Result.Value;

            Assert.Equal("LIC-2", _server.Request.Headers["X-Console"]);
            Assert.Equal("Anna", belt.Nickname);
            // The frequency is the inverse of hr.sample, so a sample of 5 gives 1 / 5 = 0.2; a
            // missing isDemo reads as false.
            Assert.Equal(0.2, belt.SampleSaveFrequency);
            Assert.False(belt.IsDemo);
        }

        [Fact]
        public void LicenceCheckReadsARefusal()
        {
            _server.Answer = "{\"deleted\":true,\"facility\":\"\",\"unique\":\"\",\"message\":{\"level\":1,\"message\":\"Not valid\"}}";

            LicenseInfo licence = new LicenseCheckRequest("1.0") { OverrideUri = At("check") }.Fetch().Result.Value;

            Assert.Equal("GET", _server.Request.HttpMethod);
            Assert.True(licence.IsLicenseDeleted);
            // Message level 1 is read as BannerMessageLevel.Warning.
            Assert.Equal(BannerMessageLevel.Warning, licence.BannerMessage.Level);
        }

        [Fact]
        public void SaveBiometricsPostsTheEntries()
        {
            // The body is a collection filled by an initializer, so it is posted as a bare JSON
            // array with the keys belt, name, value and datetime.
            SaveBiometricsRequestBody body = new SaveBiometricsRequestBody { new BiometricEntry { BeltNumber = 5, BiometricKey = "weight", NewValue = 70.5, UpdateDate = "2026-12-14" } };

            Assert.True(new SaveBiometricsRequest(body) { OverrideUri = At("userlog") }.Fetch().Result.IsOk);

            Assert.Equal("POST", _server.Request.HttpMethod);
            Assert.Equal("[{\"belt\":5,\"name\":\"weight\",\"value\":70.5,\"datetime\":\"2026-12-14\"}]", _server.Body);
        }

        [Fact]
        public void UriIsBuiltFromTheHostPathArgumentsAndQuery()
        {
            TestConfig config = new TestConfig { Host = _server.Url };
            // The arguments are endpoint, method, body, query object and path-argument object;
            // {guid} is replaced by g-1, query properties are appended in declaration order, and
            // the config's headers are sent.
            Request request = new Request(new TestEndpoint { Path = "/console/userlog/v1/{guid}" }, Method.Put, new { }, new { console = "LIC-3", beltNumber = 5 }, new { guid = "g-1" }, config);

            Assert.True(request.Fetch().Result.IsOk);

            Assert.Equal("PUT", _server.Request.HttpMethod);
            Assert.Equal("/console/userlog/v1/g-1?console=LIC-3&beltNumber=5", _server.Request.Url.PathAndQuery);
            Assert.Equal("1", _server.Request.Headers["X-Test"]);
        }

        [Fact]
        public void FailuresAreMappedToTheirErrors()
        {
            TestConfig config = new TestConfig { Host = _server.Url };
            // A 500 status gives NotOk, whose text includes the code; truncated JSON gives
            // MalformedResponse, a null path argument gives MalformedRequest, and an unreachable
            // port gives Network.
            _server.Status = 500;
            Result<BeltData> notOk = new Request<BeltData>(new TestEndpoint { Path = "/a" }, Method.Get, new { }, new { }, config).Fetch().Result;
            Assert.Equal(Result<BeltData>.ErrorType.NotOk, notOk.Error);
            Assert.Equal("Result Not OK - Response Code: 500", notOk.ToString());

            _server.Status = 200;
            _server.Answer = "{\"nickname\":";
            Assert.Equal(Result<BeltData>.ErrorType.MalformedResponse, new Request<BeltData>(new TestEndpoint { Path = "/a" }, Method.Get, new { }, new { }, config).Fetch().Result.Error);

            Assert.Equal(Result<BeltData>.ErrorType.MalformedRequest, new Request<BeltData>(new TestEndpoint { Path = "/a/{guid}" }, Method.Get, new { }, new { }, new { guid = (string)null }, config).Fetch().Result.Error);

            config.Host = "http://127.0.0.1:1/";
            Assert.Equal(Result<BeltData>.ErrorType.Network, new Request<BeltData>(new TestEndpoint { Path = "/a" }, Method.Get, new { }, new { }, config).Fetch().Result.Error);
        }

        [Fact]
        public void WriteToFileWritesTheValueOnly()
        {
            string file = Path.Combine(Path.GetTempPath(), "belt.json");
            File.Delete(file);
            _server.Answer = "{\"nickname\":\"Anna\"}";
            TestConfig config = new TestConfig { Host = _server.Url };

            // WriteToFile writes only the parsed value and returns true; after a 404 it returns
            // false and creates no file.
            Assert.True(new Request<BeltData>(new TestEndpoint { Path = "/a" }, Method.Get, new { }, new { }, config).Fetch().Result.WriteToFile(file));
            Assert.Contains("\"nickname\":\"Anna\"", File.ReadAllText(file));

            File.Delete(file);
            _server.Status = 404;
            Assert.False(new Request<BeltData>(new TestEndpoint { Path = "/a" }, Method.Get, new { }, new { }, config).Fetch().Result.WriteToFile(file));
            Assert.False(File.Exists(file));
        }
    }
}

/*
 * Drives the web remote end to end: one fixture starts the agent process and, through it, the
 * display, and every test in the class shares them. Requests go over raw TCP as form posts
 * carrying a JSON object with type t, data d and password p. Tests check either the reply body or
 * an event line the display prints to the agent's output. Settings and data files are written
 * straight to the Config paths the agent reads, so tests can set up state and check what the agent
 * saved.
 */
using Common;
using Common.Broadcast;
using Common.Broadcast.Belt;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Telletro.Tests
{
    /// <summary>
    /// Starts the remote agent stand-in, which starts the display stand-in through request 30,
    /// as a phone would; the display's event lines reach the agent's output.
    /// </summary>
    public class WebRemoteFixture : IDisposable
    {
        private readonly MonoProcess _agent;

        public WebRemoteFixture()
        {
            new Config().Init();
            // This is the password the login and SecureApi tests send as secret.
            Common.AuthenticationManager.Instance.SaveOwnerPassword("secret");
            Settings.SaveSetting(Settings.SettingsType.SecureApi, false);
            // MONO_PATH points the agent at the test output folder so it loads the assemblies
            // found there.
            _agent = new MonoProcess("TELLETROAgent.exe", "", new Dictionary<string, string> { { "MONO_PATH", AppDomain.CurrentDomain.BaseDirectory } });
            _agent.WaitForLine("Listening: 8080");
            Thread.Sleep(500);
            // Request type 30 brings up the display; its listener on 8081 shows that it is ready.
            Assert.Equal("{\"ok\":true}", Send(30, ""));
            _agent.WaitForLine("Listening: 8081");
        }

        public void Clear()
        {
            _agent.Clear();
        }

        public void WaitForLine(string line)
        {
            _agent.WaitForLine(line);
        }

        /// <summary>
        /// Posts one request to the agent as the remote's pages do and returns the body.
        /// </summary>
        public static string Send(int type, string data, string password = "", string from = "127.0.0.1")
        {
            // JsonConvert.ToString quotes and escapes each string, and the whole object is
            // percent-encoded into a json form field. The body is therefore ASCII, and its length
            // is its byte count.
            string json = "{\"t\":" + type + ",\"d\":" + JsonConvert.ToString(data) + ",\"p\":" + JsonConvert.ToString(password) + "}";
            string body = "json=" + Uri.EscapeDataString(json);
            // Only the body is returned; the status line is dropped.
            return Http("POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body, 8080, from).Item2;
        }

        /// <summary>
        /// One request from the given local address, with the late part sent 300 ms after the
        /// rest; gives the status line and the body, or two empty strings when nothing came back.
        /// </summary>
        public static Tuple<string, string> Http(string request, int port, string from = "127.0.0.1", string late = "")
        {
            // Binding the local end to the from address, on any free port, lets a test act as
            // another client, since the agent tells phones apart by address, as the login test
            // shows.
            using (TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                client.Connect(IPAddress.Loopback, port);
                // With this timeout, a server that never replies makes the read fail after 10 s
                // instead of blocking.
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                if (late != "")
                {
                    Thread.Sleep(300);
                    stream.Write(Encoding.ASCII.GetBytes(late), 0, late.Length);
                }
                // ReadToEnd returns once the agent closes the connection, so each call carries one
                // request and one response.
                string response = new StreamReader(stream).ReadToEnd();
                if (response == "")
                {
                    return Tuple.Create("", "");
                }
                // The agent ends lines with a bare newline, as the status-line asserts expect. So
                // the headers end at the first \n\n, and the first line is the status line.
                int split = response.IndexOf("\n\n");
                return Tuple.Create(response.Substring(0, response.IndexOf('\n')), response.Substring(split + 2));
            }
        }

        public void Dispose()
        {
            // Request type 31 makes the agent shut down; its ExitTELLETRO line is awaited before
            // the process is disposed.
            Send(31, "");
            WaitForLine("ExitTELLETRO");
            _agent.Dispose();
        }
    }

    public class WebRemoteTests : IClassFixture<WebRemoteFixture>
    {
        private readonly WebRemoteFixture _remote;

        public WebRemoteTests(WebRemoteFixture remote)
        {
            _remote = remote;
            // This runs before each test, since xUnit builds the class anew for each one while the
            // fixture is shared.
            _remote.Clear();
        }

        /// <summary>
        /// A plain belt with settable values for BeltBroadcaster to send.
        /// </summary>
        private class TestBelt : IBroadcastableBelt
        {
            public int Calories { get; set; }
            public int HeartRate { get; set; }
            public int BeltNumber { get; set; }
            public int EffortPercentage { get; set; }
            public string Nickname { get; set; }
            public int ZoneIndex { get; set; }
            public string UserGuid { get; set; }
            public int Meps { get; set; }
        }

        [Fact]
        public void PagesAreServedFromTheHtmlFolderAndOthersAre404()
        {
            Tuple<string, string> index = WebRemoteFixture.Http("GET / HTTP/1.1\r\n\r\n", 8080);
            Tuple<string, string> missing = WebRemoteFixture.Http("GET /missing.htm HTTP/1.1\r\n\r\n", 8080);

            Assert.Equal("HTTP/1.1 200 OK", index.Item1);
            Assert.Contains("<title>Remote</title>", index.Item2);
            Assert.Equal("HTTP/1.1 404 Not Found", missing.Item1);
            // A query string does not turn a GET into a post; the missing path still gives 404.
            Assert.Equal("HTTP/1.1 404 Not Found", WebRemoteFixture.Http("GET /missing.htm?POST=json HTTP/1.1\r\n\r\n", 8080).Item1);
        }

        [Fact]
        public void PhoneLogsInWithTheSavedPasswordOnlyAndLogsOut()
        {
            string phone = "127.0.0.2";
            Func<string> page = () => WebRemoteFixture.Http("GET / HTTP/1.1\r\n\r\n", 8080, phone).Item2;
            Assert.Contains("Log in", page());

            // Type 1 logs in with the password as its data. A wrong password returns ok false and
            // leaves the phone on the login page, and type 37 logs out again.
            Assert.Equal("{\"ok\":false}", WebRemoteFixture.Send(1, "wrong", "", phone));
            Assert.Contains("Log in", page());
            Assert.Equal("{\"ok\":true}", WebRemoteFixture.Send(1, "secret", "", phone));
            Assert.Contains("<title>Remote</title>", page());
            Assert.Equal("{\"ok\":true}", WebRemoteFixture.Send(37, "", "", phone));
            Assert.Contains("Log in", page());
        }

        [Fact]
        public void SecureApiAsksForThePasswordExceptForBeltData()
        {
            Settings.SaveSetting(Settings.SettingsType.SecureApi, true);
            try
            {
                Assert.Equal("{\"error\": \"Not Authenticated\"}", WebRemoteFixture.Send(11, ""));
                Assert.StartsWith("{\"spinBikes\":", WebRemoteFixture.Send(11, "", "secret"));
                Assert.Contains("\"belts\":", WebRemoteFixture.Send(2, ""));
            }
            finally
            {
                // Set back in finally, because every other test sends without a password.
                Settings.SaveSetting(Settings.SettingsType.SecureApi, false);
            }
        }

        [Fact]
        public void BroadcastBeltsReachTheDisplayAndTheBeltLists()
        {
            UdpTransportMethod transport = new UdpTransportMethod(TransportMode.Write, 8090);
            // Belts go out through a UDP transport on port 8090, and the agent and display receive
            // them from there.
            new BeltBroadcaster(transport).BroadcastBelt(new TestBelt { BeltNumber = 5, Nickname = "Anna", HeartRate = 142, Calories = 210, EffortPercentage = 78, ZoneIndex = 3, Meps = 12 });
            new BeltBroadcaster(transport).BroadcastBelt(new TestBelt { BeltNumber = 6, Nickname = "Ben", HeartRate = 120, EffortPercentage = 60, ZoneIndex = 2 });
            _remote.WaitForLine("Belt 6 Ben 120");

            string belts = WebRemoteFixture.Send(2, "");
            Assert.Contains("{\"belt\":5,\"cal\":210,\"effort\":78,\"group\":0,\"hr\":142,\"inClass\":false,\"meps\":12,\"nickname\":\"Anna\",\"onScreen\":false,\"rank\":0,\"zone\":3}", belts);
            Assert.Contains("\"nickname\":\"Ben\"", belts);
            // Type 405 gives the same belts under the wire keys of MZRemoteBelt.
            Assert.Contains("{\"beltNumber\":5,\"calories\":210,\"effort\":78,\"heartRate\":142,\"meps\":12,\"nickname\":\"Anna\"", WebRemoteFixture.Send(405, ""));
        }

        [Fact]
        public void SettingsAreListedAndAChangeIsSavedAndReachesTheDisplay()
        {
            Assert.Contains("\"l\":\"Console name\"", WebRemoteFixture.Send(4, ""));

            // Type 5 takes the setting's key number and new value; key 2 is the console name, as
            // the next check shows.
            Assert.Equal("{\"ok\":true}", WebRemoteFixture.Send(5, "{\"key\":2,\"value\":\"Front desk\"}"));

            Assert.Equal("Front desk", new Settings().GetSetting(Settings.SettingsType.ConsoleName));
            _remote.WaitForLine("SettingChanged ConsoleName Front desk");
            _remote.WaitForLine("ReloadSettings");

            Assert.Equal("", WebRemoteFixture.Send(5, "{\"key\":2,\"value\":\"Guest\"}", "", "127.0.0.3"));
            Assert.Equal("Front desk", new Settings().GetSetting(Settings.SettingsType.ConsoleName));
        }

        [Fact]
        public void StringsComeFromTheResource()
        {
            // Type 6 returns the display strings as key and value pairs from the resource.
            string strings = WebRemoteFixture.Send(6, "");

            Assert.Contains("{\"k\":\"beltsInRange\",\"v\":\"Belts in range\"}", strings);
            Assert.Contains("{\"k\":\"settings\",\"v\":\"Settings\"}", strings);
        }

        [Theory]
        [InlineData(16, "class-guid", "LoadZoneMatch class-guid")]
        [InlineData(18, "1234", "ToggleBelt 1234")]
        [InlineData(21, "{\"beltNumber\":5,\"bikeID\":7}", "LinkBeltToBike 7 5")]
        [InlineData(44, "{\"Duration\":30,\"Interval\":10,\"Repeat\":5}", "LoadCustomTimer 30 10 5")]
        [InlineData(33, "2", "ChangePlayState Pause")]
        [InlineData(42, "{\"beltNumber\":9,\"status\":2}", "ChangeBeltStatus 2 9")]
        [InlineData(404, "9,0", "ChangeBeltStatus 0 9")]
        [InlineData(57, "{\"beltNumbers\":[3,4],\"status\":3}", "ChangeBeltStatus 3 4")]
        [InlineData(59, "3", "AssignRandomGroups 3")]
        [InlineData(63, "1:5,6 2:7", "AssignGroups 2")]
        public void CommandIsForwardedToTheDisplayAsItsEvent(int type, string data, string line)
        {
            // Each case pairs a request type and its data with the event line the display prints.
            // Type 404 takes a comma string where 42 takes JSON, and both give the same event.
            WebRemoteFixture.Send(type, data);

            _remote.WaitForLine(line);
        }

        [Fact]
        public void BodyThatArrivesAfterTheHeadersIsAwaited()
        {
            string body = "json=" + Uri.EscapeDataString("{\"t\":18,\"d\":\"4321\",\"p\":\"\"}");

            // Only the headers go first and the body follows 300 ms later; the reply shows the
            // agent waited for Content-Length bytes.
            Tuple<string, string> answer = WebRemoteFixture.Http("POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n", 8080, late: body);

            Assert.Equal("{\"ok\":true}", answer.Item2);
            _remote.WaitForLine("ToggleBelt 4321");
        }

        [Fact]
        public void ClassListsCarryTheirMepsAndEveryClassForTheApi()
        {
            File.WriteAllText(Config.ClassDataPath + "\\classes.json", "{\"classes\":[" +
                "{\"guid\":\"c1\",\"name\":\"Climb\",\"duration\":600,\"dir\":0,\"lines\":[{\"zone\":1,\"start\":0},{\"zone\":3,\"start\":300}]}," +
                "{\"guid\":\"c2\",\"name\":\"Sprint\",\"duration\":120,\"dir\":1,\"lines\":[{\"zone\":4,\"start\":0}]}]}");
            File.WriteAllText(Config.ClassDataPath + "\\directories.json", "{\"directories\":[{\"index\":1,\"parentIndex\":0,\"name\":\"Intervals\"}]}");

            // A request that fails gets no answer, and the server goes on serving.
            Assert.Equal("", WebRemoteFixture.Send(10, "first"));

            // Data 0 lists the root directory: Climb with dir 0 and the Intervals folder, but not
            // Sprint, which sits in directory 1.
            string classes = WebRemoteFixture.Send(10, "0");
            Assert.Contains("\"Meps\":20", classes);
            Assert.Contains("\"name\":\"Intervals\"", classes);
            Assert.DoesNotContain("Sprint", classes);
            // Type 401 lists every class whatever its directory, with only duration, guid and
            // name.
            Assert.Equal("{\"classes\":[{\"duration\":600,\"guid\":\"c1\",\"name\":\"Climb\"},{\"duration\":120,\"guid\":\"c2\",\"name\":\"Sprint\"}]}", WebRemoteFixture.Send(401, ""));
        }

        [Fact]
        public void BikeIsRenamedAndListed()
        {
            // Removing bike 3 first keeps earlier runs from affecting the rename.
            Utilities.DeleteBike(3);

            // Type 26 renames a bike and returns the bike list, and type 11 lists it too.
            Assert.Contains("{\"bikeID\":3,\"bikeName\":\"Front Left\"}", WebRemoteFixture.Send(26, "{\"bikeID\":3,\"name\":\"Front Left\"}"));
            Assert.Contains("{\"bikeID\":3,\"bikeName\":\"Front Left\"}", WebRemoteFixture.Send(11, ""));
        }

        [Fact]
        public void DemoBeltsAreListedRegisteredAndSaved()
        {
            // Deleting the lease file and belt 77's file makes the defaults and the new
            // registration start fresh; belt 1 then defaults to the nickname 01.
            File.Delete(Config.DataPath + "\\leasebelts.json");
            File.Delete(Config.BeltDataPath + "\\77.json");

            Assert.Contains("{\"BeltNumber\":1,\"Nickname\":\"01\"}", WebRemoteFixture.Send(13, ""));
            Assert.Equal("{\"ok\":true}", WebRemoteFixture.Send(14, "{\"beltNumber\":77,\"nickname\":\"Demo\",\"male\":true,\"age\":30,\"weight\":70}"));
            _remote.WaitForLine("UploadRegisterDemoBelt 77");
            Assert.True(File.Exists(Config.BeltDataPath + "\\77.json"));
            // Type 25 moves demo belt 1 to number 101 with a new nickname; the display then resets
            // the old number and uploads the demo belts.
            Assert.Contains("{\"BeltNumber\":101,\"Nickname\":\"Front\"}", WebRemoteFixture.Send(25, "{\"originalBeltNumber\":1,\"beltNumber\":101,\"nickname\":\"Front\"}"));
            _remote.WaitForLine("ResetDemoBelt 1");
            _remote.WaitForLine("UploadDemoBelts");
        }

        [Fact]
        public void VideosComeFromVideosJsonAndThePlaylistSetting()
        {
            Directory.CreateDirectory(Config.SoftwarePath + "\\Content\\OnDemandVideo");
            File.WriteAllText(Config.SoftwarePath + "\\Content\\OnDemandVideo\\videos.json",
                "[{\"duration\":60,\"guid\":\"v1\",\"name\":\"Short\",\"label\":\"Short ad\",\"external\":false}," +
                "{\"duration\":1200,\"guid\":\"v2\",\"name\":\"Long\",\"label\":\"Long ride\",\"external\":false}]");
            Settings.SaveSetting(Settings.SettingsType.VideoPlaylist, new List<string> { "v2", "v1" });

            // Type 51 lists only v1 of the two videos, type 52 gives the playlist in its saved
            // order, and type 406 lists every video with duration, guid and name.
            string ads = WebRemoteFixture.Send(51, "");
            Assert.Contains("\"guid\":\"v1\"", ads);
            Assert.DoesNotContain("\"guid\":\"v2\"", ads);
            Assert.Equal("{\"v\":[\"v2\",\"v1\"]}", WebRemoteFixture.Send(52, ""));
            Assert.Equal("[{\"duration\":60,\"guid\":\"v1\",\"name\":\"Short\"},{\"duration\":1200,\"guid\":\"v2\",\"name\":\"Long\"}]", WebRemoteFixture.Send(406, ""));
        }

        [Fact]
        public void RunMinimalAnswersEveryRequestWithTheBeltJson()
        {
            // RunMinimal answers any path with BeltJSON as the body.
            Listener listener = new Listener(8083);
            listener.BeltJSON = "{\"belts\":[{\"belt\":1}]}";
            new Thread(listener.RunMinimal) { IsBackground = true }.Start();
            Thread.Sleep(500);

            Assert.Equal(listener.BeltJSON, WebRemoteFixture.Http("GET /anything HTTP/1.1\r\n\r\n", 8083).Item2);
            listener.Close();
            try
            {
                // The loop may already have seen Close; else this request lets it end.
                WebRemoteFixture.Http("GET / HTTP/1.1\r\n\r\n", 8083);
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
            }
        }
    }
}

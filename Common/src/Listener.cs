using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Common
{
    /// <summary>
    /// GetData raises every event synchronously on the thread running Run, so a slow handler holds
    /// up the accept loop and every client waiting behind it.
    /// </summary>
    public class Listener
    {
        /// <summary>
        /// Login state keyed by client IP, shared by every connection from the same host whatever
        /// its port.
        /// </summary>
        private Sessions _sessions = new Sessions();
        /// <summary>
        /// Created by Run or RunMinimal; Stop uses it, so Stop needs one of those loops to have
        /// started first.
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// Checked only before each AcceptTcpClient, so setting it alone takes effect after the
        /// next connection has been handled.
        /// </summary>
        private bool listenerClosed = false;
        /// <summary>
        /// A value of 8081 makes both run loops bind only to the loopback address, which is where
        /// GetLocalData sends its relayed requests.
        /// </summary>
        private int _port = 8080;
        /// <summary>
        /// Directory of the executing assembly; the html, html\thumbnails and Content\OnDemandVideo
        /// folders are all resolved relative to it.
        /// </summary>
        private FileInfo _baseFile;
        /// <summary>
        /// Public text that RunMinimal sends back unchanged as the body of every reply; set from
        /// outside this class.
        /// </summary>
        public string BeltJSON = "{\"belts\":[]}";
        /// <summary>
        /// Belt readings owned by the host; serialized whole for BeltDataFromTELLETRO and reduced
        /// to a few fields for Function_API_BeltList.
        /// </summary>
        public Structures.RemoteBeltDataArray BeltsData = new Structures.RemoteBeltDataArray();
        /// <summary>
        /// Compared against the current time in the BeltData branch before the console name is read
        /// from settings.
        /// </summary>
        private DateTime _consoleNameLastLoad = DateTime.Now.AddMinutes(-1);
        /// <summary>
        /// Cached console name placed in the empty-belt reply when no belt data is returned.
        /// </summary>
        private string _consoleName = "";
        /// <summary>
        /// Refreshed by the constructor and by Run when a connection arrives on a second divisible
        /// by ten.
        /// </summary>
        public string RemoteURL = "";
        /// <summary>
        /// Remote details that the BeltData branch returns in place of local belt data once in each
        /// cycle of _beltRequestCount, if it holds any remotes.
        /// </summary>
        public Structures.RemoteDetailsArray RemoteArray = new Structures.RemoteDetailsArray();
        /// <summary>
        /// Drive letter looked up the first time an external video's thumbnail must be copied, then
        /// reused.
        /// </summary>
        private string _sdCard = "";
        /// <summary>
        /// Cycles through 0..10 on each BeltData request; at value 2 the reply comes from
        /// RemoteArray instead of the loopback relay.
        /// </summary>
        private int _beltRequestCount;
        /// <summary>
        /// Lazily loaded video list shared by thumbnail lookup in getPage and by GetAdVideos; once
        /// loaded, this class does not reload it.
        /// </summary>
        private Structures.OnDemandVideos _onDemandVideos = null;

        /// <summary>
        /// Raised by FunctionPlayPauseStop with the request data converted to an int and cast to
        /// PlayState.
        /// </summary>
        public event ChangePlayStateEventHandler ChangePlayState;

        public event ExitTELLETROEventHandler ExitTELLETRO;

        public event AssignRandomGroupsEventHandler AssignRandomGroups;

        public event ShowAllEventHandler ShowAll;

        public event HideAllEventHandler HideAll;

        public event ResetBeltsEventHandler ResetBelts;

        public event ToggleDummyTilesEventHandler ToggleDummyTiles;

        public event ToggleDummyBikesEventHandler ToggleDummyBikes;

        public event ToggleTileFocusEventHandler ToggleTileFocus;

        public event ToggleTileSortEventHandler ToggleTileSort;

        /// <summary>
        /// Raised after a setting is saved, both by SetSetting on this instance and by
        /// FunctionReloadSettings on the loopback instance.
        /// </summary>
        public event ReloadSettingsEventHandler ReloadSettings;

        /// <summary>
        /// Raised by SaveSettingChange with the converted value: an enum's integer for enum-backed
        /// settings, a List&lt;string&gt; for the playlist, or the value as received.
        /// </summary>
        public event SettingChangedHandler SettingChanged;

        public event LoadZoneMatchEventHandler LoadZoneMatch;

        public event ToggleBeltEventHandler ToggleBelt;

        public event ResetDemoBeltEventHandler ResetDemoBelt;

        public event UploadRegisterDemoBeltEventHandler UploadRegisterDemoBelt;

        public event UploadDemoBeltsEventHandler UploadDemoBelts;

        public event LoadVideoEventHandler LoadVideo;

        /// <summary>
        /// Shares the delegate type of LoadVideo but carries the GUID string sent by API_StartVideo
        /// rather than a name.
        /// </summary>
        public event LoadVideoEventHandler LoadVideoByGUID;

        public event LinkBeltToBikeEventHandler LinkBeltToBike;

        public event LoadTimerEventHandler LoadTimer;

        public event AssignGroupsHandler AssignGroups;

        public event ChangeBeltStatusEventHandler ChangeBeltStatus;

        public event LoadCustomTimerEventHandler LoadCustomTimer;

        public event SyncDemoBeltsEventHandler SyncDemoBelts;

        /// <summary>
        /// Only stores settings; no socket is opened until Run or RunMinimal is called.
        /// </summary>
        public Listener(int port)
        {
            _port = port;
            // The assembly's own location, not the entry assembly used by StartTELLETRO, anchors
            // the html and Content paths.
            _baseFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            RemoteURL = Utilities.GetURLAddress();
        }

        /// <summary>
        /// Blocks the calling thread, accepting one connection at a time, and ignores the content
        /// of the request beyond checking that something arrived.
        /// </summary>
        public void RunMinimal()
        {
            TcpClient socket = null;
            IPAddress ip = IPAddress.Any;
            // Port 8081 is bound to loopback only, so the relay port cannot be reached from other
            // hosts; every other port listens on all IPv4 interfaces.
            if (_port == 8081)
            {
                ip = IPAddress.Parse("127.0.0.1");
            }
            Console.WriteLine("Listening: " + _port.ToString());
            listener = new TcpListener(ip, _port);
            listener.Start();
            // One read takes at most 10240 bytes; larger requests arrive over several passes of
            // the inner loop.
            byte[] bytes = new Byte[10240];
            string data = null;
            NetworkStream stream;
            int i = 0;
            while (!listenerClosed)
            {
                data = "";
                socket = listener.AcceptTcpClient();
                stream = socket.GetStream();
                // A client that connects and sends nothing makes Read throw after one second; the
                // catch closes the socket, and i is still 0 from the previous loop, so the
                // empty-data branch closes it again.
                stream.ReadTimeout = 1000;
                try
                {
                    i = stream.Read(bytes, 0, bytes.Length);
                }
                catch
                {
                    socket.Close();
                }
                // Each pass replaces data with the latest chunk rather than appending, which is
                // enough here because only whether data is empty matters.
                while (i != 0)
                {
                    data = Encoding.ASCII.GetString(bytes, 0, i);
                    i = 0;
                    // Only bytes already buffered are read; the loop does not wait for more, so a
                    // request split across a slow network ends at the first gap.
                    if (stream.DataAvailable)
                    {
                        i = stream.Read(bytes, 0, bytes.Length);
                        // Gives the client 10 ms to deliver more bytes before DataAvailable is
                        // checked again.
                        Thread.Sleep(10);
                    }
                }
                if (data != "")
                {
                    // Whatever was requested, the reply is BeltJSON with status 200 and the
                    // current time as its modification time.
                    Structures.ResponseBreakdown file = new Structures.ResponseBreakdown();
                    file.Content = BeltJSON;
                    file.StatusCode = "200 OK";
                    file.Modified = DateTime.Now;
                    SendData(socket, data, file);
                }
                else
                {
                    socket.Close();
                }
            }
            listener.Stop();
        }

        /// <summary>
        /// Blocks the calling thread; each connection is read, routed and answered before the next
        /// AcceptTcpClient, so requests are never handled in parallel.
        /// </summary>
        public void Run()
        {
            try
            {
                TcpClient socket = null;
                IPAddress ip = IPAddress.Any;
                if (_port == 8081)
                {
                    ip = IPAddress.Parse("127.0.0.1");
                }
                Console.WriteLine("Listening: " + _port.ToString());
                listener = new TcpListener(ip, _port);
                listener.Start();
                byte[] bytes = new byte[10240];
                string data = null;
                NetworkStream stream;
                int i = 0;
                while (!listenerClosed)
                {
                    // The refresh depends on when connections arrive: one arriving at second 20 of
                    // a minute refreshes RemoteURL, one at second 21 does not, and with no traffic
                    // it is never refreshed.
                    if ((DateTime.Now.Second % 10) == 0)
                    {
                        RemoteURL = Utilities.GetURLAddress();
                    }
                    data = "";
                    socket = listener.AcceptTcpClient();
                    stream = socket.GetStream();
                    stream.ReadTimeout = 1000;
                    try
                    {
                        // A first read that times out or fails closes the socket; i then keeps its
                        // value from the end of the previous loop, which is 0, so data stays empty
                        // and the socket is closed again below.
                        i = stream.Read(bytes, 0, bytes.Length);
                    }
                    catch
                    {
                        socket.Close();
                    }
                    // A POST whose json body has not arrived yet waits up to a second for it.
                    while ((i != 0) || ((data.IndexOf("POST") == 0) && (data.IndexOf("\njson") < 0) && socket.Client.Poll(1000000, SelectMode.SelectRead) && stream.DataAvailable))
                    {
                        // Each pass pauses 100 ms before appending, so a request delivered in
                        // three reads costs at least 300 ms; Poll takes microseconds, so 1000000
                        // is the one-second wait.
                        Thread.Sleep(100);
                        // Unlike RunMinimal, chunks are appended so the headers and the later json
                        // body line end up in one string.
                        data = data + Encoding.ASCII.GetString(bytes, 0, i);
                        i = 0;
                        if (stream.DataAvailable)
                        {
                            i = stream.Read(bytes, 0, bytes.Length);
                        }
                    }
                    if (data != "")
                    {
                        try
                        {
                            Structures.ResponseBreakdown file;
                            // Type None means no line began with json or the json failed to parse;
                            // such requests are served as files.
                            Structures.DataRequest dataRequest = GetQueryString(data);
                            if (dataRequest.Type == Structures.RequestType.None)
                            {
                                // IsClientLoggedIn also creates a session for an IP seen for the
                                // first time, which LogClientIn later needs in order to record a
                                // login.
                                file = GetFile(data, _sessions.IsClientLoggedIn(socket.Client));
                                getPage(ref file);
                            }
                            else
                            {
                                file = new Structures.ResponseBreakdown();
                                // The raw socket is passed so GetData can look up and change the
                                // login level of this client's IP.
                                GetData(ref file, dataRequest, socket.Client);
                            }
                            SendData(socket, data, file);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Request failed: " + ex.Message);
                            socket.Close();
                        }
                    }
                    else
                    {
                        socket.Close();
                    }
                }
                listener.Stop();
            }
            catch (Exception se)
            {
                Console.WriteLine("456: " + se.Message);
                Console.WriteLine("456: " + se.StackTrace);
                try
                {
                    listener.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine("457: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Stopping the listener makes a blocked AcceptTcpClient throw, which ends Run through its
        /// outer catch without waiting for another client.
        /// </summary>
        public void Stop()
        {
            listenerClosed = true;
            listener.Stop();
        }

        /// <summary>
        /// Fills response with the bytes or text of the requested file, or sets a 404 status; the
        /// Filename and Extension it reads come from GetFile.
        /// </summary>
        private void getPage(ref Structures.ResponseBreakdown response)
        {
            response.Content = "";
            // The trailing separator matters: the prefix check below compares against it, so a
            // sibling folder whose name merely starts with html does not match.
            string htmlRoot = Path.GetFullPath(_baseFile.Directory.FullName + "\\html\\");
            // The name is percent-decoded first and FileInfo then resolves any .. segments, so the
            // full path can be checked against htmlRoot; a request for ../Settings.xml resolves
            // outside html and gets a 404.
            FileInfo fi = new FileInfo(htmlRoot + Uri.UnescapeDataString(response.Filename) + "." + response.Extension);
            if (!fi.FullName.StartsWith(htmlRoot, StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = "404 Not Found";
                return;
            }
            // The thumbnails folder is created on first demand for a .jpg so that a thumbnail
            // copied below has somewhere to go.
            if (fi.Directory.Name.ToLower() == "thumbnails")
            {
                if ((fi.Extension.ToLower() == ".jpg") && (!fi.Directory.Exists))
                {
                    fi.Directory.Create();
                }
            }
            // A missing .jpg in thumbnails is filled in from the matching video's image, so it is
            // copied once and served directly afterwards.
            if (fi.Directory.Name.ToLower() == "thumbnails")
            {
                if ((!fi.Exists) && (fi.Extension.ToLower() == ".jpg"))
                {
                    // Default source is Content\OnDemandVideo beside the assembly; an external
                    // video found in the loop below switches it to the SD card.
                    FileInfo original = new FileInfo(_baseFile.Directory.FullName + "\\Content\\OnDemandVideo\\" + fi.Name);
                    if (_onDemandVideos == null)
                    {
                        _onDemandVideos = new Structures.OnDemandVideos(true);
                    }
                    if (_onDemandVideos != null)
                    {
                        for (int x = 0; x < _onDemandVideos.Count; x++)
                        {
                            // A video named Intro matches the request for Intro.jpg; names are
                            // compared exactly, including case.
                            if ((_onDemandVideos[x].Name + ".jpg") == fi.Name)
                            {
                                if (_onDemandVideos[x].External)
                                {
                                    if (_sdCard == "")
                                    {
                                        _sdCard = Utilities.GetSDCardDriveLetter();
                                    }
                                    original = new FileInfo(_sdCard + "\\Videos\\" + fi.Name);
                                }
                                // Setting x to Count ends the loop after the first match.
                                x = _onDemandVideos.Count;
                            }
                        }
                    }
                    else
                    {
                        original = new FileInfo(_baseFile.Directory.FullName + "\\Content\\OnDemandVideo\\" + fi.Name);
                    }
                    if (original.Exists)
                    {
                        // fi.Refresh is needed because FileInfo caches Exists, which would still
                        // be false after the copy.
                        original.CopyTo(fi.FullName);
                        fi.Refresh();
                    }
                    else
                    {
                        // Falls back to a shared placeholder image; if that is missing too, the
                        // request ends in the 404 branch.
                        fi = new FileInfo(_baseFile.Directory.FullName + "\\html\\thumbnails\\nothumbnail.jpg");
                    }
                }
            }
            if (fi.Exists)
            {
                response.StatusCode = "200 OK";
                // BinaryFile is set elsewhere on the ResponseBreakdown; binary files go into
                // Bytes, and text files go into Content as a decoded string.
                if (response.BinaryFile)
                {
                    using (StreamReader sr = new StreamReader(fi.FullName))
                    {
                        response.Bytes = new byte[sr.BaseStream.Length];
                        sr.BaseStream.Read(response.Bytes, 0, (int)sr.BaseStream.Length);
                        // The file's last write time becomes the Last-Modified header in SendData.
                        response.Modified = fi.LastWriteTimeUtc;
                        sr.Close();
                        sr.Dispose();
                    }
                }
                else
                {
                    using (StreamReader sr = new StreamReader(fi.FullName))
                    {
                        response.Content = sr.ReadToEnd();
                        response.Modified = fi.LastWriteTimeUtc;
                        sr.Close();
                        sr.Dispose();
                    }
                }
            }
            else
            {
                // Logs the full resolved path that was not found.
                Console.WriteLine(fi.FullName);
                response.StatusCode = "404 Not Found";
            }
        }

        /// <summary>
        /// Login, BeltData, BeltDataFromTELLETRO and GetStrings are always open; every other type
        /// needs a password only when the SecureApi setting is true, which is read afresh on each
        /// call.
        /// </summary>
        private bool IsAuthenticationRequired(Structures.DataRequest request)
        {
            var requestRequiresAuthentication = request.Type != Structures.RequestType.Login
                && request.Type != Structures.RequestType.BeltData
                && request.Type != Structures.RequestType.BeltDataFromTELLETRO
                && !(request.Type == Structures.RequestType.GetStrings);

            if ((bool)new Settings().GetSetting(Settings.SettingsType.SecureApi) && requestRequiresAuthentication)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the password sent inside the request itself, independently of any session login
        /// held for the client's IP.
        /// </summary>
        private bool IsRequestAuthenticated(Structures.DataRequest request)
        {
            return AuthenticationManager.Instance.ValidateOwnerPassword(request.Password);
        }

        /// <summary>
        /// Routes one JSON command. Types without a Function prefix usually relay through
        /// GetLocalData to the loopback instance under their Function counterpart, and the Function
        /// cases raise events there.
        /// </summary>
        private void GetData(ref Structures.ResponseBreakdown response, Structures.DataRequest dataRequest, Socket socket)
        {
            // Status 200 is set before any check, so an authentication failure still returns 200
            // with an error body.
            response.Extension = "json";
            response.Modified = DateTime.Now;
            response.StatusCode = "200 OK";

            if (IsAuthenticationRequired(dataRequest) && !IsRequestAuthenticated(dataRequest))
            {
                response.Content = "{\"error\": \"Not Authenticated\"}";
                return;
            }

            switch (dataRequest.Type)
            {
                case Structures.RequestType.Login:
                    // Utilities fills the response itself; any level other than None is recorded
                    // for this IP, provided Sessions already has an entry for it.
                    Structures.AdminLevel admin = Utilities.GetDataValidatePassword(ref response, dataRequest.Data);
                    if (admin != Structures.AdminLevel.None)
                    {
                        _sessions.LogClientIn(socket, admin);
                    }
                    break;
                case Structures.RequestType.API_BeltList:
                    // Relayed so the readings come from the BeltsData of the instance listening on
                    // the loopback port.
                    response.Content = GetLocalData(Structures.RequestType.Function_API_BeltList, dataRequest);
                    break;
                case Structures.RequestType.Function_API_BeltList:
                    // Copies six fields per belt; an empty belts array yields an empty list.
                    Structures.MinimalRemoteBeltDataArray minimalBeltData = new Structures.MinimalRemoteBeltDataArray();
                    for (var i = 0; i < BeltsData.belts.Length; i++)
                    {
                        Structures.MinimalRemoteBeltData beltData = new Structures.MinimalRemoteBeltData();
                        beltData.beltNumber = BeltsData.belts[i].belt;
                        beltData.calories = BeltsData.belts[i].cal;
                        beltData.effort = BeltsData.belts[i].effort;
                        beltData.heartRate = BeltsData.belts[i].hr;
                        beltData.meps = BeltsData.belts[i].meps;
                        beltData.nickname = BeltsData.belts[i].nickname;
                        minimalBeltData.Add(beltData);
                    }
                    response.Content = minimalBeltData.ToString();
                    break;
                case Structures.RequestType.BeltData:
                    // With the counter cycling 0..10, the third BeltData request of every eleven
                    // returns RemoteArray when it holds remotes; the others relay for local belt
                    // data.
                    if ((_beltRequestCount == 2) && RemoteArray.Remotes.Count > 0)
                    {
                        response.Content = RemoteArray.ToWebRemoteResponse();
                    }
                    else
                    {
                        response.Content = GetLocalData(Structures.RequestType.BeltDataFromTELLETRO, dataRequest);
                    }
                    // Counts every BeltData request, whichever source answered it, and wraps to 0
                    // after reaching 11.
                    _beltRequestCount++;
                    if (_beltRequestCount > 10)
                    {
                        _beltRequestCount = 0;
                    }
                    // An empty reply from the relay is replaced by an empty belt list that still
                    // carries the console name.
                    if (response.Content == "")
                    {
                        if (_consoleNameLastLoad < DateTime.Now.AddMinutes(1))
                        {
                            _consoleName = (string)new Settings().GetSetting(Settings.SettingsType.ConsoleName);
                        }
                        Structures.RemoteBeltDataArrayEmpty brd = new Structures.RemoteBeltDataArrayEmpty();
                        brd.ConsoleName = _consoleName;
                        response.Content = brd.ToString();
                        Console.WriteLine(response.Content);
                    }
                    break;
                case Structures.RequestType.BeltDataFromTELLETRO:
                    response.Content = BeltsData.ToString();
                    break;

                case Structures.RequestType.GetSettings:
                    // Only an IP whose session is Owner gets settings; a loopback client is made
                    // Owner automatically by Sessions.
                    if (_sessions.IsClientLoggedIn(socket) == Structures.AdminLevel.Owner)
                    {
                        try
                        {
                            response.Content = new Settings().ToString();
                        }
                        catch (Exception)
                        {
                            response.Content = "";
                            Console.WriteLine("Error Serializing Settings - Check serialization of new setting type?");
                        }
                    }
                    break;

                case Structures.RequestType.SetSetting:
                    if (_sessions.IsClientLoggedIn(socket) == Structures.AdminLevel.Owner)
                    {
                        // The change is written to disk here, then relayed as
                        // FunctionReloadSettings so the loopback instance applies it without
                        // writing the file a second time.
                        response.Content = SaveSettingChange(dataRequest.Data);
                        GetLocalData(Structures.RequestType.FunctionReloadSettings, dataRequest);
                        if (ReloadSettings != null)
                        {
                            ReloadSettings();
                        }
                    }
                    break;

                case Structures.RequestType.FunctionReloadSettings:
                    // skipFileWrite is true because the instance that received SetSetting has
                    // already saved the change.
                    SaveSettingChange(dataRequest.Data, true);
                    if (ReloadSettings != null)
                    {
                        ReloadSettings();
                    }
                    break;

                case Structures.RequestType.GetStrings:
                    // The text returned depends on this IP's login level; calling it also creates
                    // a session for an IP seen for the first time.
                    response.Content = Utilities.GetStrings(_sessions.IsClientLoggedIn(socket));
                    break;

                case Structures.RequestType.DummyTiles:
                    // The relay's reply is ignored; the caller always gets ok.
                    GetLocalData(Structures.RequestType.FunctionDummyTiles, dataRequest);
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.FunctionDummyTiles:
                    if (ToggleDummyTiles != null)
                    {
                        ToggleDummyTiles();
                    }
                    break;

                case Structures.RequestType.DummyBikes:
                    GetLocalData(Structures.RequestType.FunctionDummyBikes, dataRequest);
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.FunctionDummyBikes:
                    if (ToggleDummyBikes != null)
                    {
                        ToggleDummyBikes();
                    }
                    break;

                case Structures.RequestType.GetDemoBelts:
                    // Read directly from demo belt storage in this process, not relayed.
                    var demoBelts = DemoBelts.LoadDemoBelts();
                    response.Content = demoBelts.ToWebRemoteResponse();
                    Console.WriteLine(response.Content);
                    break;
                case Structures.RequestType.RegisterDemoBelt:
                    response.Content = RegisterDemoBelt(dataRequest);
                    break;
                case Structures.RequestType.GetClasses:
                    // An empty value selects directory index 0; a non-numeric value makes Convert
                    // throw, so Run closes the socket without a reply.
                    if (dataRequest.Data == "")
                    {
                        dataRequest.Data = "0";
                    }
                    response.Content = GetZoneMatchJson(Convert.ToInt32(dataRequest.Data));
                    break;

                case Structures.RequestType.LoadZoneMatch:
                // The API start call shares the relay, so the request data is passed to
                // LoadZoneMatch as the class GUID.
                case Structures.RequestType.API_StartClass:
                    response.Content = GetLocalData(Structures.RequestType.FunctionLoadZoneMatch, dataRequest);
                    break;

                case Structures.RequestType.FunctionLoadZoneMatch:
                    if (LoadZoneMatch != null)
                    {
                        LoadZoneMatch(dataRequest.Data);
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.ToggleBelt:
                    response.Content = GetLocalData(Structures.RequestType.FunctionToggleBelt, dataRequest);
                    break;

                case Structures.RequestType.FunctionToggleBelt:
                    {
                        Int64 beltNumber = -1;
                        // Non-numeric data is ignored quietly, but the reply is still ok.
                        if (Int64.TryParse(dataRequest.Data, out beltNumber))
                        {
                            if (ToggleBelt != null)
                            {
                                ToggleBelt(beltNumber);
                            }
                        }
                    }
                    response.Content = "{\"ok\":true}";
                    break;
                case Structures.RequestType.GetBikes:
                    Structures.SpinBikesForRemote bikesList = new Structures.SpinBikesForRemote();
                    // Bikes are loaded afresh for each request.
                    bikesList.bikes = Utilities.LoadBikes();
                    response.Content = bikesList.ToString();
                    break;
                case Structures.RequestType.LinkBeltToBike:
                    response.Content = GetLocalData(Structures.RequestType.FunctionLinkBeltToBike, dataRequest);
                    break;
                case Structures.RequestType.FunctionLinkBeltToBike:
                    response.Content = CallLinkBeltToBike(dataRequest.Data);
                    break;

                case Structures.RequestType.ToggleTileFocus:
                    response.Content = GetLocalData(Structures.RequestType.FunctionToggleTileFocus, dataRequest);
                    break;

                case Structures.RequestType.ToggleTileSort:
                    response.Content = GetLocalData(Structures.RequestType.FunctionToggleTileSort, dataRequest);
                    break;

                case Structures.RequestType.FunctionToggleTileFocus:

                    int val = -1;
                    if (int.TryParse(dataRequest.Data, out val))
                    {
                        if (ToggleTileFocus != null)
                        {
                            // Any integer is accepted and cast, including values that match no
                            // named TileFocus member.
                            ToggleTileFocus((Structures.TileFocus)val);
                        }
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.FunctionToggleTileSort:

                    // val was declared in the previous case; all sections of a switch share one
                    // scope, so it is reassigned here.
                    val = -1;
                    if (int.TryParse(dataRequest.Data, out val))
                    {
                        if (ToggleTileSort != null)
                        {
                            ToggleTileSort((Structures.SortType)val);
                        }
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.ResetBelts:
                    response.Content = GetLocalData(Structures.RequestType.FunctionResetBelts, dataRequest);
                    break;

                case Structures.RequestType.FunctionResetBelts:
                    if (ResetBelts != null)
                    {
                        ResetBelts();
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.SaveDemoBelt:
                    // Saves and resets the belt first, so the list in the reply and the relayed
                    // reload both see the new number.
                    SaveDemoBelt(dataRequest);
                    var beltsData = DemoBelts.LoadDemoBelts();
                    response.Content = beltsData.ToWebRemoteResponse();
                    // Only the side effect is wanted; the relay makes the loopback instance raise
                    // UploadDemoBelts.
                    GetLocalData(Structures.RequestType.FunctionReloadDemoBelt, dataRequest);
                    break;

                case Structures.RequestType.FunctionReloadDemoBelt:
                    response.Content = "{\"ok\":true}";
                    if (UploadDemoBelts != null)
                    {
                        UploadDemoBelts();
                    }
                    break;

                case Structures.RequestType.FunctionUploadRegisterDemoBelt:
                    response.Content = "{\"ok\":true}";
                    if (UploadRegisterDemoBelt != null)
                    {
                        // Convert.ToInt64 throws on non-numeric data, and the request then ends
                        // with the socket closed.
                        UploadRegisterDemoBelt(Convert.ToInt64(dataRequest.Data));
                    }
                    break;

                case Structures.RequestType.FunctionResetDemoBelt:
                    // No content is set in this case; the relay that calls it ignores the reply.
                    if (ResetDemoBelt != null)
                    {
                        ResetDemoBelt(Convert.ToInt64(dataRequest.Data));
                    }
                    break;

                case Structures.RequestType.NameBike:
                    // A save that fails to parse is only logged, and the current bike list is
                    // still returned.
                    SaveNameBike(dataRequest.Data);
                    Structures.SpinBikesForRemote bikesNamedList = new Structures.SpinBikesForRemote();
                    bikesNamedList.bikes = Utilities.LoadBikes();
                    response.Content = bikesNamedList.ToString();
                    break;
                case Structures.RequestType.GetTimers:
                    Structures.CountdownIntervalsForRemote countdownIntervals = new Structures.CountdownIntervalsForRemote();
                    // The intervals object is serialized as constructed, with nothing from the
                    // request.
                    response.Content = countdownIntervals.ToString();
                    break;

                case Structures.RequestType.LoadTimer:
                    // The timer request is checked and normalized before it is relayed.
                    response.Content = CallLoadTimer(dataRequest);
                    break;

                case Structures.RequestType.FunctionLoadTimer:
                    CallFunctionLoadTimer(dataRequest.Data);
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.LaunchTELLETRO:
                    // Launched from this process rather than relayed, since no loopback instance
                    // may be running yet.
                    StartTELLETRO();
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.ExitTELLETRO:
                    GetLocalData(Structures.RequestType.FunctionExitTELLETRO, dataRequest);
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.FunctionExitTELLETRO:
                    if (ExitTELLETRO != null)
                    {
                        ExitTELLETRO();
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.PlayPauseStop:
                case Structures.RequestType.API_PlayState:
                    // The relay's reply is not copied into response.Content.
                    GetLocalData(Structures.RequestType.FunctionPlayPauseStop, dataRequest);
                    break;

                case Structures.RequestType.FunctionPlayPauseStop:
                    if (ChangePlayState != null)
                    {
                        // Non-numeric data makes Convert throw; any integer is cast to PlayState
                        // without a range check.
                        ChangePlayState((Structures.PlayState)Convert.ToInt32(dataRequest.Data));
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.LogOut:
                    // The session stays in the list with level None rather than being removed.
                    _sessions.LogClientIn(socket, Structures.AdminLevel.None);
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.LoadVideo:
                    response.Content = GetLocalData(Structures.RequestType.FunctionLoadVideo, dataRequest);
                    break;

                case Structures.RequestType.FunctionLoadVideo:
                    if (LoadVideo != null)
                    {
                        LoadVideo(dataRequest.Data);
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.FunctionLoadVideoByGUID:
                    if (LoadVideoByGUID != null)
                    {
                        LoadVideoByGUID(dataRequest.Data);
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.ChangeBeltStatus:
                    response.Content = GetLocalData(Structures.RequestType.FunctionChangeBeltStatus, dataRequest);
                    break;
                case Structures.RequestType.API_ChangeBeltStatus:
                    // Takes plain text in the form belt,status: 12,1 becomes the JSON
                    // {"status":1,"beltNumber":12}, which is then relayed.
                    string[] beltAndStatus = dataRequest.Data.Split(',');
                    if (beltAndStatus.Length == 2)
                    {
                        Int64 beltNum = 0;
                        int stat = 0;
                        if (Int64.TryParse(beltAndStatus[0], out beltNum))
                        {
                            if (int.TryParse(beltAndStatus[1], out stat))
                            {
                                string newDataJson = "{\"status\":" + stat.ToString() + ",\"beltNumber\":" + beltNum.ToString() + "}";
                                dataRequest.Data = newDataJson;
                                response.Content = GetLocalData(Structures.RequestType.FunctionChangeBeltStatus, dataRequest);
                            }
                        }
                    }
                    // Runs in this process after any relay, using the rebuilt JSON when both parts
                    // parsed or the original text otherwise; the reply is then ok whatever the
                    // relay returned.
                    CallChangeBeltStatus(dataRequest.Data);
                    response.Content = "{\"ok\":true}";
                    break;
                case Structures.RequestType.FunctionChangeBeltStatus:
                    CallChangeBeltStatus(dataRequest.Data);
                    response.Content = "{\"ok\":true}";
                    break;
                case Structures.RequestType.ChangeBeltArrayStatus:
                    response.Content = GetLocalData(Structures.RequestType.FunctionChangeBeltArrayStatus, dataRequest);
                    break;
                case Structures.RequestType.FunctionChangeBeltArrayStatus:
                    // Raises ChangeBeltStatus once for each belt number in the request, all with
                    // the same status.
                    CallChangeBeltArrayStatus(dataRequest.Data);
                    response.Content = "{\"ok\":true}";
                    break;
                case Structures.RequestType.CustomTimer:
                    response.Content = GetLocalData(Structures.RequestType.FunctionCustomTimer, dataRequest);
                    break;
                case Structures.RequestType.FunctionCustomTimer:
                    CallCustomTimer(dataRequest.Data);
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.SyncDemoBelts:
                    response.Content = GetLocalData(Structures.RequestType.FunctionSyncDemoBelts, dataRequest);
                    break;

                case Structures.RequestType.FunctionSyncDemoBelts:
                    // Copying the delegate to a local means the null check and the call use the
                    // same handler list.
                    var syncDemoBeltsCallback = SyncDemoBelts;
                    if (syncDemoBeltsCallback != null)
                    {
                        syncDemoBeltsCallback();
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.GetAdVideos:
                    response.Content = GetAdVideos();
                    break;
                case Structures.RequestType.GetPlaylistedVideos:
                    // Builds {"v":[...]} by hand from the stored GUID list: ["a","b"] gives
                    // {"v":["a","b"]}, an empty list gives {"v":[]}; entries are inserted without
                    // escaping.
                    string[] videoGuids = ((List<string>)(new Settings().GetSetting(Settings.SettingsType.VideoPlaylist))).ToArray();
                    string jsonPlaylists = "{\"v\":[";
                    for (int x = 0; x < videoGuids.Length; x++)
                    {
                        if (x > 0)
                        {
                            jsonPlaylists += ",";
                        }
                        jsonPlaylists += "\"" + videoGuids[x] + "\"";
                    }
                    jsonPlaylists += "]}";
                    response.Content = jsonPlaylists;
                    break;

                case Structures.RequestType.API_ClassList:
                    response.Content = GetZoneMatchAPIJson();
                    break;

                case Structures.RequestType.ShowAll:
                    response.Content = GetLocalData(Structures.RequestType.FunctionShowAll, dataRequest);
                    break;

                case Structures.RequestType.HideAll:
                    response.Content = GetLocalData(Structures.RequestType.FunctionHideAll, dataRequest);
                    break;

                case Structures.RequestType.FunctionShowAll:
                    if (ShowAll != null)
                    {
                        ShowAll();
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.FunctionHideAll:
                    if (HideAll != null)
                    {
                        HideAll();
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.RandomGroups:
                    response.Content = GetLocalData(Structures.RequestType.FunctionRandomGroups, dataRequest);
                    break;

                case Structures.RequestType.FunctionRandomGroups:
                    if (AssignRandomGroups != null)
                    {
                        // Int32.Parse is reached only when a handler is attached and throws on
                        // non-numeric data, which ends the request with no reply.
                        Console.WriteLine("AssignRandomGroups(" + Int32.Parse(dataRequest.Data).ToString() + ");");
                        AssignRandomGroups(Int32.Parse(dataRequest.Data));
                    }
                    response.Content = "{\"ok\":true}";
                    break;

                case Structures.RequestType.API_VideoList:
                    response.Content = GetVideosAPIJson();
                    break;
                case Structures.RequestType.API_StartVideo:
                    // The API start call becomes a GUID-based video load on the loopback instance.
                    response.Content = GetLocalData(Structures.RequestType.FunctionLoadVideoByGUID, dataRequest);
                    break;
                case Structures.RequestType.AssignGroups:
                    response.Content = GetLocalData(Structures.RequestType.FunctionAssignGroups, dataRequest);
                    break;
                case Structures.RequestType.FunctionAssignGroups:
                    // The raw data string is handed to AssignGroupsRequest, which parses it.
                    var assignGroupsRequest = new AssignGroupsRequest(dataRequest.Data);
                    AssignGroups?.Invoke(assignGroupsRequest);
                    response.Content = "{\"ok\":true}";

                    break;

                default:
                    // Reached by any type without a case of its own.
                    response.Content = "{\"data\":12}";
                    break;
            }
        }

        private void StartTELLETRO()
        {
            try
            {
                // Resolved from the entry assembly's directory, unlike the html paths, which use
                // the executing assembly.
                Process.Start(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName + "\\TELLETRO2.exe");
            }
            catch (Exception ex)
            {
                // Logs the path that failed to start together with the error.
                Console.WriteLine(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName + "\\TELLETRO2.exe");
                Console.WriteLine(ex.Message);
            }
        }

        private string GetZoneMatchJson(int directoryIndex)
        {
            Structures.ZoneMatchForRemote zoneMatch = new Structures.ZoneMatchForRemote();
            // Get Every single class heart / duration info
            zoneMatch.classes = ZoneMatch.GetZoneMatchClasses(directoryIndex);
            // One slot per zone index 0..7; a line with a zone of 8 or more throws
            // IndexOutOfRangeException.
            long[] ticksPerZone = new long[8];
            // The same array is reused for every class, so it must be zeroed before each one.
            for (int i = 0; i < zoneMatch.classes.Count; i++)
            {
                // Reset counter
                for (int j = 0; j < ticksPerZone.Length; j++)
                {
                    ticksPerZone[j] = 0;
                }

                // Get Zone Times
                for (int j = 0; j < zoneMatch.classes[i].lines.Length; j++)
                {
                    // Each line accrues time until the next line starts, and the last until the
                    // class ends: with duration 600 and lines (0, zone 2), (120, zone 3), (400,
                    // zone 2), zone 2 gets 120+200=320 seconds and zone 3 gets 280.
                    if (j == zoneMatch.classes[i].lines.Length - 1)
                    {
                        // This is the last zone and needs to calc for the full duration
                        ticksPerZone[zoneMatch.classes[i].lines[j].zone] += TimeSpan.FromSeconds(zoneMatch.classes[i].duration - zoneMatch.classes[i].lines[j].start).Ticks;
                    }
                    else
                    {
                        // Starts and duration are in seconds and are turned into ticks, 10,000,000
                        // per second, before being summed.
                        ticksPerZone[zoneMatch.classes[i].lines[j].zone] += TimeSpan.FromSeconds(zoneMatch.classes[i].lines[j + 1].start - zoneMatch.classes[i].lines[j].start).Ticks;
                    }
                }
                // Calculate MEPS
                zoneMatch.classes[i].Meps = Utilities.CalculateMEPs(ticksPerZone);
            }
            // Get Path & Directories
            zoneMatch.directories = ZoneMatch.GetZoneMatchDirectories(directoryIndex, (bool)new Settings().GetSetting(Settings.SettingsType.HidePreloadedClasses));
            // Whether preloaded classes are hidden is read from settings on every call.
            return zoneMatch.ToString();
        }

        /// <summary>
        /// Lists classes for the API with only duration, GUID and name, leaving out zone lines and
        /// MEPs.
        /// </summary>
        private string GetZoneMatchAPIJson()
        {
            Structures.ZoneMatchForRemote zoneMatch = new Structures.ZoneMatchForRemote();
            // Get Every single class heart / duration info
            zoneMatch.classes = ZoneMatch.GetZoneMatchClasses();
            Structures.ZoneMatchForAPI zoneMatchForApi = new Structures.ZoneMatchForAPI();
            for (int i = 0; i < zoneMatch.classes.Count; i++)
            {

                Structures.ZoneMatchDetailAPI classForApi = new Structures.ZoneMatchDetailAPI();
                classForApi.duration = zoneMatch.classes[i].duration;
                classForApi.guid = zoneMatch.classes[i].guid;
                classForApi.name = zoneMatch.classes[i].name;

                zoneMatchForApi.classes.Add(classForApi);
            }

            return zoneMatchForApi.ToString();
        }

        private string GetVideosAPIJson()
        {
            // Unlike GetAdVideos, loads a fresh video list on every call instead of using the
            // cached _onDemandVideos.
            Structures.OnDemandVideos onDemandVideos = new Structures.OnDemandVideos(true);
            Structures.VideosForAPI videos = new Structures.VideosForAPI();
            for (int i = 0; i < onDemandVideos.Count; i++)
            {
                videos.Add(new Structures.VideoForAPI(onDemandVideos[i].Name, onDemandVideos[i].Duration, onDemandVideos[i].Guid));
            }
            return videos.ToString();
        }

        /// <summary>
        /// Parsing into LoadTimerRequest and writing it back with ToString means only its
        /// recognized fields reach the loopback instance.
        /// </summary>
        private string CallLoadTimer(Structures.DataRequest request)
        {
            Structures.LoadTimerRequest ltr;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.LoadTimerRequest));
            try
            {
                ltr = (Structures.LoadTimerRequest)js.ReadObject(Utilities.GenerateStreamFromString(request.Data));
                request.Data = ltr.ToString();
                return GetLocalData(Structures.RequestType.FunctionLoadTimer, request);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // On a parse error the reply carries the exception message where the ok flag would
                // go.
                return "{\"ok\":" + ex.Message + "}";
            }
        }

        /// <summary>
        /// Runs on the loopback side; the reply it builds is ignored by the FunctionLoadTimer case,
        /// which always answers ok.
        /// </summary>
        private string CallFunctionLoadTimer(string jsonString)
        {
            Structures.LoadTimerRequest ltr;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.LoadTimerRequest));
            try
            {
                ltr = (Structures.LoadTimerRequest)js.ReadObject(Utilities.GenerateStreamFromString(jsonString));
                if (LoadTimer != null)
                {
                    LoadTimer(ltr.guid, ltr.looped);
                }
                return "{\"ok\":true}";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "{\"ok\":" + ex.Message + "}";
            }
        }

        private string RegisterDemoBelt(Structures.DataRequest request)
        {
            Structures.DemoBeltFromRemote registerBelt;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.DemoBeltFromRemote));
            try
            {
                registerBelt = (Structures.DemoBeltFromRemote)js.ReadObject(Utilities.GenerateStreamFromString(request.Data));
                // Weight is rounded to whole units with Math.Round, which rounds halves to even:
                // 72.5 becomes 72 and 73.5 becomes 74.
                DemoBelts.RegisterDemoBelt(registerBelt.beltNumber, registerBelt.nickname, registerBelt.male, registerBelt.age, (int)Math.Round(registerBelt.weight, 0));
                // The request is reused to carry only the belt number to the loopback instance.
                request.Data = registerBelt.beltNumber.ToString();
                GetLocalData(Structures.RequestType.FunctionUploadRegisterDemoBelt, request);
                return "{\"ok\":true}";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "{\"ok\":" + ex.Message + "}";
            }
        }

        /// <summary>
        /// Deserializes a bike and belt pair and passes both ids to LinkBeltToBike; a parse error
        /// logs the message and the input and is returned in the reply.
        /// </summary>
        private string CallLinkBeltToBike(string jsonString)
        {
            Structures.BikeBeltPair bikeBeltPair;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.BikeBeltPair));
            try
            {
                bikeBeltPair = (Structures.BikeBeltPair)js.ReadObject(Utilities.GenerateStreamFromString(jsonString));
                if (LinkBeltToBike != null)
                {
                    LinkBeltToBike(bikeBeltPair.bikeID, bikeBeltPair.beltNumber);
                }
                return "{\"ok\":true}";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(jsonString);
                return "{\"ok\":" + ex.Message + "}";
            }
        }

        private bool SaveDemoBelt(Structures.DataRequest dataRequest)
        {
            Structures.DemoBeltFromRemoteForSave demoBelt;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.DemoBeltFromRemoteForSave));
            try
            {
                demoBelt = (Structures.DemoBeltFromRemoteForSave)js.ReadObject(Utilities.GenerateStreamFromString(dataRequest.Data));
                // Both the old and the new number are passed, so the stored belt can be renumbered
                // as well as renamed.
                DemoBelts.SaveDemoBelt(demoBelt.originalBeltNumber, demoBelt.beltNumber, demoBelt.nickname);
                dataRequest.Data = demoBelt.originalBeltNumber.ToString();
                // The reset is relayed for the original number, the one the running belts still
                // know.
                GetLocalData(Structures.RequestType.FunctionResetDemoBelt, dataRequest);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(dataRequest.Data);
                return false;
            }
        }

        private bool SaveNameBike(string jsonString)
        {
            Structures.SpinBikeFromRemoteForName bike;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.SpinBikeFromRemoteForName));
            try
            {
                bike = (Structures.SpinBikeFromRemoteForName)js.ReadObject(Utilities.GenerateStreamFromString(jsonString));
                Utilities.SaveBikeName(bike.bikeID, bike.name);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(jsonString);
                return false;
            }
        }

        /// <summary>
        /// Converts a posted key and value into the form Settings stores, saves it unless
        /// skipFileWrite is true, and then raises SettingChanged either way.
        /// </summary>
        private string SaveSettingChange(string settingJson, bool skipFileWrite = false)
        {
            Structures.SettingChange settingChange;
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.SettingChange));
            try
            {
                settingChange = (Structures.SettingChange)js.ReadObject(Utilities.GenerateStreamFromString(settingJson));
                Console.WriteLine(settingChange.Key.ToString() + "_" + settingChange.value?.ToString());
                switch (settingChange.Key)
                {
                    case Settings.SettingsType.ScaleType:
                        // A value that names a member of the enum is replaced by that member's
                        // integer; a value naming no member passes through unchanged.
                        foreach (Structures.ScaleModel item in Enum.GetValues(typeof(Structures.ScaleModel)))
                        {
                            if (item.ToString() == Convert.ToString(settingChange.value))
                            {
                                settingChange.value = (int)item;
                                break;
                            }
                        }
                        break;

                    case Settings.SettingsType.ShowHearts:
                        foreach (Structures.RainingHeartsSetting item in Enum.GetValues(typeof(Structures.RainingHeartsSetting)))
                        {
                            if (item.ToString() == Convert.ToString(settingChange.value))
                            {
                                settingChange.value = (int)item;
                                break;
                            }
                        }
                        break;

                    case Settings.SettingsType.VideoInRotation:
                        foreach (Structures.AdVideo item in Enum.GetValues(typeof(Structures.AdVideo)))
                        {
                            if (item.ToString() == Convert.ToString(settingChange.value))
                            {
                                settingChange.value = (int)item;
                                break;
                            }
                        }
                        break;

                    case Settings.SettingsType.ThemeType:
                        foreach (Structures.ThemeType item in Enum.GetValues(typeof(Structures.ThemeType)))
                        {
                            if (item.ToString() == Convert.ToString(settingChange.value))
                            {
                                settingChange.value = (int)item;
                                break;
                            }
                        }
                        break;

                    case Settings.SettingsType.VideoPlaylist:
                        List<string> vPlaylist = new List<string>();
                        // A comma-separated string becomes a list: "a,b" gives two entries, and an
                        // empty string gives one empty entry; a value that is not a string makes
                        // the cast throw into the catch.
                        vPlaylist.AddRange(((string)settingChange.value).Split(','));
                        settingChange.value = vPlaylist;
                        break;
                }
                if (skipFileWrite == false)
                {
                    // Written to disk before the event, so handlers that reread settings see the
                    // new value.
                    Settings.SaveSetting(settingChange.Key, settingChange.value);
                }
                if (SettingChanged != null)
                {
                    SettingChanged(settingChange.Key, settingChange.value);
                }
                return "{\"ok\":true}";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return "{\"ok\":" + ex.Message + "}";
            }
        }

        /// <summary>
        /// Writes one HTTP reply and closes the connection; with no Content-Length header, the
        /// closed connection marks where the body ends.
        /// </summary>
        private void SendData(TcpClient client, string response, Structures.ResponseBreakdown file)
        {
            // Lines end in Environment.NewLine; the extra NewLine added when the reply is
            // assembled gives the blank line that separates headers from body.
            string start = "HTTP/1.1 " + file.StatusCode + Environment.NewLine;
            start = start + "Content-Type: " + file.ContentType + "; charset=utf-8" + Environment.NewLine;
            start = start + "Cache-Control: no-cache" + Environment.NewLine;
            // Both dates use the "F" full date and time pattern of the current culture, followed
            // by a literal UTC.
            start = start + "Expires: " + DateTime.UtcNow.AddMinutes(10).ToString("F") + " UTC" + Environment.NewLine;
            start = start + "Last-Modified: " + file.Modified.ToUniversalTime().ToString("F") + " UTC" + Environment.NewLine;
            start = start + "Connection: keep-alive" + Environment.NewLine;
            start = start + "Access-Control-Allow-Origin: *" + Environment.NewLine;
            byte[] bytes = new byte[] { };
            // A binary reply is headers followed by the raw file bytes; a binary reply that is not
            // 200 gets headers only.
            if (file.BinaryFile)
            {
                if (file.StatusCode == "200 OK")
                {
                    bytes = new byte[Encoding.UTF8.GetBytes(start + Environment.NewLine).Length + (file.Bytes.Length)];
                    Encoding.UTF8.GetBytes(start + Environment.NewLine).CopyTo(bytes, 0);
                    file.Bytes.CopyTo(bytes, Encoding.UTF8.GetBytes(start + Environment.NewLine).Length);
                }
                else
                {
                    bytes = new byte[Encoding.UTF8.GetBytes(start + Environment.NewLine).Length];
                    Encoding.UTF8.GetBytes(start + Environment.NewLine).CopyTo(bytes, 0);
                }
            }
            else
            {
                // Text replies encode headers and content together as UTF-8, matching the charset
                // in the Content-Type line.
                bytes = Encoding.UTF8.GetBytes((start + Environment.NewLine + file.Content));
            }
            try
            {
                NetworkStream stream = client.GetStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
                client.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("!!" + ex.Message);
            }
        }

        /// <summary>
        /// Chooses the default page by login level and overrides it with the first GET path that
        /// has a dot: GET /css/site.min.css gives Filename css/site.min and Extension css.
        /// </summary>
        private Structures.ResponseBreakdown GetFile(string data, Structures.AdminLevel loggedIn)
        {
            Structures.ResponseBreakdown file = new Structures.ResponseBreakdown();
            if (loggedIn != Structures.AdminLevel.None)
            {
                file.Filename = "index";
            }
            else
            {
                file.Filename = "login";
            }
            file.Extension = "htm";
            string line;
            StringReader reader = new StringReader(data);
            line = reader.ReadLine();
            while (line != null)
            {
                if (line.StartsWith("GET"))
                {
                    string[] lineParts = line.Split(' ');
                    string p = "";
                    if (lineParts.Length > 1)
                    {
                        // Leading and trailing slashes are trimmed, so a request for / leaves an
                        // empty path and the default page is served.
                        p = lineParts[1].Trim('/', '\\');
                    }
                    // A path with no dot keeps the default page, so unknown routes show index or
                    // login rather than a 404.
                    if (p.Contains("."))
                    {
                        file.Filename = p.Substring(0, p.LastIndexOf('.'));
                        file.Extension = p.Substring(p.LastIndexOf('.') + 1);
                    }
                    break;
                }
                line = reader.ReadLine();
            }
            return file;
        }

        /// <summary>
        /// The body is expected as json= followed by percent-encoded JSON in the same t, d and p
        /// shape that GetLocalData writes.
        /// </summary>
        private Structures.DataRequest GetQueryString(string data)
        {
            string line;
            Structures.DataRequest request = new Structures.DataRequest();
            StringReader reader = new StringReader(data);
            line = reader.ReadLine();
            while (line != null)
            {
                if (line.StartsWith("json"))
                {
                    // Every json= is removed, not just the leading one, before the text is
                    // decoded; %7B%22t%22%3A5%7D decodes to {"t":5}.
                    line = Uri.UnescapeDataString(line.Replace("json=", "")).Trim();
                    DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Structures.DataRequest));
                    try
                    {
                        request = (Structures.DataRequest)js.ReadObject(Utilities.GenerateStreamFromString(line));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(_port.ToString() + ":" + line);
                        // A body that fails to parse resets the request to type None, so Run falls
                        // back to serving a file.
                        request.Data = "";
                        request.Type = Structures.RequestType.None;
                    }
                    break;
                }
                line = reader.ReadLine();
            }
            return request;
        }

        private string GetLocalData(Structures.RequestType requestType, Structures.DataRequest dataRequest, int count = 1)
        {
            Structures.StringToJSON jsonString = new Structures.StringToJSON();
            jsonString.String = dataRequest.Data;
            Structures.StringToJSON password = new Structures.StringToJSON();
            password.String = dataRequest.Password;
            System.Net.WebRequest request = System.Net.WebRequest.Create(new System.Uri("http://127.0.0.1:8081/"));
            // Each attempt may wait 10 seconds, so ten failing attempts hold the single-threaded
            // loop for about 100 seconds plus 9 pauses of 50 ms.
            request.Timeout = 10000;
            System.Net.HttpWebResponse response;
            // Stays ok when the response is not 200 or its stream cannot be read.
            string returnData = "{\"ok\":true}";
            try
            {
                Stream stream;
                // The data and password wrappers' ToString output is spliced in as the d and p
                // values; plus signs are turned into spaces, and the text is sent without
                // percent-encoding.
                string data = "json={\"t\":" + ((int)requestType).ToString() + ",\"d\":" + jsonString.ToString().Replace("+", " ") + ",\"p\":" + password.ToString() + "}";
                Console.WriteLine(dataRequest.Data);
                // Same line as the one sent, but with the password shown as *** in the log.
                Console.WriteLine("json={\"t\":" + ((int)requestType).ToString() + ",\"d\":" + jsonString.ToString().Replace("+", " ") + ",\"p\":\"***\"}");
                request.Method = "POST";
                request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                StreamWriter writeStream = new StreamWriter(request.GetRequestStream());
                writeStream.Write(data);
                writeStream.Close();
                writeStream.Dispose();
                response = (System.Net.HttpWebResponse)request.GetResponse();
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    stream = response.GetResponseStream();
                    if (stream.CanRead)
                    {
                        StreamReader sr = new StreamReader(stream);
                        returnData = sr.ReadToEnd().Trim();
                        sr.Close();
                        stream.Close();
                        stream = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetLocalData: (" + count.ToString() + ") " + requestType.ToString() + " - " + ex.Message);
                // Retries recursively up to ten attempts in all, 50 ms apart; after the tenth
                // failure the caller gets ok false.
                if (count < 10)
                {
                    Thread.Sleep(50);
                    returnData = GetLocalData(requestType, dataRequest, ++count);
                }
                else
                {
                    returnData = "{\"ok\":false}";
                }
            }
            return returnData;
        }

        /// <summary>
        /// Unlike Stop, leaves the listener running, so a loop blocked in AcceptTcpClient ends only
        /// after one more connection is handled.
        /// </summary>
        public void Close()
        {
            listenerClosed = true;
        }

        private void CallChangeBeltStatus(string data)
        {
            // Parsing is left to the BeltStatusChange constructor; the event gets its status and
            // belt number.
            Structures.BeltStatusChange bsc = new Structures.BeltStatusChange(data);
            if (ChangeBeltStatus != null)
            {
                ChangeBeltStatus(bsc.Status, bsc.BeltNumber);
            }
        }

        private void CallChangeBeltArrayStatus(string data)
        {
            try
            {
                // An error while parsing or raising the events is logged and not passed back to
                // the caller.
                Structures.BeltArrayStatusChange basc = new Structures.BeltArrayStatusChange(data);
                if ((ChangeBeltStatus != null) && (basc != null))
                {
                    for (int i = 0; i < basc.BeltNumbers.Length; i++)
                    {
                        ChangeBeltStatus(basc.Status, basc.BeltNumbers[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        private void CallCustomTimer(string data)
        {
            // The CustomTimerSettings constructor parses the data; the event gets its duration,
            // interval and repeat count.
            Structures.CustomTimerSettings customTimer = new Structures.CustomTimerSettings(data);
            if (LoadCustomTimer != null)
            {
                LoadCustomTimer(customTimer.Duration, customTimer.Interval, customTimer.Repeat);
            }
        }

        /// <summary>
        /// Sessions are only ever added, one per distinct IP, and none are removed here; the list
        /// is searched in order.
        /// </summary>
        private class Sessions
        {
            private List<Session> _sessions = new List<Session>();

            internal Structures.AdminLevel IsClientLoggedIn(Socket socket)
            {
                string ip = "";
                // The listener binds IPv4 only, so the endpoint text has the form address:port and
                // the part before the colon is the IP.
                string[] clientIPPort = socket.RemoteEndPoint.ToString().Split(':');
                if (clientIPPort.Length > 0)
                {
                    ip = clientIPPort[0];
                }
                bool foundSession = false;
                for (int i = 0; i < _sessions.Count; i++)
                {
                    if (_sessions[i].IP == ip)
                    {
                        foundSession = true;
                        return _sessions[i].LoggedIn;
                    }
                }
                // Add Session
                if (foundSession == false)
                {
                    Session s = new Session(ip);
                    // A loopback client is made Owner the first time it is seen, without a login.
                    if (ip == "127.0.0.1")
                    {
                        s.LoggedIn = Structures.AdminLevel.Owner;
                    }
                    _sessions.Add(s);
                    return s.LoggedIn;
                }
                return Structures.AdminLevel.None;
            }

            /// <summary>
            /// Changes the level only for an IP already in the list; for an IP that has no session
            /// yet, the call does nothing.
            /// </summary>
            internal void LogClientIn(Socket socket, Structures.AdminLevel adminLevel)
            {
                string ip = "";
                string[] clientIPPort = socket.RemoteEndPoint.ToString().Split(':');
                if (clientIPPort.Length > 0)
                {
                    ip = clientIPPort[0];
                }
                for (int i = 0; i < _sessions.Count; i++)
                {
                    if (_sessions[i].IP == ip)
                    {
                        _sessions[i].LoggedIn = adminLevel;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns only videos whose Duration is below 180, taken from the cached list, which is
        /// loaded here on first use.
        /// </summary>
        private string GetAdVideos()
        {
            if (_onDemandVideos == null)
            {
                _onDemandVideos = new Structures.OnDemandVideos(true);
            }
            Structures.OnDemandVideosForRemote videosForRemote = new Structures.OnDemandVideosForRemote();
            for (int i = 0; i < _onDemandVideos.Count; i++)
            {
                if (_onDemandVideos[i].Duration < 180)
                {
                    videosForRemote.Add(_onDemandVideos[i]);
                }
            }
            return videosForRemote.ToString();
        }

        /// <summary>
        /// One login record: an IP and its level, which starts at None.
        /// </summary>
        private class Session
        {
            internal string IP;
            internal Structures.AdminLevel LoggedIn;

            internal Session(string ip)
            {
                IP = ip;
                LoggedIn = Structures.AdminLevel.None;
            }
        }

        public delegate void ChangePlayStateEventHandler(Structures.PlayState playState);

        public delegate void ExitTELLETROEventHandler();

        public delegate void AssignRandomGroupsEventHandler(int groupCount);

        public delegate void ShowAllEventHandler();

        public delegate void HideAllEventHandler();

        public delegate void ResetBeltsEventHandler();

        public delegate void ToggleDummyTilesEventHandler();

        public delegate void ToggleDummyBikesEventHandler();

        public delegate void ToggleTileFocusEventHandler(Structures.TileFocus tileFocus);

        public delegate void ToggleTileSortEventHandler(Structures.SortType sortType);

        public delegate void ReloadSettingsEventHandler();

        public delegate void SettingChangedHandler(Settings.SettingsType key, object value);

        public delegate void LoadZoneMatchEventHandler(string guid);

        public delegate void ToggleBeltEventHandler(Int64 beltNumber);

        public delegate void ResetDemoBeltEventHandler(Int64 beltNumber);

        public delegate void UploadRegisterDemoBeltEventHandler(Int64 beltNumber);

        public delegate void UploadDemoBeltsEventHandler();

        /// <summary>
        /// Used both for loading by name and for loading by GUID.
        /// </summary>
        public delegate void LoadVideoEventHandler(string name);

        public delegate void LinkBeltToBikeEventHandler(Int64 bikeID, Int64 beltNumber);

        public delegate void LoadTimerEventHandler(string guid, bool looped);

        public delegate void AssignGroupsHandler(AssignGroupsRequest request);

        public delegate void ChangeBeltStatusEventHandler(int status, Int64 beltNumber);

        public delegate void LoadCustomTimerEventHandler(int duration, int interval, int repeat);

        public delegate void SyncDemoBeltsEventHandler();
    }
}

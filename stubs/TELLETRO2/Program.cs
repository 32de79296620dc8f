// Stand-in for the display program TELLETRO2.exe, which is not part of this code: it hosts the
// loopback Listener on port 8081, prints each event that the Listener raises as one line, and,
// as a second station would, shows the belts that the belt broadcast sends to it.
using Common;
using Common.Broadcast;
using Common.Broadcast.Belt;
using System;
using System.Collections.Generic;

namespace TELLETRO2
{
    class Program
    {
        /// <summary>
        /// The UDP port on which belts broadcast by BeltBroadcaster are received.
        /// </summary>
        internal const int BeltBroadcastPort = 8090;

        static void Main(string[] args)
        {
            new Config().Init();
            if (args.Length > 0)
            {
                AuthenticationManager.Instance.SaveOwnerPassword(args[0]);
            }
            Listener listener = new Listener(8081);
            listener.ChangePlayState += playState => Console.WriteLine("ChangePlayState " + playState);
            listener.ExitTELLETRO += () =>
            {
                Console.WriteLine("ExitTELLETRO");
                Environment.Exit(0);
            };
            listener.AssignRandomGroups += groupCount => Console.WriteLine("AssignRandomGroups " + groupCount);
            listener.ShowAll += () => Console.WriteLine("ShowAll");
            listener.HideAll += () => Console.WriteLine("HideAll");
            listener.ResetBelts += () => Console.WriteLine("ResetBelts");
            listener.ToggleDummyTiles += () => Console.WriteLine("ToggleDummyTiles");
            listener.ToggleDummyBikes += () => Console.WriteLine("ToggleDummyBikes");
            listener.ToggleTileFocus += tileFocus => Console.WriteLine("ToggleTileFocus " + tileFocus);
            listener.ToggleTileSort += sortType => Console.WriteLine("ToggleTileSort " + sortType);
            listener.ReloadSettings += () => Console.WriteLine("ReloadSettings");
            listener.SettingChanged += (key, value) => Console.WriteLine("SettingChanged " + key + " " + value);
            listener.LoadZoneMatch += guid => Console.WriteLine("LoadZoneMatch " + guid);
            listener.ToggleBelt += beltNumber => Console.WriteLine("ToggleBelt " + beltNumber);
            listener.ResetDemoBelt += beltNumber => Console.WriteLine("ResetDemoBelt " + beltNumber);
            listener.UploadRegisterDemoBelt += beltNumber => Console.WriteLine("UploadRegisterDemoBelt " + beltNumber);
            listener.UploadDemoBelts += () => Console.WriteLine("UploadDemoBelts");
            listener.LoadVideo += name => Console.WriteLine("LoadVideo " + name);
            listener.LoadVideoByGUID += guid => Console.WriteLine("LoadVideoByGUID " + guid);
            listener.LinkBeltToBike += (bikeID, beltNumber) => Console.WriteLine("LinkBeltToBike " + bikeID + " " + beltNumber);
            listener.LoadTimer += (guid, looped) => Console.WriteLine("LoadTimer " + guid + " " + looped);
            listener.AssignGroups += request => Console.WriteLine("AssignGroups " + request.GroupCount);
            listener.ChangeBeltStatus += (status, beltNumber) => Console.WriteLine("ChangeBeltStatus " + status + " " + beltNumber);
            listener.LoadCustomTimer += (duration, interval, repeat) => Console.WriteLine("LoadCustomTimer " + duration + " " + interval + " " + repeat);
            listener.SyncDemoBelts += () => Console.WriteLine("SyncDemoBelts");

            BeltBroadcastReceiver receiver = new BeltBroadcastReceiver(new UdpTransportMethod(TransportMode.Read, BeltBroadcastPort));
            receiver.BeltRecievedHandler = belt =>
            {
                // A new list replaces the old one, so the Listener's thread never reads a list
                // that is being changed; the lock keeps two belts that arrive at once.
                lock (listener)
                {
                    List<Structures.RemoteBeltData> belts = listener.BeltsData.Belts.FindAll(b => b.belt != belt.BeltNumber);
                    belts.Add(new Structures.RemoteBeltData()
                    {
                        belt = belt.BeltNumber,
                        nickname = belt.Nickname,
                        hr = belt.HeartRate,
                        cal = belt.Calories,
                        effort = belt.EffortPercentage,
                        zone = belt.ZoneIndex,
                        meps = belt.Meps
                    });
                    listener.BeltsData.Belts = belts;
                }
                Console.WriteLine("Belt " + belt.BeltNumber + " " + belt.Nickname + " " + belt.HeartRate);
            };
            listener.Run();
        }
    }
}

/*
 * Sends a custom control code to a Windows service. It scans the installed services for an exact
 * name match, then calls ExecuteCommand with the enum's integer value if that service is running.
 */
using System;
using System.ServiceProcess;

namespace Common
{
    public static class Hotspot
    {
        public enum HotspotCommand
        {
            MYZONEHOTSPOT_RESETRECEIVER = 131
        }

        public static bool ResetReceiver()
        {
            return SendCommand(HotspotCommand.MYZONEHOTSPOT_RESETRECEIVER);
        }

        private static bool SendCommand(HotspotCommand cmd)
        {
            try
            {
                var services = ServiceController.GetServices();
                // Returns true even when no service matches or it is not running; only an
                // exception yields false.
                for (int i=0; i<services.Length; i++)
                    if(services[i].ServiceName == "TELLETRO Hotspot")
                    {
                        ServiceController sc = new ServiceController("TELLETRO Hotspot");
                        Console.WriteLine("Hotspot Command: " + cmd);
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.ExecuteCommand((int)cmd);
                            break;
                        }
                    }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }
    }
}

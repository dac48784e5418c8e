/*
 * Simulates a cloud-logging WiFi instrument in memory, answering property reads and writes as a
 * real device would. Nine quantities are built: eight WiFi-setting quantities at indexes 0 to 7,
 * and a device quantity in the last slot that forwards every get and set to the first WiFi
 * quantity. All eight WiFi handlers read and write the same fields of this object, so a change
 * made through any quantity is seen through all of them. Connecting is simulated by a background
 * thread that raises the connected flag after a delay.
 */
using System;
using System.Threading;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Hardware
{
    public class VirtualCloudDevice : VirtualPhysInstrumentDevice
    {
        string SSID = "";
        string Password = "";

        string AccessID = "AccesssID";

        string Username = "";
        string CloudTitle = "Virtual PhysCloud";
        /// <summary>
        /// Reporting period returned and replaced through the "period" property.
        /// </summary>
        int Period = 3000;
        
        string Status = "";

        bool PauseLog = true;

        /// <summary>
        /// Set only by the delayed thread started on "connect now", and cleared by "disconnect now"
        /// and by "refssid".
        /// </summary>
        bool isConnected = false;

        public VirtualCloudDevice() : base("PhysCloud")
        {
            // Eight WiFi quantities plus the device quantity, which takes the last slot, index 8.
            Qs = new VirtualMultiserialClientQuantity[9];
            //QClient Quantity Interface
            VirtualMultiserialClientQuantity q = new(ClassIDs.Defined.PhysCloudDevice, 0);
            // The lambda looks up Qs[0] when it is called, not now, so it reaches the handler that
            // the loop below assigns at i = 0.
            q.OnSetProperty = (s, e) => {
                return ((VirtualMultiserialClientQuantity)Qs[0]).OnSetProperty(s, e);
            };

            q.OnGetProperty = (s, e) => {
                return ((VirtualMultiserialClientQuantity)Qs[0]).OnGetProperty(s, e);
            };

            Qs[^1] = q;

            for (int i = 0; i < 8; i++)
            {
                VirtualMultiserialClientQuantity q1 = new(ClassIDs.Defined.PhysCloudWifiDevice, 0);
                Qs[i] = q1;

                string[] dummySSIDs = { "Virtual WiFi 1", "Virtual WiFi 2" };
                q1.OnGetProperty = (s, e) => {
                    string prop = e.Property;
                    if (prop == "q count") //Number of settings
                        return 8 + "";
                    else if (prop.StartsWith("ssid") && prop.Length > 4)
                    {
                        // A property such as "ssid1" selects a scanned name by the digits after
                        // "ssid", so "ssid0" gives the first virtual network. Plain "ssid" fails
                        // the length check and falls through to the stored SSID below.
                        int index = int.Parse(prop[4..]);
                        return dummySSIDs[index];
                    }
                    else if (prop == "ssid")
                        return SSID;
                    else if (prop == "password")
                        return Password;
                    else if (prop == "status")
                        return Status;
                    else if (prop == "pause logging")
                    {
                        return PauseLog ? "1" : "0";
                    }
                    else if (prop == "wifi status")
                        return isConnected ? "1" : "0";
                    else if (prop == "access id")
                        return AccessID;
                    else if (prop == "period") //positive number less than 120000
                        return Period + "";
                    else if (prop == "server")
                        return "sync.example";
                    else if (prop == "port")
                        return "5090";
                    else if (prop == "cloud title")
                        return CloudTitle;
                    else if (prop == "user name")
                        return Username;
                    else if (prop == "wifi mode")
                        return "virtual";
                    else if (prop == "refssid")
                    {
                        // A rescan drops the simulated connection and answers with how many
                        // virtual networks exist, here 2.
                        isConnected = false;
                        return dummySSIDs.Length.ToString();
                    }
                    else return "";
                };

                //Set command
                q1.OnSetProperty = (s, e) => {
                    string prop = e.Property;
                    string value = e.Value;
                    if (prop == "ssid")
                    {
                        SSID = value;
                        return true;
                    }
                    else if (prop == "password")
                    {
                        Password = value;
                        return true;
                    }
                    else if (prop == "access id")
                    {
                        AccessID = value;
                        return true;
                    }
                    else if (prop == "status")
                    {
                        Status = value;
                        return true;
                    }
                    else if (prop == "server")
                    {
                        return true;
                    }
                    else if (prop == "port")
                    {
                        return true;
                    }
                    else if (prop == "period")
                    {
                        // int.Parse throws on a value that is not a whole number, so such a write
                        // ends in an exception rather than a false return.
                        Period = int.Parse(value);
                        return true;
                    }
                    else if (prop == "cloud title")
                    {
                        CloudTitle = value;
                        return true;
                    }
                    else if (prop == "pause logging")
                    {
                        PauseLog = value == "1";
                        return true;
                    }
                    else if (prop == "user name")
                    {
                        Username = value;
                        return true;
                    }
                    else if (prop == "wifi mode")
                    {
                        return true;
                    }
                    else if (prop == "connect now")
                    {
                        // The setter returns true at once, and "wifi status" keeps reading "0" for
                        // about five seconds until this thread sets the flag.
                        new Thread(() =>
                        { //Delay used to simulate network connection
                            Thread.Sleep(5000);
                            isConnected = true;
                        }).Start();
                        return true;
                    }
                    else if (prop == "disconnect now")
                    {
                        isConnected = false;
                        return true;
                    }
                    else return false;
                };
            }
        }
    }
}

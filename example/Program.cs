using System;
using System.Threading;
using StandIn;
using Welmelio.Nmea2000;
using Welmelio.Pgn;

namespace Example
{
    /// <summary>
    /// Watches a stand-in bus with a compass and a wind sensor, then unplugs the wind sensor.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            Pgn126996 compassProduct = new Pgn126996();
            // The NUL padding stays in the string here; the manager tests expect a verified device
            // to report the id without it.
            compassProduct.ManufacturersModelId = "Compass 20\0\0\0\0\0\0";
            Pgn126996 windProduct = new Pgn126996();
            windProduct.ManufacturersModelId = "Wind 10\0\0\0\0\0\0";

            // NAMEs: marine industry group; the compass has ECU instance 2 and function instance 1
            StandInDevice compass = new StandInDevice(0x10, 0xC0788C0A00A01234UL, compassProduct, null, 127250u);
            // It names no extra PGNs to send; its wind reference lets it answer a request for PGN
            // 130306.
            StandInDevice windSensor = new StandInDevice(0x20, 0xC0788200A0A05678UL, windProduct,
                Pgn130306.WindReference.Apparent);
            StandInBus bus = new StandInBus(0x01, compass, windSensor);

            // Signalled once per DeviceVerified event, so the wait below ends only after two
            // verifications.
            CountdownEvent verified = new CountdownEvent(2);
            ManualResetEventSlim windTimedOut = new ManualResetEventSlim();

            using (DefaultManager manager = new DefaultManager(bus))
            {
                manager.DeviceFound += delegate(object sender, Nmea2000DeviceEventArgs e) { Print("found", e.Device); };
                manager.DeviceVerified += delegate(object sender, Nmea2000DeviceEventArgs e)
                {
                    Print("verified", e.Device);
                    verified.Signal();
                };
                manager.DeviceTimeout += delegate(object sender, Nmea2000DeviceEventArgs e)
                {
                    Print("timeout", e.Device);
                    // The sensor is matched by bus address; a timeout of any other device is only
                    // printed.
                    if (e.Device.Nmea2000Address == windSensor.Address)
                        windTimedOut.Set();
                };

                manager.Connect();
                if (!verified.Wait(TimeSpan.FromSeconds(60)))
                {
                    Console.WriteLine("not every device was verified");
                    return 1;
                }

                // The compass, which sends 127250, is the device expected here.
                foreach (INmea2000Device device in manager.GetDevicesVerified(DataSources.Compass))
                    Print("compass", device);

                // The bus now skips this device when answering requests, so the manager hears no
                // more from it.
                windSensor.Unplugged = true;
                if (!windTimedOut.Wait(TimeSpan.FromSeconds(60)))
                {
                    Console.WriteLine("the unplugged wind sensor did not time out");
                    return 1;
                }
            }
            return 0;
        }

        private static void Print(string what, INmea2000Device device)
        {
            Console.WriteLine("{0,-9} address {1}, NAME {2}, model \"{3}\", device instance {4}, sources {5}",
                what, device.Nmea2000Address, device.Nmea2000Name, device.ManufacturersModelId,
                device.DeviceInstance, device.DataSource);
        }
    }
}

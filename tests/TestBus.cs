using System;
using System.Collections.Concurrent;
using System.Linq;
using StandIn;
using Welmelio.Nmea2000;
using Welmelio.Pgn;
using Xunit;

namespace Welmelio.Nmea2000.Tests
{
    /// <summary>
    /// Devices for the stand-in bus, and a bounded wait on the manager's events.
    /// </summary>
    internal static class TestBus
    {
        internal const byte OwnAddress = 0x01;
        internal const byte CompassAddress = 0x10;
        // ECU instance 2, function instance 1, unique number 0x01234
        internal const ulong CompassName = 0xC0788C0A00A01234UL;
        internal static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

        internal static StandInDevice Compass()
        {
            Pgn126996 product = new Pgn126996();
            product.ManufacturersModelId = "Compass 20\0\0\0\0";
            return new StandInDevice(CompassAddress, CompassName, product, null, 127250u);
        }

        internal static StandInDevice WindSensor(byte address, ulong name, Pgn130306.WindReference reference)
        {
            Pgn126996 product = new Pgn126996();
            product.ManufacturersModelId = "Wind";
            return new StandInDevice(address, name, product, reference);
        }

        /// <summary>
        /// Collects the devices that one of the manager's events carries.
        /// </summary>
        internal static BlockingCollection<INmea2000Device> Collect(
            Action<EventHandler<Nmea2000DeviceEventArgs>> subscribe)
        {
            BlockingCollection<INmea2000Device> devices = new BlockingCollection<INmea2000Device>();
            subscribe(delegate(object sender, Nmea2000DeviceEventArgs e) { devices.Add(e.Device); });
            return devices;
        }

        internal static INmea2000Device Next(BlockingCollection<INmea2000Device> devices)
        {
            INmea2000Device device;
            Assert.True(devices.TryTake(out device, Bound), "no event within the bound");
            return device;
        }

        /// <summary>
        /// The ISO address-claim requests sent to destination, from index first on.
        /// </summary>
        internal static int ClaimRequests(StandInBus bus, byte destination, int first = 0)
        {
            return bus.Sent.Skip(first).Count(p => p.DestinationAddress == destination &&
                p.PgnData is Pgn59904 && ((Pgn59904)p.PgnData).PgnRequested == 60928u);
        }
    }
}

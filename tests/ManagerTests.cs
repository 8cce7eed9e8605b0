using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using StandIn;
using Welmelio.Nmea2000;
using Welmelio.Pgn;
using Xunit;

namespace Welmelio.Nmea2000.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void ConnectRequestsClaimsOnceAndFindsEachClaimingDeviceOnce()
        {
            StandInDevice compass = TestBus.Compass();
            StandInBus bus = new StandInBus(TestBus.OwnAddress, compass,
                TestBus.WindSensor(0x20, 0xC07882000A005678UL, Pgn130306.WindReference.Apparent));
            using (DefaultManager manager = new DefaultManager(bus))
            {
                // a throwing subscriber stops neither the others nor the process
                manager.DeviceFound += delegate(object sender, Nmea2000DeviceEventArgs e) { throw new InvalidOperationException(); };
                // Subscribed after the throwing handler, so collecting both devices shows that the
                // throw did not stop later subscribers.
                BlockingCollection<INmea2000Device> found = TestBus.Collect(h => manager.DeviceFound += h);

                manager.Connect();
                // A second Connect must add no request: only one packet in all is expected below.
                manager.Connect();

                INmea2000Pgn request = Assert.Single(bus.Sent);
                Assert.Equal(255, request.DestinationAddress);
                // The request goes to the global address 255 and asks for PGN 60928, so every
                // plugged-in device answers with its claim.
                Assert.Equal(60928u, Assert.IsType<Pgn59904>(request.PgnData).PgnRequested);
                byte[] addresses = { TestBus.Next(found).Nmea2000Address, TestBus.Next(found).Nmea2000Address };
                Assert.Equal(new byte[] { 0x10, 0x20 }, addresses.OrderBy(a => a));
                Assert.Equal(2, manager.GetDevicesFound().Length);

                // the compass's unique id claimed from another address
                bus.Transmit(0x30, 255, new Pgn60928(compass.Name));
                // The count stays at two, so the manager does not take this claim as a third
                // device.
                Assert.Equal(2, manager.GetDevicesFound().Length);
            }
        }

        [Fact]
        public void AnsweringDevicesAreVerifiedWithWhatTheyTell()
        {
            StandInBus bus = new StandInBus(TestBus.OwnAddress, TestBus.Compass(),
                TestBus.WindSensor(0x20, 0xC07882000A005678UL, Pgn130306.WindReference.Apparent),
                TestBus.WindSensor(0x21, 0xC07882000A005679UL, Pgn130306.WindReference.True_water_referenced));
            using (DefaultManager manager = new DefaultManager(bus))
            {
                BlockingCollection<INmea2000Device> verified = TestBus.Collect(h => manager.DeviceVerified += h);
                manager.Connect();
                INmea2000Device[] devices = { TestBus.Next(verified), TestBus.Next(verified), TestBus.Next(verified) };

                INmea2000Device compass = devices.Single(d => d.Nmea2000Address == TestBus.CompassAddress);
                Assert.Equal("Compass 20", compass.ManufacturersModelId);
                // The NAME's byte at bits 32 to 39 is 0x0A, so the ECU instance is 0x0A & 7 = 2
                // and the function instance is 0x0A >> 3 = 1, giving 2 | 1 << 3 = 10.
                Assert.Equal(2 | 1 << 3, compass.DeviceInstance);
                Assert.Equal("C0788C0A00A01234", compass.Nmea2000Name);
                Assert.Equal(DataSources.Compass, compass.DataSource);
                Assert.Equal(DataSources.WindApparent, devices.Single(d => d.Nmea2000Address == 0x20).DataSource);
                Assert.Equal(DataSources.WindCalculated, devices.Single(d => d.Nmea2000Address == 0x21).DataSource);
                // Verified devices leave the found list: it is empty while three are verified.
                Assert.Empty(manager.GetDevicesFound());
                Assert.Equal(3, manager.GetDevicesVerified().Length);
                Assert.Same(compass, Assert.Single(manager.GetDevicesVerified(DataSources.Compass)));

                // more traffic from a verified device is not reported again
                int again = 0;
                compass.Verified += delegate(object sender, EventArgs e) { Interlocked.Increment(ref again); };
                bus.Transmit(TestBus.CompassAddress, 255, new StandInPgn(127250u));
                // Handlers may run on other threads, so the test waits before checking that no
                // second event came.
                Thread.Sleep(200);
                Assert.Empty(verified);
                Assert.Equal(0, again);
            }
        }

        [Fact]
        public void TrafficFromAnUnclaimedAddressPromptsARequestAtMostOnceASecond()
        {
            StandInBus bus = new StandInBus(TestBus.OwnAddress);
            using (DefaultManager manager = new DefaultManager(bus))
            {
                manager.Connect();
                // Waiting past a second lets the limit set by Connect's request expire, so the
                // traffic below could prompt a new request.
                Thread.Sleep(1100);
                // another node's request for claims counts as ours
                bus.Transmit(0x40, 255, new Pgn59904(60928u));
                bus.Transmit(0x30, 255, new StandInPgn(127250u));
                // Only the request from Connect is in the record: the unclaimed 0x30 prompted
                // none, since a claim request had just gone out in this second.
                Assert.Equal(1, TestBus.ClaimRequests(bus, 255));

                Thread.Sleep(1100);
                bus.Transmit(0x30, 255, new StandInPgn(127250u));
                bus.Transmit(0x30, 255, new StandInPgn(127250u));
                // One more second on, two packets from the unclaimed address add only one request.
                Assert.Equal(2, TestBus.ClaimRequests(bus, 255));
            }
        }

        [Fact]
        public void MistakenArgumentsThrow()
        {
            Assert.Throws<ArgumentNullException>(() => new DefaultManager(null));
            using (DefaultManager manager = new DefaultManager(new StandInBus(TestBus.OwnAddress)))
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => manager.TimeoutInMilliseconds = 0);
            }
        }

        [Fact]
        public void AfterDisconnectNothingIsFoundAndAfterDisposeNothingIsSent()
        {
            StandInDevice late = TestBus.WindSensor(0x30, 0xC07882000A005678UL, Pgn130306.WindReference.Apparent);
            late.Unplugged = true;
            StandInBus bus = new StandInBus(TestBus.OwnAddress, TestBus.Compass(), late);
            DefaultManager manager = new DefaultManager(bus);
            BlockingCollection<INmea2000Device> found = TestBus.Collect(h => manager.DeviceFound += h);
            manager.Connect();
            TestBus.Next(found);

            manager.Disconnect();
            late.Unplugged = false;
            bus.Transmit(late.Address, 255, new Pgn60928(late.Name));
            // Only the compass, found before Disconnect, is listed; the claim from the replugged
            // sensor is ignored.
            Assert.Single(manager.GetDevicesFound());

            manager.Dispose();
            // Lets work begun before Dispose finish; then the count is taken and must not grow
            // over the next second.
            Thread.Sleep(200);
            int sent = bus.Sent.Length;
            Thread.Sleep(1000);
            Assert.Equal(sent, bus.Sent.Length);
        }
    }
}

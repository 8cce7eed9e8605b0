using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using StandIn;
using Welmelio.Nmea2000;
using Welmelio.Pgn;
using Xunit;

namespace Welmelio.Nmea2000.Tests
{
    public class WatcherTests
    {
        [Fact]
        public void SilentDeviceIsDroppedBeforeVerification()
        {
            StandInDevice compass = TestBus.Compass();
            // Unplugged before Connect, so the compass answers neither the claim request nor any
            // later one.
            compass.Unplugged = true;
            StandInBus bus = new StandInBus(TestBus.OwnAddress, compass);
            using (DefaultManager manager = new DefaultManager(bus))
            {
                // A short timeout keeps the test quick; the device is never verified within it
                // because it answers nothing.
                manager.TimeoutInMilliseconds = 200;
                BlockingCollection<INmea2000Device> timedOut = TestBus.Collect(h => manager.DeviceTimeout += h);
                manager.Connect();
                // it claims once as it powers up, then answers nothing
                bus.Transmit(TestBus.CompassAddress, 255, new Pgn60928(compass.Name));
                Assert.Single(manager.GetDevicesFound());

                // The timed-out device was never verified, and the found list is empty again.
                Assert.False(TestBus.Next(timedOut).IsVerified);
                Assert.Empty(manager.GetDevicesFound());
            }
        }

        [Fact]
        public void SilentVerifiedDeviceIsAskedThenDropped()
        {
            StandInDevice compass = TestBus.Compass();
            StandInBus bus = new StandInBus(TestBus.OwnAddress, compass);
            using (DefaultManager manager = new DefaultManager(bus))
            {
                // shorter than its source queries take, which need no answer
                manager.TimeoutInMilliseconds = 2000;
                BlockingCollection<INmea2000Device> verified = TestBus.Collect(h => manager.DeviceVerified += h);
                BlockingCollection<INmea2000Device> timedOut = TestBus.Collect(h => manager.DeviceTimeout += h);
                manager.Connect();
                TestBus.Next(verified);

                compass.Unplugged = true;
                // Requests counted from this index on are those sent after the unplugging.
                int sent = bus.Sent.Length;
                Assert.Equal(TestBus.CompassAddress, TestBus.Next(timedOut).Nmea2000Address);
                // Before giving up, the manager asked the silent device for its claim directly at
                // least twice.
                Assert.True(TestBus.ClaimRequests(bus, TestBus.CompassAddress, sent) >= 2);
                Assert.Empty(manager.GetDevicesVerified());
            }
        }

        [Fact]
        public void ClaimWithAnotherNameDropsTheVerifiedDevice()
        {
            StandInBus bus = new StandInBus(TestBus.OwnAddress, TestBus.Compass());
            using (DefaultManager manager = new DefaultManager(bus))
            {
                BlockingCollection<INmea2000Device> verified = TestBus.Collect(h => manager.DeviceVerified += h);
                BlockingCollection<INmea2000Device> timedOut = TestBus.Collect(h => manager.DeviceTimeout += h);
                manager.Connect();
                INmea2000Device compass = TestBus.Next(verified);

                // Same address, different unique number: the verified compass is expected to be
                // dropped as the same object.
                bus.Transmit(TestBus.CompassAddress, 255, new Pgn60928(0xC0788C0A00A09999UL));

                Assert.Same(compass, TestBus.Next(timedOut));
                Assert.Empty(manager.GetDevicesVerified());
            }
        }

        [Fact]
        public void StandDownHoldsTheWatcherOffOneTick()
        {
            // A watcher stands down on each request for a source PGN that it sees sent, its own
            // among them, so its first source requests are not all one tick (220 to 330 ms) apart.
            StandInBus bus = new StandInBus(TestBus.OwnAddress, TestBus.Compass());
            List<long> times = new List<long>();
            Stopwatch clock = Stopwatch.StartNew();
            // SinglePacketSent is raised on the thread that sends, not on the test thread, so the
            // times list is locked on both sides.
            bus.SinglePacketSent += delegate(object sender, Nmea2000PgnEventArgs e)
            {
                Pgn59904 request = e.PgnPacket.PgnData as Pgn59904;
                if (request != null && request.PgnRequested != 60928u)
                    lock (times) { times.Add(clock.ElapsedMilliseconds); }
            };
            using (DefaultManager manager = new DefaultManager(bus))
            {
                manager.Connect();
                // Returns after three source requests or when the bound runs out; in the second
                // case the count assertion below fails.
                SpinWait.SpinUntil(() => { lock (times) { return times.Count >= 3; } }, TestBus.Bound);
            }

            lock (times)
            {
                Assert.True(times.Count >= 3);
                // At least one of the first two gaps must exceed 400 ms, more than the longest
                // plain tick of 330 ms.
                Assert.True(times[2] - times[1] > 400 || times[1] - times[0] > 400);
            }
        }
    }
}

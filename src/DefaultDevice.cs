/*
 * Tracks one remote NMEA 2000 node, known by the source address of the first packet seen from it.
 * A one-shot timer drives a query sequence: each tick sends at most one PGN 59904 request, chosen
 * by the UpdateState flags still set. Packets from the node's address fill in identity, product
 * and data-source details and clear those flags; once none remain, Verified is raised once.
 * Requests from other nodes mark work as done or delay one tick, and a node silent past the
 * timeout, or claimed under a different NAME, becomes Dead and raises Timeout.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using Welmelio.Helpers;
using Welmelio.Pgn;

namespace Welmelio.Nmea2000
{
    /// <summary>
    /// Until Dispose runs, the data source's events hold delegates to this object and so keep it
    /// reachable.
    /// </summary>
    internal sealed class DefaultDevice : INmea2000Device, IDisposable
    {
        /// <summary>
        /// Bit flags held in _updateState. The four Need flags are cleared as answers arrive.
        /// Waiting marks a pending targeted request whose ticks count toward the timeout. StandDown
        /// and IgnoreStandDown let a tick be skipped. Lonely marks a timeout that kills the device
        /// on the next tick. Dead replaces every other flag.
        /// </summary>
        [Flags()]
        private enum UpdateState
        {
            None = 0,
            NeedIso = 1,
            NeedSourceInfo = 2,    // PGN 059904 for PGN 127250, etc, etc
            NeedProductInfo = 4,    // PGN 126996
            NeedWindSourceInfo = 8,    // PGN 130306
            StandDown = 16,
            IgnoreStandDown = 32,
            Waiting = 64,
            Lonely = 128,
            Verified = (1 << 14),
            Dead = (1 << 15),
            /// <summary>
            /// The four Need flags together, so a test of NewBorn against zero means every query
            /// phase has finished.
            /// </summary>
            NewBorn = NeedIso | NeedSourceInfo | NeedProductInfo | NeedWindSourceInfo
        }

        #region private Constants

        /// <summary>
        /// Treated by GetActionTime as the one-way time for one packet; one packet gives a tick of
        /// 220–330 ms.
        /// </summary>
        private const int BestTimeSinglePacketResponseInMilliseconds = 55;
        private const int MinimumTimeoutAllowedInMilliseconds = 130;

        /// <summary>
        /// Shared by every instance: PGNs whose presence from a node marks it as that kind of
        /// source, and the keys requested one by one in the source-info phase.
        /// </summary>
        private static Dictionary<uint, DataSources> _pgnToDataSource;

        /// <summary>
        /// Each retry of a targeted request stretches the current interval by this factor, e.g. 220
        /// ms becomes 352 ms and then 563.2 ms.
        /// </summary>
        private const double RetryRelaxationTimeoutMultiplier = 1.6;
        #endregion

        #region member variables
        private bool _disposed = false;

        /// <summary>
        /// Guards adding, removing and snapshotting the subscribers of Timeout and Verified.
        /// </summary>
        private object _eventLock;

        [NonSerialized()]
        private EventHandler<Nmea2000PgnEventArgs> _sourceEventHandler;

        /// <summary>
        /// Packet events come from here and every request is sent through it; set to null on
        /// dispose.
        /// </summary>
        private INmea2000DataSource _source;

        /// <summary>
        /// PGNs from _pgnToDataSource already requested, seen from the node, or requested on
        /// broadcast by another node; guarded by _testedSourceLock because packet handlers and
        /// timer ticks both change it.
        /// </summary>
        private List<uint> _testedSources;
        /// <summary>
        /// random number generator used to inject "human-like" randomness into retry
        /// intervals
        /// </summary>
        private Random _random;

        private UpdateState _updateState;
        private object _testedSourceLock;

        /// <summary>
        /// Fixed from the constructor's packet and compared with the source address of every
        /// incoming packet.
        /// </summary>
        private byte _address;
        private uint _nmea2000UniqueId;
        private byte _deviceInstance;
        /// <summary>
        /// Hex form of the full ISO NAME; a later claim from this address with a different value
        /// marks the device Dead.
        /// </summary>
        private string _nmea2000Name;
        /// <summary>
        /// DataSources bits are only OR-ed in here, never cleared.
        /// </summary>
        private DataSources _sourceType;
        /// <summary>
        /// Silence in milliseconds after which the node counts as lost; at least
        /// MinimumTimeoutAllowedInMilliseconds.
        /// </summary>
        private int _timeoutInMilliseconds;
        /// <summary>
        /// AutoReset is false, so it fires again only after a handler calls Start; a tick that does
        /// not restart it ends the sequence.
        /// </summary>
        private System.Timers.Timer _actionTimer;
        /// <summary>
        /// Milliseconds counted toward the timeout: summed from tick intervals and reset to zero by
        /// Touch.
        /// </summary>
        private int _timeSpentWaiting;
        private ushort _nmea2000DatabaseVersion;
        private ushort _nmeaManufacturersProductCode;
        private string _manufacturersModelID;
        private string _manufacturersSoftwareVersionCode;
        private string _manufacturersModelVersion;
        private string _manufacturersModelSerialCode;
        private byte _nmea2000CertificationLevel;
        private byte _loadEquivalency;

        #endregion

        #region events

        /// <summary>
        /// Raised when the device becomes Dead, either after a silent timeout or when its address
        /// is claimed under another NAME.
        /// </summary>
        public event EventHandler Timeout
        {
            add { lock (_eventLock) { _timeout += value; } }
            remove { lock (_eventLock) { _timeout -= value; } }
        }

        /// <summary>
        /// Raised from TestIfVerified, the first time no Need flag and no Lonely flag remain.
        /// </summary>
        public event EventHandler Verified
        {
            add { lock (_eventLock) { _verified += value; } }
            remove { lock (_eventLock) { _verified -= value; } }
        }
        #endregion

        #region Accessors

        public bool IsVerified
        {
            get { return (_updateState & UpdateState.Verified) == UpdateState.Verified; }
        }

        public bool IsDead
        {
            get { return (_updateState & UpdateState.Dead) == UpdateState.Dead; }
        }

        public byte Nmea2000Address
        {
            get { return _address; }
        }

        public uint Nmea2000UniqueId
        {
            get { return _nmea2000UniqueId; }
        }

        public byte DeviceInstance
        {
            get { return _deviceInstance; }
        }

        public string Nmea2000Name
        {
            get { return _nmea2000Name; }
        }

        public DataSources DataSource
        {
            get { return _sourceType; }
        }

        public ushort Nmea2000DatabaseVersion
        {
            get { return _nmea2000DatabaseVersion; }
            set { _nmea2000DatabaseVersion = value; }
        }

        public ushort NmeaManufacturersProductCode
        {
            get { return _nmeaManufacturersProductCode; }
            set { _nmeaManufacturersProductCode = value; }
        }
        /// <summary>
        /// The string setters reject null but leave UpdateState unchanged.
        /// </summary>
        public string ManufacturersModelId
        {
            get { return _manufacturersModelID; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _manufacturersModelID = value;
            }
        }
        public string ManufacturersSoftwareVersionCode
        {
            get { return _manufacturersSoftwareVersionCode; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _manufacturersSoftwareVersionCode = value;
            }
        }
        public string ManufacturersModelVersion
        {
            get { return _manufacturersModelVersion; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _manufacturersModelVersion = value;
            }
        }
        public string ManufacturersModelSerialCode
        {
            get { return _manufacturersModelSerialCode; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _manufacturersModelSerialCode = value;
            }
        }


        public byte Nmea2000CertificationLevel
        {
            get { return _nmea2000CertificationLevel; }
            set { _nmea2000CertificationLevel = value; }
        }
        public byte LoadEquivalency
        {
            get { return _loadEquivalency; }
            set { _loadEquivalency = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// 65408 and 128275 both map to DistanceLog, so the map has 15 keys for 14 distinct
        /// sources, and the source-info phase sends up to 15 requests.
        /// </summary>
        static DefaultDevice()
        {
            _pgnToDataSource = new Dictionary<uint, DataSources>();
            _pgnToDataSource.Add(127250u, DataSources.Compass);
            _pgnToDataSource.Add(129283u, DataSources.Navigation);
            _pgnToDataSource.Add(129025u, DataSources.Position);
            _pgnToDataSource.Add(128259u, DataSources.WaterSpeed);
            _pgnToDataSource.Add(130310u, DataSources.WaterTemperature);
            _pgnToDataSource.Add(65408u, DataSources.DistanceLog);
            _pgnToDataSource.Add(128275u, DataSources.DistanceLog);
            _pgnToDataSource.Add(128267u, DataSources.Depth);
            _pgnToDataSource.Add(127245u, DataSources.Rudder);
            _pgnToDataSource.Add(127237u, DataSources.Pilot);
            _pgnToDataSource.Add(130311u, DataSources.Environment);
            _pgnToDataSource.Add(127488u, DataSources.Engine);
            _pgnToDataSource.Add(127508u, DataSources.Battery);
            _pgnToDataSource.Add(127505u, DataSources.FuelLevel);
            _pgnToDataSource.Add(130576u, DataSources.TrimTab);
        }

        /// <summary>
        /// cause is the first packet seen from the node: its source address becomes this device's
        /// address, and its data is parsed at once, so an ISO claim or product report that
        /// triggered creation already clears its Need flag.
        /// </summary>
        internal DefaultDevice(INmea2000DataSource source, INmea2000Pgn cause, int timeoutInMilliseconds)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            if (cause == null)
                throw new ArgumentNullException("cause");

            // 255 addresses every node and 254 is the NMEA 2000 null address, so neither can
            // identify one node.
            if (cause.SourceAddress == 0xFF || cause.SourceAddress == 0xFE)
                throw new ArgumentOutOfRangeException("cause.SourceAddress", "values of 255 or 254 are invalid");

            if (timeoutInMilliseconds < MinimumTimeoutAllowedInMilliseconds)
                throw new ArgumentOutOfRangeException("timeoutInMilliseconds", 
                    "must be >= " + MinimumTimeoutAllowedInMilliseconds + " milliseconds");


            // cover thread safe hooks
            _eventLock = new object();
            _testedSourceLock = new object();
            _random = new Random();

            _testedSources = new List<uint>();

            _address = cause.SourceAddress;

            // we can change this in real time
            _timeoutInMilliseconds = timeoutInMilliseconds;

            // save the source, and make sure it does not go out of scope til we do
            _source = source;

            // Only the four Need flags are set, so Verified, Waiting, Lonely and the stand-down
            // flags start clear.
            _updateState = UpdateState.NewBorn;

            // Runs before the handlers are attached and the timer starts, so no packet or tick
            // runs during this parse.
            GetInfoFromPgn(cause.PgnData);
            
            // register for a flood of data...
            _sourceEventHandler = new EventHandler<Nmea2000PgnEventArgs>(_source_PacketReceived);
            // Four of the source's six packet events are joined, including sent single packets;
            // the handler itself filters by source address.
            _source.FastPacketReceived += _sourceEventHandler;
            _source.MultiPacketReceived += _sourceEventHandler;
            _source.SinglePacketReceived += _sourceEventHandler;
            _source.SinglePacketSent += _sourceEventHandler;

            // start timeout timer
            _actionTimer = new System.Timers.Timer();
            // Every path in _actionTimer_Elapsed that wants another tick calls Start itself.
            _actionTimer.AutoReset = false;
            _actionTimer.Elapsed += new ElapsedEventHandler(_actionTimer_Elapsed);
            // The first tick comes after 220–330 ms.
            _actionTimer.Interval = GetActionTime(1);
            _actionTimer.Start();
        }
        #endregion

        #region Internal Methods
        #region Event Methods

        /// <summary>
        /// Backing delegates for the public events; FireEvent is given these fields' current
        /// values.
        /// </summary>
        private event EventHandler _timeout;
        private event EventHandler _verified;

        #endregion

        #region Destructors/Disposal

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Unsubscribes from the same four events the constructor joined and disposes the timer; a
        /// second call does nothing because _disposed is checked first.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // do not attempt on resources if our something else is being disposed
            if (!_disposed)
            {
                if (disposing)
                {
                    // Destroy / nullify managed resources
                    if (null != _actionTimer)
                        _actionTimer.Stop();
                    if (null != _source)
                    {
                        _source.SinglePacketSent -= _sourceEventHandler;
                        _source.FastPacketReceived -= _sourceEventHandler;
                        _source.MultiPacketReceived -= _sourceEventHandler;
                        _source.SinglePacketReceived -= _sourceEventHandler;
                        _source = null;
                    }
                    if (null != _actionTimer)
                    {
                        _actionTimer.Stop();
                        _actionTimer.Dispose();
                        _actionTimer = null;
                    }
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Marks the node as heard from: clearing Lonely cancels a death due on the next tick, and
        /// the silence count restarts; Waiting is left as it is.
        /// </summary>
        private void Touch()
        {
            _updateState &= ~UpdateState.Lonely;
            _timeSpentWaiting = 0;
        }

        /// <summary>
        /// Copies the invocation list under _eventLock, then hands each handler to
        /// ThreadHelper.FireAndForget with the lock released; a null event fires nothing.
        /// </summary>
        private void FireEvent(EventHandler eventToFire)
        {
            Delegate[] invokers = null;

            // the invocation list has to be thread-safe protected
            // because Add/Remove can occur outside a lock
            lock (_eventLock)
            {
                if (eventToFire != null)
                    invokers = eventToFire.GetInvocationList();
            }
            if (invokers != null)
            {
                foreach (EventHandler handler in invokers)
                {
                    ThreadHelper.FireAndForget(handler, this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Sends the broadcast request for the first untested PGN of _pgnToDataSource and returns
        /// false; when none is left it clears NeedSourceInfo and returns true. 0 means none found,
        /// since no key is 0. Example: with 15 keys and 3 already seen from the node, at most 12
        /// more ticks send requests.
        /// </summary>
        private bool GetSourceInfo()
        {
            uint sourceToTest = 0u;

            lock (_testedSourceLock)
            {
                // Skips the scan once as many PGNs are tested as the map holds.
                if (_testedSources.Count < _pgnToDataSource.Count)
                {
                    foreach (uint pgn in _pgnToDataSource.Keys)
                    {
                        if (_testedSources.Contains(pgn) == false)
                        {
                            sourceToTest = pgn;
                            break;
                        }
                    }
                }
            }
            if (sourceToTest != 0u)
            {
                // add it to the tested list BEFORE its tested
                lock (_testedSourceLock)
                {
                    // Marked before sending, so the next tick moves on to another PGN whether or
                    // not the node answers.
                    _testedSources.Add(sourceToTest);
                }
                // send it out
                // Sent to every node (0xFF), not only this device, so any node providing the PGN
                // may reply.
                _source.SendPgn(new Pgn59904(sourceToTest), 0xFF);
                // False means the phase is still running; the timer handler ignores the result.
                return false;
            }

            _updateState &= ~UpdateState.NeedSourceInfo;
            return true;
        }

        /// <summary>
        /// Called only after packets from the node, so a node whose last Need flag the timer clears
        /// is verified by its next reply.
        /// </summary>
        private void TestIfVerified()
        {
            // Lonely blocks verification, so a device that is timing out is not reported as
            // verified, and Verified blocks it too, so it is reported only once.
            if ((_updateState & (UpdateState.NeedIso | UpdateState.NeedSourceInfo |
                UpdateState.NeedProductInfo | UpdateState.NeedWindSourceInfo | UpdateState.Lonely |
                UpdateState.Verified)) == 0)
            {
                _updateState |= UpdateState.Verified;
                this.FireEvent(_verified);
            }
        }

        /// <summary>
        /// Reads details only from the three PGN types that carry them; any other type changes
        /// nothing. An answer calls Touch only if its Need flag was still set, and clears that flag
        /// together with Waiting.
        /// </summary>
        private void GetInfoFromPgn(IPgn data)
        {
            Pgn126996 productInformation = data as Pgn126996;
            Pgn60928 isoInformation = data as Pgn60928;
            Pgn130306 windSource = data as Pgn130306;

            if (productInformation != null)
            {
                _nmea2000DatabaseVersion = productInformation.Nmea2000DatabaseVersion;
                _nmeaManufacturersProductCode = productInformation.NmeaManufacturersProductCode;
                // NUL padding becomes spaces and is trimmed, e.g. "AB\0\0" gives "AB"; the other
                // text fields are kept as received.
                _manufacturersModelID = productInformation.ManufacturersModelId.Replace('\0', ' ').Trim();
                _manufacturersSoftwareVersionCode = productInformation.ManufacturersSoftwareVersionCode;
                _manufacturersModelVersion = productInformation.ManufacturersModelVersion;
                _manufacturersModelSerialCode = productInformation.ManufacturersModelSerialCode;
                _nmea2000CertificationLevel = productInformation.Nmea2000CertificationLevel;
                _loadEquivalency = productInformation.LoadEquivalency;
                if ((_updateState & UpdateState.NeedProductInfo) != 0)
                    Touch();
                _updateState &= ~(UpdateState.NeedProductInfo | UpdateState.Waiting);
            }
            if (isoInformation != null)
            {
                if ((_updateState & UpdateState.NeedIso) != 0)
                    Touch();
                _nmea2000UniqueId = isoInformation.Nmea2000UniqueId;
                // ECU instance in the low three bits, function instance shifted above it: ECU 3
                // and function 2 give 3 | 16 = 19.
                _deviceInstance = (byte)(isoInformation.IsoEcuInstace |
                    (isoInformation.IsoFunctionInstance << 3));
                _nmea2000Name = isoInformation.FullNameAsHexString;

                _updateState &= ~(UpdateState.NeedIso | UpdateState.Waiting);
            }
            if (windSource != null)
            {
                // Any other reference adds no source bit but still clears NeedWindSourceInfo
                // below.
                switch (windSource.Reference)
                {
                    case Pgn130306.WindReference.Apparent:
                        _sourceType |= DataSources.WindApparent;
                        break;
                    case Pgn130306.WindReference.True_Ground_North_referenced:
                    case Pgn130306.WindReference.True_Ground_Referenced_to_ground:
                    case Pgn130306.WindReference.True_water_referenced:
                        _sourceType |= DataSources.WindCalculated;
                        break;
                }
                if ((_updateState & UpdateState.NeedWindSourceInfo) != 0)
                    Touch();
                _updateState &= ~(UpdateState.NeedWindSourceInfo | UpdateState.Waiting);
            }

        }

        /// <summary>
        /// Tick length for a request whose answer spans packetsToWaitFor packets: packets × 55 ms ×
        /// 2, times a random factor in [2, 3). One packet gives 110 × 2–3 = 220–330 ms; product
        /// info uses 8 packets, 880 × 2–3 = 1760–2640 ms.
        /// </summary>
        private double GetActionTime(int packetsToWaitFor)
        {
            // each response needs 2 "round trips" for each packet required
            // (query and receipt)
            double actionTime = 
                packetsToWaitFor * BestTimeSinglePacketResponseInMilliseconds * 2;
            // the bus is chatty, so allow extra time plus some randomness
            actionTime *= 2 + _random.NextDouble();
            return actionTime;
        }

        #endregion
        #region Event Handlers
        /// <summary>
        /// Packets from other addresses are checked only for PGN 59904 requests; packets from this
        /// node's address update the device and may verify it or kill it.
        /// </summary>
        private void _source_PacketReceived(object sender, Nmea2000PgnEventArgs e)
        {
            // if we're dead, everything stops
            if ((_updateState & UpdateState.Dead) == UpdateState.Dead)
                return;

            if (e.PgnPacket.SourceAddress != _address)
            {
                // on the off chance we got a PGN request for something in our list, remove it from
                // the "need" list to make sure we don't duplicate a request as well as monitor our
                // responses...
                Pgn59904 pgnRequest = e.PgnPacket.PgnData as Pgn59904;
                if (pgnRequest != null)
                {
                    // A product-information request from another node, to any destination, delays
                    // our next tick; any reply the node sends is handled here whoever asked for
                    // it.
                    if (pgnRequest.PgnRequested == 126996u)
                    {
                        _updateState |= UpdateState.StandDown;
                    }
                    // Only broadcast requests (255) count, since every node, this one included,
                    // may answer them.
                    if (e.PgnPacket.DestinationAddress == 0xFF)
                    {
                        // if another device sent a query for one of our source PGN strings,
                        // remove it from the "need to tell you about this" list (if not already there)
                        // AND stand down
                        if (_pgnToDataSource.ContainsKey(pgnRequest.PgnRequested))
                        {
                            lock (_testedSourceLock)
                            {
                                if (_testedSources.Contains(pgnRequest.PgnRequested) == false)
                                    _testedSources.Add(pgnRequest.PgnRequested);
                            }
                            // Delays the next tick only while some Need flag is still set.
                            if ((_updateState & UpdateState.NewBorn) != 0)
                                _updateState |= UpdateState.StandDown;
                        }
                        // A broadcast ISO address-claim request asks every node, this one
                        // included, to answer.
                        if (pgnRequest.PgnRequested == 60928u)
                        {
                            _updateState |= UpdateState.StandDown;
                        }
                    }
                }

            }
            else
            {
                Pgn60928 isoInformation = e.PgnPacket.PgnData as Pgn60928;
                if (isoInformation != null)
                {
                    // Once the NAME is known, a claim from this address carrying a different NAME
                    // means another device now holds the address, so this one becomes Dead at once
                    // and raises Timeout.
                    if ((_updateState & UpdateState.NeedIso) == 0 && isoInformation.FullNameAsHexString != this.Nmea2000Name)
                    {
                        _updateState = UpdateState.Dead;
                        _actionTimer.Stop();
                        FireEvent(_timeout);
                        return;
                    }
                }

                // Before verification only answers to outstanding needs call Touch; afterwards any
                // packet from the node keeps it alive.
                if (IsVerified)
                {
                    // and pat ourselves on the head, because our device is speaking
                    Touch();
                }
                // A data PGN from the map records the source type and marks the PGN tested, so the
                // source-info phase need not request it.
                if (_pgnToDataSource.ContainsKey(e.PgnPacket.PgnData.Pgn))
                {
                    _sourceType |= _pgnToDataSource[e.PgnPacket.PgnData.Pgn];
                    lock (_testedSourceLock)
                    {
                        if (_testedSources.Contains(e.PgnPacket.PgnData.Pgn) == false)
                            _testedSources.Add(e.PgnPacket.PgnData.Pgn);
                    }
                    if ((_updateState & UpdateState.NeedSourceInfo) != 0)
                        Touch();
                }
                // Product, ISO and wind details are read from every packet from the node, then
                // verification is tested.
                GetInfoFromPgn(e.PgnPacket.PgnData);
                TestIfVerified();
            }
        }

        /// <summary>
        /// Decides from UpdateState what to do next: dead or lonely ends the device, a stand-down
        /// may skip the tick, a verified device is watched for silence, and otherwise the phases
        /// run in order: ISO claim, source info, product info, wind source.
        /// </summary>
        private void _actionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // if we're dead, everything stops
            if (IsDead)
            {
                _actionTimer.Stop();
                return;
            }

            // Lonely was set on an earlier tick and no Touch has cleared it since, so the silence
            // outlasted the timeout.
            if ((_updateState & UpdateState.Lonely) == UpdateState.Lonely)
            {
                // Assignment, not OR: every other flag is dropped, and later packets and ticks
                // return early.
                _updateState = UpdateState.Dead;
                _actionTimer.Stop();
                FireEvent(_timeout);
                return;
            }

            // A stand-down skips this tick without sending, but IgnoreStandDown stops the next
            // stand-down after a skip from skipping too; that one clears both flags and proceeds.
            if ((_updateState & UpdateState.StandDown) == UpdateState.StandDown)
            {
                _updateState &= ~UpdateState.StandDown;
                if ((_updateState & UpdateState.IgnoreStandDown) != UpdateState.IgnoreStandDown)
                {
                    _updateState |= UpdateState.IgnoreStandDown;
                    _actionTimer.Start();
                    return;
                }
                _updateState &= ~UpdateState.IgnoreStandDown;
            }

            // Each tick with a request pending adds its interval to the silence count. With a 1000
            // ms timeout and ticks of 220, 352 and 563.2 ms, the sum reaches 1135 > 1000 on the
            // third, setting Lonely for the next tick.
            if ((_updateState & UpdateState.Waiting) == UpdateState.Waiting)
            {
                // Interval is a double that holds fractions after ×1.6 retries; 563.2 counts as
                // 563.
                _timeSpentWaiting += (int)Math.Round(_actionTimer.Interval);
                if (_timeSpentWaiting > this._timeoutInMilliseconds)
                {
                    _updateState |= UpdateState.Lonely;
                }
            }

            // For a verified device the silence count grows by each interval, and once it passes
            // the timeout an ISO claim request goes to the node.
            if ((_updateState & UpdateState.Verified) == UpdateState.Verified)
            {
                if (_timeSpentWaiting > this._timeoutInMilliseconds)
                {
                    _source.SendPgn(new Pgn59904(60928u), Nmea2000Address);
                    // for the ISO address claim, we're going to try twice,
                    // so we're putting 1 "half" ahead of the curve...
                    _actionTimer.Interval = _timeoutInMilliseconds >> 1;
                    _updateState |= UpdateState.Waiting;
                }
                else
                {
                    _timeSpentWaiting += (int)Math.Round(_actionTimer.Interval);
                }
                _actionTimer.Start();
            }
            else
            {
                // Also taken when every Need flag is gone but the device is not verified; the
                // claim request then draws a reply that runs TestIfVerified.
                if ((_updateState & UpdateState.NeedIso) == UpdateState.NeedIso 
                    || (_updateState & UpdateState.NewBorn) == 0)
                {
                    _source.SendPgn(new Pgn59904(60928u), Nmea2000Address);
                    if ((_updateState & UpdateState.Waiting) == UpdateState.Waiting)
                    {
                        // A retry stretches the current interval instead of resetting it, so each
                        // unanswered request adds more to the silence count.
                        _actionTimer.Interval *= RetryRelaxationTimeoutMultiplier;
                    }
                    else
                    {
                        // we want the fastest possible response here
                        _actionTimer.Interval = GetActionTime(1);
                        _updateState |= UpdateState.Waiting;
                    }
                    _actionTimer.Start();
                }
                else
                {
                    if ((_updateState & UpdateState.NeedSourceInfo) == UpdateState.NeedSourceInfo)
                    {
                        // The query goes to every node and a device need not answer it, so these
                        // ticks do not count as waiting.
                        GetSourceInfo();
                        // One broadcast per tick of 220–330 ms: 15 untested PGNs take 15 ticks,
                        // about 3.3–4.95 s, plus one tick that finds none left and clears
                        // NeedSourceInfo.
                        _actionTimer.Interval = GetActionTime(1);
                        _updateState &= ~UpdateState.Waiting;
                        _actionTimer.Start();
                    }
                    else
                    {
                        // Product information arrives as a multi-packet answer, so the first wait
                        // is sized for 8 packets.
                        if ((_updateState & UpdateState.NeedProductInfo) == UpdateState.NeedProductInfo)
                        {
                            _source.SendPgn(new Pgn59904(126996u), Nmea2000Address);
                            if ((_updateState & UpdateState.Waiting) == UpdateState.Waiting)
                            {
                                _actionTimer.Interval *= RetryRelaxationTimeoutMultiplier;
                            }
                            else
                            {
                                _actionTimer.Interval = GetActionTime(8);
                                _updateState |= UpdateState.Waiting;
                            }
                            _actionTimer.Start();
                        }
                        else
                        {
                            if ((_updateState & UpdateState.NeedWindSourceInfo) == UpdateState.NeedWindSourceInfo)
                            {
                                _source.SendPgn(new Pgn59904(130306u), Nmea2000Address);
                                // When a wind request is already pending, this tick sends one more
                                // and drops the flag, so a node without wind data cannot hold off
                                // verification; later ticks fall into the ISO branch.
                                if ((_updateState & UpdateState.Waiting) == UpdateState.Waiting)
                                {
                                    _updateState &= ~UpdateState.NeedWindSourceInfo;
                                }

                                if ((_updateState & UpdateState.Waiting) == UpdateState.Waiting)
                                {
                                    _actionTimer.Interval *= RetryRelaxationTimeoutMultiplier;
                                }
                                else
                                {
                                    _actionTimer.Interval = GetActionTime(1);
                                    _updateState |= UpdateState.Waiting;
                                }
                                _actionTimer.Start();
                            }
                        }
                    }

                }
            }
        }


        #endregion
    }
}

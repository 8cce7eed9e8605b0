// STAND-IN: not part of the library. It stands in for an NMEA 2000 bus gateway and the devices on
// it, hardware these machines lack, so that DefaultManager and its device watchers can run. Each
// device answers ISO requests from what it is given; nothing is sent over a wire.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welmelio.Nmea2000;
using Welmelio.Pgn;

namespace StandIn
{
    /// <summary>
    /// Data of a PGN that Welmelio.Pgn has no class for, such as 127250 heading.
    /// </summary>
    public class StandInPgn : IPgn
    {
        private uint _pgn;

        public StandInPgn(uint pgn)
        {
            _pgn = pgn;
        }

        public uint Pgn
        {
            get { return _pgn; }
        }
    }

    /// <summary>
    /// One packet with its bus addressing.
    /// </summary>
    public class StandInPacket : INmea2000Pgn
    {
        private byte _sourceAddress;
        private byte _destinationAddress;
        private IPgn _pgnData;

        public StandInPacket(byte sourceAddress, byte destinationAddress, IPgn pgnData)
        {
            _sourceAddress = sourceAddress;
            _destinationAddress = destinationAddress;
            _pgnData = pgnData;
        }

        public byte SourceAddress
        {
            get { return _sourceAddress; }
        }

        public byte DestinationAddress
        {
            get { return _destinationAddress; }
        }

        public IPgn PgnData
        {
            get { return _pgnData; }
        }
    }

    /// <summary>
    /// A device on the bus: what it claims, tells of itself and sends. Unplugged, it answers
    /// nothing.
    /// </summary>
    public class StandInDevice
    {
        private byte _address;
        private ulong _name;
        private Pgn126996 _product;
        private Pgn130306.WindReference? _windReference;
        private uint[] _sends;
        private volatile bool _unplugged;

        public StandInDevice(byte address, ulong name, Pgn126996 product,
            Pgn130306.WindReference? windReference, params uint[] sends)
        {
            _address = address;
            _name = name;
            _product = product;
            _windReference = windReference;
            _sends = sends;
        }

        public byte Address
        {
            get { return _address; }
        }

        public ulong Name
        {
            get { return _name; }
        }

        public bool Unplugged
        {
            get { return _unplugged; }
            set { _unplugged = value; }
        }

        /// <summary>
        /// The answer to an ISO request for pgnRequested, or null when the device has none.
        /// </summary>
        public IPgn Answer(uint pgnRequested)
        {
            if (pgnRequested == 60928u)
                return new Pgn60928(_name);
            if (pgnRequested == 126996u)
                return _product;
            if (pgnRequested == 130306u && _windReference.HasValue)
                return new Pgn130306(_windReference.Value);
            if (Array.IndexOf(_sends, pgnRequested) >= 0)
                return new StandInPgn(pgnRequested);
            return null;
        }
    }

    /// <summary>
    /// The gateway: records what is sent and lets the devices answer ISO requests a few
    /// milliseconds later, on another thread.
    /// </summary>
    public class StandInBus : INmea2000DataSource
    {
        private const int AnswerDelayInMilliseconds = 5;
        private const byte GlobalAddress = 255;

        private byte _address;
        private StandInDevice[] _devices;
        private List<INmea2000Pgn> _sent;
        private object _sentLock;

        public event EventHandler<Nmea2000PgnEventArgs> SinglePacketSent;
        public event EventHandler<Nmea2000PgnEventArgs> SinglePacketReceived;
        public event EventHandler<Nmea2000PgnEventArgs> FastPacketReceived;
#pragma warning disable 67 // nothing here travels as a multi-packet, is sent fast or changes address
        public event EventHandler<Nmea2000PgnEventArgs> MultiPacketSent;
        public event EventHandler<Nmea2000PgnEventArgs> MultiPacketReceived;
        public event EventHandler<Nmea2000PgnEventArgs> FastPacketSent;
        public event EventHandler Nmea2000AddressChanged;
#pragma warning restore 67

        public StandInBus(byte address, params StandInDevice[] devices)
        {
            _address = address;
            _devices = devices;
            _sent = new List<INmea2000Pgn>();
            _sentLock = new object();
        }

        public byte Nmea2000Address
        {
            get { return _address; }
        }

        /// <summary>
        /// A copy of every packet sent so far.
        /// </summary>
        public INmea2000Pgn[] Sent
        {
            get { lock (_sentLock) { return _sent.ToArray(); } }
        }

        public void SendPgn(IPgn pgnToSend, byte destinationAddress)
        {
            StandInPacket packet = new StandInPacket(_address, destinationAddress, pgnToSend);
            lock (_sentLock)
            {
                _sent.Add(packet);
            }
            Raise(SinglePacketSent, packet);

            Pgn59904 request = pgnToSend as Pgn59904;
            if (request != null)
                Task.Delay(AnswerDelayInMilliseconds).ContinueWith(t => Answer(request.PgnRequested, destinationAddress));
        }

        /// <summary>
        /// Raises one packet as received, on the caller's thread.
        /// </summary>
        public void Transmit(byte source, byte destination, IPgn pgn)
        {
            StandInPacket packet = new StandInPacket(source, destination, pgn);
            Raise(pgn.Pgn == 126996u ? FastPacketReceived : SinglePacketReceived, packet);
        }

        private void Answer(uint pgnRequested, byte destination)
        {
            foreach (StandInDevice device in _devices)
            {
                if (device.Unplugged || (destination != GlobalAddress && destination != device.Address))
                    continue;
                IPgn answer = device.Answer(pgnRequested);
                if (answer != null)
                    Transmit(device.Address, GlobalAddress, answer);
            }
        }

        private void Raise(EventHandler<Nmea2000PgnEventArgs> handler, INmea2000Pgn packet)
        {
            if (handler != null)
                handler(this, new Nmea2000PgnEventArgs(packet));
        }
    }
}

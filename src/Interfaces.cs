/*
 * Contracts between a packet source, the devices found on it, and a manager over them.
 * INmea2000DataSource raises one event per packet kind and direction and sends PGNs to an address.
 * INmea2000Device exposes what was learned about one node, plus its Verified and Timeout events.
 * INmea2000Manager lists found or verified devices, optionally matched by DataSources, and exposes
 * a timeout. INmea2000Pgn is one packet's addressing and payload.
 */
using System;
using Welmelio.Pgn;

namespace Welmelio.Nmea2000
{
    public interface INmea2000DataSource
    {
        // the packet's only absolute requirements are:
        //      source address
        //      pgn number 
        //
        // packets should be output "raw" and immediately
        event EventHandler<Nmea2000PgnEventArgs> SinglePacketSent;
        event EventHandler<Nmea2000PgnEventArgs> SinglePacketReceived;
        event EventHandler<Nmea2000PgnEventArgs> MultiPacketSent;
        event EventHandler<Nmea2000PgnEventArgs> MultiPacketReceived;
        event EventHandler<Nmea2000PgnEventArgs> FastPacketSent;
        event EventHandler<Nmea2000PgnEventArgs> FastPacketReceived;

        event EventHandler Nmea2000AddressChanged;

        byte Nmea2000Address { get; }

        /// <summary>
        /// A destinationAddress of 255 sends to every node, as DefaultDevice does for source-info
        /// requests.
        /// </summary>
        void SendPgn(IPgn pgnToSend, byte destinationAddress);
    }

    public interface INmea2000Device : IProductInformation
    {
        event EventHandler Timeout;
        event EventHandler Verified;

        bool IsVerified { get; }
        bool IsDead { get; }
        byte Nmea2000Address { get;  }
        string Nmea2000Name { get; }
        byte DeviceInstance { get; }
        uint Nmea2000UniqueId { get; }
        DataSources DataSource { get; }
    }

    public interface INmea2000Manager
    {
        event EventHandler<Nmea2000DeviceEventArgs> DeviceTimeout;
        event EventHandler<Nmea2000DeviceEventArgs> DeviceFound;
        event EventHandler<Nmea2000DeviceEventArgs> DeviceVerified;


        int TimeoutInMilliseconds { get; set; }

        INmea2000Device[] GetDevicesFound();
        INmea2000Device[] GetDevicesVerified();
        INmea2000Device[] GetDevicesVerified(DataSources sourceToMatch);

        void Connect();
        void Disconnect();
    }

    public interface INmea2000Pgn
    {
        byte SourceAddress { get; }
        byte DestinationAddress { get; }
        IPgn PgnData { get; }
    }
}

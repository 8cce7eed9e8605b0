/*
 * Carries one received or sent packet to subscribers of the data source's packet events; the
 * parameterless constructor leaves PgnPacket null.
 */
using System;


namespace Welmelio.Nmea2000
{
    public class Nmea2000PgnEventArgs : EventArgs
    {
        private INmea2000Pgn _pgnPacket;

        public Nmea2000PgnEventArgs()
            : this(null)
        {
        }

        public Nmea2000PgnEventArgs(INmea2000Pgn newPgnPacket)
        {
            _pgnPacket = newPgnPacket;
        }

        public INmea2000Pgn PgnPacket
        {
            get { return _pgnPacket; }
        }
    }
}

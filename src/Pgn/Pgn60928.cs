using System;

namespace Welmelio.Pgn
{
    /// <summary>
    /// ISO address claim: the 64-bit ISO NAME of the device that holds the source address.
    /// </summary>
    public class Pgn60928 : IPgn
    {
        #region Fields
        private ulong _name;
        #endregion

        #region Constructors
        public Pgn60928(ulong name)
        {
            _name = name;
        }
        #endregion

        #region Properties
        public uint Pgn
        {
            get { return 60928u; }
        }

        /// <summary>
        /// The unique number, bits 0 to 20 of the NAME.
        /// </summary>
        public uint Nmea2000UniqueId
        {
            get { return (uint)(_name & 0x1FFFFF); }
        }

        /// <summary>
        /// The ECU instance, bits 32 to 34 of the NAME.
        /// </summary>
        public byte IsoEcuInstace
        {
            get { return (byte)((_name >> 32) & 0x07); }
        }

        /// <summary>
        /// The function instance, bits 35 to 39 of the NAME.
        /// </summary>
        public byte IsoFunctionInstance
        {
            get { return (byte)((_name >> 35) & 0x1F); }
        }

        public string FullNameAsHexString
        {
            get { return _name.ToString("X16"); }
        }
        #endregion
    }
}

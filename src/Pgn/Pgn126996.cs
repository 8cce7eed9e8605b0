using System;

namespace Welmelio.Pgn
{
    /// <summary>
    /// Product information: who made the device and what it is.
    /// </summary>
    public class Pgn126996 : IPgn, IProductInformation
    {
        #region Fields
        private ushort _nmea2000DatabaseVersion;
        private ushort _nmeaManufacturersProductCode;
        /// <summary>
        /// Stored exactly as given, trailing NUL padding included; the example and the test devices
        /// both set ids padded with NULs.
        /// </summary>
        private string _manufacturersModelId;
        private string _manufacturersSoftwareVersionCode;
        private string _manufacturersModelVersion;
        private string _manufacturersModelSerialCode;
        private byte _nmea2000CertificationLevel;
        private byte _loadEquivalency;
        #endregion

        #region Properties
        public uint Pgn
        {
            get { return 126996u; }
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

        public string ManufacturersModelId
        {
            get { return _manufacturersModelId; }
            set { _manufacturersModelId = value; }
        }

        public string ManufacturersSoftwareVersionCode
        {
            get { return _manufacturersSoftwareVersionCode; }
            set { _manufacturersSoftwareVersionCode = value; }
        }

        public string ManufacturersModelVersion
        {
            get { return _manufacturersModelVersion; }
            set { _manufacturersModelVersion = value; }
        }

        public string ManufacturersModelSerialCode
        {
            get { return _manufacturersModelSerialCode; }
            set { _manufacturersModelSerialCode = value; }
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
    }
}

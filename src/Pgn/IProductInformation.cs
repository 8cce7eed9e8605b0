using System;

namespace Welmelio.Pgn
{
    /// <summary>
    /// What a device tells of itself in its product information (PGN 126996).
    /// </summary>
    public interface IProductInformation
    {
        ushort Nmea2000DatabaseVersion { get; set; }
        ushort NmeaManufacturersProductCode { get; set; }
        string ManufacturersModelId { get; set; }
        string ManufacturersSoftwareVersionCode { get; set; }
        string ManufacturersModelVersion { get; set; }
        string ManufacturersModelSerialCode { get; set; }
        byte Nmea2000CertificationLevel { get; set; }
        byte LoadEquivalency { get; set; }
    }
}

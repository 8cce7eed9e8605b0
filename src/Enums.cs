/*
 * Priority levels and data-source categories for the NMEA 2000 device code. Each DataSources value
 * is one bit, so a device's sources combine with |, as DefaultDevice does for matching PGNs and
 * wind references.
 */
using System;

namespace Welmelio.Nmea2000
{
    public enum Nmea2000Priority : byte
    {
        Invalid = 0x00,

        Priority1 = 0x01,   // highest priority
        Priority2 = 0x02,
        Priority3 = 0x03,
        Priority4 = 0x04,
        Priority5 = 0x05,
        Priority6 = 0x06,
        Priority7 = 0x07,   // lowest priority
    }

    [Flags()]
    public enum DataSources: int
    {
        None = 0,
        Compass = 1,
        Battery = 2,
        Position = 4,
        WindApparent = 8,
        WindCalculated = 16,
        Depth = 32,
        WaterTemperature = 64,
        WaterLevel = 128,
        WaterSpeed = 256,
        Environment = 512,
        DistanceLog = 1024,
        Navigation = 2048,
        Vhf = 4096,
        TrimTab = 8192,
        Rudder = 16384,
        Pilot = 32768,
        Engine = 65536,
        FuelFlow = 131072,
        FuelLevel = 262144,
        /// <summary>
        /// 2^28 − 1 sets bits 0 through 27, covering each named flag; the highest is bit 18.
        /// </summary>
        All = 268435455
    }
}

using System;

namespace Welmelio.Nmea2000
{
	/// <summary>
	/// Carries information about a <see cref="INmea2000Device"/>.
	/// </summary>
	public class Nmea2000DeviceEventArgs : EventArgs
	{
		private INmea2000Device _device;

        /// <summary>
        /// Instance of a <see cref="Nmea2000DeviceEventArgs"/>.
        /// </summary>
		public Nmea2000DeviceEventArgs() : this(null) {}
        /// <summary>
        /// Instance of a <see cref="Nmea2000DeviceEventArgs"/>.
        /// </summary>
        /// <param name="device">A device to embed in the event.</param>
		public Nmea2000DeviceEventArgs(INmea2000Device device)
			: base()
		{
			_device = device;
		}

        /// <summary>
        /// The object to embed in the event.
        /// </summary>
		public INmea2000Device Device
		{
			get { return _device; }
		}
	}
}

using System;
using System.Runtime.Serialization;

namespace Welmelio.Nmea2000
{
	/// <summary>
	/// A type of exception that may be thrown by an NMEA2000 class.
	/// </summary>
	[Serializable]
	public class Nmea2000Exception : System.Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Nmea2000Exception"/> class.
		/// </summary>
		public Nmea2000Exception() : base() {}
		/// <summary>
		/// Initializes a new instance of the <see cref="Nmea2000Exception"/> class.
		/// </summary>
		/// <param name="message">A descriptive message.</param>
		public Nmea2000Exception(string message) : base(message) {}
		/// <summary>
		/// Initializes a new instance of the <see cref="Nmea2000Exception"/> class.
		/// </summary>
		/// <param name="message">A descriptive message.</param>
		/// <param name="innerException">An inner exception.</param>
		public Nmea2000Exception(string message, Exception innerException) : base(message, innerException) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="Nmea2000Exception"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected Nmea2000Exception(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}

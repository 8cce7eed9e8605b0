using System;
using System.Threading;
using Welmelio.Pgn;
using Welmelio.Helpers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welmelio.Nmea2000
{
	/// <summary>
	/// A basic implementation of INmea2000Manager.
	/// </summary>
	public class DefaultManager : INmea2000Manager, IDisposable
	{
		#region Constants
		private const int DefaultTimeoutInMilliseconds = 5000;
		//Only send the ISO Request maximum once every 1000 milliseconds
		private const int DontSendISORequestPeriodInMilliseconds = 1000;
		//PGN of the ISO Address Claim
		private const uint IsoAddressClaimPgn = 60928u;
		//Address that reaches every device on the bus
		private const byte GlobalAddress = 255;
		#endregion

		#region Events
		/// <summary>
		/// Fires when a device is removed from the network due to lack of response.
		/// </summary>
		public event EventHandler<Nmea2000DeviceEventArgs> DeviceTimeout
		{
			add { lock (_eventLock) { _deviceTimeout += value; } }
			remove { lock (_eventLock) { _deviceTimeout -= value; } }
		}
		/// <summary>
		/// Fires when a new device is found on the network.
		/// </summary>
		public event EventHandler<Nmea2000DeviceEventArgs> DeviceFound
		{
			add { lock (_eventLock) { _deviceFound += value; } }
			remove { lock (_eventLock) { _deviceFound -= value; } }
		}
		/// <summary>
		/// Fires when a found device is verified to be alive by communicating back and forth.
		/// </summary>
		public event EventHandler<Nmea2000DeviceEventArgs> DeviceVerified
		{
			add { lock (_eventLock) { _deviceVerified += value; } }
			remove { lock (_eventLock) { _deviceVerified -= value; } }
		}
		#endregion

		#region Fields
		//Devices that have been announced but we have not talked to
		private Dictionary<byte, INmea2000Device> _found;
		//Devices we have talked with
		private Dictionary<byte, INmea2000Device> _verified;
		//Locks
		private object _eventLock;
		private object _deviceLock;
		private bool _disposed;
		private bool _connected;
		private INmea2000DataSource _source;
		private int _timeoutInMilliseconds;
		private EventHandler<Nmea2000PgnEventArgs> _sourceEventHandler;
		private EventHandler _deviceVerifiedEventHandler;
		private EventHandler _deviceTimeoutEventHandler;
		private DateTime _lastTimeISOReqestWasSent;
		#endregion

		#region Constructors
		/// <summary>
		/// Instance an instance of <see cref="DefaultManager"/>.
		/// </summary>
		/// <param name="source">A number of methods that Nmea2000 uses to communicate.</param>
		public DefaultManager(INmea2000DataSource source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			_eventLock = new object();
			_deviceLock = new object();
			_source = source;
			_timeoutInMilliseconds = DefaultTimeoutInMilliseconds;
			// Set to the construction time. An unknown packet can trigger a request only once a
			// full second has passed since then.
			_lastTimeISOReqestWasSent = DateTime.Now;
			_found = new Dictionary<byte, INmea2000Device>();
			_verified = new Dictionary<byte, INmea2000Device>();
			_sourceEventHandler = _source_PacketReceived;
			_deviceVerifiedEventHandler = newDevice_Verified;
			_deviceTimeoutEventHandler = newDevice_Timeout;
			_connected = false;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Handled internally, fires the matching system event with the data.
		/// </summary>
		private event EventHandler<Nmea2000DeviceEventArgs> _deviceTimeout;
		/// <summary>
		/// Handled internally, fires the matching system event with the data.
		/// </summary>
		private event EventHandler<Nmea2000DeviceEventArgs> _deviceFound;
		/// <summary>
		/// Handled internally, fires the matching system event with the data.
		/// </summary>
		private event EventHandler<Nmea2000DeviceEventArgs> _deviceVerified;
		/// <summary>
		/// Gets/sets the timeout variable.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">Value is less than or equal to 0.</exception>
		public int TimeoutInMilliseconds
		{
			get { return _timeoutInMilliseconds; }
			set 
			{
				// The timeout is read only when a device is created, so changing it leaves
				// existing devices as they are.
				if (value <= 0)
					throw new ArgumentOutOfRangeException("value", "Must be greater than 0");

				_timeoutInMilliseconds = value;
			}
		}
		#endregion

		#region Methods
        /// <summary>
        /// Gets all devices that have been found by a device manager.
        /// </summary>
		/// <returns>An array of <see cref="INmea2000Device"/>.</returns>
		public INmea2000Device[] GetDevicesFound()
		{
			List<INmea2000Device> list = new List<INmea2000Device>();

			lock (_deviceLock)
			{
				list.AddRange(_found.Values);
			}

			return list.ToArray();
		}
        /// <summary>
        /// Gets all verified devices (after communicating back and forth at least once) whose data source matches the filter.
        /// </summary>
		/// <returns>An array of <see cref="INmea2000Device"/>.</returns>
		public INmea2000Device[] GetDevicesVerified(DataSources sourceToMatch)
		{
			List<INmea2000Device> list = new List<INmea2000Device>();

			lock (_deviceLock)
			{
				foreach (INmea2000Device dev in _verified.Values)
				{
					//Allow only matches
					if ((dev.DataSource & sourceToMatch) != 0)
						list.Add(dev);
				}	
			}

			return list.ToArray();
		}

        /// <summary>
        /// Gets all verified devices (after communicating back and forth at least once) that have been found.  No filter.
        /// </summary>
		/// <returns>An array of <see cref="INmea2000Device"/>.</returns>
		public INmea2000Device[] GetDevicesVerified()
		{
			List<INmea2000Device> list = new List<INmea2000Device>();

			lock (_deviceLock)
			{
				list.AddRange(_verified.Values);
			}

			return list.ToArray();
		}
		/// <summary>
		/// Will connect to the <see cref="INmea2000DataSource"/> that was passed into the constructor.
		/// </summary>
		public void Connect()
		{
			if (!_connected)
			{
				// Devices kept from before a Disconnect are disposed, so that their timers stop and
				// none of them can time out later and remove a new device at its address.
				lock (_deviceLock)
				{
					foreach (DefaultDevice dev in _found.Values)
						dev.Dispose();
					foreach (DefaultDevice dev in _verified.Values)
						dev.Dispose();
					_found.Clear();
					_verified.Clear();
				}
				
				_source.FastPacketReceived += _sourceEventHandler;
				_source.MultiPacketReceived += _sourceEventHandler;
				_source.SinglePacketReceived += _sourceEventHandler;
				// Handlers are attached before the request is sent, so replies that arrive at once
				// are not missed.
				_connected = true;

				//Send an ISO Claim Request to get everyone to talk
				// Sent on every connect, whatever the throttle time says. It does not update
				// _lastTimeISOReqestWasSent.
				_source.SendPgn(new Pgn59904(IsoAddressClaimPgn), GlobalAddress);
			}
		}
		/// <summary>
		/// Will disconnect from the <see cref="INmea2000DataSource"/> that was passed into the constructor.
		/// </summary>
		public void Disconnect()
		{
			if (_connected)
			{
				_source.FastPacketReceived -= _sourceEventHandler;
				_source.MultiPacketReceived -= _sourceEventHandler;
				_source.SinglePacketReceived -= _sourceEventHandler;
				// Devices stay in the dictionaries after disconnecting. The next Connect disposes
				// and clears them.
				_connected = false;
			}
		}
		#endregion
		#region IDisposable Members

		/// <summary>
		/// Disposes the <see cref="DefaultManager"/> instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Disposes the <see cref="DefaultManager"/> instance.
		/// </summary>
		/// <param name="disposing"></param>
		protected void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					Disconnect();

					// The foreach casts to DefaultDevice, so every stored device must be a
					// DefaultDevice. Only the packet handler adds devices, and it always creates
					// that type. The lock keeps a device's timeout or verification on another
					// thread from changing the dictionaries while they are walked.
					lock (_deviceLock)
					{
						foreach (DefaultDevice dev in _found.Values)
						{
							dev.Dispose();
						}
						_found.Clear();
						foreach (DefaultDevice dev in _verified.Values)
						{
							dev.Dispose();
						}
						_verified.Clear();
					}
				}

				_disposed = true;
			}
		}

		#endregion
		#region Event Stuff
		private void FireEvent(EventHandler<Nmea2000DeviceEventArgs> eventToFire, Nmea2000DeviceEventArgs data)
		{
			Delegate[] invokers = null;

			lock (_eventLock)
			{
				// Takes a snapshot of the invocation list under the same lock the add and remove
				// accessors use, so handlers are called outside the lock.
				if (eventToFire != null)
					invokers = eventToFire.GetInvocationList();
			}

			if (invokers != null)
			{
				foreach (EventHandler<Nmea2000DeviceEventArgs> handler in invokers)
				{
					// Each handler is started separately. One slow or throwing subscriber does not
					// hold up the others or the packet thread.
					ThreadHelper.FireAndForget(handler, this, data);
				}
			}
		}
		#endregion

		#region Event Wireups
		/// <summary>
		/// Runs for every packet from any source event. Only a packet from an address in neither
		/// dictionary can add a device or trigger a request.
		/// </summary>
		private void _source_PacketReceived(object sender, Nmea2000PgnEventArgs e)
		{
			Pgn59904 isoRequest = e.PgnPacket.PgnData as Pgn59904;
			DefaultDevice dev;
			bool isNew;

			if (isoRequest != null)
			{
				// A request for an address claim seen on the bus, from another node or our own
				// echo, resets the throttle clock, so we hold off on sending a duplicate.
				if (isoRequest.PgnRequested == IsoAddressClaimPgn)
				{
					//SOMEONE IS ASKING FOR AN ISO CLAIM--JAMMING THE LINE
					//Record we have coverd this topic to shutup the bus
					_lastTimeISOReqestWasSent = DateTime.Now;
				}
			}

			lock (_deviceLock)
			{
				// The address check comes first. A known address therefore never reaches the claim
				// or request logic, even if it sends a new claim.
				if (!_verified.ContainsKey(e.PgnPacket.SourceAddress) &&
					!_found.ContainsKey(e.PgnPacket.SourceAddress))
				{
					Pgn60928 isoAddress = e.PgnPacket.PgnData as Pgn60928;

					//See if it is an ISO AddressClaim and see if it is a new device
					if (isoAddress != null)
					{
						isNew = true;

						// The same unique id under a new address is treated as already known and
						// is not added again, so one device never appears twice.
						foreach (INmea2000Device known in _found.Values)
						{
							if (known.Nmea2000UniqueId == isoAddress.Nmea2000UniqueId)
							{
								isNew = false;
								break;
							}
						}

						if (isNew)
						{
							foreach (INmea2000Device known in _verified.Values)
							{
								if (known.Nmea2000UniqueId == isoAddress.Nmea2000UniqueId)
								{
									isNew = false;
									break;
								}
							}
						}

						if (isNew)
						{
							// A new device starts in _found and moves to _verified only when its
							// Verified event fires.
							dev = new DefaultDevice(_source, e.PgnPacket, _timeoutInMilliseconds);
							dev.Verified += _deviceVerifiedEventHandler;
							dev.Timeout += _deviceTimeoutEventHandler;
							_found.Add(e.PgnPacket.SourceAddress, dev);

							// FireEvent only queues handlers through FireAndForget, so raising it
							// while _deviceLock is held does not run subscriber code under the
							// lock.
							FireEvent(_deviceFound, new Nmea2000DeviceEventArgs(dev));
						}
					}
					else
					{
						//An ISO claim was not seen, either of these should prompt an ISO request

						//This makes sure we never spam the bus with ISO request--should really
						//be handeled at an even higher level, but just in case...
						TimeSpan span = DateTime.Now - _lastTimeISOReqestWasSent;
						if (span.TotalMilliseconds > DontSendISORequestPeriodInMilliseconds)
						{
							//If we receive a fast packet whose address had not been claimed yet
							_source.SendPgn(new Pgn59904(IsoAddressClaimPgn), GlobalAddress);
							// The timestamp is set only after SendPgn returns. If the send throws,
							// the next unknown packet will try again.
							_lastTimeISOReqestWasSent = DateTime.Now;
						}
					}
				}
			}
		}

		private void newDevice_Timeout(object sender, EventArgs e)
		{
			DefaultDevice dev = sender as DefaultDevice;

			if (dev != null)
			{
				lock (_deviceLock)
				{
					//Just in case it was in there, remove it
					if (_found.ContainsKey(dev.Nmea2000Address))
						_found.Remove(dev.Nmea2000Address);

					//Just in case...
					if (_verified.ContainsKey(dev.Nmea2000Address))
						_verified.Remove(dev.Nmea2000Address);
				}

				FireEvent(_deviceTimeout, new Nmea2000DeviceEventArgs(dev));
			}
		}

		private void newDevice_Verified(object sender, EventArgs e)
		{
			DefaultDevice dev = sender as DefaultDevice;
			Nmea2000DeviceEventArgs verifiedArgs = null;

			if (dev != null)
			{
				lock (_deviceLock)
				{
					//Just in case it was in there, remove it
					if (_found.ContainsKey(dev.Nmea2000Address))
						_found.Remove(dev.Nmea2000Address);

					// Only a device not yet in _verified is added and raises DeviceVerified.
					if (!_verified.ContainsKey(dev.Nmea2000Address))
					{
						//Don't spam if multiple packets from same guy--DEEP WATER!
						_verified.Add(dev.Nmea2000Address, dev);
						verifiedArgs = new Nmea2000DeviceEventArgs(dev);
					}
				}

				// The event is raised after the lock is released so handlers can call
				// GetDevicesVerified without contention.
				if (verifiedArgs != null)
					FireEvent(_deviceVerified, verifiedArgs);
			}
		}
		#endregion
	}
}

using System;
using System.Threading;
using ReliableNetcode;
using System.Collections.Generic;
using Neon.Core.Utils;

namespace Neon.Debug
{
	/// <summary>
	/// Adds artificial latency, packet loss, and other network issues for a reliable endpoint.
	/// </summary>
	public sealed class EndpointSimulator
	{
		/// <summary>
		/// Enable / Disable network simulation.
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Amount of latency in milliseconds that this endpoint will have on top of the 1ms default latency from the local network.
		/// </summary>
		public int BaseLatency
		{
			get { return _baseLatency; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				_baseLatency = value;
			}
		}

		/// <summary>
		/// The maximum percentage deviation of ping that will be allowed above and below <see cref="BaseLatency"/>.
		/// </summary>
		public int PingJitter
		{
			get { return _pingJitter; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				_pingJitter = value;
			}
		}


		/// <summary>
		/// Percentage of sent packages that will be lost.
		/// </summary>
		public int PacketLoss
		{
			get { return _packetLoss; }
			set
			{
				if (value < 0 || value > 100)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				_packetLoss = value;
			}
		}
		
		/// <summary>
		/// Percentage of sent packages that will be duplicated.
		/// </summary>
		public int PacketDuplication
		{
			get { return _packetDuplication; }
			set
			{
				if (value < 0 || value > 100)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				_packetDuplication = value;
			}
		}

		/// <summary>
		/// If the endpoint simulator is currently running.
		/// </summary>
		public bool Running { get { return _running; } }
		
		/// <summary>
		/// Called when the simulator is running, or if it needs to handle updates in main thread.
		/// </summary>
		internal event EndpointSimulatorTickHandler OnTick;

		List<pendingMessage> _pendingMessages;
		bool _running;
		Thread _workerThread;
		int _baseLatency;
		int _pingJitter;
		int _packetLoss;
		int _packetDuplication;
		Random _rand;

		internal EndpointSimulator()
		{
			Enabled = false;
			_pendingMessages = new List<pendingMessage>();
			_rand = new Random();
		}


		internal void Start()
		{
			_running = true;

			_workerThread = new Thread(new ParameterizedThreadStart(SimPumpThread));
			_workerThread.IsBackground = true;
			_workerThread.Start();
		}

		internal void Stop()
		{
			_running = false;
			_workerThread = null;
		}

		internal void EnqueueMessage(ReliableEndpoint endpoint, byte[] payload, int size)
		{
			if (payload == null)
			{
				throw new ArgumentNullException("payload");
			}

			if (payload.Length < size)
			{
				throw new ArgumentOutOfRangeException("payload");
			}

			if (size <= 0)
			{
				throw new ArgumentOutOfRangeException("size");
			}

			// Remove the package. Nothing else to do
			if (_rand.Next(0, 100) < _packetLoss)
			{
				return;
			}

			// Schedule original
			scheduleMessage(endpoint, payload, size);

			// Handle duplication
			if (_rand.Next(0, 100) < _packetDuplication)
			{
				scheduleMessage(endpoint, payload, size);
			}
		}

		internal void ClearMessageQueue()
		{
			lock(_pendingMessages)
			{
				_pendingMessages.Clear();
			}
		}

		internal void PumpMessageQueue()
		{
			if (OnTick != null)
			{
				OnTick();
			}

			lock (_pendingMessages)
			{
				// One time for both loops, so a message is removed only if it was sent
				double now = DateTimeEx.GetTotalSeconds(DateTime.UtcNow);
				if (_pendingMessages.Count > 0)
				{
					for (int i = 0; i < _pendingMessages.Count; i++)
					{
						if (isReady(_pendingMessages[i], now))
						{
							try
							{
								// Send
								_pendingMessages[i].endpoint.ReceivePacket(_pendingMessages[i].buffer.InternalBuffer,
									_pendingMessages[i].buffer.Length);
							}
							catch
							{
								// Ignore this packet, it could not be handled
							}

							// Release
							_pendingMessages[i].buffer.Dispose();
						}
					}
					
					for (int i = _pendingMessages.Count - 1; i >= 0; i--)
			       	{
						if (isReady(_pendingMessages[i], now))
						{
							_pendingMessages.RemoveAt(i);
						}
					}
				}
			}
		}

		private void SimPumpThread(object context)
		{
			while (_running)
			{
				PumpMessageQueue();

				Thread.Sleep(1);
			}
		}

		void scheduleMessage(ReliableEndpoint endpoint, byte[] payload, int size)
		{
			ByteBuffer payloadCopy = ByteBuffer.Get(payload, size);

			double scheduleTime = DateTimeEx.GetTotalSeconds(DateTime.UtcNow);

			int pingDeviation = _baseLatency + _rand.Next(-_pingJitter, _pingJitter);

			scheduleTime += pingDeviation / 1000.0;

			pendingMessage msg = new pendingMessage
			{
				scheduleTime = scheduleTime,
				endpoint = endpoint,
				buffer = payloadCopy
			};

			lock (_pendingMessages)
			{
				_pendingMessages.Add(msg);
			}
		}

		bool isReady(pendingMessage message, double now)
		{
			return now >= message.scheduleTime;
		}

		struct pendingMessage
		{
			public double scheduleTime;
			public ReliableEndpoint endpoint;
			public ByteBuffer buffer;
		}
	}
}

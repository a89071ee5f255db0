using Neon.Core.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Neon.Debug
{
	/// <summary>
	/// Monitors and collects statistics about network utilization.
	/// </summary>
	public sealed class NetworkMonitor
	{
		/// <summary>
		/// Encapsulates average per-second information about network utilization by a single message.
		/// </summary>
		public struct MessageStats
		{
			internal ushort _msgCode;
			internal string _msgName;
			internal float _byteAvg;
			internal int _byteTotal;
			internal int _msgCount;

			/// <summary>
			/// The message code of this message type.
			/// </summary>
			public ushort MessageCode { get { return _msgCode; } }

			/// <summary>
			/// Name of this message type, or a default value if name of this message wasn't specified.
			/// </summary>
			public string MessageName { get { return _msgName; } }

			/// <summary>
			/// Average amount of bytes of this message type sent per second.
			/// </summary>
			public int AverageBytes { get { return (int)_byteAvg; } }

			/// <summary>
			/// Total amount of bytes of this message type sent in the last second.
			/// </summary>
			public int TotalBytes { get { return _byteTotal; } }

			/// <summary>
			/// Total amount of messages. Helps distinguish between messages with a lot of bytes and a lot of messages.
			/// </summary>
			public int MessageCount { get { return _msgCount; } }
		}

		struct MessageSampleInfo
		{
			public ushort MsgCode;
			public int Bytes;
			public int MsgCount;
		}

		/// <summary>
		/// Monitors that are currently alive. Used internally to track activity.
		/// </summary>
		public static List<NetworkMonitor> ActiveMonitors = new List<NetworkMonitor>();

		/// <summary>
		/// All message information on average per-second period, looking at utilization for last full second.
		/// </summary>
		public ReadOnlyCollection<MessageStats> MessageInfo { get { return _finalData.ReadOnlyList; } }

		/// <summary>
		/// Total amount of bytes sent during the last full second.
		/// </summary>
		public int TotalBytesPerSecond { get { return _totalBytesPerSecond; } }

		/// <summary>
		/// Total amount of messages sent during the last full second.
		/// </summary>
		public int TotalMessagesPerSecond { get { return _totalMessagesPerSecond; } }

		/// <summary>
		/// Total amount of bytes sent during the last frame in current progress.
		/// </summary>
		public int TotalBytesPerFrame { get { return _totalBytesPerFrame; } }

		/// <summary>
		/// Contains per-frame byte information for historic data. You can use this to display a plot of network traffic.
		/// </summary>
		public Queue<int> QueuedBytesPerFrame { get { return _bytePerFrameQueue; } }

		/// <summary>
		/// Human-readable name of this NetworkMonitor. Useful for differentiation between server and client monitors.
		/// </summary>
		public string Name { get { return _name; } }

		Stopwatch _sw;
		Dictionary<ushort, MessageSampleInfo> _frameData;
		Dictionary<ushort, MessageStats> _tempAveragePerSecond;
		Queue<int> _bytePerFrameQueue;
		ExposableList<MessageStats> _finalData;

		Dictionary<ushort, string> _messageNames;

		List<ushort> _tempKeys;
		object _mutex = new object();
		int _totalBytesPerSecond;
		int _totalMessagesPerSecond;
		int _totalBytesPerFrame;
		string _name;

		/// <summary>
		/// Creates a new NetworkMonitor with the specified human-readable name.
		/// </summary>
		/// <param name="name">Human-readable name of the monitor. It helps with differentiation between server and client monitors.</param>
		public NetworkMonitor(string name)
		{
			_name = name;
			_sw = new Stopwatch();
			_bytePerFrameQueue = new Queue<int>();
			_frameData = new Dictionary<ushort, MessageSampleInfo>();
			_tempAveragePerSecond = new Dictionary<ushort, MessageStats>();
			_finalData = new ExposableList<MessageStats>();
			_messageNames = new Dictionary<ushort, string>();
			_tempKeys = new List<ushort>();
			_sw.Start();
		}

		internal void Register()
		{
			lock (ActiveMonitors)
			{
				ActiveMonitors.Add(this);
			}
		}

		internal void Unregister()
		{
			lock (ActiveMonitors)
			{
				ActiveMonitors.Remove(this);
			}
		}

		internal void DefineName(ushort msgCode, string name)
		{
			_messageNames.Add(msgCode, name);
		}

		internal void Clear()
		{
			lock (_mutex)
			{
				_frameData.Clear();
				_tempAveragePerSecond.Clear();
				_finalData.Clear();
				_totalBytesPerSecond = 0;
				_totalMessagesPerSecond = 0;
				_totalBytesPerFrame = 0;
			}
		}

		internal void Start()
		{
			lock (_mutex)
			{
				Clear();
				_sw.Reset();
				_sw.Start();
				Register();
			}
		}

		internal void Stop()
		{
			lock (_mutex)
			{
				_sw.Stop();
				Unregister();
			}
		}

		internal void BeginFrame()
		{
			lock (_mutex)
			{
				_tempKeys.Clear();
				_tempKeys.AddRange(_frameData.Keys);

				int totalBytes = 0;
				for (int i = 0; i < _tempKeys.Count; i++)
				{
					ushort key = _tempKeys[i];
					totalBytes += _frameData[key].Bytes;
					if (!_tempAveragePerSecond.ContainsKey(key))
					{
						string name;
						if (!_messageNames.TryGetValue(key, out name))
						{
							name = $"Msg{key}";
						}

						MessageStats newStats = new MessageStats()
							{_msgCode = key, _byteAvg = _frameData[key].Bytes, _byteTotal = _frameData[key].Bytes, _msgCount = _frameData[key].MsgCount, _msgName = name};

						_tempAveragePerSecond.Add(key, newStats);
					}
					else
					{
						MessageStats existingStats = _tempAveragePerSecond[key];
						existingStats._byteTotal += _frameData[key].Bytes;
						existingStats._byteAvg = (existingStats._byteAvg + _frameData[key].Bytes) * 0.5f;
						existingStats._msgCount += _frameData[key].MsgCount;
						_tempAveragePerSecond[key] = existingStats;
					}
				}

				_totalBytesPerFrame = totalBytes;
				lock (_bytePerFrameQueue)
				{
					_bytePerFrameQueue.Enqueue(_totalBytesPerFrame);
				}

				if (_sw.ElapsedMilliseconds >= 1000)
				{
					_tempKeys.Clear();
					_tempKeys.AddRange(_tempAveragePerSecond.Keys);
					_finalData.Clear();
					_totalBytesPerSecond = 0;
					_totalMessagesPerSecond = 0;
					for (int i = 0; i < _tempKeys.Count; i++)
					{
						MessageStats stats = _tempAveragePerSecond[_tempKeys[i]];
						_finalData.Add(stats);
						_totalBytesPerSecond += stats.TotalBytes;
						_totalMessagesPerSecond += stats.MessageCount;
					}

					_tempAveragePerSecond.Clear();
					_sw.Reset();
					_sw.Start();
				}

				_frameData.Clear();
			}
		}

		internal void CaptureMessage(ushort messageCode, int bytes)
		{
			lock (_mutex)
			{
				if (_frameData.ContainsKey(messageCode))
				{
					var copy = _frameData[messageCode];
					copy.MsgCount += 1;
					copy.Bytes += bytes;
					_frameData[messageCode] = copy;
				}
				else
				{
					_frameData[messageCode] = new MessageSampleInfo() {MsgCode = messageCode, MsgCount = 1, Bytes = bytes};
				}
			}
		}
	}
}

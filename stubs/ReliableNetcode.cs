// Stand-in for the outside ReliableNetcode library, which no registry serves: a small reliability
// layer over any packet transport, written from Neon's callers. Reliable messages carry a sequence
// number, are acked by the receiver, resent every 100 ms until acked and delivered once, in order;
// unreliable-ordered messages older than the last one received are dropped.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ReliableNetcode
{
    public enum QosType : byte
    {
        Reliable = 0,
        Unreliable = 1,
        UnreliableOrdered = 2,
    }

    public class ReliableEndpoint
    {
        const byte AckPacket = 3; // packet kind beside the three QosType values
        const int HeaderSize = 3; // kind, then a 16-bit sequence number
        const double ResendSeconds = 0.1;
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public Action<byte[], int> TransmitCallback;
        public Action<byte[], int> ReceiveCallback;

        readonly object _lock = new object();
        readonly ushort[] _nextSendSequence = new ushort[3];
        readonly Dictionary<ushort, Pending> _unacked = new Dictionary<ushort, Pending>();
        readonly Dictionary<ushort, byte[]> _receivedAhead = new Dictionary<ushort, byte[]>();
        ushort _nextReliableSequence;
        ushort _lastOrderedSequence;
        bool _receivedOrdered;
        int _transmitted, _acked;

        class Pending
        {
            public byte[] Packet;
            public double LastSent;
        }

        /// <summary>
        /// Share of reliable transmissions (resends included) that no ack has answered.
        /// </summary>
        public float PacketLoss
        {
            get { lock (_lock) return _transmitted == 0 ? 0f : 1f - (float)_acked / _transmitted; }
        }

        public void SendMessage(byte[] buffer, int size, QosType qos)
        {
            byte[] packet = new byte[size + HeaderSize];
            Buffer.BlockCopy(buffer, 0, packet, HeaderSize, size);
            lock (_lock)
            {
                ushort sequence = _nextSendSequence[(int)qos]++;
                WriteHeader(packet, (byte)qos, sequence);
                if (qos == QosType.Reliable)
                {
                    _unacked[sequence] = new Pending { Packet = packet, LastSent = Clock.Elapsed.TotalSeconds };
                    _transmitted++;
                }
                TransmitCallback(packet, packet.Length);
            }
        }

        public void ReceivePacket(byte[] buffer, int size)
        {
            if (size < HeaderSize) return;
            ushort sequence = (ushort)(buffer[1] | buffer[2] << 8);
            var deliver = new List<byte[]>();
            lock (_lock)
            {
                switch (buffer[0])
                {
                    case AckPacket:
                        if (_unacked.Remove(sequence)) _acked++;
                        return;
                    case (byte)QosType.Unreliable:
                        deliver.Add(Body(buffer, size));
                        break;
                    case (byte)QosType.UnreliableOrdered:
                        if (_receivedOrdered && !IsNewer(sequence, _lastOrderedSequence)) return;
                        _receivedOrdered = true;
                        _lastOrderedSequence = sequence;
                        deliver.Add(Body(buffer, size));
                        break;
                    case (byte)QosType.Reliable:
                        byte[] ack = new byte[HeaderSize];
                        WriteHeader(ack, AckPacket, sequence);
                        TransmitCallback(ack, ack.Length);
                        // Older than the next expected one, or already held: a duplicate
                        if (!IsNewer(sequence, (ushort)(_nextReliableSequence - 1)) || _receivedAhead.ContainsKey(sequence)) return;
                        _receivedAhead[sequence] = Body(buffer, size);
                        while (_receivedAhead.TryGetValue(_nextReliableSequence, out byte[] next))
                        {
                            _receivedAhead.Remove(_nextReliableSequence++);
                            deliver.Add(next);
                        }
                        break;
                    default:
                        return;
                }
            }
            // Delivered outside the lock, so a receiver may send on this or another endpoint
            foreach (byte[] message in deliver)
                ReceiveCallback(message, message.Length);
        }

        /// <summary>
        /// Resends the reliable messages that have waited for their ack for longer than 100 ms.
        /// </summary>
        public void Update()
        {
            double now = Clock.Elapsed.TotalSeconds;
            lock (_lock)
            {
                foreach (Pending pending in _unacked.Values)
                {
                    if (now - pending.LastSent < ResendSeconds) continue;
                    pending.LastSent = now;
                    _transmitted++;
                    TransmitCallback(pending.Packet, pending.Packet.Length);
                }
            }
        }

        static bool IsNewer(ushort a, ushort b) => (short)(a - b) > 0;

        static void WriteHeader(byte[] packet, byte kind, ushort sequence)
        {
            packet[0] = kind;
            packet[1] = (byte)sequence;
            packet[2] = (byte)(sequence >> 8);
        }

        static byte[] Body(byte[] buffer, int size)
        {
            byte[] body = new byte[size - HeaderSize];
            Buffer.BlockCopy(buffer, HeaderSize, body, 0, body.Length);
            return body;
        }
    }
}

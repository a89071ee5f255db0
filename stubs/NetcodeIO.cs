// Stand-in for the outside NetcodeIO.NET library, which no registry serves: a small connection
// layer over real UDP, written from Neon's callers. A client connects with a token signed
// (HMAC-SHA256) by the server's private key; the server checks protocol id, signature and expiry,
// gives the client a slot, and both sides exchange keep-alives, payloads and disconnects.
// It does no encryption of payloads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace NetcodeIO.NET
{
    public enum NetcodeLogLevel
    {
        None,
        Error,
        Info,
        Debug,
    }

    /// <summary>
    /// This stub has five states, while the real NetcodeIO.NET ClientState separates more handshake
    /// steps and failure causes.
    /// </summary>
    public enum ClientState
    {
        Disconnected,
        Connecting,
        Connected,
        Denied,
        TimedOut,
    }

    enum PacketKind : byte
    {
        Request,
        Denied,
        KeepAlive,
        Payload,
        Disconnect,
    }

    static class Wire
    {
        public const double KeepAliveSeconds = 0.1;
        public const int UserDataSize = 256;
        public const int MacSize = 32;
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static double Now { get { return Clock.Elapsed.TotalSeconds; } }

        public static Socket Bind(IPEndPoint local)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(local);
            return socket;
        }

        public static void Send(Socket socket, EndPoint to, PacketKind kind, byte[] data, int size)
        {
            var packet = new byte[size + 1];
            packet[0] = (byte)kind;
            if (size > 0) Buffer.BlockCopy(data, 0, packet, 1, size);
            try { socket.SendTo(packet, to); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        // Waits up to 10 ms for a packet; returns its size, or -1 when none came.
        public static int Receive(Socket socket, byte[] buffer, ref EndPoint from)
        {
            try
            {
                if (!socket.Poll(10000, SelectMode.SelectRead)) return -1;
                return socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException) { return -1; }
            catch (ObjectDisposedException) { return -1; }
        }

        public static byte[] Payload(byte[] packet, int size)
        {
            var data = new byte[size - 1];
            Buffer.BlockCopy(packet, 1, data, 0, size - 1);
            return data;
        }

        public static void StopThread(Thread thread)
        {
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }
    }

    /// <summary>The fields of a connect token; written by <see cref="TokenFactory"/>, read by both ends.</summary>
    class ConnectToken
    {
        public ulong ProtocolID;
        public long ExpireTimestamp;
        public int TimeoutSeconds;
        public ulong ClientID;
        public ulong Sequence;
        public IPEndPoint[] Addresses;
        public byte[] UserData;

        public static long UnixNow { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        public byte[] Write(byte[] privateKey)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(ProtocolID);
                writer.Write(ExpireTimestamp);
                writer.Write(TimeoutSeconds);
                writer.Write(ClientID);
                writer.Write(Sequence);
                writer.Write((byte)Addresses.Length);
                foreach (var address in Addresses)
                {
                    byte[] bytes = address.Address.GetAddressBytes();
                    writer.Write((byte)bytes.Length);
                    writer.Write(bytes);
                    writer.Write((ushort)address.Port);
                }
                var userData = new byte[Wire.UserDataSize];
                if (UserData != null) Buffer.BlockCopy(UserData, 0, userData, 0, Math.Min(UserData.Length, userData.Length));
                writer.Write(userData);
                writer.Flush();
                byte[] body = stream.ToArray();
                using (var hmac = new HMACSHA256(privateKey))
                    writer.Write(hmac.ComputeHash(body));
                return stream.ToArray();
            }
        }

        /// <summary>Reads a token; null if it is malformed, or, when a key is given, not signed with it.</summary>
        public static ConnectToken Read(byte[] data, int offset, int size, byte[] privateKey)
        {
            if (size < Wire.MacSize) return null;
            if (privateKey != null)
            {
                using (var hmac = new HMACSHA256(privateKey))
                {
                    byte[] mac = hmac.ComputeHash(data, offset, size - Wire.MacSize);
                    int diff = 0;
                    for (int i = 0; i < Wire.MacSize; i++) diff |= mac[i] ^ data[offset + size - Wire.MacSize + i];
                    if (diff != 0) return null;
                }
            }
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data, offset, size - Wire.MacSize)))
                {
                    var token = new ConnectToken
                    {
                        ProtocolID = reader.ReadUInt64(),
                        ExpireTimestamp = reader.ReadInt64(),
                        TimeoutSeconds = reader.ReadInt32(),
                        ClientID = reader.ReadUInt64(),
                        Sequence = reader.ReadUInt64(),
                    };
                    token.Addresses = new IPEndPoint[reader.ReadByte()];
                    for (int i = 0; i < token.Addresses.Length; i++)
                    {
                        var address = new IPAddress(reader.ReadBytes(reader.ReadByte()));
                        token.Addresses[i] = new IPEndPoint(address, reader.ReadUInt16());
                    }
                    token.UserData = reader.ReadBytes(Wire.UserDataSize);
                    return token.UserData.Length == Wire.UserDataSize ? token : null;
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is ArgumentException)
            {
                return null;
            }
        }
    }

    public class TokenFactory
    {
        readonly ulong _protocolID;
        readonly byte[] _privateKey;

        public TokenFactory(ulong protocolID, byte[] privateKey)
        {
            _protocolID = protocolID;
            _privateKey = privateKey;
        }

        /// <summary>Makes a signed connect token; -1 for expireSeconds or timeoutSeconds means none.</summary>
        public byte[] GenerateConnectToken(IPEndPoint[] addressList, int expireSeconds, int timeoutSeconds, ulong clientID, ulong sequence, byte[] userData)
        {
            if (addressList == null || addressList.Length == 0) throw new ArgumentException("At least one server address is needed", nameof(addressList));
            return new ConnectToken
            {
                ProtocolID = _protocolID,
                ExpireTimestamp = expireSeconds < 0 ? -1 : ConnectToken.UnixNow + expireSeconds,
                TimeoutSeconds = timeoutSeconds,
                ClientID = clientID,
                Sequence = sequence,
                Addresses = addressList,
                UserData = userData,
            }.Write(_privateKey);
        }
    }

    public class RemoteClient
    {
        internal Server Server;
        internal int TimeoutSeconds;
        internal double LastReceived;

        public ulong ClientID { get; internal set; }
        public uint ClientIndex { get; internal set; }
        public byte[] UserData { get; internal set; }
        public EndPoint RemoteEndpoint { get; internal set; }

        public void SendPayload(byte[] payload, int size)
        {
            Server.Send(this, PacketKind.Payload, payload, size);
        }
    }

    public class Server
    {
        public event Action<RemoteClient> OnClientConnected;
        public event Action<RemoteClient> OnClientDisconnected;
        public event Action<RemoteClient, byte[], int> OnClientMessageReceived;

        public NetcodeLogLevel LogLevel { get; set; }
        public int Port { get; private set; }

        readonly int _maxConnections;
        readonly IPEndPoint _address;
        readonly ulong _protocolID;
        readonly byte[] _privateKey;
        readonly Dictionary<EndPoint, RemoteClient> _clients = new Dictionary<EndPoint, RemoteClient>();
        readonly ConcurrentQueue<RemoteClient> _toDisconnect = new ConcurrentQueue<RemoteClient>();
        Socket _socket;
        Thread _thread;
        volatile bool _running;

        public Server(int maxConnections, string publicIP, int port, ulong protocolID, byte[] privateKey)
        {
            _maxConnections = maxConnections;
            _address = new IPEndPoint(IPAddress.Parse(publicIP), port);
            _protocolID = protocolID;
            _privateKey = privateKey;
            Port = port;
        }

        public void Start()
        {
            _socket = Wire.Bind(_address);
            Port = ((IPEndPoint)_socket.LocalEndPoint).Port;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "Netcode server" };
            _thread.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            Wire.StopThread(_thread);
            lock (_clients)
            {
                foreach (var client in _clients.Values) SendDisconnect(client);
                _clients.Clear();
            }
            _socket.Close();
        }

        /// <summary>Disconnects a client; the receive thread removes it and raises OnClientDisconnected.</summary>
        public void Disconnect(RemoteClient client, string reason)
        {
            if (LogLevel >= NetcodeLogLevel.Info) Console.WriteLine("Netcode server: disconnecting client " + client.ClientID + ": " + reason);
            _toDisconnect.Enqueue(client);
        }

        internal void Send(RemoteClient client, PacketKind kind, byte[] data, int size)
        {
            if (_running) Wire.Send(_socket, client.RemoteEndpoint, kind, data, size);
        }

        void SendDisconnect(RemoteClient client)
        {
            for (int i = 0; i < 3; i++) Wire.Send(_socket, client.RemoteEndpoint, PacketKind.Disconnect, null, 0);
        }

        void Run()
        {
            var buffer = new byte[65536];
            double nextKeepAlive = 0;
            while (_running)
            {
                EndPoint from = new IPEndPoint(_address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int size = Wire.Receive(_socket, buffer, ref from);
                if (size > 0) Process(buffer, size, from);

                double now = Wire.Now;
                var removed = new List<RemoteClient>();
                lock (_clients)
                {
                    while (_toDisconnect.TryDequeue(out RemoteClient client))
                        if (_clients.Remove(client.RemoteEndpoint))
                        {
                            SendDisconnect(client);
                            removed.Add(client);
                        }
                    foreach (var client in _clients.Values)
                        if (client.TimeoutSeconds >= 0 && now - client.LastReceived > client.TimeoutSeconds)
                            removed.Add(client);
                    foreach (var client in removed) _clients.Remove(client.RemoteEndpoint);
                    if (now >= nextKeepAlive)
                    {
                        nextKeepAlive = now + Wire.KeepAliveSeconds;
                        foreach (var client in _clients.Values) Send(client, PacketKind.KeepAlive, null, 0);
                    }
                }
                foreach (var client in removed) OnClientDisconnected?.Invoke(client);
            }
        }

        void Process(byte[] packet, int size, EndPoint from)
        {
            RemoteClient client;
            lock (_clients) _clients.TryGetValue(from, out client);
            if (client != null) client.LastReceived = Wire.Now;

            switch ((PacketKind)packet[0])
            {
                // Here a valid request is accepted at once. The netcode.io protocol instead
                // answers with a challenge packet and connects the client only after it returns a
                // challenge response.
                case PacketKind.Request:
                    if (client != null) { Send(client, PacketKind.KeepAlive, null, 0); return; }
                    Accept(packet, size, from);
                    return;
                case PacketKind.Payload:
                    if (client != null && size > 1) OnClientMessageReceived?.Invoke(client, Wire.Payload(packet, size), size - 1);
                    return;
                case PacketKind.Disconnect:
                    if (client == null) return;
                    bool removed;
                    lock (_clients) removed = _clients.Remove(from);
                    if (removed) OnClientDisconnected?.Invoke(client);
                    return;
            }
        }

        void Accept(byte[] packet, int size, EndPoint from)
        {
            var token = ConnectToken.Read(packet, 1, size - 1, _privateKey);
            // The stub checks only the protocol id, signature and expiry. A netcode.io server also
            // requires its own address to be listed in the token and ignores a client id that is
            // already connected. The private part of a real token is encrypted, not just signed.
            if (token == null || token.ProtocolID != _protocolID || (token.ExpireTimestamp >= 0 && token.ExpireTimestamp < ConnectToken.UnixNow))
            {
                if (LogLevel >= NetcodeLogLevel.Debug) Console.WriteLine("Netcode server: ignored an invalid connect token from " + from);
                return;
            }

            RemoteClient client;
            lock (_clients)
            {
                uint index = 0;
                while (index < _maxConnections && SlotTaken(index)) index++;
                if (index >= _maxConnections)
                {
                    Wire.Send(_socket, from, PacketKind.Denied, null, 0);
                    return;
                }
                client = new RemoteClient
                {
                    Server = this,
                    ClientID = token.ClientID,
                    ClientIndex = index,
                    UserData = token.UserData,
                    RemoteEndpoint = from,
                    TimeoutSeconds = token.TimeoutSeconds,
                    LastReceived = Wire.Now,
                };
                _clients.Add(from, client);
            }
            Send(client, PacketKind.KeepAlive, null, 0);
            if (LogLevel >= NetcodeLogLevel.Debug) Console.WriteLine("Netcode server: client " + client.ClientID + " connected in slot " + client.ClientIndex);
            OnClientConnected?.Invoke(client);
        }

        bool SlotTaken(uint index)
        {
            foreach (var client in _clients.Values)
                if (client.ClientIndex == index) return true;
            return false;
        }
    }

    public class Client
    {
        public event Action<ClientState> OnStateChanged;
        public event Action<byte[], int> OnMessageReceived;

        public ClientState State { get { return _state; } }

        volatile ClientState _state = ClientState.Disconnected;
        ConnectToken _token;
        byte[] _requestPacket;
        EndPoint _server;
        Socket _socket;
        Thread _thread;
        volatile bool _running;
        double _lastReceived;

        /// <summary>Starts connecting to the first server address in the token.</summary>
        public void Connect(byte[] connectToken)
        {
            if (_running) Disconnect();
            _token = ConnectToken.Read(connectToken, 0, connectToken.Length, null);
            if (_token == null || _token.Addresses.Length == 0) throw new ArgumentException("Invalid connect token", nameof(connectToken));
            // Only the first address is ever tried here, whereas a netcode.io client moves on to
            // the next address in the token when a connection attempt fails.
            _server = _token.Addresses[0];
            _requestPacket = connectToken;
            _socket = Wire.Bind(new IPEndPoint(_token.Addresses[0].AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            _lastReceived = Wire.Now;
            _running = true;
            SetState(ClientState.Connecting);
            _thread = new Thread(Run) { IsBackground = true, Name = "Netcode client" };
            _thread.Start();
        }

        public void Send(byte[] payload, int size)
        {
            if (_state == ClientState.Connected) Wire.Send(_socket, _server, PacketKind.Payload, payload, size);
        }

        public void Disconnect()
        {
            if (!_running) return;
            if (_state == ClientState.Connected)
                for (int i = 0; i < 3; i++) Wire.Send(_socket, _server, PacketKind.Disconnect, null, 0);
            End(ClientState.Disconnected);
        }

        void End(ClientState state)
        {
            _running = false;
            Wire.StopThread(_thread);
            _socket.Close();
            SetState(state);
        }

        void SetState(ClientState state)
        {
            if (_state == state) return;
            _state = state;
            OnStateChanged?.Invoke(state);
        }

        void Run()
        {
            var buffer = new byte[65536];
            double nextSend = 0;
            while (_running)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int size = Wire.Receive(_socket, buffer, ref from);
                if (size > 0 && from.Equals(_server))
                {
                    _lastReceived = Wire.Now;
                    switch ((PacketKind)buffer[0])
                    {
                        case PacketKind.Denied:
                            if (_state == ClientState.Connecting) { End(ClientState.Denied); return; }
                            break;
                        case PacketKind.KeepAlive:
                            SetState(ClientState.Connected);
                            break;
                        case PacketKind.Payload:
                            SetState(ClientState.Connected);
                            if (size > 1) OnMessageReceived?.Invoke(Wire.Payload(buffer, size), size - 1);
                            break;
                        case PacketKind.Disconnect:
                            End(ClientState.Disconnected);
                            return;
                    }
                }

                double now = Wire.Now;
                if (_token.TimeoutSeconds >= 0 && now - _lastReceived > _token.TimeoutSeconds)
                {
                    End(ClientState.TimedOut);
                    return;
                }
                if (now >= nextSend)
                {
                    nextSend = now + Wire.KeepAliveSeconds;
                    if (_state == ClientState.Connecting) Wire.Send(_socket, _server, PacketKind.Request, _requestPacket, _requestPacket.Length);
                    else Wire.Send(_socket, _server, PacketKind.KeepAlive, null, 0);
                }
            }
        }
    }

    namespace Utils
    {
        public static class KeyUtils
        {
            /// <summary>Fills the buffer with cryptographically random bytes.</summary>
            public static void GenerateKey(byte[] buffer)
            {
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(buffer);
            }
        }
    }

    namespace Utils.IO
    {
        /// <summary>A pooled little-endian reader over a byte array.</summary>
        public sealed class ByteArrayReaderWriter : IDisposable
        {
            static readonly ConcurrentBag<ByteArrayReaderWriter> Pool = new ConcurrentBag<ByteArrayReaderWriter>();

            byte[] _buffer;
            int _position;

            public static ByteArrayReaderWriter Get(byte[] buffer)
            {
                if (!Pool.TryTake(out ByteArrayReaderWriter reader)) reader = new ByteArrayReaderWriter();
                reader._buffer = buffer;
                reader._position = 0;
                return reader;
            }

            public byte ReadByte()
            {
                if (_position >= _buffer.Length) throw new EndOfStreamException();
                return _buffer[_position++];
            }

            public ushort ReadUInt16() { return (ushort)ReadLittleEndian(2); }

            public uint ReadUInt32() { return (uint)ReadLittleEndian(4); }

            public ulong ReadUInt64() { return ReadLittleEndian(8); }

            public byte[] ReadBytes(int length)
            {
                var bytes = new byte[length];
                for (int i = 0; i < length; i++) bytes[i] = ReadByte();
                return bytes;
            }

            ulong ReadLittleEndian(int count)
            {
                ulong value = 0;
                for (int i = 0; i < count; i++) value |= (ulong)ReadByte() << (8 * i);
                return value;
            }

            public void Dispose()
            {
                _buffer = null;
                Pool.Add(this);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Neon.Core.Utils;
using Neon.Core;
using Neon.Core.Client;
using Neon.Core.Server;
using Neon.Core.IO;
using Neon.Core.Snapshot;
using NetcodeIO.NET.Utils;

namespace Neon.Debug
{
    /// <summary>
    /// Set of implementation tests. No rigorous unit testing here - I'm directly testing that stuff works how I want it to.
    /// Much of this are tests run that I did during development, but which are important to keep transport layer behavior
    /// expected 'as written'.
    /// </summary>
    public static class Tests
    {
        // Token generation fell out of favor immediately, but offers a huge benefit in testing.
        public const ulong TEST_PROTOCOL_ID = 1234605616436508552; // Random 64-bits!
        public const ushort TEST_MESSAGE_TYPE_0 = 8;
        public const ushort TEST_MESSAGE_TYPE_1 = 9;
        public readonly static byte[] _testPrivateKey = new byte[32]; // Placeholder test key

        // Various collections for quick clearing/bookkeeping when a test starts/ends/errors.
        private static List<GameServer> _servers = new List<GameServer>();
        private static List<GameClient> _clients = new List<GameClient>();

        /// <summary>
        /// Runs a test. Will handle test cleanup if there is an unexpected error/failure.
        /// </summary>
        public static IEnumerator BeginRunTest(IEnumerator test)
        {
            _servers.Clear();
            _clients.Clear();
            var canContinue = true;
            while (canContinue)
            {
                try
                {
                    canContinue = test.MoveNext();
                }
                catch (System.Exception)
                {
                    Cleanup();
                    throw;
                }

                yield return test.Current;
            }
            Cleanup();
            yield return null;
        }

        public static void RunTest(IEnumerator test)
        {
            var it = BeginRunTest(test);
            while (it.MoveNext()){} // Run the test in immediate mode.
        }

        // Test stuff
        public static IEnumerator TestCreateServer()
        {
            var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
            server.Start();
            _servers.Add(server);
            Assert(server.Port != 0, "Server was not bound to a port");
            Console.WriteLine("Server bound to port " + server.Port);
            yield return null;
        }

        public static IEnumerator TestRapidStartStop()
        {
            var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);

            for (int iters = 0; iters < 100; iters++)
            {
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                _servers.Add(server);
                // Establish loopback 
                var token = tokenFactory.GenerateConnectToken(
                new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                -1, // Expire timeout - can be a positive number (seconds-based)
                -1, // Handshake timeout - can be a positive number (seconds-based)
                0, // Token client id - this matches what our server will report as the nonce
                0, // Token sequence number - used internally to de-dupe stolen connect tokens
                new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                _clients.Add(client);
                client.Connect(token);
                Cleanup();
                yield return null;
            }

            var loopbackTest = TestConnectSingleClient();
            while (loopbackTest.MoveNext())
                yield return loopbackTest.Current;

            yield return null;
        }

        public static IEnumerator TestConnectSingleClient()
        {
            var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
            server.Start();
            _servers.Add(server);
            // Establish loopback 
            var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
            var token = tokenFactory.GenerateConnectToken(
                new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                30, // Expire timeout - can be a positive number (seconds-based)
                1, // Handshake timeout - can be a positive number (seconds-based)
                0, // Token client id - this matches what our server will report as the nonce
                0, // Token sequence number - used internally to de-dupe stolen connect tokens
                new byte[256] // Scratch buffer - not used by us?
            );
            var client = new GameClient(true, new ConsoleLogger());
            _clients.Add(client);
            client.OnConnected += () =>
            {
                Console.WriteLine("Client connected!");
            };
            client.OnConnectionFailed += (status, message) =>
            {
                throw new Exception($"{message} ({status})");
            };
            client.Connect(token);
            while (client.Status == ConnectionStatus.Connecting)
                yield return null;
            Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
            // We can't query the server for status - it doesn't create the remote until it is done processing.
            // But we can wait for that to happen...
            var sw = Stopwatch.StartNew();
            while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Stop();
            Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");
            yield return null;
        }

        public static IEnumerator TestApproval()
        {
            var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
            server.Start();
            _servers.Add(server);
            // Establish loopback 
            var approveClients = true;
            var approvedClients = 0;
            var deniedClients = 0;
            server.OnApproveClient += (approval) =>
            {
                if (approveClients)
                {
                    approvedClients++;
                    Console.WriteLine("Approving client");
                    approval.Approve();
                }
                else
                {
                    deniedClients++;
                    Console.WriteLine("Denying client");
                    approval.Deny();
                }
            };

            var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
            var token = tokenFactory.GenerateConnectToken(
                new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                30, // Expire timeout - can be a positive number (seconds-based)
                1, // Handshake timeout - can be a positive number (seconds-based)
                0, // Token client id - this matches what our server will report as the nonce
                0, // Token sequence number - used internally to de-dupe stolen connect tokens
                new byte[256] // Scratch buffer - not used by us?
            );
            var client = new GameClient(true, new ConsoleLogger());
            _clients.Add(client);
            client.OnConnected += () =>
            {
                Console.WriteLine("Client connected!");
            };
            client.OnConnectionFailed += (status, message) =>
            {
                throw new Exception($"{message} ({status})");
            };
            client.Connect(token);
            while (client.Status == ConnectionStatus.Connecting)
                yield return null;
            Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
            // We can't query the server for status - it doesn't create the remote until it is done processing.
            // But we can wait for that to happen...
            var sw = Stopwatch.StartNew();
            while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");
            Assert(approvedClients == 1, "Approval handler did not approve client!");
            client.Disconnect();
            // We should expect to be disconnected from the server now...
            while (server.RemoteClients.Count > 0){}

            // Make sure we also handle if the server doesn't approve us
            token = tokenFactory.GenerateConnectToken(
                new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                30, // Expire timeout - can be a positive number (seconds-based)
                1, // Handshake timeout - can be a positive number (seconds-based)
                1, // Token client id - this matches what our server will report as the nonce
                1, // Token sequence number - used internally to de-dupe stolen connect tokens
                new byte[256] // Scratch buffer - not used by us?
            );
            approveClients = false;
            client.Connect(token);
            while (client.Status == ConnectionStatus.Connecting)
                yield return null;
            sw.Start();
            while (deniedClients == 0 && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(deniedClients == 1, "Approval handler did not deny client!");
            Assert(server.RemoteClients.Count == 0, "Server client collection incorrect");
            yield return null;
        }

        public static IEnumerator TestMultipleClientSingleServer()
        {
            var clients = new GameClient[32];
            var server = new GameServer(clients.Length, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
            server.Start();
            _servers.Add(server);

            // Validate that connection to servers works 
            var endpoints = new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) };
            var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
            ulong nextTokenSequence = 0;
            ulong nextClientID = 0;
            for (int i = 0; i < clients.Length; i++)
            {
                // Establish loopback 
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                _clients.Add(client);
                // ClientID is used to create UserData session token - used by netcode.
                // we could theoretically use that to prevent hijacking or otherwise, or even 
                // generate UserData to uniquely identify a client... but for now, unique clientIDs.
                clients[i] = client;
                var token = tokenFactory.GenerateConnectToken(
                    endpoints,
                    30, // Expire timeout - can be a positive number (seconds-based)
                    5, // Handshake timeout - can be a positive number (seconds-based)
                    nextTokenSequence++, // Token sequence number - used internally to de-dupe stolen connect tokens
                    nextClientID++, // Token client id - this matches what our server will report as the nonce
                    new byte[256] // Scratch buffer - not used by us?
                );
                client.Connect(token);
                var connectTimer = Stopwatch.StartNew();
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                connectTimer.Stop();
                Console.WriteLine("Client connection took: " + connectTimer.ElapsedMilliseconds + "ms");
                
            }
            Assert(clients.All(x => x.Status == ConnectionStatus.Connected), "Some clients failed to connect");

            var sw = Stopwatch.StartNew();
            while (server.RemoteClients.Count < clients.Length && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Stop();
            Assert(server.RemoteClients.Count == clients.Length, "Server client collection incorrect");
            yield return null;
        }

        public static IEnumerator TestBasicReliable()
        {
            var secondsWaitTime = 1;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for(int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                _servers.Add(server);
                var serverReceivedMessages = 0;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;

                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                _clients.Add(client);
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[32];
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");

                // Now try a server to client message
                writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                server.EndMessage(server.RemoteClients[0], writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages > 0, "Client did not receive response");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
            
        }

        public static IEnumerator TestBasicPacketLoss()
        {
            var secondsWaitTime = 1;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                server.Simulator.Enabled = true;
                server.Simulator.PacketLoss = 20;
                _servers.Add(server);
                var serverReceivedMessages = 0;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;

                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.Simulator.Enabled = true;
                client.Simulator.PacketLoss = 20;
                _clients.Add(client);
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[32];
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");

                // Now try a server to client message
                writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                server.EndMessage(server.RemoteClients[0], writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages > 0, "Client did not receive response");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
        }

        public static IEnumerator TestBasicLatencyJitter()
        {
            var secondsWaitTime = 1;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                server.Simulator.Enabled = true;
                server.Simulator.BaseLatency = 200;
                server.Simulator.PingJitter = 200;
                _servers.Add(server);
                var serverReceivedMessages = 0;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;

                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.Simulator.Enabled = true;
                client.Simulator.BaseLatency = 200;
                client.Simulator.PingJitter = 200;
                _clients.Add(client);
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[32];
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");

                // Now try a server to client message
                writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                server.EndMessage(server.RemoteClients[0], writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages > 0, "Client did not receive response");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
        }

        public static IEnumerator TestBasicReliableFull()
        {
            var secondsWaitTime = 1;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                server.Simulator.Enabled = true;
                server.Simulator.PacketLoss = 20;
                server.Simulator.PacketDuplication = 10;
                server.Simulator.BaseLatency = 200;
                server.Simulator.PingJitter = 200;
                _servers.Add(server);
                var serverReceivedMessages = 0;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;

                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.Simulator.Enabled = true;
                client.Simulator.PacketLoss = 20;
                client.Simulator.PacketDuplication = 10;
                client.Simulator.BaseLatency = 200;
                client.Simulator.PingJitter = 200;
                _clients.Add(client);
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[32];
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");

                // Now try a server to client message
                writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 32);
                server.EndMessage(server.RemoteClients[0], writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages > 0, "Client did not receive response");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
        }

        public static IEnumerator TestBasicReliableFragmenting()
        {
            var secondsWaitTime = 5;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                _servers.Add(server);
                var serverReceivedMessages = 0;
                byte[] serverReceivedBytes = null;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    serverReceivedBytes = new byte[4096];
                    reader.ReadBytes(serverReceivedBytes, 4096);
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;
                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                _clients.Add(client);
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[4096];
                KeyUtils.GenerateKey(testBytes);
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 4096);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");
                for (int i = 0; i < 4096; i++)
                    Assert(testBytes[i] == serverReceivedBytes[i], "Server received message does not match");
                
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }

        }

        public static IEnumerator TestReliableFragmentingPacketLoss()
        {
            var secondsWaitTime = 5;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                server.Simulator.Enabled = true;
                server.Simulator.PacketLoss = 20;
                _servers.Add(server);
                var serverReceivedMessages = 0;
                byte[] serverReceivedBytes = null;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    serverReceivedBytes = new byte[4096];
                    reader.ReadBytes(serverReceivedBytes, 4096);
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;
                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                client.Simulator.Enabled = true;
                client.Simulator.PacketLoss = 20;
                _clients.Add(client);
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[4096];
                KeyUtils.GenerateKey(testBytes);
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 4096);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");
                for (int i = 0; i < 4096; i++)
                    Assert(testBytes[i] == serverReceivedBytes[i], "Server received message does not match");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
        }

        public static IEnumerator TestReliableFragmentingRandomLatency()
        {
            var secondsWaitTime = 5;
            // Max latency is 200+200, so we need to wait a bit longer for messages to be delivered.
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                server.Simulator.Enabled = true;
                server.Simulator.BaseLatency = 200;
                server.Simulator.PingJitter = 200;
                _servers.Add(server);
                var serverReceivedMessages = 0;
                byte[] serverReceivedBytes = null;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    serverReceivedBytes = new byte[4096];
                    reader.ReadBytes(serverReceivedBytes, 4096);
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;
                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                client.Simulator.Enabled = true;
                client.Simulator.BaseLatency = 200;
                client.Simulator.PingJitter = 200;
                _clients.Add(client);
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[4096];
                KeyUtils.GenerateKey(testBytes);
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 4096);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");
                for (int i = 0; i < 4096; i++)
                    Assert(testBytes[i] == serverReceivedBytes[i], "Server received message does not match");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
        }

        public static IEnumerator TestReliableFragmentingFull()
        {
            var secondsWaitTime = 5;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                server.Simulator.Enabled = true;
                server.Simulator.PacketLoss = 20;
                server.Simulator.PacketDuplication = 10;
                server.Simulator.BaseLatency = 200;
                server.Simulator.PingJitter = 200;
                _servers.Add(server);
                var serverReceivedMessages = 0;
                byte[] serverReceivedBytes = null;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    serverReceivedBytes = new byte[4096];
                    reader.ReadBytes(serverReceivedBytes, 4096);
                    Console.WriteLine("Server got message");
                    serverReceivedMessages++;
                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                client.Simulator.Enabled = true;
                client.Simulator.PacketLoss = 20;
                client.Simulator.PacketDuplication = 10;
                client.Simulator.BaseLatency = 200;
                client.Simulator.PingJitter = 200;
                _clients.Add(client);
                var clientReceivedMessages = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var testBytes = new byte[4096];
                KeyUtils.GenerateKey(testBytes);
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteBytes(testBytes, 4096);
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");
                for (int i = 0; i < 4096; i++)
                    Assert(testBytes[i] == serverReceivedBytes[i], "Server received message does not match");
                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }

        }

        public static IEnumerator TestNetworkSimulator()
        {
            var numMessages = 100;
            var sw = new Stopwatch();
            var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
            _servers.Add(server);
            server.Simulator.Enabled = true;
            server.Simulator.BaseLatency = 100;
            server.Simulator.PingJitter = 100;
            server.Simulator.PacketLoss = 50;
            server.Simulator.PacketDuplication = 10;
            server.Start();
            var serverReceivedMessages = 0;
            var serverReceivedNumberList = new List<byte>();
            server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
            {
                var num = reader.ReadByte();
                Console.WriteLine("Server got message " + num);
                serverReceivedNumberList.Add(num);
                serverReceivedMessages++;

            });
            // Establish loopback 
            var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
            var token = tokenFactory.GenerateConnectToken(
                new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                30, // Expire timeout - can be a positive number (seconds-based)
                1, // Handshake timeout - can be a positive number (seconds-based)
                0, // Token client id - this matches what our server will report as the nonce
                0, // Token sequence number - used internally to de-dupe stolen connect tokens
                new byte[256] // Scratch buffer - not used by us?
            );
            var client = new GameClient(true, new ConsoleLogger());
            _clients.Add(client);
            client.Simulator.Enabled = true;
            client.Simulator.BaseLatency = 100;
            client.Simulator.PingJitter = 100;
            client.Simulator.PacketLoss = 50;
            client.Simulator.PacketDuplication = 10;
            client.OnConnected += () =>
            {
                Console.WriteLine("Client connected!");
            };
            client.OnConnectionFailed += (status, message) =>
            {
                throw new Exception($"{message} ({status})");
            };
            var clientReceivedMessages = 0;
            var clientReceivedNumberList = new List<byte>();
            client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
            {
                var num = reader.ReadByte();
                Console.WriteLine("Client got message " + num);
                clientReceivedNumberList.Add(num);
                clientReceivedMessages++;
            });
            client.Connect(token);
            while (client.Status == ConnectionStatus.Connecting)
                yield return null;
            Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
            // We can't query the server for status - it doesn't create the remote until it is done processing.
            // But we can wait for that to happen...
            sw.Start();
            while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

            // Now send a bunch of gibberish and see what happens!
            for (int i = 0; i < numMessages; i++)
            {
                var writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteByte((byte)i);
                client.EndMessage(writer, QoSChannel.Unreliable);
            }

            // Wait until server gets our messages.
            sw.Start();
            while (serverReceivedMessages < numMessages && sw.Elapsed.TotalSeconds < 5.0)
                yield return null;
            sw.Reset();
            Assert(serverReceivedMessages != numMessages, "Server dropped no messsages");


            // Now try a server to client message
            for (int i = 0; i < numMessages; i++)
            {
                var writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteByte((byte)i);
                server.EndMessage(server.RemoteClients[0], writer, QoSChannel.Unreliable);
            }

            // Wait until client gets all our messages.
            sw.Start();
            while (clientReceivedMessages < numMessages && sw.Elapsed.TotalSeconds < 5.0)
                yield return null;
            sw.Reset();
            Assert(clientReceivedMessages != numMessages, "Client dropped no messages");
            // Make sure tests clean up after themselves...
            Cleanup();
            yield return null;
        }

        public static IEnumerator TestBasicDataWriter()
        {
            var writer = DataWriter.Get();
            writer.WriteString("Hello!");
            writer.WriteUInt32(100);
            writer.WriteSingle(0.5f);
            writer.WriteBool(true);
            writer.Flush();

            var reader = DataReader.Get(writer.BaseWriter.InternalBuffer);
            Assert(reader.ReadString() == "Hello!", "");
            Assert(reader.ReadUInt32() == 100, "");
            Assert(reader.ReadSingle() == 0.5f, "");
            Assert(reader.ReadBool() == true, "");
            yield return null;
        }

        public static IEnumerator TestBitPacking()
        {
            var writer = DataWriter.Get();
            writer.WriteBits(7u, 4);
            writer.WriteBits(100u, 7);
            writer.Flush();

            var reader = DataReader.Get(writer.BaseWriter.InternalBuffer);
            Assert(reader.ReadBits(4) == 7u, "");
            Assert(reader.ReadBits(7) == 100u, "");
            yield return null;
        }

        public static IEnumerator TestVarInts()
        {
            var writer = DataWriter.Get();
            writer.WriteVarInt16(800);
            writer.WriteVarInt32(20);
            writer.Flush();

            var reader = DataReader.Get(writer.BaseWriter.InternalBuffer);
            Assert(reader.ReadVarInt16() == 800, "");
            Assert(reader.ReadVarInt32() == 20, "");
            yield return null;
        }

        public static IEnumerator TestSingles()
        {
            var writer = DataWriter.Get();
            writer.WriteSingle(0.25f, 1f / 100f);
            writer.WriteSingle(-1.01f, 1f / 100f);
            writer.WriteSingle(100.99f, 1f / 100f);
            writer.Flush();

            var reader = DataReader.Get(writer.BaseWriter.InternalBuffer);
            Assert(MathUtils.ApproximatelyEqual(reader.ReadSingle(1f / 100f), 0.25f, 1f / 100f), "");
            Assert(MathUtils.ApproximatelyEqual(reader.ReadSingle(1f / 100f), -1.01f, 1f / 100f), "");
            Assert(MathUtils.ApproximatelyEqual(reader.ReadSingle(1f / 100f), 100.99f, 1f / 100f), "");
            yield return null;
        }

        public static IEnumerator TestAccumulatingDelta()
        {
            TestDeltaFloat baseVal = default;
            baseVal.TestProp = 0;
            var baseWriter = DataWriter.Get();
            baseVal.Serialize(baseWriter);
            var testProp = 0f;
            for (int i = 0; i <= 100; i++)
            {
                testProp += 0.01f;
                TestDeltaFloat test = default;
                test.TestProp = testProp;
                test.SerializeDelta(baseVal, baseWriter);
                baseVal = test;
            }

            baseWriter.Flush();
            var reader = DataReader.Get(baseWriter.BaseWriter.InternalBuffer);
            TestDeltaFloat decoded = default;
            decoded.Deserialize(reader);
            for (int i = 0; i <= 100; i++)
            {
                TestDeltaFloat decDelta = default;
                decDelta.DeserializeDelta(decoded, reader);
                decoded = decDelta;
                Console.WriteLine("Read: " + decoded.TestProp);
            }
            Assert(MathUtils.ApproximatelyEqual(decoded.TestProp, 1f, 0.01f), "Failed to accumulate delta properly - should be approximately 1.0 (+/- 0.01), was " + decoded.TestProp);
            yield return null;
        }

        public static IEnumerator TestMeasureWriter()
        {
            var writer = DataWriter.Get();
            writer.WriteBits(7, 4);
            writer.WriteBits(100, 7);
            writer.WriteSingle(110.95f, 0.01f);
            writer.WriteSingle(-85.5f, -90f, 90f, 0.01f);
            writer.Flush();
            var measurer = new DataWriteMeasurer();
            measurer.Reset();
            measurer.WriteBits(7, 4);
            measurer.WriteBits(100, 7);
            measurer.WriteSingle(110.95f, 0.01f);
            measurer.WriteSingle(-85.5f, -90f, 90f, 0.01f);
            measurer.Flush();
            Assert(measurer.Position == writer.BaseWriter.BufferLength, "DataWriteMeasurer measured incorrectly. Measured: " + measurer.Position + ", actual: " + writer.BaseWriter.BufferLength);
            yield return null;
        }

        public static IEnumerator TestBasicMessageAPI()
        {
            var secondsWaitTime = 1;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                _servers.Add(server);
                var serverReceivedMessages = 0;
                server.AddMessageListener(100, (sender, reader) =>
                {
                    Console.WriteLine("Server got message!");
                    Assert(reader.ReadString() == "Hello!", "");
                    serverReceivedMessages++;

                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                _clients.Add(client);
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                var clientReceivedMessages = 0;
                client.AddMessageListener(100, (reader) =>
                {
                    Console.WriteLine("Client got message!");
                    Assert(reader.ReadString() == "Hello, back!", "");
                    clientReceivedMessages++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Now send a bunch of gibberish and see what happens!
                var writer = client.BeginMessage(100);
                writer.WriteString("Hello!");
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages > 0, "Server did not receive message");

                // Now try a server to client message
                writer = server.BeginMessage(100);
                writer.WriteString("Hello, back!");
                server.EndMessage( writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages > 0, "Client did not receive response");

                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
            yield return null;
        }
        public static IEnumerator TestBasicMessageTypeHandling()
        {
            var secondsWaitTime = 1;
            // This test is VERY sensitive to timing.
            // Run it a handful times with forced crashes on the first frame... repeat until you get a crash (cause timing sensitivity)
            for (int iter = 0; iter < 100; iter++)
            {
                var sw = new Stopwatch();
                var server = new GameServer(32, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
                server.Start();
                _servers.Add(server);
                var serverReceivedMessages0 = 0;
                var serverReceivedMessages1 = 0;
                server.AddMessageListener(TEST_MESSAGE_TYPE_0, (sender, reader) =>
                {
                    Console.WriteLine("Server got message 0!");
                    Assert(reader.ReadString() == "Hello!", "");
                    serverReceivedMessages0++;
                });
                server.AddMessageListener(TEST_MESSAGE_TYPE_1, (sender, reader) =>
                {
                    Console.WriteLine("Server got message 1!");
                    Assert(reader.ReadString() == "Hello!", "");
                    serverReceivedMessages1++;
                });
                // Establish loopback 
                var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
                var token = tokenFactory.GenerateConnectToken(
                    new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) },
                    30, // Expire timeout - can be a positive number (seconds-based)
                    1, // Handshake timeout - can be a positive number (seconds-based)
                    0, // Token client id - this matches what our server will report as the nonce
                    0, // Token sequence number - used internally to de-dupe stolen connect tokens
                    new byte[256] // Scratch buffer - not used by us?
                );
                var client = new GameClient(true, new ConsoleLogger());
                _clients.Add(client);
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                var clientReceivedMessages0 = 0;
                var clientReceivedMessages1 = 0;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    Console.WriteLine("Client got message 0!");
                    Assert(reader.ReadString() == "Hello, back!", "");
                    clientReceivedMessages0++;
                });
                client.AddMessageListener(TEST_MESSAGE_TYPE_1, (reader) =>
                {
                    Console.WriteLine("Client got message 1!");
                    Assert(reader.ReadString() == "Hello, back!", "");
                    clientReceivedMessages1++;
                });
                client.Connect(token);
                while (client.Status == ConnectionStatus.Connecting){}
                Assert(client.Status == ConnectionStatus.Connected, "Client is not connected to server");
                // We can't query the server for status - it doesn't create the remote until it is done processing.
                // But we can wait for that to happen...
                sw.Start();
                while (server.RemoteClients.Count == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime)
                    yield return null;
                sw.Reset();
                Assert(server.RemoteClients.Count == 1, "Server client collection incorrect");

                // Still send a message, but this time to server to client
                var writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteString("Hello, back!");
                server.EndMessage(writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages0 == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime * 2)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages0 > 0, "Client did not receive message 0");
                Assert(clientReceivedMessages1 == 0, "Client wrong event handler was triggered for message 0");

                // Start over at 0, but for message 1 this time!
                clientReceivedMessages0 = 0;
                clientReceivedMessages1 = 0;
                writer = server.BeginMessage(TEST_MESSAGE_TYPE_1);
                writer.WriteString("Hello, back!");
                server.EndMessage(writer, QoSChannel.Reliable);

                // Wait until client gets server's message.
                sw.Start();
                while (clientReceivedMessages1 == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime*2)
                    yield return null;
                sw.Reset();
                Assert(clientReceivedMessages1 > 0, "Client did not receive message 1");
                Assert(clientReceivedMessages0 == 0, "Client wrong event handler was triggered for message 1");
                
                
                // Notice that we're fully starting over here, for messages clientSide...
                writer = client.BeginMessage(TEST_MESSAGE_TYPE_0);
                writer.WriteString("Hello!");
                client.EndMessage(writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages0 == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime * 2)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages0 > 0, "Server did not receive message 0");
                Assert(serverReceivedMessages1 == 0, "Server wrong event handler was triggered for message 0");
                // And then again, by starting over at 0 message ID!
                serverReceivedMessages0 = 0;
                serverReceivedMessages1 = 0;
                writer = client.BeginMessage(TEST_MESSAGE_TYPE_1);
                writer.WriteString("Hello!");
                client.EndMessage( writer, QoSChannel.Reliable);

                // Wait until server gets our message.
                sw.Start();
                while (serverReceivedMessages1 == 0 && sw.Elapsed.TotalSeconds < secondsWaitTime * 2)
                    yield return null;
                sw.Reset();
                Assert(serverReceivedMessages1 > 0, "Server did not receive message 1");
                Assert(serverReceivedMessages0 == 0, "Server wrong event handler was triggered for message 1");

                // Make sure tests clean up after themselves...
                Cleanup();
                yield return null;
            }
            yield return null;
        }
        public static IEnumerator TestServerMessageTargets()
        {
            var clients = new GameClient[4];
            var clientMessageReceivedCounts = new int[clients.Length];
            var server = new GameServer(clients.Length, "127.0.0.1", 0, TEST_PROTOCOL_ID, _testPrivateKey);
            server.Start();
            _servers.Add(server);
            // Validate that connection to servers works 
            var endpoints = new[] { new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), server.Port) };
            var tokenFactory = new NetcodeIO.NET.TokenFactory(TEST_PROTOCOL_ID, _testPrivateKey);
            ulong nextTokenSequence = 0;
            ulong nextClientID = 0;
            for (int i = 0; i < clients.Length; i++)
            {
                // Establish loopback 
                var client = new GameClient(true, new ConsoleLogger());
                client.OnConnected += () =>
                {
                    Console.WriteLine("Client connected!");
                };
                client.OnConnectionFailed += (status, message) =>
                {
                    throw new Exception($"{message} ({status})");
                };
                _clients.Add(client);
                // ClientID is used to create UserData session token - used by netcode.
                // we could theoretically use that to prevent hijacking or otherwise, or even 
                // generate UserData to uniquely identify a client... but for now, unique clientIDs.
                var clientIndex = i;
                client.AddMessageListener(TEST_MESSAGE_TYPE_0, (reader) =>
                {
                    clientMessageReceivedCounts[clientIndex]++;
                });
                clients[i] = client;
                var token = tokenFactory.GenerateConnectToken(
                    endpoints,
                    30, // Expire timeout - can be a positive number (seconds-based)
                    5, // Handshake timeout - can be a positive number (seconds-based)
                    nextTokenSequence++, // Token sequence number - used internally to de-dupe stolen connect tokens
                    nextClientID++, // Token client id - this matches what our server will report as the nonce
                    new byte[256] // Scratch buffer - not used by us?
                );
                client.Connect(token);
                var connectTimer = Stopwatch.StartNew();
                while (client.Status == ConnectionStatus.Connecting)
                    yield return null;
                connectTimer.Stop();
                Console.WriteLine("Client connection took: " + connectTimer.ElapsedMilliseconds + "ms");
            }
            Assert(clients.All(x => x.Status == ConnectionStatus.Connected), "Some clients failed to connect");

            var sw = Stopwatch.StartNew();
            while (server.RemoteClients.Count < clients.Length && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(server.RemoteClients.Count == clients.Length, "Server client collection incorrect");

            // Now send a bunch of gibberish and see what happens!
            var writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
            // Broadcast
            server.EndMessage(writer, QoSChannel.Reliable);

            // Wait until server gets our message.
            sw.Start();
            while (clientMessageReceivedCounts.Any(x => x == 0) && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(clientMessageReceivedCounts.All(x => x > 0), "Some clients did not receive a broadcast");

            // Clear
            Array.Clear(clientMessageReceivedCounts, 0, clientMessageReceivedCounts.Length);
            // Now send to a single client
            writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
            server.EndMessage(server.RemoteClients[0], writer, QoSChannel.Reliable);

            // Wait until server gets our message.
            sw.Start();
            while (clientMessageReceivedCounts[0] == 0 && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(clientMessageReceivedCounts[0] > 0, "Target client did not receive a message");
            Assert(clientMessageReceivedCounts[1] == 0 && clientMessageReceivedCounts[2] == 0 && clientMessageReceivedCounts[3] == 0, "Single-target message was sent to one or more other clients!");

            // Now send to several clients
            Array.Clear(clientMessageReceivedCounts, 0, clientMessageReceivedCounts.Length);

            var targets = new List<IServerClient>();
            targets.Add(server.RemoteClients[0]);
            targets.Add(server.RemoteClients[3]);
            writer = server.BeginMessage(TEST_MESSAGE_TYPE_0);
            server.EndMessage(targets, writer, QoSChannel.Reliable);

            // Wait until server gets our message.
            sw.Start();
            while ((clientMessageReceivedCounts[0] == 0 || clientMessageReceivedCounts[3] == 0) && sw.Elapsed.TotalSeconds < 1.0)
                yield return null;
            sw.Reset();
            Assert(clientMessageReceivedCounts[0] > 0 && clientMessageReceivedCounts[3] > 0, "Target clients did not receive a message");
            Assert(clientMessageReceivedCounts[1] == 0 && clientMessageReceivedCounts[2] == 0, "Multi-target message was sent to wrong clients!");

            // Make sure tests clean up after themselves...
            Cleanup();
            yield return null;
        }



        public static IEnumerator TestSnapshotBufferQueries()
        {
            var sb = new SnapshotBuffer(256);
            SequenceNumber seq = 100;
            var snapshots = new List<WorldSnapshot>();
            // 0th element test (index)
            snapshots.Add(WorldSnapshot.Get(seq));
            seq.Increment();
            sb.AddSnapshot(snapshots[0]);
            Assert(sb.FindRelative(0) == snapshots[0], "");
            Assert(sb.FindBySequence(100) == snapshots[0], "");

            // There are on-snapshot optimizations in place for up to the first 32 snapshots,
            // For now, we'll test most of this without assuming the optimization is in place, to ensure both code is correct.
            for (int i = 0; i < 10; i++)
            {
                var newSnap = Neon.Core.Snapshot.WorldSnapshot.Get(seq);
                seq.Increment();
                snapshots.Add(newSnap);
                sb.AddSnapshot(newSnap);
                
                Assert(sb.FindRelative(0) == newSnap, ""); // Verify relative indices are still correct
            }
            for (int i = 0; i < snapshots.Count; i++)
            {
                var targetSeq = snapshots[i].Sequence;
                Assert(sb.FindBySequence(targetSeq) == snapshots[i], ""); // Verify query by sequence is still correct
            }
            Assert(sb.SnapshotCount == 11, ""); // Verify count seems correct
            Assert(sb.FindRelative(10) == snapshots[0], ""); // Verify one before last item in the buffer


            // Now we're going to wrap...
            for (int i = 0; i < 256; i++)
            {
                var newSnap = Neon.Core.Snapshot.WorldSnapshot.Get(seq);
                seq.Increment();
                snapshots.Add(newSnap);
                sb.AddSnapshot(newSnap);
                Assert(sb.FindRelative(0) == newSnap, ""); // Verify relative indices are still correct
            }

            yield return null;
        }

        public static IEnumerator TestPriorityQueue()
        {
            var numElements = 100;
            var elementSelected = new bool[numElements];
            var elementPriorities = new int[elementSelected.Length];
            for (int i = 0; i < elementSelected.Length; i++)
            {
                elementSelected[i] = false;
                elementPriorities[i] = 0;
            }
            elementPriorities[99] = 1;
            var queue = new BubblingPriorityQueue<int>();
            // Queue it up!
            for (int i = 0; i < elementSelected.Length; i++)
                queue.Enqueue(i, elementPriorities[i], true);

            // Simulate a dequeue process over about 6 ticks... (also, demonstrates that dequeue consumption limits work to ensure ticks don't take too long!
            var numDequeued = 0;
            for (int tick = 0; tick < 6; tick++)
            {
                // Find some items
                while (numDequeued++ < 20 && queue.Dequeue(out int elementIdx))
                {
                    elementSelected[elementIdx] = true;
                    queue.Enqueue(elementIdx, elementPriorities[elementIdx], false);
                }
                queue.UpdateQueue();
                numDequeued = 0;
            }
            for (int i = 0; i < elementSelected.Length; i++)
            {
                Assert(elementSelected[i], "One or more elements did not get dequeued");
            }
            yield return null;
        }

        private static void Assert(bool condition, string message = "")
        {
            if (!condition)
            {
                throw new Exception(message);
            }
        }

        private static void Cleanup()
        {
            for (int i = 0; i < _servers.Count; i++)
                _servers[i].Stop();
            for (int i = 0; i < _clients.Count; i++)
                _clients[i].Disconnect();
            _servers.Clear();
            _clients.Clear();
        }

        private struct TestDeltaFloat
        {
            private int _TestProp;
            public float TestProp
            {
                get
                {
                    return MathUtils.DecodeFloat(_TestProp, 1f / 10f);
                }
                set
                {
                    _TestProp = MathUtils.EncodeFloat(value, 1f / 10f);
                }
            }

            public void Serialize(DataWriter writer)
            {
                writer.WriteVarInt32(_TestProp);
            }

            public void Deserialize(DataReader reader)
            {
                _TestProp = reader.ReadVarInt32();
            }
            public void SerializeDelta(TestDeltaFloat baseVal, DataWriter writer)
            {
                writer.WriteInt32Delta(baseVal._TestProp, _TestProp, true);
            }

            public void DeserializeDelta(TestDeltaFloat baseVal, DataReader reader)
            {
                _TestProp = reader.ReadInt32Delta(baseVal._TestProp, true);
            }
        }
    }
}

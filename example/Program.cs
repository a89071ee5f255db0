/*
 * Runs a server and a client in one process over loopback. The server approves every client and
 * puts each one into a single BallRoom. The client sends a greeting when it connects, and the
 * server's listener answers it. Client callbacks set two flags, and the main thread polls those
 * flags and the client's RTT until all three show success or ten seconds pass. It then
 * disconnects, stops the server and returns 0 on success or 1 otherwise.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using NetcodeIO.NET;
using NetcodeIO.NET.Utils;
using Neon.Core;
using Neon.Core.Client;
using Neon.Core.Messages;
using Neon.Core.Server;
using Neon.Debug;

namespace Neon.Example
{
    /// <summary>
    /// Starts a server with one room on 127.0.0.1, connects a client to it, exchanges a message each
    /// way, shows the ball the client receives by snapshot and the client's round trip time.
    /// Usage: dotnet run --project example [port] (0 or none = any free port)
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The same id goes to the server and to the token factory, which writes it into each token
        /// it makes.
        /// </summary>
        const ulong ProtocolID = 0x4E656F6E;
        /// <summary>
        /// One message type serves both the greeting and the reply, so the server and client
        /// listeners are registered under the same number.
        /// </summary>
        const ushort GreetingMessage = (ushort)BuiltinMessageTypes.CustomMessageTypeBegin;

        public static int Main(string[] args)
        {
            // A non-numeric argument makes int.Parse throw before anything starts.
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            // One random key is given to both the server and the token factory below, so the
            // tokens made there are signed with the key the server holds.
            byte[] privateKey = new byte[32];
            KeyUtils.GenerateKey(privateKey);

            var server = new GameServer(8, "127.0.0.1", port, ProtocolID, privateKey);
            server.EntityTable.RegisterEntityTemplate(new Ball());
            server.OnApproveClient += approval => approval.Approve();
            BallRoom room = server.AddRoom<BallRoom>(30);
            // Each connected client is added to the one room the program creates.
            server.OnClientConnected += remote => room.AddClient(remote);
            server.AddMessageListener(GreetingMessage, (sender, reader) =>
            {
                Console.WriteLine("Server received: " + reader.ReadString());
                var reply = server.BeginMessage(GreetingMessage);
                reply.WriteString("Hello, client!");
                // The reply goes back only to the client that sent the greeting, on the reliable
                // channel.
                server.EndMessage(sender, reply, QoSChannel.Reliable);
            });
            server.Start();
            room.Start();
            Console.WriteLine("Server listening on 127.0.0.1:" + server.Port);

            var client = new GameClient(true, new ConsoleLogger());
            // The client registers the same Ball template as the server.
            client.EntityTable.RegisterEntityTemplate(new Ball());
            bool greeted = false, spawned = false;
            client.OnConnected += () =>
            {
                Console.WriteLine("Client connected");
                var writer = client.BeginMessage(GreetingMessage);
                writer.WriteString("Hello, server!");
                client.EndMessage(writer, QoSChannel.Reliable);
            };
            client.OnConnectionFailed += (status, message) => Console.WriteLine("Connection failed: " + message + " (" + status + ")");
            client.AddMessageListener(GreetingMessage, reader =>
            {
                Console.WriteLine("Client received: " + reader.ReadString());
                greeted = true;
            });
            client.OnPostEntitySpawned += entity =>
            {
                Console.WriteLine("Client received entity " + entity.NetworkID + " (" + entity.GetType().Name + ") at X = " + ((Ball)entity).X);
                spawned = true;
            };

            // In the shown TokenFactory these arguments are the server's loopback address, 30
            // seconds to expiry, a 5 second timeout, client id 1, sequence 0 and 256 zero bytes of
            // user data.
            var token = new TokenFactory(ProtocolID, privateKey).GenerateConnectToken(
                new[] { new IPEndPoint(IPAddress.Loopback, server.Port) }, 30, 5, 1, 0, new byte[256]);
            client.Connect(token);

            var timer = Stopwatch.StartNew();
            // Polls every 10 ms until the reply, the spawned ball and a positive RTT have all been
            // seen, or until 10 seconds have passed.
            while (!(greeted && spawned && client.RTT > 0) && timer.Elapsed.TotalSeconds < 10)
                Thread.Sleep(10);

            // The conditions are checked again because the loop also ends when the 10 seconds run
            // out.
            bool ok = greeted && spawned && client.RTT > 0;
            if (ok)
                Console.WriteLine("Client RTT: " + client.RTT.ToString("F2") + " ms");
            client.Disconnect();
            server.Stop();
            Console.WriteLine(ok ? "Done" : "The exchange did not complete");
            return ok ? 0 : 1;
        }
    }
}

/*
 * Tests the networking class over loopback: each network test takes a port from FreePort, opens a
 * server and a client, and checks replies, peer lists and counters. Echo sends back what it
 * receives and records connects, disconnects and senders in Told, and the tests assert the order
 * of those entries. The settings test needs no network.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BririLix
{
    public class GXNetTests
    {
        // A server that sends back what it receives and records what it is told.
        class Echo : GXNet
        {
            /// <summary>
            /// Refuse makes AcceptAllClients false so that OnAcceptClient decides, and it takes
            /// only IDs above 1; with IDs counting from 1, the first client is refused and the
            /// second is taken.
            /// </summary>
            public bool Refuse, Packet;
            public readonly ConcurrentQueue<string> Told = new ConcurrentQueue<string>();
            public override bool AcceptAllClients => !Refuse;
            public override bool OnAcceptClient(int ID, string Address, int Port) => ID > 1;
            public override void OnClientConnected(int ID, string Address, int Port) => Told.Enqueue("+" + ID);
            public override void OnClientDisconnected(int ID, string Address, int Port) => Told.Enqueue("-" + ID);

            public override void Received(ref object Data, bool bPacket, string SenderInfo)
            {
                // The base call keeps the base handling of the received bytes, which TcpRoundTrip
                // checks through server.BytesReceived, before the echo goes back to SenderInfo.
                base.Received(ref Data, bPacket, SenderInfo);
                Packet = bPacket;
                Told.Enqueue(SenderInfo);
                Send(Data, GX_VARTYPE.GX_VT_NONE, SenderInfo);
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is released at once so that
        /// the server under test can bind the same number.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TcpRoundTrip()
        {
            int port = FreePort();
            var server = new Echo { ServerPort = port };
            var client = new GXNet { HostName = "localhost", HostPort = port };
            server.StartServer();
            client.Connect();
            // With "\n" as terminator, SendSync returns only up to the first newline, "a\n", and
            // WaitMoreReplyData below gets the rest.
            Assert.True(client.SendSync("a\nb\n", GX_VARTYPE.GX_VT_NONE, "", "\n", 0, 5000, false, GX_VARTYPE.GX_VT_STR, out object reply));
            Assert.Equal("a\n", reply);
            object more = null;
            // No terminator and a byte count of 2 take exactly "b\n", returned as bytes because
            // the type is GX_VT_NONE.
            Assert.True(client.WaitMoreReplyData(null, 2, 5000, false, GX_VARTYPE.GX_VT_NONE, ref more));
            Assert.Equal(Encoding.UTF8.GetBytes("b\n"), more);
            Assert.False(server.Packet);
            // Told begins with "+1" from the connect, so index 1 is the sender info, the address
            // and port of the one active client.
            Assert.Equal(new object[] { server.Told.ToArray()[1] }, server.GetActiveClients());
            // "a\nb\n" is 4 bytes: the client sent 4, the server received 4 and the echo brought
            // the client 4.
            Assert.Equal((4ul, 4ul, 4ul), (client.BytesSent, client.BytesReceived, server.BytesReceived));
            client.ResetByteCounters();
            Assert.Equal((0ul, 0ul), (client.BytesSent, client.BytesReceived));
            client.Close();
            Assert.False(client.IsOpen);
            Assert.True(SpinWait.SpinUntil(() => server.Told.Contains("-1"), 5000));
            server.Close();
        }

        [Fact]
        public void RefusedAndDisconnectedClients()
        {
            int port = FreePort();
            var server = new Echo { Refuse = true, ServerPort = port };
            server.StartServer();
            var refused = new GXNet { HostName = "localhost", HostPort = port };
            refused.Connect();
            Assert.True(SpinWait.SpinUntil(() => !refused.IsOpen, 5000));
            var taken = new GXNet { HostName = "localhost", HostPort = port };
            taken.Connect();
            Assert.True(SpinWait.SpinUntil(() => server.Told.Contains("+2"), 5000));
            server.DisconnectClient(2, "", 0);
            Assert.True(SpinWait.SpinUntil(() => !taken.IsOpen, 5000));
            // Refused client 1 never appears in Told, and the disconnect of client 2 follows its
            // connect.
            Assert.Equal(new[] { "+2", "-2" }, server.Told);
            server.Close();
        }

        [Fact]
        public void NoListenerAndNoReply()
        {
            int port = FreePort();
            var client = new GXNet { HostName = "localhost", HostPort = port };
            Assert.ThrowsAny<SocketException>(() => client.Connect());
            var server = new GXNet { ServerPort = port };
            server.StartServer();
            client.Connect();
            // A plain server does not echo, so no "\n" reply arrives within 200 ms and SendSync
            // returns false.
            Assert.False(client.SendSync("ping\n", GX_VARTYPE.GX_VT_NONE, "", "\n", 0, 200, false, GX_VARTYPE.GX_VT_STR, out _));
            // Setting SendSyncComplete after 100 ms is expected to end the 30-second wait below
            // early, which the 10-second check confirms.
            new Thread(() => { Thread.Sleep(100); client.SendSyncComplete = true; }).Start();
            object reply = null;
            var watch = Stopwatch.StartNew();
            Assert.True(client.WaitMoreReplyData("\n", 0, 30000, false, GX_VARTYPE.GX_VT_STR, ref reply));
            Assert.True(watch.ElapsedMilliseconds < 10000);
            client.Close();
            server.Close();
        }

        [Fact]
        public void UdpRoundTrip()
        {
            int port = FreePort();
            var server = new Echo { Protocol = GX_NW_TYPE.GX_NW_UDP, Server = true, ServerPort = port };
            var client = new GXNet { Protocol = GX_NW_TYPE.GX_NW_UDP, HostName = "localhost", HostPort = port };
            server.OpenMedia();
            client.OpenMedia();
            Assert.True(client.SendSync("ping\n", GX_VARTYPE.GX_VT_NONE, "", "\n", 0, 5000, false, GX_VARTYPE.GX_VT_STR, out object reply));
            Assert.Equal("ping\n", reply);
            Assert.True(server.Packet);
            // The UDP client is taken on its first datagram, so here too "+1" comes before the
            // sender info at index 1.
            Assert.Equal(new object[] { server.Told.ToArray()[1] }, server.GetActiveClients());
            client.Close();
            server.Close();
        }

        [Fact]
        public void Settings()
        {
            var client = new GXNet { Protocol = GX_NW_TYPE.GX_NW_UDP, HostPort = 4059 };
            Assert.Equal("The host name is missing.", client.Validate());
            client.HostName = "localhost";
            client.Server = true;
            client.ServerPort = 4060;
            var other = new GXNet();
            Assert.False(other.Equals(client));
            other.SetSettings(client.GetSettings());
            Assert.True(other.Equals(client));
            var copy = new GXNet();
            client.Copy(copy);
            Assert.True(copy.Equals(client));
            // false selects the per-user application data folder, which is why the cleanup deletes
            // the file from ApplicationData.
            client.SaveSettings("BririLix.Tests", false);
            var loaded = new GXNet();
            loaded.LoadSettings("BririLix.Tests", false);
            Assert.True(loaded.Equals(client));
            Assert.Equal("localhost", loaded.HostName);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BririLix.Tests.xml"));
        }
    }
}

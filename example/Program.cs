/*
 * Starts an echo server on the port given first, connects a client to it, and sends each further
 * argument as a line, printing the reply or a notice when the reply is null.
 */
using System;

namespace BririLix
{
    // A server that sends what it receives back to its sender.
    class EchoServer : GXNet
    {
        public override void Received(ref object Data, bool bPacket, string SenderInfo)
        {
            Send(Data, GX_VARTYPE.GX_VT_NONE, SenderInfo);
        }
    }

    static class Program
    {
        // Usage: dotnet run --project example -- PORT LINE...
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            var server = new EchoServer { ServerPort = port };
            server.StartServer();
            var client = new GXNet { HostName = "localhost", HostPort = port };
            client.Connect();
            foreach (var line in args[1..])
            {
                // The reply ends at "\n", comes back as a string and is waited for at most 5000
                // ms.
                client.SendSync(line + "\n", GX_VARTYPE.GX_VT_NONE, "", "\n", 0, 5000, false, GX_VARTYPE.GX_VT_STR, out object reply);
                Console.Write(reply ?? "no reply to " + line + "\n");
            }
            client.Close();
            server.Close();
        }
    }
}

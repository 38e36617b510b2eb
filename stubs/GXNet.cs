// Stand-in for the GXNet COM component, a Windows ActiveX that is not available here:
// it does the component's work on System.Net.Sockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BririLix
{
    public class GXNet : IGXNet2, IGXMedia2, IGXNetThread
    {
        sealed record Peer(int ID, IPEndPoint EndPoint, Socket Socket)
        {
            public string Info => EndPoint.Address + ":" + EndPoint.Port;
        }

        readonly object sync = new object();
        readonly List<byte> reply = new List<byte>();
        readonly Dictionary<int, Peer> clients = new Dictionary<int, Peer>();
        Socket socket;
        int nextId;
        bool isOpen, complete;
        ulong sent, received;

        public string HostName { get; set; }
        public int HostPort { get; set; }
        public int ServerPort { get; set; }
        public bool Server { get; set; }
        public GX_NW_TYPE Protocol { get; set; }
        public bool IsOpen => isOpen;
        public ulong BytesSent => sent;
        public ulong BytesReceived => received;
        public int ReplyDataSize { get { lock (sync) return reply.Count; } }

        public bool SendSyncComplete
        {
            get => complete;
            set { lock (sync) { complete = value; Monitor.PulseAll(sync); } }
        }

        public void Connect()
        {
            var s = NewSocket();
            s.Connect(HostName, HostPort);
            var host = new Peer(0, Plain(s.RemoteEndPoint), s);
            Open(s, () => Read(s, host));
        }

        public void StartServer()
        {
            var s = NewSocket();
            s.Bind(new IPEndPoint(IPAddress.IPv6Any, ServerPort));
            nextId = 0;
            if (s.SocketType == SocketType.Dgram)
            {
                Open(s, () => Read(s, null));
                return;
            }
            s.Listen();
            Open(s, () => Accept(s));
        }

        public virtual void Close()
        {
            Socket s;
            Peer[] peers;
            lock (sync)
            {
                s = socket;
                socket = null;
                peers = clients.Values.ToArray();
            }
            if (s == null)
            {
                return;
            }
            End(s);
            foreach (var p in peers)
            {
                Drop(p);
            }
            bool ok = true;
            ((IGXNetThread)this).OnMediaStateChange(GX_MEDIA_STATE_CHANGE.GX_MEDIA_STATE_CLOSED, ref ok);
        }

        public object GetActiveClients()
        {
            lock (sync) return clients.Values.Select(p => (object)p.Info).ToArray();
        }

        public void DisconnectClient(int ID, string Address, int Port)
        {
            Peer p;
            lock (sync) clients.TryGetValue(ID, out p);
            if (p != null)
            {
                Drop(p);
            }
        }

        public void Send(object Data, GX_VARTYPE DataType, string Receiver)
        {
            var bytes = Data as byte[] ?? Encoding.UTF8.GetBytes((string)Data);
            Peer[] peers;
            lock (sync) peers = socket.Connected ? new[] { new Peer(0, null, socket) } : clients.Values.Where(p => string.IsNullOrEmpty(Receiver) || p.Info == Receiver).ToArray();
            foreach (var p in peers)
            {
                if (p.Socket != null)
                {
                    p.Socket.Send(bytes);
                }
                else
                {
                    socket.SendTo(bytes, p.EndPoint);
                }
                lock (sync) sent += (ulong)bytes.Length;
            }
        }

        public bool SendSync(object SendData, GX_VARTYPE DataType, object Receiver, object ReplyTerminator, int ReplyByteCnt, int WaitTime, bool CopyAllData, GX_VARTYPE ReplyDataType, out object ReplyData)
        {
            lock (sync)
            {
                reply.Clear();
                complete = false;
            }
            Send(SendData, DataType, Receiver as string);
            ReplyData = null;
            return Wait(ReplyTerminator, ReplyByteCnt, WaitTime, CopyAllData, ReplyDataType, ref ReplyData);
        }

        public bool WaitMoreReplyData(object ReplyTerminator, int ReplyByteCnt, int WaitTime, bool CopyAllData, GX_VARTYPE ReplyDataType, ref object Data)
        {
            SendSyncComplete = false;
            return Wait(ReplyTerminator, ReplyByteCnt, WaitTime, CopyAllData, ReplyDataType, ref Data);
        }

        bool Wait(object ReplyTerminator, int ReplyByteCnt, int WaitTime, bool CopyAllData, GX_VARTYPE ReplyDataType, ref object Data)
        {
            var terminator = ReplyTerminator as byte[] ?? (ReplyTerminator is string t && t.Length != 0 ? Encoding.UTF8.GetBytes(t) : null);
            var end = DateTime.UtcNow.AddMilliseconds(WaitTime);
            lock (sync)
            {
                int n;
                while ((n = Found(terminator, ReplyByteCnt)) < 0 && !complete)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(sync, left);
                }
                if (n < 0 || CopyAllData)
                {
                    n = reply.Count;
                }
                Data = As(reply.GetRange(0, n).ToArray(), ReplyDataType);
                reply.RemoveRange(0, n);
                complete = true;
                return true;
            }
        }

        // How many bytes of the reply buffer make the reply, or -1 while they are not in.
        int Found(byte[] terminator, int count)
        {
            int i = terminator == null ? -1 : CollectionsMarshal.AsSpan(reply).IndexOf(terminator);
            return i >= 0 ? i + terminator.Length : count > 0 && reply.Count >= count ? count : -1;
        }

        public object GetReplyData(GX_VARTYPE ReplyDataType)
        {
            lock (sync) return As(reply.ToArray(), ReplyDataType);
        }

        public void ResetByteCounters()
        {
            lock (sync) sent = received = 0;
        }

        public virtual void Received(ref object Data, bool bPacket, string SenderInfo)
        {
            var bytes = (byte[])Data;
            lock (sync)
            {
                reply.AddRange(bytes);
                received += (ulong)bytes.Length;
                Monitor.PulseAll(sync);
            }
        }

        public virtual void OnError(string ErrorInfo)
        {
            Console.Error.WriteLine(ErrorInfo);
        }

        public virtual void OnClientConnected(int ID, string Address, int Port)
        {
        }

        public virtual void OnClientDisconnected(int ID, string Address, int Port)
        {
        }

        public virtual bool OnAcceptClient(int ID, string Address, int Port)
        {
            return true;
        }

        public virtual void OnMediaStateChange(GX_MEDIA_STATE_CHANGE State, ref bool bSucceeded)
        {
            isOpen = State == GX_MEDIA_STATE_CHANGE.GX_MEDIA_STATE_OPEN;
            bSucceeded = true;
        }

        public virtual bool AcceptAllClients => true;

        Socket NewSocket() => Protocol == GX_NW_TYPE.GX_NW_UDP ? new Socket(SocketType.Dgram, ProtocolType.Udp) : new Socket(SocketType.Stream, ProtocolType.Tcp);

        static IPEndPoint Plain(EndPoint from)
        {
            var ep = (IPEndPoint)from;
            return ep.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ep.Address.MapToIPv4(), ep.Port) : ep;
        }

        static object As(byte[] bytes, GX_VARTYPE type) => type == GX_VARTYPE.GX_VT_STR ? Encoding.UTF8.GetString(bytes) : bytes;

        void Open(Socket s, ThreadStart read)
        {
            lock (sync) socket = s;
            bool ok = false;
            ((IGXNetThread)this).OnMediaStateChange(GX_MEDIA_STATE_CHANGE.GX_MEDIA_STATE_OPEN, ref ok);
            if (!ok)
            {
                Close();
                return;
            }
            new Thread(read) { IsBackground = true }.Start();
        }

        void Accept(Socket s)
        {
            try
            {
                while (true)
                {
                    var c = s.Accept();
                    var p = Join(Plain(c.RemoteEndPoint), c);
                    if (p != null)
                    {
                        new Thread(() => Read(c, p)) { IsBackground = true }.Start();
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        // A new client, with the next ID, when it is taken; null when it is refused.
        Peer Join(IPEndPoint ep, Socket s)
        {
            IGXNetThread thread = this;
            var p = new Peer(Interlocked.Increment(ref nextId), ep, s);
            if (!thread.AcceptAllClients && !thread.OnAcceptClient(p.ID, ep.Address.ToString(), ep.Port))
            {
                s?.Close();
                return null;
            }
            lock (sync) clients[p.ID] = p;
            thread.OnClientConnected(p.ID, ep.Address.ToString(), ep.Port);
            return p;
        }

        // The UDP client that sent from there, taken as a new client the first time; null when it is refused.
        Peer Find(EndPoint from)
        {
            var ep = Plain(from);
            lock (sync)
            {
                var p = clients.Values.FirstOrDefault(c => c.EndPoint.Equals(ep));
                if (p != null)
                {
                    return p;
                }
            }
            return Join(ep, null);
        }

        void Drop(Peer p)
        {
            lock (sync)
            {
                if (!clients.Remove(p.ID))
                {
                    return;
                }
            }
            if (p.Socket != null)
            {
                End(p.Socket);
            }
            ((IGXNetThread)this).OnClientDisconnected(p.ID, p.EndPoint.Address.ToString(), p.EndPoint.Port);
        }

        // Closes a socket so that its reader and its TCP peer see the connection end, not fail.
        static void End(Socket s)
        {
            if (s.Connected && s.SocketType == SocketType.Stream)
            {
                s.Shutdown(SocketShutdown.Both);
            }
            s.Close();
        }

        // Reads the connection to the host (peer ID 0), a TCP client (peer ID above 0) or a UDP server's datagrams (peer null), until it ends.
        void Read(Socket s, Peer peer)
        {
            IGXNetThread thread = this;
            var buffer = new byte[ushort.MaxValue];
            bool packet = s.SocketType == SocketType.Dgram;
            try
            {
                while (true)
                {
                    EndPoint from = s.LocalEndPoint;
                    int n = peer == null ? s.ReceiveFrom(buffer, ref from) : s.Receive(buffer);
                    if (n == 0 && !packet)
                    {
                        break;
                    }
                    object data = buffer[..n];
                    if ((peer ?? Find(from)) is Peer p)
                    {
                        thread.Received(ref data, packet, p.Info);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                bool failed;
                lock (sync) failed = peer?.ID > 0 ? clients.ContainsKey(peer.ID) : socket == s;
                if (failed)
                {
                    thread.OnError(e.Message);
                }
            }
            if (peer?.ID > 0)
            {
                Drop(peer);
            }
            else if (socket == s)
            {
                thread.Close();
            }
        }

        public void OpenMedia()
        {
            if (Server)
            {
                StartServer();
            }
            else
            {
                Connect();
            }
        }

        public void Send(ref object Data, string Receiver) => Send(Data, GX_VARTYPE.GX_VT_NONE, Receiver);
        public string Name => Server ? ServerPort.ToString() : HostName + ":" + HostPort;
        public string MediaTypeAsString => "Net";

        public string GetSettings()
        {
            return new XElement("GXNet", new XElement("Protocol", Protocol), new XElement("Server", Server), new XElement("HostName", HostName), new XElement("HostPort", HostPort), new XElement("ServerPort", ServerPort)).ToString();
        }

        public void SetSettings(string XMLData)
        {
            var settings = XElement.Parse(XMLData);
            Protocol = Enum.Parse<GX_NW_TYPE>(settings.Element("Protocol").Value);
            Server = (bool)settings.Element("Server");
            HostName = (string)settings.Element("HostName");
            HostPort = (int)settings.Element("HostPort");
            ServerPort = (int)settings.Element("ServerPort");
        }

        // The component keeps its settings in the Windows registry, which is not here: the stand-in keeps them in a file named after the path.
        static string SettingsFile(string path, bool localMachine)
        {
            var file = Path.Combine(Environment.GetFolderPath(localMachine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData), path + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        public void SaveSettings(string bstrRegPath, bool bLocalMachine) => File.WriteAllText(SettingsFile(bstrRegPath, bLocalMachine), GetSettings());
        public void LoadSettings(string RegPath, bool LocalMachine) => SetSettings(File.ReadAllText(SettingsFile(RegPath, LocalMachine)));
        public void Copy(object Target) => ((IGXMedia2)Target).SetSettings(GetSettings());
        public override bool Equals(object Value) => Value is IGXMedia2 media && media.GetSettings() == GetSettings();
        public override int GetHashCode() => GetSettings().GetHashCode();
        public void GetHashCode(out int pVal) => pVal = GetHashCode();

        public object Validate()
        {
            return Server ? (ServerPort == 0 ? "The server port is missing." : null)
                : string.IsNullOrEmpty(HostName) ? "The host name is missing."
                : HostPort == 0 ? "The host port is missing." : null;
        }

        public int LocaleIdentifier { get; set; } = 1033;
        public object GetAvailableLocaleIdentifiers() => new[] { 1033 };

        // The component's windows are Windows windows, which cannot be shown here.
        public void AboutBox() => Console.WriteLine("GXNet stand-in: the GXNet COM component's work on System.Net.Sockets.");
        public bool Properties(int ParentWindow) => false;
        public int GetInfoWindow(int Parent, int Interval) => 0;
        public int VisibleControls { get; set; }
    }
}

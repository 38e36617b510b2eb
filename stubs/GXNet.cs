// Stand-in for the GXNet COM component, a Windows ActiveX that is not available here:
// it does the component's work on System.Net.Sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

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
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            s.Connect(HostName, HostPort);
            Open(s, () => Read(s, null));
        }

        public void StartServer()
        {
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            s.Bind(new IPEndPoint(IPAddress.IPv6Any, ServerPort));
            s.Listen();
            nextId = 0;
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
                p.Socket.Send(bytes);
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
                    var p = Join((IPEndPoint)c.RemoteEndPoint, c);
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
        Peer Join(IPEndPoint from, Socket s)
        {
            IGXNetThread thread = this;
            var ep = from.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(from.Address.MapToIPv4(), from.Port) : from;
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

        // Closes a socket so that its reader and its peer see the connection end, not fail.
        static void End(Socket s)
        {
            if (s.Connected)
            {
                s.Shutdown(SocketShutdown.Both);
            }
            s.Close();
        }

        // Reads a client's connection to its host (peer null) or a server's client, until it ends.
        void Read(Socket s, Peer peer)
        {
            IGXNetThread thread = this;
            var buffer = new byte[ushort.MaxValue];
            var sender = peer?.Info ?? ((IPEndPoint)s.RemoteEndPoint).Address + ":" + ((IPEndPoint)s.RemoteEndPoint).Port;
            try
            {
                for (int n; (n = s.Receive(buffer)) != 0;)
                {
                    object data = buffer[..n];
                    thread.Received(ref data, false, sender);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                if (peer == null ? socket == s : clients.ContainsKey(peer.ID))
                {
                    thread.OnError(e.Message);
                }
            }
            if (peer != null)
            {
                Drop(peer);
            }
            else if (socket == s)
            {
                thread.Close();
            }
        }

        public void AboutBox() => throw new NotImplementedException();
        public bool Properties(int ParentWindow) => throw new NotImplementedException();
        public void Copy(object Target) => throw new NotImplementedException();
        public void LoadSettings(string RegPath, bool LocalMachine) => throw new NotImplementedException();
        public void SaveSettings(string bstrRegPath, bool bLocalMachine) => throw new NotImplementedException();
        public string Name => throw new NotImplementedException();
        public void OpenMedia() => throw new NotImplementedException();
        public void Send(ref object Data, string Receiver) => throw new NotImplementedException();
        public string MediaTypeAsString => throw new NotImplementedException();
        public string GetSettings() => throw new NotImplementedException();
        public void SetSettings(string XMLData) => throw new NotImplementedException();
        public int LocaleIdentifier { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public object GetAvailableLocaleIdentifiers() => throw new NotImplementedException();
        public object Validate() => throw new NotImplementedException();
        public int GetInfoWindow(int Parent, int Interval) => throw new NotImplementedException();
        public int VisibleControls { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public void GetHashCode(out int pVal) => throw new NotImplementedException();
    }
}

// Stand-in for the streamer's side, all on 127.0.0.1: Twitch chat (IRC), the overlay game server
// that MLAPI clients join (wire format shared with stubs/MLAPI), the relay and the model download host.
// Wire frames: int32 length (little-endian), then a type byte and its fields (BinaryWriter encoding).
// The relay's room join starts with int32 0xFF03FFFF instead, which no frame length can be.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DUCK.Crypto;

namespace StandInServer
{
    public sealed class Servers
    {
        const int RoomJoin = unchecked((int)0xFF03FFFF);

        sealed class ChatClient
        {
            public TcpClient Tcp;
            public StreamWriter Writer;
            public string Nick = "", Channel;
        }

        sealed class GameClient
        {
            public TcpClient Tcp;
            public ulong Id;
            public string Data;
        }

        readonly object gate = new object();
        readonly TextWriter output;
        readonly TcpListener chat, game, relay, model;
        readonly List<ChatClient> chatClients = new List<ChatClient>();
        readonly List<GameClient> gameClients = new List<GameClient>();
        readonly List<byte[]> history = new List<byte[]>();
        readonly Dictionary<string, ulong> objectIds = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, string> objectNames = new Dictionary<ulong, string>();
        readonly Dictionary<string, string[]> models = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        ulong nextClientId = 1, nextObjectId = 1;

        public int ChatPort { get; private set; }
        public int GamePort { get; private set; }
        public int RelayPort { get; private set; }
        public int ModelPort { get; private set; }

        public Servers(int chatPort, int gamePort, int relayPort, int modelPort, TextWriter output)
        {
            this.output = output;
            chat = new TcpListener(IPAddress.Loopback, chatPort);
            game = new TcpListener(IPAddress.Loopback, gamePort);
            relay = new TcpListener(IPAddress.Loopback, relayPort);
            model = new TcpListener(IPAddress.Loopback, modelPort);
        }

        public void Start()
        {
            ChatPort = Listen(chat, ServeChat);
            GamePort = Listen(game, tcp => ServeGame(tcp, false));
            RelayPort = Listen(relay, tcp => ServeGame(tcp, true));
            ModelPort = Listen(model, ServeModel);
            Print("chat on 127.0.0.1:" + ChatPort + ", game on " + GamePort + ", relay on " + RelayPort + ", model host on " + ModelPort);
        }

        public void Stop()
        {
            chat.Stop();
            game.Stop();
            relay.Stop();
            model.Stop();
            lock (gate)
            {
                chatClients.ForEach(c => c.Tcp.Close());
                gameClients.ForEach(c => c.Tcp.Close());
            }
        }

        public void Execute(string commandLine)
        {
            string[] a = commandLine.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
            {
                return;
            }
            string[] p = a.Length > 1 ? a[1].Split(' ', a[0] == "say" ? 2 : 3, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            switch (a[0] + " " + p.Length)
            {
                case "say 2":
                    // Chat lines carry no IRCv3 tags, which Twitch adds once a client has
                    // requested them.
                    Chat(c => ":" + p[0] + "!" + p[0] + "@" + p[0] + ".tmi.twitch.tv PRIVMSG #" + c.Channel + " :" + p[1]);
                    break;
                case "ping 0":
                    Chat(c => "PING :tmi.twitch.tv");
                    break;
                case "address 1":
                    string encrypted = SimpleAESEncryption.Encrypt("127.0.0.1:" + GamePort, p[0], out string tag);
                    Chat(c => ":" + c.Channel + "!" + c.Channel + "@" + c.Channel + ".tmi.twitch.tv PRIVMSG #" + c.Channel + " :&" + tag + " " + encrypted);
                    break;
                case "viewer 2":
                case "viewer 3":
                    ulong owner = 0;
                    lock (gate)
                    {
                        GameClient named = gameClients.Find(c => p[0].Equals(c.Data.Substring(c.Data.IndexOf(',') + 1), StringComparison.OrdinalIgnoreCase));
                        owner = named == null ? 0 : named.Id;
                    }
                    List<string> values = new List<string> { "avatarType", p[1], "colliderCenter", "0,0.5,0", "colliderSize", "1,1,1", "scale", "1" };
                    if (p.Length > 2)
                    {
                        values.AddRange(new[] { "color", p[2] });
                    }
                    Spawn("NetworkPlayer", p[0], owner, true, values.ToArray(), "displayName", p[0]);
                    break;
                case "set 3":
                    lock (gate)
                    {
                        if (objectIds.TryGetValue(p[0], out ulong id))
                        {
                            Broadcast(Change(id, p[1], p[2]), null);
                        }
                        else
                        {
                            Print("no object named " + p[0]);
                        }
                    }
                    break;
                case "item 1":
                    Spawn("Item", p[0], 0, false, new string[0], "displayName", p[0]);
                    break;
                case "bit 2":
                    Spawn("Bit", p[0], 0, false, new string[0], "displayName", p[0], "additionalData", p[1]);
                    break;
                case "kick 0":
                    lock (gate)
                    {
                        gameClients.ForEach(c => c.Tcp.Close());
                    }
                    break;
                case "model 3":
                    lock (gate)
                    {
                        models[p[0]] = new[] { p[1], Path.GetFullPath(p[2]) };
                    }
                    Print("model: " + p[0] + " (" + p[1] + ") at /" + p[0] + ".zip from " + Path.GetFullPath(p[2]));
                    break;
                default:
                    Print("unknown command: " + commandLine);
                    break;
            }
        }

        void Print(string line)
        {
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        static int Listen(TcpListener listener, Action<TcpClient> serve)
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient tcp;
                    try
                    {
                        tcp = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() => serve(tcp)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        void ServeChat(TcpClient tcp)
        {
            ChatClient c = new ChatClient { Tcp = tcp, Writer = new StreamWriter(tcp.GetStream()) { NewLine = "\r\n" } };
            lock (gate)
            {
                chatClients.Add(c);
            }
            try
            {
                StreamReader reader = new StreamReader(tcp.GetStream());
                string line;
                // Only NICK and JOIN are acted on; every other line is just logged. Unlike Twitch
                // IRC, PASS is not checked, CAP requests get no ACK, a client PING gets no PONG,
                // and no 001 welcome lines are sent.
                while ((line = reader.ReadLine()) != null)
                {
                    Print("chat< " + line);
                    if (line.StartsWith("NICK "))
                    {
                        c.Nick = line.Substring(5);
                    }
                    else if (line.StartsWith("JOIN #"))
                    {
                        lock (gate)
                        {
                            c.Channel = line.Substring(6);
                            // Only the JOIN echo goes back, whereas Twitch also follows a join
                            // with its 353 and 366 name-list lines.
                            Send(c, ":" + c.Nick + "!" + c.Nick + "@" + c.Nick + ".tmi.twitch.tv JOIN #" + c.Channel);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (gate)
            {
                chatClients.Remove(c);
            }
            Print("chat: a client left");
        }

        void Chat(Func<ChatClient, string> line)
        {
            lock (gate)
            {
                List<ChatClient> joined = chatClients.FindAll(c => c.Channel != null);
                joined.ForEach(c => Send(c, line(c)));
                if (joined.Count == 0)
                {
                    Print("chat: no client has joined a channel");
                }
            }
        }

        void Send(ChatClient c, string line)
        {
            try
            {
                c.Writer.WriteLine(line);
                c.Writer.Flush();
                Print("chat> " + line);
            }
            catch (Exception e)
            {
                Print("chat: " + e.Message);
            }
        }

        void ServeGame(TcpClient tcp, bool viaRelay)
        {
            GameClient c = new GameClient { Tcp = tcp };
            List<byte[]> held = new List<byte[]>();
            bool joined = !viaRelay;
            try
            {
                BinaryReader reader = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    int length = reader.ReadInt32();
                    if (length == RoomJoin)
                    {
                        // The rest of the 37 bytes: the length-prefixed room name, then zeros.
                        BinaryReader join = new BinaryReader(new MemoryStream(reader.ReadBytes(33)));
                        Print("relay: a client joins room '" + Encoding.UTF8.GetString(join.ReadBytes(join.Read7BitEncodedInt())) + "'");
                        joined = true;
                        held.ForEach(frame => Handle(c, frame));
                        held.Clear();
                        continue;
                    }
                    byte[] f = reader.ReadBytes(length);
                    if (f.Length < length)
                    {
                        break;
                    }
                    if (joined)
                    {
                        Handle(c, f);
                    }
                    else
                    {
                        held.Add(f);
                    }
                }
            }
            catch (Exception)
            {
            }
            tcp.Close();
            lock (gate)
            {
                gameClients.Remove(c);
            }
            Print("game: client " + c.Id + " disconnected");
        }

        void Handle(GameClient c, byte[] frame)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(frame));
            switch ((char)r.ReadByte())
            {
                case 'C':
                    lock (gate)
                    {
                        c.Id = nextClientId++;
                        c.Data = Encoding.ASCII.GetString(r.ReadBytes(frame.Length - 1));
                        gameClients.Add(c);
                        Write(c, Frame('A', w => w.Write(c.Id)));
                        history.ForEach(f => Write(c, f));
                    }
                    Print("game: client " + c.Id + " approved, connection data '" + c.Data + "'");
                    break;
                case 'N':
                    string name = r.ReadString();
                    string text = Encoding.ASCII.GetString(r.ReadBytes(r.Read7BitEncodedInt()));
                    Print("game: client " + c.Id + " sends " + name + " '" + text + "'");
                    if (name == "requestAvatar")
                    {
                        string[] m;
                        lock (gate)
                        {
                            models.TryGetValue(text, out m);
                        }
                        string answer = text + "?" + (m == null ? "?" : m[0] + "?http://127.0.0.1:" + ModelPort + "/" + text + ".zip");
                        byte[] bytes = Encoding.ASCII.GetBytes(answer);
                        lock (gate)
                        {
                            Write(c, Frame('N', w =>
                            {
                                w.Write("avatarResponse");
                                w.Write7BitEncodedInt(bytes.Length);
                                w.Write(bytes);
                            }));
                        }
                        Print("game: avatarResponse '" + answer + "' to client " + c.Id);
                    }
                    break;
                case 'V':
                    ulong id = r.ReadUInt64();
                    string variable = r.ReadString(), value = r.ReadString();
                    lock (gate)
                    {
                        Print("game: client " + c.Id + " updates " + (objectNames.TryGetValue(id, out string objectName) ? objectName : "object " + id) + " " + variable + " = " + value);
                        Broadcast(Change(id, variable, value), c);
                    }
                    break;
            }
        }

        void Spawn(string prefab, string name, ulong owner, bool player, string[] values, params string[] changes)
        {
            lock (gate)
            {
                ulong id = nextObjectId++;
                objectIds[name] = id;
                objectNames[id] = name;
                Broadcast(Frame('S', w =>
                {
                    w.Write(id);
                    w.Write(owner);
                    w.Write(player);
                    w.Write(prefab);
                    w.Write(values.Length / 2);
                    Array.ForEach(values, w.Write);
                }), null);
                Print("game: spawned " + prefab + " '" + name + "' as object " + id + " owned by " + owner + " on " + gameClients.Count + " client(s)");
                for (int i = 0; i < changes.Length; i += 2)
                {
                    Broadcast(Change(id, changes[i], changes[i + 1]), null);
                }
            }
        }

        static byte[] Change(ulong id, string variable, string value)
        {
            return Frame('V', w =>
            {
                w.Write(id);
                w.Write(variable);
                w.Write(value);
            });
        }

        // Every spawn and change is kept, so a client that joins later gets the objects as they are.
        void Broadcast(byte[] frame, GameClient except)
        {
            history.Add(frame);
            gameClients.FindAll(c => c != except).ForEach(c => Write(c, frame));
        }

        void Write(GameClient c, byte[] frame)
        {
            try
            {
                c.Tcp.GetStream().Write(frame);
            }
            catch (Exception e)
            {
                Print("game: client " + c.Id + ": " + e.Message);
            }
        }

        static byte[] Frame(char type, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)type);
            body(w);
            w.Seek(0, SeekOrigin.Begin);
            w.Write((int)ms.Length - 4);
            return ms.ToArray();
        }

        void ServeModel(TcpClient tcp)
        {
            try
            {
                using (tcp)
                {
                    NetworkStream s = tcp.GetStream();
                    StreamReader reader = new StreamReader(s, Encoding.ASCII);
                    string request = reader.ReadLine() ?? "";
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    // Only the request line matters: headers are read and dropped. Any method but
                    // GET, or any path not ending in .zip, gets 404, and each connection serves
                    // one response before it closes.
                    string[] p = request.Split(' ');
                    string[] m = null;
                    if (p.Length > 1 && p[0] == "GET" && p[1].StartsWith("/") && p[1].EndsWith(".zip"))
                    {
                        lock (gate)
                        {
                            models.TryGetValue(Uri.UnescapeDataString(p[1].Substring(1, p[1].Length - 5)), out m);
                        }
                    }
                    byte[] body = m != null && File.Exists(m[1]) ? File.ReadAllBytes(m[1]) : null;
                    Print("model: " + request + " -> " + (body == null ? "404" : "200, " + body.Length + " bytes"));
                    s.Write(Encoding.ASCII.GetBytes((body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK\r\nContent-Type: application/zip")
                        + "\r\nContent-Length: " + (body == null ? 0 : body.Length) + "\r\nConnection: close\r\n\r\n"));
                    if (body != null)
                    {
                        s.Write(body);
                    }
                }
            }
            catch (Exception e)
            {
                Print("model: " + e.Message);
            }
        }
    }
}

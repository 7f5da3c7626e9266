// Stand-in for MLAPI's NetworkManager, client side only: TCP on loopback to stubs/Server, own wire format
// (int32 length, a type byte, BinaryWriter fields). A reader thread only queues frames; Update applies them.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MLAPI.Messaging;
using MLAPI.Serialization;
using MLAPI.Transports.UNET;
using UnityEngine;

namespace MLAPI
{
    [Serializable]
    public class NetworkConfig
    {
        public byte[] ConnectionData = new byte[0];
        // The prefabs the server may spawn, found by name: "NetworkPlayer", "Item", "Bit".
        public List<GameObject> NetworkPrefabs = new List<GameObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public Action<ulong> OnClientConnectedCallback;
        public Action<ulong> OnClientDisconnectCallback;

        /// <summary>
        /// Fixed at false in this stub, which only runs as a client; in MLAPI it is true once a
        /// server or host has been started.
        /// </summary>
        public bool IsServer => false;
        public bool IsClient { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public ulong ServerClientId => 0;

        TcpClient tcp;
        ConcurrentQueue<byte[]> inbox;
        readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();

        void Awake()
        {
            Singleton = this;
        }

        /// <summary>
        /// Returns nothing and opens the TCP connection synchronously, blocking the calling frame,
        /// unlike MLAPI, whose StartClient returns socket tasks and connects through the transport
        /// without blocking.
        /// </summary>
        public void StartClient()
        {
            if (IsClient)
            {
                Debug.LogWarning("StartClient: the client is already running");
                return;
            }
            UNetTransport transport = GetComponent<UNetTransport>();
            string address = RelayTransport.Enabled ? transport.RelayAddress : transport.ConnectAddress;
            int port = RelayTransport.Enabled ? transport.RelayPort : transport.ConnectPort;
            Debug.Log("StartClient: connecting to " + address + ":" + port);
            IsClient = true;
            ConcurrentQueue<byte[]> queue = inbox = new ConcurrentQueue<byte[]>();
            try
            {
                tcp = new TcpClient(address, port);
            }
            catch (SocketException e)
            {
                // As the transport reports it: a refused connection ends in the disconnect callback.
                Debug.Log("StartClient: " + e.Message);
                queue.Enqueue(null);
                return;
            }
            NetworkStream stream = tcp.GetStream();
            new Thread(() => Read(stream, queue)) { IsBackground = true }.Start();
            SendFrame('C', w => w.Write(NetworkConfig.ConnectionData));
        }

        public void StopClient()
        {
            Debug.Log("StopClient");
            Close();
        }

        static void Read(NetworkStream stream, ConcurrentQueue<byte[]> queue)
        {
            try
            {
                BinaryReader reader = new BinaryReader(stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte[] frame = reader.ReadBytes(length);
                    if (frame.Length < length)
                    {
                        break;
                    }
                    queue.Enqueue(frame);
                }
            }
            catch (Exception)
            {
            }
            // null marks the close.
            queue.Enqueue(null);
        }

        void Update()
        {
            ConcurrentQueue<byte[]> queue = inbox;
            while (queue != null && queue == inbox && queue.TryDequeue(out byte[] frame))
            {
                if (frame == null)
                {
                    Debug.Log("The server closed the connection");
                    Close();
                    OnClientDisconnectCallback?.Invoke(LocalClientId);
                    return;
                }
                Apply(new BinaryReader(new MemoryStream(frame)));
            }
        }

        void Apply(BinaryReader r)
        {
            switch ((char)r.ReadByte())
            {
                case 'A':
                    LocalClientId = r.ReadUInt64();
                    IsConnectedClient = true;
                    Debug.Log("Approved by the server as client " + LocalClientId);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case 'S':
                    Spawn(r);
                    break;
                case 'V':
                    if (spawned.TryGetValue(r.ReadUInt64(), out NetworkObject o) && o != null)
                    {
                        o.Apply(r.ReadString(), r.ReadString(), true);
                    }
                    break;
                case 'N':
                    string name = r.ReadString();
                    CustomMessagingManager.Receive(name, ServerClientId, Rest(r));
                    break;
                case 'U':
                    CustomMessagingManager.Receive(null, ServerClientId, Rest(r));
                    break;
            }
        }

        static Stream Rest(BinaryReader r)
        {
            return new NetworkBuffer(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
        }

        void Spawn(BinaryReader r)
        {
            ulong id = r.ReadUInt64();
            ulong owner = r.ReadUInt64();
            bool isPlayer = r.ReadBoolean();
            string prefabName = r.ReadString();
            GameObject prefab = NetworkConfig.NetworkPrefabs.Find(p => p != null && p.name == prefabName);
            if (prefab == null)
            {
                Debug.LogError("Spawn: no network prefab named " + prefabName);
                return;
            }
            // Instantiate runs Awake; the values are in place before Start, without OnValueChanged.
            NetworkObject o = Instantiate(prefab).GetComponent<NetworkObject>();
            o.NetworkObjectId = id;
            o.OwnerClientId = owner;
            o.IsPlayerObject = isPlayer;
            o.Bind();
            spawned[id] = o;
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                o.Apply(r.ReadString(), r.ReadString(), false);
            }
            Debug.Log("Spawned " + prefabName + " as object " + id + " owned by client " + owner);
        }

        void Close()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
            tcp = null;
            inbox = null;
            IsClient = false;
            IsConnectedClient = false;
            foreach (NetworkObject o in spawned.Values)
            {
                if (o != null)
                {
                    Destroy(o.gameObject);
                }
            }
            spawned.Clear();
        }

        void OnDestroy()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
        }

        internal void SendVariable(ulong objectId, string name, string value)
        {
            SendFrame('V', w =>
            {
                w.Write(objectId);
                w.Write(name);
                w.Write(value);
            });
        }

        internal void SendNamed(string name, byte[] payload)
        {
            SendFrame('N', w =>
            {
                w.Write(name);
                w.Write(payload);
            });
        }

        void SendFrame(char type, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)type);
            body(w);
            byte[] frame = ms.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            SendRaw(new ArraySegment<byte>(frame));
        }

        internal void SendRaw(ArraySegment<byte> data)
        {
            if (tcp == null)
            {
                Debug.LogWarning("Send: not connected, " + data.Count + " bytes dropped");
                return;
            }
            try
            {
                tcp.GetStream().Write(data.Array, data.Offset, data.Count);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Send: " + e.Message);
            }
        }
    }
}

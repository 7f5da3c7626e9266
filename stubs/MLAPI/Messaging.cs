// Stand-in for MLAPI's custom messages and serialization: named and unnamed messages to and from the
// server; a byte array is a 7-bit encoded length and the bytes, a string as BinaryWriter writes it.
using System.Collections.Generic;
using System.IO;
using MLAPI.Transports;
using UnityEngine;

namespace MLAPI.Messaging
{
    public static class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong sender, Stream payload);
        public delegate void UnnamedMessageDelegate(ulong clientId, Stream stream);

        public static event UnnamedMessageDelegate OnUnnamedMessage;

        static readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public static void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        /// <summary>
        /// The clientId and channel are ignored here and the payload always goes to the server,
        /// unlike MLAPI, which sends the message to the given client.
        /// </summary>
        public static void SendNamedMessage(string name, ulong clientId, Stream stream, NetworkChannel networkChannel = NetworkChannel.Internal)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsConnectedClient)
            {
                Debug.LogWarning("SendNamedMessage " + name + ": not connected, dropped");
                return;
            }
            MemoryStream payload = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(payload);
            manager.SendNamed(name, payload.ToArray());
        }

        // A null name is an unnamed message.
        internal static void Receive(string name, ulong sender, Stream stream)
        {
            if (name == null)
            {
                OnUnnamedMessage?.Invoke(sender, stream);
            }
            else if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                handler(sender, stream);
            }
            else
            {
                Debug.LogWarning("No handler for the named message " + name);
            }
        }
    }
}

namespace MLAPI.Serialization
{
    public class NetworkBuffer : MemoryStream
    {
        public NetworkBuffer()
        {
        }

        public NetworkBuffer(byte[] data) : base(data)
        {
        }
    }

    public class NetworkWriter
    {
        readonly BinaryWriter writer;

        public NetworkWriter(Stream stream)
        {
            writer = new BinaryWriter(stream);
        }

        public void WriteByteArray(byte[] value)
        {
            writer.Write7BitEncodedInt(value.Length);
            writer.Write(value);
            writer.Flush();
        }
    }
}

namespace MLAPI.Serialization.Pooled
{
    public sealed class PooledNetworkReader
    {
        readonly BinaryReader reader;

        internal PooledNetworkReader(Stream stream)
        {
            reader = new BinaryReader(stream);
        }

        public byte[] ReadByteArray()
        {
            return reader.ReadBytes(reader.Read7BitEncodedInt());
        }

        public string ReadString()
        {
            return reader.ReadString();
        }
    }

    public static class NetworkReaderPool
    {
        /// <summary>
        /// Each call builds a new reader that nothing returns to a pool, unlike MLAPI, which hands
        /// out pooled readers that are disposed back.
        /// </summary>
        public static PooledNetworkReader GetReader(Stream stream)
        {
            return new PooledNetworkReader(stream);
        }
    }
}

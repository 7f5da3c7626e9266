// Stand-in for MLAPI's transports: the UNET transport's addresses (the relay's are settings of this
// stand-in) and raw sends on the NetworkManager's connection.
using System;
using UnityEngine;

namespace MLAPI.Transports
{
    public enum NetworkChannel
    {
        Internal,
    }
}

namespace MLAPI.Transports.UNET
{
    public static class RelayTransport
    {
        public static bool Enabled;
    }

    public class UNetTransport : MonoBehaviour
    {
        public string ConnectAddress = "127.0.0.1";
        public int ConnectPort = 7777;
        public string RelayAddress = "127.0.0.1";
        public int RelayPort = 8888;

        public void Send(ulong clientId, ArraySegment<byte> data, NetworkChannel networkChannel)
        {
            GetComponent<NetworkManager>().SendRaw(data);
        }
    }
}

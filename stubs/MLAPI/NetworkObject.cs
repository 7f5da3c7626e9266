// Stand-in for MLAPI's NetworkObject and NetworkBehaviour: ownership flags and the object's network
// variables, bound by field name when the server spawns it.
using System;
using System.Collections.Generic;
using System.Reflection;
using MLAPI.NetworkVariable;
using UnityEngine;

namespace MLAPI
{
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsPlayerObject { get; internal set; }

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsOwnedByServer => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.ServerClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        readonly Dictionary<string, INetworkVariable> variables = new Dictionary<string, INetworkVariable>();

        internal void Bind()
        {
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>())
            {
                for (Type t = behaviour.GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.GetValue(behaviour) is INetworkVariable variable)
                        {
                            variable.Bind(this, f.Name);
                            variables[f.Name] = variable;
                        }
                    }
                }
            }
        }

        internal void Apply(string name, string value, bool notify)
        {
            if (variables.TryGetValue(name, out INetworkVariable variable))
            {
                variable.Receive(value, notify);
            }
            else
            {
                Debug.LogWarning("No network variable " + name + " on " + this.name);
            }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Always false here, since this stub's NetworkManager.IsServer is fixed at false.
        /// </summary>
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}

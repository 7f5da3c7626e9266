// Stand-in for MLAPI's NetworkVariable: a value with a change callback; where this client may write,
// a change goes to the server as text (invariant culture).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MLAPI.NetworkVariable
{
    public enum NetworkVariablePermission
    {
        Everyone,
        ServerOnly,
        OwnerOnly,
    }

    public class NetworkVariableSettings
    {
        public NetworkVariablePermission WritePermission = NetworkVariablePermission.ServerOnly;
    }

    internal interface INetworkVariable
    {
        void Bind(NetworkObject networkObject, string name);
        void Receive(string value, bool notify);
    }

    public class NetworkVariable<T> : INetworkVariable
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        public NetworkVariableSettings Settings = new NetworkVariableSettings();

        T value;
        NetworkObject networkObject;
        string name;

        public NetworkVariable(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
                NetworkManager manager = NetworkManager.Singleton;
                NetworkVariablePermission permission = Settings.WritePermission;
                // Unlike MLAPI, which marks the variable dirty and sends a binary delta on a later
                // network tick, a permitted write goes to the server immediately as
                // invariant-culture text. With ServerOnly, the value changes only locally on this
                // side.
                if (networkObject != null && manager != null && manager.IsConnectedClient
                    && (permission == NetworkVariablePermission.Everyone || permission == NetworkVariablePermission.OwnerOnly && networkObject.IsOwner))
                {
                    manager.SendVariable(networkObject.NetworkObjectId, name, Format(value));
                }
            }
        }

        void INetworkVariable.Bind(NetworkObject networkObject, string name)
        {
            this.networkObject = networkObject;
            this.name = name;
        }

        void INetworkVariable.Receive(string text, bool notify)
        {
            T previous = value;
            value = (T)Parse(typeof(T), text);
            if (notify)
            {
                OnValueChanged?.Invoke(previous, value);
            }
        }

        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        static string Format(object v)
        {
            if (v is Vector3 p)
            {
                return p.x.ToString(C) + "," + p.y.ToString(C) + "," + p.z.ToString(C);
            }
            if (v is Color c)
            {
                return c.r.ToString(C) + "," + c.g.ToString(C) + "," + c.b.ToString(C) + "," + c.a.ToString(C);
            }
            return Convert.ToString(v, C);
        }

        // Vector3 "x,y,z"; Color "r,g,b[,a]" or "#RRGGBB"; others by Convert.
        static object Parse(Type type, string text)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(Color) && text.StartsWith("#"))
            {
                int rgb = Convert.ToInt32(text.Substring(1), 16);
                return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
            }
            if (type == typeof(Vector3) || type == typeof(Color))
            {
                float[] f = Array.ConvertAll(text.Split(','), s => float.Parse(s, C));
                return type == typeof(Vector3) ? new Vector3(f[0], f[1], f[2]) : new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1);
            }
            return Convert.ChangeType(text, type, C);
        }
    }
}

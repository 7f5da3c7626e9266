using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using MLAPI;
using MLAPI.Transports.UNET;
using StandInServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets the Player's scene, built afresh under its own data root, with the log captured.
/// The stand-in servers start on demand: chat on its fixed port 6667, the rest on free ports.
/// </summary>
public abstract class SceneFixture : IDisposable
{
    protected readonly Lines Log = new Lines();
    protected readonly Lines ServerLog = new Lines();
    protected Servers Server;
    protected StreamOverlayCompanionController Controller;
    readonly TextWriter console = Console.Out;

    protected SceneFixture()
    {
        Console.SetOut(Log);
        Host.Reset();
        Host.DataRoot = Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid().ToString("N"));
        Host.RegisterScene(SceneBuilder.SceneName, SceneBuilder.Build);
        Host.LoadScene(SceneBuilder.SceneName);
        Controller = GameObject.Find("StreamOverlayCompanionController").GetComponent<StreamOverlayCompanionController>();
    }

    public void Dispose()
    {
        Host.Reset();
        Server?.Stop();
        Console.SetOut(console);
        if (Directory.Exists(Host.DataRoot))
        {
            Directory.Delete(Host.DataRoot, true);
        }
    }

    protected void StartServer()
    {
        Server = new Servers(6667, 0, 0, 0, ServerLog);
        Server.Start();
        NetworkManager.Singleton.GetComponent<UNetTransport>().RelayPort = Server.RelayPort;
    }

    /// <summary>
    /// Runs frames until the condition holds; false after the given game seconds. Real time passes
    /// between the frames, for the servers' threads and the downloads.
    /// </summary>
    protected static bool Until(Func<bool> condition, float seconds = 10)
    {
        for (int i = 0; i < seconds * 60; i++)
        {
            if (condition())
            {
                return true;
            }
            Thread.Sleep(5);
            Host.RunFrame();
        }
        return condition();
    }

    protected static void Run(params string[] commands)
    {
        foreach (string command in commands)
        {
            Host.Execute(command);
        }
    }

    protected static GameObject Find(string name)
    {
        return GameObject.Find(name);
    }

    /// <summary>A serialized or private field, read as the scene holds it.</summary>
    protected static T Field<T>(object target, string name)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                return (T)field.GetValue(target);
            }
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }

    /// <summary>A thread-safe text sink for the logs.</summary>
    protected sealed class Lines : TextWriter
    {
        readonly StringBuilder text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (text)
            {
                text.Append(value);
            }
        }

        public override void Write(string value)
        {
            lock (text)
            {
                text.Append(value);
            }
        }

        public override string ToString()
        {
            lock (text)
            {
                return text.ToString();
            }
        }

        public bool Has(string part)
        {
            return ToString().Contains(part);
        }
    }
}

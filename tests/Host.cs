using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using SkadiNet;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkadiNet.Tests
{
    /// <summary>
    /// Starts the plugin once, as BepInEx does, and records what it logs. Harmony patches are
    /// process wide, so every test runs against this one start.
    /// </summary>
    public sealed class PluginHost : ILogListener
    {
        private readonly List<string> _lines = new List<string>();

        public PluginHost()
        {
            Logger.Listeners.Add(this);
            Start();
            ZSteamSocket.RegisterGlobalCallbacks();
        }

        public BaseUnityPlugin Plugin { get; private set; }
        public List<string> StartLines { get; private set; }

        public void Start()
        {
            Clear();
            Plugin = Chainloader.LoadPlugin(typeof(SkadiNet.Plugin).Assembly);
            StartLines = Lines();
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_lines)
                _lines.Add(eventArgs.ToString());
        }

        public List<string> Lines()
        {
            lock (_lines)
                return _lines.ToList();
        }

        public void Clear()
        {
            lock (_lines)
                _lines.Clear();
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginHost>
    {
    }

    /// <summary>
    /// A server and a client of the stand-in game joined by a loopback connection. Each side runs
    /// its frame in turn, as two processes would.
    /// </summary>
    internal sealed class Session
    {
        public readonly ZNet Server = new ZNet(true, 1L);
        public readonly ZNet Client = new ZNet(false, 2L);
        public readonly ZNetPeer ServerPeer;
        public readonly ZNetPeer ClientPeer;

        // A client that skips OnNewConnection is a client without the plugin's handshake.
        public Session(bool clientHandshake = true, Vector3 clientPosition = default)
        {
            ZSteamSocket[] sockets = ZSteamSocket.CreateLoopbackPair();
            ServerPeer = new ZNetPeer(sockets[0], 2L) { m_refPos = clientPosition };
            ClientPeer = new ZNetPeer(sockets[1], 1L);
            Server.Awake();
            Server.OnNewConnection(ServerPeer);
            Client.Awake();
            if (clientHandshake)
                Client.OnNewConnection(ClientPeer);
            else
            {
                // What OnNewConnection does, without the plugin's handshake after it.
                Client.m_peers.Add(ClientPeer);
                ZDOMan.instance.AddPeer(ClientPeer);
            }
            Client.SetReferencePosition(clientPosition);
        }

        // The client scene with its prefabs, and a zone system start that builds the policies.
        public static ZNetScene World()
        {
            // Switching filtering off and on forgets the client's layer history.
            ModConfig.DungeonLayerFiltering.Value = false;
            ModConfig.DungeonLayerFiltering.Value = true;
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.Awake();
            var portal = new GameObject("Portal");
            var frame = new GameObject("frame");
            frame.AddComponent<Teleport>();
            frame.SetActive(false);
            portal.AddChild(frame);
            var crypt = new GameObject("Crypt");
            crypt.AddComponent<DungeonGenerator>();
            foreach (GameObject prefab in new[] { new GameObject("Rock"), new GameObject("Player"), new GameObject("Torch"), portal, crypt })
                scene.AddPrefab(prefab);
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().Awake();
            ZoneSystem.instance.Start();
            return scene;
        }

        public void Pump(int frames = 3, float dt = 0.05f)
        {
            for (int i = 0; i < frames; i++)
            {
                Server.Awake();
                Server.Update(dt);
                Client.Awake();
                Client.Update(dt);
            }
        }

        public static ZDO Create(Vector3 position, string prefab = "Rock") => ZDOMan.instance.CreateNewZDO(position, prefab?.GetStableHashCode() ?? 0);

        public ZDO OnServer(float x, float y, float z, string prefab = "Rock")
        {
            Server.Awake();
            return Create(new Vector3(x, y, z), prefab);
        }

        public ZDO OnClient(float x, float y, float z, string prefab = "Rock")
        {
            Client.Awake();
            return Create(new Vector3(x, y, z), prefab);
        }

        // What the client received, in the order it arrived.
        public string[] Received()
        {
            Client.Awake();
            return ZDOMan.instance.Objects.Select(zdo => $"{zdo.GetPrefab()}@{zdo.GetPosition().y}").ToArray();
        }

        public static string Name(string prefab, float y) => $"{prefab.GetStableHashCode()}@{y}";
    }
}

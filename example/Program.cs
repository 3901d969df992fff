// The host's part, on the stand-ins: BepInEx loads the plugin, then a server runs with two players
// connected over loopback sockets for a few seconds, stops, and the plugin is destroyed.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Assembly pluginAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SkadiNet.dll"));
BaseUnityPlugin plugin = Chainloader.LoadPlugin(pluginAssembly);
ZSteamSocket.RegisterGlobalCallbacks();

var server = new ZNet(true, 1L);
server.Awake();
new GameObject("_NetScene").AddComponent<ZNetScene>().Awake();
var zoneSystem = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
zoneSystem.Awake();
zoneSystem.Start();
for (int i = 0; i < 300; i++)
    ZDOMan.instance.CreateNewZDO(new Vector3(i % 20 * 3f, 10f, i / 20 * 3f), "Rock".GetStableHashCode());

var players = new ZNetPeer[2];
for (int i = 0; i < players.Length; i++)
{
    ZSteamSocket[] sockets = ZSteamSocket.CreateLoopbackPair();
    server.OnNewConnection(new ZNetPeer(sockets[0], 100L + i) { m_refPos = new Vector3(10f * i, 10f, 0f) });
    players[i] = new ZNetPeer(sockets[1], 1L);
}

for (int frame = 0; frame < 60; frame++)
{
    server.Update(0.05f);
    foreach (ZNetPeer player in players)
        player.m_rpc.Update(0.05f);
    plugin.SendMessage("Update");
}

Console.WriteLine($"Server sent {ZDOMan.instance.m_zdosSent} ZDO updates to {players.Length} players.");
server.StopAll(false);
plugin.SendMessage("OnDestroy");

using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    /// <summary>The host's part: what BepInEx and the game do around the plug-ins.</summary>
    public static class Host
    {
        /// <summary>Loads both plug-ins as BepInEx does; gives the manager GameObject that holds them.</summary>
        public static GameObject LoadPlugins() => Chainloader.Start(Assembly.Load("DordaLio"), Assembly.Load("BackPacks"));

        /// <summary>A listen-server host's world: network, ZDOs, locations, the hammer's pieces, the scene, the game and the map.</summary>
        public static void StartWorld()
        {
            ZNet.instance = new ZNet { m_isServer = true };
            ZRoutedRpc.instance = new ZRoutedRpc(1);
            ZDOMan.instance = new ZDOMan(1);
            ZoneSystem.instance = new ZoneSystem();
            new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            WakeScene(new GameObject("piece_workbench"));
            new GameObject("_GameMain").AddComponent<Game>().SendMessage("Start");
            new GameObject("_Minimap").AddComponent<Minimap>().SendMessage("Start");
        }

        /// <summary>A scene whose prefab list is filled before it wakes, as Unity loads it.</summary>
        public static ZNetScene WakeScene(params GameObject[] prefabs)
        {
            var sceneObject = new GameObject("_NetScene");
            sceneObject.SetActive(false);
            var scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs);
            sceneObject.SetActive(true);
            return scene;
        }

        public static Player SpawnPlayer(string name)
        {
            var player = new GameObject(name).AddComponent<Player>();
            player.gameObject.AddComponent<Collider>();
            Player.m_localPlayer = player;
            player.OnSpawned();
            return player;
        }
    }
}

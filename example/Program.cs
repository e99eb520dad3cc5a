using System.Linq;
using System.Threading;
using DordaLio;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    /// <summary>Walks the game through one session on a listen-server host with one player.</summary>
    public static class Program
    {
        private static void Say(string text) => System.Console.WriteLine(text);

        public static void Main()
        {
            Say("== BepInEx loads the plug-ins");
            GameObject manager = Host.LoadPlugins();
            foreach (var item in ItemManager.Instance.Items)
                Say($"BackPacks added item {item.ItemPrefab.name}");
            foreach (var recipe in ItemManager.Instance.Recipes.Select(custom => custom.Recipe))
                Say($"BackPacks added {recipe.name}: {string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"))} at {recipe.m_craftingStation.name}");

            Say("== The world starts: the scene wakes, the game and the map start");
            Host.StartWorld();
            Say($"Scene prefabs: {string.Join(", ", ZNetScene.instance.m_prefabs.Select(prefab => prefab.name))}");

            Say("== The player spawns and the frame ticks");
            Player player = Host.SpawnPlayer("Ragnar");
            manager.SendMessage("Update");
            player.SendMessage("FixedUpdate");
            var hammer = (PieceTable)Resources.FindObjectsOfTypeAll(typeof(PieceTable)).First();
            Say($"Hammer pieces: {string.Join(", ", hammer.m_pieces.Select(piece => piece.name))}");

            Say("== Two shrines stand in the world");
            // Turned 90° about Y, so this shrine faces +X, and a teleport to it lands at (102.5,
            // 1, 51.5).
            ZDOMan.instance.CreateNewZDO("wayshrine", new Vector3(100f, 0f, 50f), new Quaternion(0f, 0.70710677f, 0f, 0.70710677f));
            ZDOMan.instance.CreateNewZDO("wayshrine_frost", new Vector3(-300f, 20f, 200f), Quaternion.identity);

            Say("== The player uses a way stone");
            // The patch always returns false, so "consumed" prints true.
            bool used = new GameObject("waystone").AddComponent<WayStone>().Interact(player, false, false);
            // No key is pressed, so the map stays in Heimdall mode.
            Minimap.instance.SendMessage("Update");
            Say($"Interaction consumed: {!used}; map mode: {Minimap.instance.m_mode}");
            Say($"Shrine pins: {string.Join(", ", WayExt.way_list.Values.Select(pin => $"{pin.m_type} at {pin.m_pos}"))}");

            Say("== The player clicks beside the first shrine on the map");
            ZInput.mousePosition = new Vector3(98f, 52f, 0f);
            Minimap.instance.SendMessage("OnMapLeftClick");
            Say($"Map mode: {Minimap.instance.m_mode}");
            // DoBiFrostStuff waits 2 + 2 + 1 seconds before teleporting; 5.5 seconds leaves room
            // for it to finish.
            Thread.Sleep(5500);
            Say($"Ragnar stands at {player.transform.position}");

            Say("== The admin types the shrine command");
            var console = new GameObject("_Console").AddComponent<Console>();
            console.m_input.text = "/wayshrine_rg";
            console.InputText();
            Say($"Shrines queued for destruction: {ZDOMan.instance.m_destroySendList.Count}; locations generated: {ZoneSystem.instance.m_locationsGenerated}");
        }
    }
}

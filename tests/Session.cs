/*
 * Builds one game world shared by every test class. Plug-ins load first, then the world starts,
 * the hammer piece table is found and a player is spawned. Tests restore the world through Reset
 * and read minimap pins and shrine pin types through the static helpers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DordaLio;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The plug-ins as the host loads them, once per run (Harmony's patches are process-wide), in a host's world.</summary>
    public sealed class Session
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the plug-ins are loaded before
        /// the world starts.
        /// </summary>
        public readonly GameObject Manager = Host.LoadPlugins();
        public readonly Player Player;
        public readonly PieceTable Hammer;

        public Session()
        {
            Host.StartWorld();
            Hammer = (PieceTable)Resources.FindObjectsOfTypeAll(typeof(PieceTable)).First(table => table.name == "_HammerPieceTable");
            Player = Host.SpawnPlayer("Ragnar");
        }

        /// <summary>Back to the host's state before each test: host flags, no ZDOs, default settings, the shrine map left as a player leaves it.</summary>
        public void Reset()
        {
            ZNet.instance.m_isServer = true;
            ZNet.instance.m_isDedicated = false;
            // A fresh ZDO manager drops every object earlier tests created, so the force-send,
            // sync and destroy lists start empty.
            ZDOMan.instance = new ZDOMan(1);
            ZInput.m_pressed.Clear();
            Player.m_localPlayer = Player;
            Player.m_messages.Clear();
            Player.m_nonTeleportableItems = 0;
            Player.transform.position = default;
            DordaLioPlugin.isAdmin = true;
            DordaLioPlugin.teleportable.Value = false;
            DordaLioPlugin.originalFunc.Value = false;
            DordaLioPlugin.disableShout.Value = false;
            DordaLioPlugin.disableBifrostEffect.Value = false;
            DordaLioPlugin.AlwaysShowPins.Value = false;
            WayExt.list_populated = false;
            WayExt.isHeimdallMode = true;
            // Map is held for exactly one minimap Update and then released, so no later Update
            // sees it pressed.
            ZInput.m_pressed.Add("Map");
            Minimap.instance.SendMessage("Update");
            ZInput.m_pressed.Clear();
        }

        public static List<Minimap.PinData> Pins() =>
            (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance);

        public static readonly string[] ShrineNames = { "wayshrine", "wayshrine_ash", "wayshrine_frost", "wayshrine_plains", "wayshrine_skull", "wayshrine_skull_2" };

        /// <summary>
        /// Built anew on each read. Its order matches ShrineNames, which tests rely on when they
        /// compare the two.
        /// </summary>
        public static Minimap.PinType[] ShrinePinTypes => new[]
        {
            WayExt.way_pin_type, WayExt.way_pin_type_ash, WayExt.way_pin_type_frost,
            WayExt.way_pin_type_plains, WayExt.way_pin_type_skull, WayExt.way_pin_type_skull_2
        };
    }

    /// <summary>
    /// xUnit creates one Session for every class in the "session" collection and runs those classes
    /// one at a time, so they share the world and its global state without racing.
    /// </summary>
    [CollectionDefinition("session")]
    public class SessionCollection : ICollectionFixture<Session> { }
}

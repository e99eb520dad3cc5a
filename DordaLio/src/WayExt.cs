/*
 * Runs wayshrine fast travel as Harmony patches on the minimap, the waystone and teleport
 * triggers. Touching a waystone, or a trigger object named with "Murder_hole", switches the map
 * into a selection mode. In that mode only wayshrine pins are shown, and a left click or the
 * gamepad A button teleports the player to the shrine nearest the cursor. Pins are rebuilt from
 * the world's wayshrine ZDOs. A server does this locally, while a client asks the server to
 * force-send those ZDOs and rebuilds its pins whenever ZDO data arrives. The static fields below
 * are the state shared by every patch, and the Minimap.Start postfix resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DordaLio;

/// <summary>
/// Static holder for the shared state, the helpers and the nested Harmony patch classes, which
/// Harmony finds through their attributes.
/// </summary>
public class WayExt
{
    /// <summary>
    /// One list per wayshrine prefab, in the same order as the prefab names and pin types below;
    /// each rebuild replaces all six with new lists.
    /// </summary>
    public static List<ZDO> waylist;
    public static List<ZDO> waylist2;
    public static List<ZDO> waylist3;
    public static List<ZDO> waylist4;
    public static List<ZDO> waylist5;
    public static List<ZDO> waylist6;

    /// <summary>
    /// Maps each wayshrine ZDO to the minimap pin made for it; the closest-shrine lookup walks this
    /// dictionary and reads pin positions from its values.
    /// </summary>
    public static Dictionary<ZDO, Minimap.PinData> way_list;
    /// <summary>
    /// Running count of wayshrine ZDOs, written by the client ZDO-data postfix and the server
    /// sync-list prefix.
    /// </summary>
    public static int way_list_size;
    /// <summary>
    /// True while the map is in shrine selection mode; the pin, input and click patches all branch
    /// on it.
    /// </summary>
    public static bool isHeimdallMode = false;
    /// <summary>
    /// Guard that lets ListCheck run its rebuild or request only once until Minimap.Start clears
    /// it.
    /// </summary>
    public static bool list_populated = false;

    /// <summary>
    /// Prefab names queried through GetAllZDOsWithPrefab, each paired with the pin type and icon of
    /// the same suffix.
    /// </summary>
    public static readonly string wayshrine_name = "wayshrine";
    public static readonly string wayshrine_name_ash = "wayshrine_ash";
    public static readonly string wayshrine_name_frost = "wayshrine_frost";
    public static readonly string wayshrine_name_plains = "wayshrine_plains";
    public static readonly string wayshrine_name_skull = "wayshrine_skull";
    public static readonly string wayshrine_name_skull_2 = "wayshrine_skull_2";

    /// <summary>
    /// Custom numeric pin types 200 to 205, so the patches can tell these pins apart by m_type
    /// alone.
    /// </summary>
    public static Minimap.PinType way_pin_type = (Minimap.PinType)200;
    public static Minimap.PinType way_pin_type_ash = (Minimap.PinType)201;
    public static Minimap.PinType way_pin_type_frost = (Minimap.PinType)202;
    public static Minimap.PinType way_pin_type_plains = (Minimap.PinType)203;
    public static Minimap.PinType way_pin_type_skull = (Minimap.PinType)204;
    public static Minimap.PinType way_pin_type_skull_2 = (Minimap.PinType)205;

    /// <summary>
    /// Sprites taken from each shrine Piece's m_icon by Load_AssignIcons.
    /// </summary>
    public static Sprite way_icon;
    public static Sprite way_icon_ash;
    public static Sprite way_icon_frost;
    public static Sprite way_icon_plains;
    public static Sprite way_icon_skull;
    public static Sprite way_icon_skull_2;

    /// <summary>
    /// Rebuilds every wayshrine pin from the current ZDO set: it requeries the six lists, removes
    /// all pins of the six custom types, then adds one pin per ZDO with an empty name.
    /// </summary>
    public static void ResetTheFuckingPins()
    {
        waylist = new List<ZDO>();
        waylist2 = new List<ZDO>();
        waylist3 = new List<ZDO>();
        waylist4 = new List<ZDO>();
        waylist5 = new List<ZDO>();
        waylist6 = new List<ZDO>();

        // A fresh dictionary is needed because Add throws on a key that is already present; each
        // ZDO appears in only one prefab list, so no duplicates occur within one rebuild.
        way_list = new Dictionary<ZDO, Minimap.PinData>();
        
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name, waylist);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_ash, waylist2);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_frost, waylist3);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_plains, waylist4);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull, waylist5);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull_2, waylist6);

        // m_pins is private, so it is read through reflection, and ToList takes a copy because
        // RemovePin changes the list while it is being walked.
        foreach (var pin in ((GetInstanceField<Minimap>(Minimap.instance, "m_pins")) as List<Minimap.PinData>)!.ToList())
        {
            if (pin.m_type == way_pin_type 
                || pin.m_type == way_pin_type_ash
                || pin.m_type == way_pin_type_frost
                || pin.m_type == way_pin_type_plains
                || pin.m_type == way_pin_type_skull
                || pin.m_type == way_pin_type_skull_2)
            {
                Minimap.instance.RemovePin(pin);
            }
        }
        
        foreach (var way in waylist)
        {
            // The two false arguments are AddPin's save and checked flags, so these pins are
            // neither stored with the player's own pins nor marked.
            var pin = Minimap.instance.AddPin(way.GetPosition(), way_pin_type, "", false, false);
            WayExt.way_list.Add(way, pin);
            // On the server, each shrine ZDO is force-sent so that clients receive it even when it
            // is not near them.
            if (ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
        
        foreach (var way in waylist2)
        {
            var pin = Minimap.instance.AddPin(way.GetPosition(), way_pin_type_ash, "", false, false);
            WayExt.way_list.Add(way, pin);
            if (ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
        
        foreach (var way in waylist3)
        {
            var pin = Minimap.instance.AddPin(way.GetPosition(), way_pin_type_frost, "", false, false);
            WayExt.way_list.Add(way, pin);
            if (ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
        
        foreach (var way in waylist4)
        {
            var pin = Minimap.instance.AddPin(way.GetPosition(), way_pin_type_plains, "", false, false);
            WayExt.way_list.Add(way, pin);
            if (ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
        
        foreach (var way in waylist5)
        {
            var pin = Minimap.instance.AddPin(way.GetPosition(), way_pin_type_skull, "", false, false);
            WayExt.way_list.Add(way, pin);
            if (ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
        
        foreach (var way in waylist6)
        {
            var pin = Minimap.instance.AddPin(way.GetPosition(), way_pin_type_skull_2, "", false, false);
            WayExt.way_list.Add(way, pin);
            if (ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
    }

    /// <summary>
    /// Entry point used when selection mode opens.
    /// </summary>
    public static void ListCheck()
    {
        if (list_populated) 
        {
            return;
        }

        // Set before the branch, so a client that has not yet received any reply will not send the
        // request a second time.
        list_populated = true;
        if (ZNet.instance.IsServer())
        {
            ResetTheFuckingPins();
        }
        else
        {
            ZPackage pack = new ZPackage();
            // The empty package is sent without a target peer; the receiving RequestWayZDOs
            // answers by force-sending the ZDOs, and the client rebuilds its pins in the
            // RPC_ZDOData postfix.
            ZRoutedRpc.instance.InvokeRoutedRPC(DordaLioPlugin.RequestWayZDOs_RPC, pack);
        }
    }
    
    /// <summary>
    /// Called from the instruction inserted by the UpdateLocationPins transpiler, which leaves its
    /// string on the evaluation stack in place of the original value.
    /// </summary>
    public static string GetLocalized(string param)
    {
        return Localization.instance.Localize(param);
    }

    /// <summary>
    /// Runs only while way_icon is still null, so later calls after the first map start reuse the
    /// cached sprites.
    /// </summary>
    public static void Load_AssignIcons()
    {
        if (way_icon == null)
        {
            Piece shrine = DordaLioPlugin.wayshrine.GetComponent<Piece>();
            Piece shrine_ash = DordaLioPlugin.wayshrine_ash.GetComponent<Piece>();
            Piece shrine_frost = DordaLioPlugin.wayshrine_frost.GetComponent<Piece>();
            Piece shrine_plains = DordaLioPlugin.wayshrine_plains.GetComponent<Piece>();
            Piece shrine_skull = DordaLioPlugin.wayshrine_skull.GetComponent<Piece>();
            Piece shrine_skull_2 = DordaLioPlugin.wayshrine_skull_2.GetComponent<Piece>();

            way_icon = shrine.m_icon;
            way_icon_ash = shrine_ash.m_icon;
            way_icon_frost = shrine_frost.m_icon;
            way_icon_plains = shrine_plains.m_icon;
            way_icon_skull = shrine_skull.m_icon;
            way_icon_skull_2 = shrine_skull_2.m_icon;
        }
    }
    
    /// <summary>
    /// Registers the three wayshrine RPCs and the shout relay in a prefix on Game.Start.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public abstract class GameStart_Patch
    {
        private static void Prefix()
        {
            ZRoutedRpc.instance.Register<ZPackage>(DordaLioPlugin.DeleteWayZDOs_RPC, new Action<long, ZPackage>(WayExt.DeleteWayZDOs));
            ZRoutedRpc.instance.Register<ZPackage>(DordaLioPlugin.RequestWayZDOs_RPC, new Action<long, ZPackage>(RequestWayZDOs));
            ZRoutedRpc.instance.Register<ZPackage>(DordaLioPlugin.ProcessWayZDOs_RPC, new Action<long, ZPackage>(WayExt.ProcessWayZDOs));
            // The shout relay passes its arguments straight to Chat.RPC_ChatMessage, so an
            // "AzuWay" call shows up as an ordinary chat message.
            ZRoutedRpc.instance.Register<Vector3, int, string, string>("AzuWay", (sender, position, type, name, text) => Chat.instance.RPC_ChatMessage(sender, position, type, name, text));
        }
    }

    /// <summary>
    /// Runs after every UpdatePins call and overrides the visibility the game has just set on pin
    /// UI elements.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    private class FindBifrostHelper
    {
        private static void Postfix(List<Minimap.PinData> ___m_pins)
        {
            if (isHeimdallMode)
            {
                // In selection mode, wayshrine pins are shown and every other pin is hidden, which
                // leaves only valid targets to click.
                foreach (var m_pin in ___m_pins)
                {
                    if ((m_pin.m_type == way_pin_type
                         || m_pin.m_type == way_pin_type_ash
                         || m_pin.m_type == way_pin_type_frost
                         || m_pin.m_type == way_pin_type_plains
                         || m_pin.m_type == way_pin_type_skull
                         || m_pin.m_type == way_pin_type_skull_2) &&
                        m_pin.m_uiElement != null)
                    {
                        m_pin.m_uiElement.gameObject.SetActive(true);
                    }
                    else if (m_pin.m_uiElement != null)
                    {
                        m_pin.m_uiElement.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                // Outside selection mode, wayshrine pins stay hidden unless the AlwaysShowPins
                // setting is on, in which case vanilla visibility is kept.
                if (DordaLioPlugin.AlwaysShowPins.Value) return;
                foreach (var m_pin in ___m_pins)
                {
                    if (m_pin.m_type == way_pin_type
                        || m_pin.m_type == way_pin_type_ash
                        || m_pin.m_type == way_pin_type_frost
                        || m_pin.m_type == way_pin_type_plains
                        || m_pin.m_type == way_pin_type_skull
                        || m_pin.m_type == way_pin_type_skull_2)
                    {
                        if (m_pin.m_uiElement != null)
                        {
                            m_pin.m_uiElement.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Reads map input while in selection mode: map, escape or gamepad B leave the mode and A
    /// teleports.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Update")]
    private class BifrostHelperKeyInput
    {
        private static void Prefix(Minimap __instance)
        {
            if (!isHeimdallMode) return;
            // Leaving the mode comes before the map mode change, so the hidden map UI children are
            // restored first.
            if (ZInput.GetButtonDown("Map")
                || ZInput.GetButtonDown("JoyMap")
                || ZInput.GetKeyDown(KeyCode.Escape)
                || ZInput.GetButtonDown("JoyButtonB"))
            {
                LeaveHeimdallMode();
                SetMapMode(1);
            }
            else if (ZInput.GetButtonDown("JoyButtonA"))
            {
                DoBiFrostStuff();
            }
        }
    }
    
    /// <summary>
    /// A new Minimap means a new session state, so the guard and lists are cleared and the six
    /// custom pin types get their sprites.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Start")]
    private class AddWayshrineIcons
    {
        private static void Postfix(Minimap __instance)
        {
            // Clearing the guard lets the next ListCheck rebuild or request the pins again.
            WayExt.list_populated = false;
            waylist = null;
            way_list = null;
            Load_AssignIcons();

            // Without these SpriteData entries in m_icons, pins of types 200 to 205 would have no
            // matching sprite.
            Minimap.instance.m_icons.Add(new Minimap.SpriteData() 
                {m_name = way_pin_type, m_icon = way_icon});
            Minimap.instance.m_icons.Add(new Minimap.SpriteData() 
                {m_name = way_pin_type_ash, m_icon = way_icon_ash});
            Minimap.instance.m_icons.Add(new Minimap.SpriteData() 
                {m_name = way_pin_type_frost, m_icon = way_icon_frost});
            Minimap.instance.m_icons.Add(new Minimap.SpriteData() 
                {m_name = way_pin_type_plains, m_icon = way_icon_plains});
            Minimap.instance.m_icons.Add(new Minimap.SpriteData() 
                {m_name = way_pin_type_skull, m_icon = way_icon_skull});
            Minimap.instance.m_icons.Add(new Minimap.SpriteData() 
                {m_name = way_pin_type_skull_2, m_icon = way_icon_skull_2});
        }
    }
    
    /// <summary>
    /// Rewrites UpdateLocationPins so that a string value gets routed through GetLocalized.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
    private class LocalizeLocationPinNames
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getLocalized = AccessTools.Method(typeof(WayExt), "GetLocalized", 
                new Type[] { typeof(string)}, null);
            
            var list = new List<CodeInstruction>(instructions);
            for (int i = 0; i < list.Count; i++)
            {
                // The anchor is every Box opcode; the call is inserted three instructions after
                // it, on the assumption that a string is on the stack there.
                if (list[i].opcode != OpCodes.Box) continue;
                // Inserting shifts the later items, but the inserted instruction is a Call rather
                // than a Box, so the loop never matches its own insertions.
                list.Insert(i + 3, new CodeInstruction(OpCodes.Call, getLocalized));
            }
            return list.AsEnumerable();
        }
    }
    
    /// <summary>
    /// In selection mode, a left click teleports instead of doing the vanilla map action.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    private class BifrostHelperLeftClick
    {
        private static bool Prefix(Minimap __instance)
        {
            if (isHeimdallMode)
            {
                DoBiFrostStuff();
                // Returning false skips the original OnMapLeftClick.
                return false;
            }
            return true;
        }
    }
    
    /// <summary>
    /// This patch and the next two block the vanilla double, right and middle click handlers only
    /// while in selection mode.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    private class BlockVanillaTeleportHelper
    {
        private static bool Prefix(Minimap __instance)
        {
            if (isHeimdallMode) return false;
            return true;
        }
    }
    
    [HarmonyPatch(typeof(Minimap), "OnMapRightClick")]
    private class BlockVanillaMarkHelper
    {
        static bool Prefix(Minimap __instance, UIInputHandler handler)
        {
            if (isHeimdallMode) return false;
            return true;
        }
    }
    
    [HarmonyPatch(typeof(Minimap), "OnMapMiddleClick")]
    private class BlockVanillaPinsClear
    {
        private static bool Prefix(Minimap __instance, UIInputHandler handler)
        {
            if (isHeimdallMode) return false;
            return true;
        }
    }

    /// <summary>
    /// On clients, after each ZDO data packet, the wayshrine lists are counted and the pins are
    /// rebuilt, so force-sent shrines show up as soon as they arrive.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    private class CheckBeforeSkullsArrive
    {
        private static void Postfix()
        {
            // Servers skip this because they rebuild through ListCheck instead.
            if (ZNet.instance.IsServer()) return;

            waylist = new List<ZDO>();
            waylist2 = new List<ZDO>();
            waylist3 = new List<ZDO>();
            waylist4 = new List<ZDO>();
            waylist5 = new List<ZDO>();
            waylist6 = new List<ZDO>();

            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name, waylist);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_ash, waylist2);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_frost, waylist3);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_plains, waylist4);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull, waylist5);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull_2, waylist6);
            // Sum of the six prefab lists, for example 3 + 0 + 2 + 0 + 1 + 0 = 6 shrines.
            WayExt.way_list_size = waylist.Count + waylist2.Count + waylist3.Count + waylist4.Count + waylist5.Count + waylist6.Count;
            ResetTheFuckingPins();
        }
    }
    
    /// <summary>
    /// Replaces waystone interaction and always returns false, so the vanilla Interact never runs.
    /// </summary>
    [HarmonyPatch(typeof(WayStone), "Interact")]
    private class CanInteractWithWaystone
    {
        private static bool Prefix(WayStone __instance)
        {
            // With no local player there is nothing to teleport, and the original is still
            // skipped.
            if (Player.m_localPlayer == null) return false;
            if (Player.m_localPlayer.IsTeleportable() || DordaLioPlugin.teleportable.Value)
            {
                if (!DordaLioPlugin.originalFunc.Value)
                {
                    HeimdallMode();
                    SetMapMode(2);
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, DordaLioPlugin.SkullPrompt);
                }
            }
            else
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, DordaLioPlugin.TeleProm);
            }
            // When the originalFunc setting is on, the player can teleport and nothing happens,
            // yet the vanilla method is still skipped.
            return false;
        }
    }
    
    /// <summary>
    /// The postfix ORs the teleportable setting onto the vanilla result, so turning the setting on
    /// makes every call report true.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
    private class EverythingTeleportable
    {
        private static void Prefix(ref bool __result)
        {
            __result = __result || DordaLioPlugin.teleportable.Value;
        }
        private static void Postfix(ref bool __result)
        {
            __result = __result || DordaLioPlugin.teleportable.Value;
        }
    }
    
    /// <summary>
    /// Prefix only, so the vanilla trigger logic still runs after it.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
    private class BifrostToHomepoint
    {

        private static void Prefix(TeleportWorldTrigger __instance, Collider collider)
        {
            var charc = collider.GetComponent<Player>();
            if (charc == null) return;
            if (Player.m_localPlayer != charc) return;
            // Acts only for the local player entering a trigger object whose name contains
            // "Murder_hole".
            if (!__instance.gameObject.name.Contains("Murder_hole")) return;

            if (!Player.m_localPlayer.IsTeleportable() && !DordaLioPlugin.teleportable.Value)
            {
                charc.Message(MessageHud.MessageType.Center, DordaLioPlugin.TeleProm);
                return;
            }

            HeimdallMode();
            SetMapMode(2);
            if (!DordaLioPlugin.disableShout.Value)
            {
                // The shout is routed to this peer's own id, where the "AzuWay" handler turns it
                // into a chat message at the player's head position.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "AzuWay", charc.GetHeadPoint(), 2, charc.GetPlayerName(), DordaLioPlugin.customShout.Value);
            }
            charc.Message(MessageHud.MessageType.Center, DordaLioPlugin.SkullPrompt);
        }
    }

    /// <summary>
    /// Server-side prefix that appends every wayshrine ZDO to the list being built for sync, so
    /// shrines are included in each sync.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
    private class CreateRemainPinsList
    {
        private static void Prefix(List<ZDO> toSync)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            if (toSync == null)
            {
                toSync = new List<ZDO>();
            }

            // GetAllZDOsWithPrefab adds to the list passed in, so all six prefabs pile into toSync
            // after whatever entries it already held.
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name, toSync);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_ash, toSync);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_frost, toSync);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_plains, toSync);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull, toSync);
            ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull_2, toSync);
            // way_list_size ends up as the list's total length, including entries that were there
            // before the shrines were appended.
            if (WayExt.way_list_size == toSync.Count) return;
            WayExt.way_list_size = toSync.Count;
        }
    }

    /// <summary>
    /// Teleports to the shrine nearest the cursor after a paced sequence: 2 seconds, a message, 2
    /// more seconds, the optional effects, then 1 second before the jump.
    /// </summary>
    private static async void DoBiFrostStuff()
    {
        ZDO wayshrine = GetClosestWayshrine();
        // Returns before leaving selection mode, so a click far from any pin keeps the map open.
        if (wayshrine == null || !Player.m_localPlayer.IsTeleportable()) return;

        var position = wayshrine.GetPosition();
        var quaternion = wayshrine.GetRotation();
        // One unit in front of the shrine along its facing, plus one unit up; a shrine at (100,
        // 30, 200) facing +z gives (100, 31, 201).
        Vector3 destination = position + (quaternion * Vector3.forward) + Vector3.up;
        LeaveHeimdallMode();
        SetMapMode(1);

        // async void means any exception after an await is not observed by a caller; the method is
        // started from input patches only.
        await Task.Delay(TimeSpan.FromSeconds(2));
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, DordaLioPlugin.Bif_1);
        await Task.Delay(TimeSpan.FromSeconds(2));
        var bif = ZNetScene.instance.GetPrefab("wayshrine_bifrost");
        var beam = ZNetScene.instance.GetPrefab("wayshrine_beam");
        ZNetScene.instance.GetPrefab("azu_way_bifrost_effect");
        if (bif != null && beam != null && !DordaLioPlugin.disableBifrostEffect.Value)
        {
            UnityEngine.Object.Instantiate(bif, 
                Player.m_localPlayer.transform.position, Quaternion.identity);
            try
            {
                beam.GetComponentInChildren<AudioSource>().outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            }
            catch
            {
                Debug.Log("Nothing at AudioGetter~");
            }
            UnityEngine.Object.Instantiate(beam, 
                Player.m_localPlayer.transform.position, Quaternion.identity);
        }

        await Task.Delay(TimeSpan.FromSeconds(1));
        
        var player = Player.m_localPlayer;
        // The extra 1.5 on x and z makes the example land at (101.5, 31, 202.5), keeping the
        // shrine's rotation.
        player.TeleportTo(new Vector3(destination.x + 1.5f, destination.y, destination.z + 1.5f), quaternion, true);
        // Resets the last ground touch time to zero for the teleported player.
        player.m_lastGroundTouch = 0;
    }

    /// <summary>
    /// Invokes the private Minimap.SetMapMode through reflection; this code passes 2 on entering
    /// selection mode and 1 on leaving it.
    /// </summary>
    public static void SetMapMode(int mode)
    {
        MethodInfo method = AccessTools.Method(typeof(Minimap), "SetMapMode");
        method.Invoke(Minimap.instance, new object[] { mode });
    }

    /// <summary>
    /// Unboxes the private m_largeZoom field as a float, which throws if the field holds another
    /// type.
    /// </summary>
    private static float GetMinimapLargeZoom()
    {
        return (float)WayExt.GetInstanceField<Minimap>(Minimap.instance, "m_largeZoom");
    }
    
    /// <summary>
    /// Reads a field of any visibility, instance or static; a missing name yields a null FieldInfo
    /// and a NullReferenceException.
    /// </summary>
    private static object GetInstanceField<T>(T instance, string fieldName)
    {
        var bindFlags = BindingFlags.Instance | BindingFlags.NonPublic 
                                                | BindingFlags.Public | BindingFlags.Static;
        var field = typeof(T).GetField(fieldName, bindFlags);
        return field!.GetValue(instance);
    }

    /// <summary>
    /// Sets the flag before ListCheck so that pin visibility follows the mode, then hides two map
    /// UI children found three parents above m_selectedIcon0.
    /// </summary>
    private static void HeimdallMode()
    {
        isHeimdallMode = true;
        ListCheck();
        // The child indices 2 and 3 match the ones LeaveHeimdallMode re-enables, so the two
        // methods must stay in step.
        var reaper = Minimap.instance.m_selectedIcon0.transform.parent.parent.parent;
        reaper.GetChild(2).gameObject.SetActive(false);
        reaper.GetChild(3).gameObject.SetActive(false);
    }

    /// <summary>
    /// Undoes HeimdallMode: it clears the flag and re-shows the same two UI children.
    /// </summary>
    private static void LeaveHeimdallMode()
    {
        isHeimdallMode = false;
        var reaper = Minimap.instance.m_selectedIcon0.transform.parent.parent.parent;
        reaper.GetChild(2).gameObject.SetActive(true);
        reaper.GetChild(3).gameObject.SetActive(true);
    }

    /// <summary>
    /// Reverse lookup by linear scan; with no match, FirstOrDefault gives a default pair whose Key
    /// is null.
    /// </summary>
    public static ZDO GetZDObyValue(Minimap.PinData data)
    {
        return WayExt.way_list.FirstOrDefault(x => x.Value == data).Key;
    }
    
    /// <summary>
    /// Returns the shrine whose pin is nearest the cursor's map point on the XZ plane, limited to a
    /// radius that grows with the large map zoom, or null.
    /// </summary>
    public static ZDO GetClosestWayshrine()
    {
        ZDO result = null;
        float closestDistance = 999999f;
        if (WayExt.way_list.Count <= 0)
        {
            result = null;
        }
        else
        {
            var position = (Vector3)typeof(Minimap).GetMethod("GetMapPoint", 
                                    BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Minimap.instance, new object[] { ZInput.mousePosition });
            float largeZoom = GetMinimapLargeZoom();
            // Radius is largeZoom × 512; a zoom of 0.5 allows pins within 256 units.
            float maxDistance = largeZoom * 2f * 128f * 2f;
            Minimap.PinData pinData = null;
            foreach (var pair in WayExt.way_list)
            {
                float distance = Utils.DistanceXZ(position, pair.Value.m_pos);
                // The pinData null check makes the first pin in range win even if it is farther
                // than the 999999 starting distance.
                if (distance < maxDistance && (distance < closestDistance || pinData == null))
                {
                    pinData = pair.Value;
                    result = pair.Key;
                    closestDistance = distance;
                }
            }
        }

        return result;
    }
    
    /// <summary>
    /// Server handler for the client request; the package content is ignored.
    /// </summary>
    public static void RequestWayZDOs(long sender, ZPackage pkg)
    {
        var zdos = new List<ZDO>();
        
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name, zdos);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_ash, zdos);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_frost, zdos);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_plains, zdos);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull, zdos);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull_2, zdos);

        if (zdos.Count == 0) return;
        
        foreach (var way in zdos)
        {
            // Force-sending makes the client receive each shrine ZDO, which then triggers its
            // RPC_ZDOData postfix.
            ZDOMan.instance.ForceSendZDO(way.m_uid);
        }
    }
    
    /// <summary>
    /// Queues every wayshrine ZDO for destruction and removes all custom wayshrine pins.
    /// </summary>
    public static void DeleteWayZDOs(long sender, ZPackage pkg)
    {
        // Only calls from the server peer are acted on.
        if (sender != ZRoutedRpc.instance.GetServerPeerID()) return;
        var ZDOs = new List<ZDO>();
        
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name, ZDOs);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_ash, ZDOs);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_frost, ZDOs);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_plains, ZDOs);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull, ZDOs);
        ZDOMan.instance.GetAllZDOsWithPrefab(WayExt.wayshrine_name_skull_2, ZDOs);

        // With no shrine ZDOs it returns early, so any existing pins are then left in place.
        if (ZDOs.Count == 0) return;
        
        foreach (var way in ZDOs)
        {
            ZDOMan.instance.m_destroySendList.Add(way.m_uid);
        }
        
        foreach (var pin in ((GetInstanceField<Minimap>(Minimap.instance, "m_pins")) as List<Minimap.PinData>)!.ToList())
        {
            if (pin.m_type == way_pin_type || pin.m_type == way_pin_type_ash || pin.m_type == way_pin_type_frost
                || pin.m_type == way_pin_type_plains || pin.m_type == way_pin_type_skull || pin.m_type == way_pin_type_skull_2)
            {
                Minimap.instance.RemovePin(pin);
            }
        }
    }

    /// <summary>
    /// Reads a count followed by that many ZDOIDs from the package and discards them.
    /// </summary>
    public static void ProcessWayZDOs(long sender, ZPackage pkg)
    {
        if (pkg == null) return;
        if (pkg.Size() <= 0) return;
        // An empty package is turned away above, so ReadInt is reached only when the package has
        // data.
        int num = pkg.ReadInt();
        for (int i = 0; i < num; i++)
        {
            pkg.ReadZDOID();
        }
    }
    
    /// <summary>
    /// Builds a sprite from an image file; File.ReadAllBytes throws if the file is missing, and an
    /// empty file returns null.
    /// </summary>
    public static Sprite LoadSprite(string fileName)
    {
        var fileData = File.ReadAllBytes(fileName);
        if (fileData.Count() <= 0)
        {
            return null;
        }

        // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
        // decoded image.
        var tex = new Texture2D(2, 2);
        
        if (ImageConversion.LoadImage(tex, fileData))
        {
            // Covers the whole texture, with the pivot at the bottom-left corner and 100 pixels
            // per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0, 0), 100);
        }
        return null;
    }
}

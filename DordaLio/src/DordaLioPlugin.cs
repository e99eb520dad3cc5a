/*
 * Adds a set of shrine building pieces and a bifrost effect to the game as a BepInEx plugin. It
 * binds config entries that ServerSync can push from server to clients, then applies every Harmony
 * patch in the assembly. A ZNetScene.Awake prefix loads the prefabs from an embedded asset bundle
 * the first time and appends them to the scene's prefab list. For a player hosting a non-dedicated
 * server, the Player.OnSpawned and Player.FixedUpdate postfixes add the pieces to the hammer table
 * and make them removable. Those patches share the static isAdmin, hammerAdded and hammerTable
 * fields, and both expect LoadAssets to have filled the prefab fields first.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace DordaLio
{
    /// <summary>
    /// Soft dependency: if this plugin id is installed, this plugin loads after it, but it still
    /// loads when that plugin is absent.
    /// </summary>
    [BepInDependency("asharppen.valheim.spawn_that", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginId, "DordaLio", version)]
    public class DordaLioPlugin : BaseUnityPlugin
    {
        public const string PluginId = "renberex.Wayshrine";
        public const string ModName = "Wayshrine";
        public const string version = "1.0.5";
        public const string RequestWayZDOs_RPC = "WAYSHRINE_RPC_1";
        public const string ProcessWayZDOs_RPC = "WAYSHRINE_RPC_2";
        public const string DeleteWayZDOs_RPC = "DordaLio_onReceiveCommand";
        public const string SkullPrompt = "The shrine map is open: pick a wayshrine";
        public const string TeleProm = "You can't teleport with what you carry";
        public const string Bif_1 = "The Bifrost opens";
        /// <summary>
        /// Created in the constructor with both current and minimum required version set to the
        /// version constant, so a peer must report at least this build's version for ServerSync to
        /// accept it.
        /// </summary>
        private readonly ConfigSync _configSync;
        private Harmony _harmony;
        public static ManualLogSource logger;
        public static GameObject wayshrine;
        public static GameObject wayshrine_ash;
        public static GameObject wayshrine_plains;
        public static GameObject wayshrine_frost;
        public static GameObject wayshrine_skull;
        public static GameObject wayshrine_skull_2;
        public static GameObject vfx_bifrost;
        private static Recipe recipe;
        public static bool valid_server;
        public static bool isAdmin;
        public static bool hammerAdded;
        /// <summary>
        /// Set only at the end of LoadAssets so that later ZNetScene.Awake calls skip reloading the
        /// bundle.
        /// </summary>
        private static bool has_loaded_anything;
        public static ConfigEntry<bool> serverConfigLocked;
        public static ConfigEntry<int> nexusID;
        public static ConfigEntry<bool> teleportable;
        public static ConfigEntry<bool> disableShout;
        public static ConfigEntry<string> customShout;
        public static ConfigEntry<bool> AlwaysShowPins;
        public static ConfigEntry<bool> disableBifrostEffect;
        public static ConfigEntry<bool> originalFunc;
        /// <summary>
        /// Filled by whichever player patch first finds the piece table named "_HammerPieceTable",
        /// then reused by both patches.
        /// </summary>
        private static PieceTable hammerTable;

        public DordaLioPlugin()
        {
            _configSync = new ConfigSync(PluginId) { DisplayName = "wayshrine", CurrentVersion = version, MinimumRequiredVersion = version };
        }

        /// <summary>
        /// Binds the entry in the BepInEx config file and registers it with ServerSync; passing
        /// false for synchronizedSetting keeps the value local to each machine.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, description);
            _configSync.AddConfigEntry(configEntry).SynchronizedConfig = synchronizedSetting;
            return configEntry;
        }

        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        private void Awake()
        {
            serverConfigLocked = config("$Wayshrine_title", "$Wayshrine_forceconfig", false, "$Wayshrine_forceconfig");
            // ServerSync uses this locking entry to decide whether server values are forced onto
            // clients.
            _configSync.AddLockingConfigEntry(serverConfigLocked);
            nexusID = config("$Wayshrine_title", "$Wayshrine_nexus", 1298, "$Wayshrine_nexus_desc");
            teleportable = config("$Wayshrine_title", "$Wayshrine_teleportable", false, "$Wayshrine_teleportable_desc");
            disableShout = config("$Wayshrine_title", "$Wayshrine_disableshout", false, "$Wayshrine_disableshout_desc");
            originalFunc = config("$Wayshrine_title", "$Wayshrine_originalfunctionality", false, "$Wayshrine_originalfunctionality_desc");
            disableBifrostEffect = config("$Wayshrine_title", "$Wayshrine_disablebifrost", false, "$Wayshrine_disablebifrost_desc");
            AlwaysShowPins = config("$Wayshrine_title", "$Wayshrine_alwaysshowpins", false, "$Wayshrine_alwaysshowpins_desc");
            customShout = config("$Wayshrine_title", "$Wayshrine_customshout", "$Wayshrine_customshout_desc", "$Wayshrine_customshout_caption");
            // Patches every [HarmonyPatch] class in this assembly, both the nested ones below and
            // the console patch. Using PluginId as the Harmony id is what lets OnDestroy undo them
            // with UnpatchSelf.
            _harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginId);
        }

        /// <summary>
        /// Promotes the local player to isAdmin when this process is a server that is not
        /// dedicated, which means it is hosting locally. Once set, nothing in this class clears it,
        /// so the checks stop after the first promotion.
        /// </summary>
        private void Update()
        {
            if (Player.m_localPlayer == null) return;

            if (isAdmin)
            {
                return;
            }

            if (!ZNet.instance.IsServer())
            {
                return;
            }

            if (ZNet.instance.IsDedicated())
            {
                return;
            }

            isAdmin = true;
        }

        private void FixedUpdate()
        {
            if (Player.m_localPlayer == null) return;
        }

        /// <summary>
        /// Returns without adding anything when the scene, its list, or an empty list is passed.
        /// There is no duplicate check, so each call appends all seven objects again.
        /// </summary>
        public static void TryRegisterFabs(ZNetScene zNetScene)
        {
            if (zNetScene == null || zNetScene.m_prefabs == null || zNetScene.m_prefabs.Count <= 0)
                return;
            zNetScene.m_prefabs.Add(wayshrine);
            zNetScene.m_prefabs.Add(wayshrine_ash);
            zNetScene.m_prefabs.Add(wayshrine_frost);
            zNetScene.m_prefabs.Add(wayshrine_plains);
            zNetScene.m_prefabs.Add(wayshrine_skull);
            zNetScene.m_prefabs.Add(wayshrine_skull_2);
            zNetScene.m_prefabs.Add(vfx_bifrost);
        }

        /// <summary>
        /// Single throws when no manifest resource name, or more than one, contains the filename.
        /// For example, two embedded resources whose names both include "wayshrine" would make
        /// loading fail.
        /// </summary>
        private static AssetBundle GetAssetBundleFromResources(string filename)
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.Contains(filename));

            using Stream stream = execAssembly.GetManifestResourceStream(resourceName);
            return AssetBundle.LoadFromStream(stream);
        }

        /// <summary>
        /// Loads seven objects by name and configures the Piece component of the six building
        /// prefabs. The bifrost effect gets no Piece settings. Pieces start non-removable here, and
        /// the FixedUpdate patch later flips that for the admin host.
        /// </summary>
        public static void LoadAssets()
        {
            AssetBundle wayshrinebundle = GetAssetBundleFromResources("wayshrine");
            wayshrine = wayshrinebundle.LoadAsset<GameObject>("wayshrine");
            wayshrine_ash = wayshrinebundle.LoadAsset<GameObject>("wayshrine_ash");
            wayshrine_frost = wayshrinebundle.LoadAsset<GameObject>("wayshrine_frost");
            wayshrine_plains = wayshrinebundle.LoadAsset<GameObject>("wayshrine_plains");
            wayshrine_skull = wayshrinebundle.LoadAsset<GameObject>("wayshrine_skull");
            wayshrine_skull_2 = wayshrinebundle.LoadAsset<GameObject>("wayshrine_skull_2");
            vfx_bifrost = wayshrinebundle.LoadAsset<GameObject>("vfx_bifrost");

            // Each of the six building prefabs must carry a Piece component, otherwise the
            // assignments below throw.
            Piece w_component1 = wayshrine.GetComponent<Piece>();
            Piece w_component2 = wayshrine_ash.GetComponent<Piece>();
            Piece w_component3 = wayshrine_frost.GetComponent<Piece>();
            Piece w_component4 = wayshrine_plains.GetComponent<Piece>();
            Piece w_component5 = wayshrine_skull.GetComponent<Piece>();
            Piece w_component6 = wayshrine_skull_2.GetComponent<Piece>();
            w_component1.m_name = "wayshrine";
            w_component1.m_description = Localization.instance.Localize("wayshrine_desc");
            w_component1.m_canBeRemoved = false;
            w_component1.m_primaryTarget = false;
            w_component1.m_randomTarget = true;
            w_component1.m_enabled = true;

            w_component2.m_name = "wayshrine_ash";
            w_component2.m_description = Localization.instance.Localize("wayshrine_desc");
            w_component2.m_canBeRemoved = false;
            w_component2.m_primaryTarget = false;
            w_component2.m_randomTarget = true;
            w_component2.m_enabled = true;

            w_component3.m_name = "wayshrine_frost";
            w_component3.m_description = Localization.instance.Localize("wayshrine_desc");
            w_component3.m_canBeRemoved = false;
            w_component3.m_primaryTarget = false;
            w_component3.m_randomTarget = true;
            w_component3.m_enabled = true;

            w_component4.m_name = "wayshrine_plains";
            w_component4.m_description = Localization.instance.Localize("wayshrine_desc");
            w_component4.m_canBeRemoved = false;
            w_component4.m_primaryTarget = false;
            w_component4.m_randomTarget = true;
            w_component4.m_enabled = true;

            w_component5.m_name = "wayshrine_skull";
            w_component5.m_description = Localization.instance.Localize("wayshrine_desc");
            w_component5.m_canBeRemoved = false;
            w_component5.m_primaryTarget = false;
            w_component5.m_randomTarget = true;
            w_component5.m_enabled = true;

            w_component6.m_name = "wayshrine_skull";
            w_component6.m_description = Localization.instance.Localize("wayshrine_desc");
            w_component6.m_canBeRemoved = false;
            w_component6.m_primaryTarget = false;
            w_component6.m_randomTarget = true;
            w_component6.m_enabled = true;

            // Unload(false) frees the bundle but keeps the objects already loaded from it usable,
            // so the static prefab fields stay valid.
            if (wayshrinebundle is not null)
                wayshrinebundle.Unload(false);
            // Reached only if every load and assignment above succeeded. If any of them throws,
            // the flag stays false and the next ZNetScene.Awake tries again.
            has_loaded_anything = true;
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake never reached the patching step.
            _harmony?.UnpatchSelf();
        }

        [HarmonyPatch(typeof(ZNetScene))]
        [HarmonyPatch("Awake")]
        public static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Returning true lets the original Awake run after the prefabs are in m_prefabs.
            /// Assets load only on the first call, guarded by has_loaded_anything.
            /// </summary>
            public static bool Prefix(ZNetScene __instance)
            {
                if (!has_loaded_anything)
                    LoadAssets();
                DordaLioPlugin.TryRegisterFabs(__instance);
                ZLog.Log("Prefabs added.");
                return true;
            }
        }

        [HarmonyPatch(typeof(Player))]
        [HarmonyPatch("OnSpawned", MethodType.Normal)]
        public static class Player_OnSpawned_Patch
        {
            public static void Postfix(Player __instance)
            {
                PieceTable hammer;
                // Both RPCs are sent with empty packages to the server peer on every spawn, for
                // every player, before the admin check below.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestWayZDOs_RPC, new ZPackage());
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ProcessWayZDOs_RPC, new ZPackage());

                // Same promotion rule as Update. Any other non-admin returns here, so only a local
                // host adds pieces to the hammer.
                if (!isAdmin && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
                {
                    isAdmin = true;
                }
                else if (!isAdmin)
                {
                    return;
                }

                // hammerAdded is shared with Player_FU_Patch, so whichever runs first adds the
                // pieces and the other doesn't add them again.
                if (hammerAdded)
                {
                    return;
                }

                // Searches all loaded PieceTable objects and keeps the first one named
                // "_HammerPieceTable". If none matches, hammerTable keeps whatever value it had
                // before.
                UnityEngine.Object[] tables = Resources.FindObjectsOfTypeAll(typeof(PieceTable));

                for (int j = 0; j < tables.Length; j++)
                {
                    hammer = (PieceTable)tables[j];
                    if (hammer.name == "_HammerPieceTable")
                    {
                        hammerTable = hammer;
                        break;
                    }
                }

                // Only the first prefab is checked, on the assumption that all six are always
                // added together.
                if (hammerTable.m_pieces.Contains(wayshrine))
                {
                    return;
                }

                // Add wayshrine to the hammer piece table
                hammerTable.m_pieces.Add(wayshrine);
                hammerTable.m_pieces.Add(wayshrine_ash);
                hammerTable.m_pieces.Add(wayshrine_frost);
                hammerTable.m_pieces.Add(wayshrine_plains);
                hammerTable.m_pieces.Add(wayshrine_skull);
                hammerTable.m_pieces.Add(wayshrine_skull_2);

                hammerAdded = true;
            }
        }

        [HarmonyPatch(typeof(Player))]
        [HarmonyPatch("FixedUpdate", MethodType.Normal)]
        public static class Player_FU_Patch
        {
            /// <summary>
            /// Runs every physics tick until the pieces are removable and added, then returns immediately.
            /// </summary>
            public static void Postfix(Player __instance)
            {
                // && binds tighter than ||, so this reads !isAdmin || (hammerAdded && removable).
                // Example: the spawn patch set hammerAdded, but LoadAssets left m_canBeRemoved
                // false. This tick runs the body, which flips the flag and then returns at the
                // Contains check. Every later tick exits here.
                if (!isAdmin || hammerAdded && wayshrine.GetComponent<Piece>().m_canBeRemoved)
                {
                    return;
                }

                // The flag is changed on the shared prefabs, not on pieces already placed in the
                // world.
                Piece w_component1 = wayshrine.GetComponent<Piece>();
                Piece w_component2 = wayshrine_ash.GetComponent<Piece>();
                Piece w_component3 = wayshrine_frost.GetComponent<Piece>();
                Piece w_component4 = wayshrine_plains.GetComponent<Piece>();
                Piece w_component5 = wayshrine_skull.GetComponent<Piece>();
                Piece w_component6 = wayshrine_skull_2.GetComponent<Piece>();
                w_component1.m_canBeRemoved = true;
                w_component2.m_canBeRemoved = true;
                w_component3.m_canBeRemoved = true;
                w_component4.m_canBeRemoved = true;
                w_component5.m_canBeRemoved = true;
                w_component6.m_canBeRemoved = true;

                PieceTable hammer;
                UnityEngine.Object[] tables = Resources.FindObjectsOfTypeAll(typeof(PieceTable));

                for (int j = 0; j < tables.Length; j++)
                {
                    hammer = (PieceTable)tables[j];
                    if (hammer.name == "_HammerPieceTable")
                    {
                        hammerTable = hammer;
                        break;
                    }
                }

                // Returns when the spawn patch already added the pieces; in that case hammerAdded
                // was already set there.
                if (hammerTable.m_pieces.Contains(wayshrine))
                {
                    return;
                }

                hammerTable.m_pieces.Add(wayshrine);
                hammerTable.m_pieces.Add(wayshrine_ash);
                hammerTable.m_pieces.Add(wayshrine_frost);
                hammerTable.m_pieces.Add(wayshrine_plains);
                hammerTable.m_pieces.Add(wayshrine_skull);
                hammerTable.m_pieces.Add(wayshrine_skull_2);

                // Marks the pieces as added so the spawn patch skips its own add. Together with
                // m_canBeRemoved now true, it also ends this postfix's work.
                hammerAdded = true;
            }
        }
    }
}

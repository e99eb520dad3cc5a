/*
 * Checks what loading the plug-ins in the shared Session registers: the wayshrine plug-in's
 * settings, their server sync and its Harmony patches, and the two backpack items with their
 * recipes. Each test starts from Session.Reset, called in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DordaLio;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ServerSync;
using Xunit;

namespace Tests
{
    [Collection("session")]
    public class LoadTests
    {
        private readonly Session session;

        public LoadTests(Session session)
        {
            this.session = session;
            session.Reset();
        }

        [Fact]
        public void WayshrineBindsItsSettingsSyncsThemAndPatchesTheGameUntilDestroyed()
        {
            var plugin = session.Manager.GetComponent<DordaLioPlugin>();
            var expected = new Dictionary<string, object>
            {
                ["$Wayshrine_forceconfig"] = false, ["$Wayshrine_nexus"] = 1298, ["$Wayshrine_teleportable"] = false,
                ["$Wayshrine_disableshout"] = false, ["$Wayshrine_originalfunctionality"] = false, ["$Wayshrine_disablebifrost"] = false,
                ["$Wayshrine_alwaysshowpins"] = false, ["$Wayshrine_customshout"] = "$Wayshrine_customshout_desc"
            };
            Assert.Equal(expected, plugin.Config.Entries.ToDictionary(entry => entry.Key, entry => entry.DefaultValue));
            Assert.All(plugin.Config.Entries, entry => Assert.Equal("$Wayshrine_title", entry.Section));

            // The sync object is private, so it is read by reflection. Its entries must wrap the
            // same config entries in the same order, and each one must be marked synchronized.
            var sync = (ConfigSync)typeof(DordaLioPlugin).GetField("_configSync", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            Assert.Equal(plugin.Config.Entries, sync.Entries.Select(entry => entry.BaseConfig));
            Assert.All(sync.Entries, entry => Assert.True(entry.SynchronizedConfig));
            Assert.Same(DordaLioPlugin.serverConfigLocked, sync.LockingConfig);

            MethodBase sceneAwake = AccessTools.Method(typeof(ZNetScene), "Awake");
            Assert.Contains(DordaLioPlugin.PluginId, Harmony.GetPatchInfo(sceneAwake).Owners);

            // Destroying the component must remove every patch under the plug-in id. Adding it
            // again re-patches, which also leaves the shared session patched for the tests that
            // run later.
            UnityEngine.Object.Destroy(plugin);
            Assert.False(Harmony.HasAnyPatches(DordaLioPlugin.PluginId));
            session.Manager.AddComponent(typeof(DordaLioPlugin));
            Assert.Contains(DordaLioPlugin.PluginId, Harmony.GetPatchInfo(sceneAwake).Owners);
        }

        [Fact]
        public void BackPacksAddsTheSilverBackpackAndItsRecipe() => AssertBackpack("CapeSilverBackpack", "Recipe_CapeIronBackpack", "Silver");

        [Fact]
        public void BackPacksAddsTheIronBackpackFromItsEmbeddedStream() => AssertBackpack("CapeIronBackpack", "Recipe_Backpack", "Iron");

        /// <summary>
        /// Single throws on zero or duplicate matches, so each item and recipe must be registered
        /// exactly once. The recipe must craft that very prefab at the workbench from 10
        /// LeatherScraps, 2 DeerHide and 4 of the given metal, in that order.
        /// </summary>
        private static void AssertBackpack(string item, string recipeName, string metal)
        {
            var prefab = ItemManager.Instance.Items.Single(custom => custom.ItemPrefab.name == item).ItemPrefab;
            var recipe = ItemManager.Instance.Recipes.Single(custom => custom.Recipe.name == recipeName).Recipe;
            Assert.Same(prefab.GetComponent<ItemDrop>(), recipe.m_item);
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Assert.Equal(new[] { ("LeatherScraps", 10), ("DeerHide", 2), (metal, 4) },
                recipe.m_resources.Select(requirement => (requirement.m_resItem.name, requirement.m_amount)));
            Assert.True(BoneReorder.Applied);
        }
    }
}

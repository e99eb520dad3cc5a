/*
 * Registers two craftable backpack items with the game through Jotunn when the plugin wakes. Awake
 * runs three steps in order: LoadAssets fills the shared bundle and prefab fields, AddMockedItems
 * turns that prefab into an item plus a workbench recipe, and AddMockedItems2 repeats the pattern
 * with a second bundle kept in locals. Each adder registers the item, builds a recipe whose
 * station and ingredients are mocks named by prefab, calls BoneReorder.ApplyOnEquipmentChanged,
 * then unloads its bundle while keeping loaded assets alive.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BackPacks
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class BackPacks : BaseUnityPlugin
    {
        // BackPacks
        public const string PluginGUID = "com.jotunn.BackPacks";
        public const string PluginName = "BackPacks";
        public const string PluginVersion = "0.0.1";

        private AssetBundle EmbeddedResourceBundle;
        private GameObject BackpackPrefab;
        
        private void Awake()
        {
            // LoadAssets must come first, because AddMockedItems reads both fields it sets.
            LoadAssets();
            AddMockedItems();
            AddMockedItems2();
        }
        private void LoadAssets()
        {

            EmbeddedResourceBundle = AssetUtils.LoadAssetBundleFromResources("eviesbackpacks", typeof(BackPacks).Assembly);
            // The prefab path must match the asset's path inside the bundle exactly, or LoadAsset
            // yields null and the warning branch below runs.
            BackpackPrefab = EmbeddedResourceBundle.LoadAsset<GameObject>("Assets/Calvobex/CapeSilverBackpack.prefab");
        }

        private void AddMockedItems()
        {
            // Exit if asset could not be loaded
            if (!BackpackPrefab)
            {
                // Only the item and recipe are skipped here; the bundle is still unloaded after
                // the if/else.
                Jotunn.Logger.LogWarning($"Failed to load asset from bundle: {EmbeddedResourceBundle}");
            }
            else
            {
                // Create and add a custom item
                CustomItem BackpackItem = new CustomItem(BackpackPrefab, true);
                // The true flag asks Jotunn to resolve mock references on the prefab before the
                // item is added to the game.
                ItemManager.Instance.AddItem(BackpackItem);

                // Create and add a recipe for the backpack
                Recipe BackpackRecipe = ScriptableObject.CreateInstance<Recipe>();
                BackpackRecipe.name = "Recipe_CapeIronBackpack";
                // The recipe's output is the prefab's ItemDrop component; a prefab without one
                // leaves m_item null.
                BackpackRecipe.m_item = BackpackPrefab.gameObject.GetComponent<ItemDrop>();
                // This is a placeholder looked up by the prefab name "piece_workbench", replaced
                // with the real station only because the recipe below is created with reference
                // fixing on.
                BackpackRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
                List<Piece.Requirement> BackpackReqs = new List<Piece.Requirement>{
                    MockRequirement.Create("LeatherScraps", 10, true),
                    MockRequirement.Create("DeerHide", 2, true),
                    MockRequirement.Create("Silver", 4, true)
                };
                // The recipe needs 10 LeatherScraps, 2 DeerHide and 4 Silver, copied from the list
                // into the array field Recipe expects.
                BackpackRecipe.m_resources = BackpackReqs.ToArray();
                // Both true flags tell Jotunn to swap the mocked station and requirement items for
                // real game objects.
                CustomRecipe BackpackRecipeConfig = new CustomRecipe(BackpackRecipe, true, true);
                ItemManager.Instance.AddRecipe(BackpackRecipeConfig);

                // Make sure the backpack gets reordered to the right bone
                BoneReorder.ApplyOnEquipmentChanged();
            }

            // Unload asset bundle without unloading assets
            EmbeddedResourceBundle.Unload(false);
        }

        /// <summary>
        /// Self-contained: the stream, bundle and prefab are locals, so the fields set by
        /// LoadAssets are untouched.
        /// </summary>
        private void AddMockedItems2()
        {
            // Load asset bundle from assembly
            using var assetStream = typeof(BackPacks).Assembly.GetManifestResourceStream("BackPacks.AssetsEmbedded.capeironbackpack");
            // GetManifestResourceStream returns null for an unknown resource name; returning here
            // skips the unload, since no bundle was loaded.
            if (assetStream == null)
            {
                Jotunn.Logger.LogWarning("Requested asset stream could not be found.");
                return;
            }
            // This local shadows the field of the same name; the using stream stays open until the
            // method ends, after Unload.
            var EmbeddedResourceBundle = AssetBundle.LoadFromStream(assetStream);

            // Load backpack prefab
            var BackpackPrefab2 = EmbeddedResourceBundle.LoadAsset<GameObject>("Assets/Calvobex/CapeIronBackpack.prefab");

            // Exit if asset could not be loaded
            if (!BackpackPrefab2)
            {
                Jotunn.Logger.LogWarning($"Failed to load asset from bundle: {EmbeddedResourceBundle}");
            }
            else
            {
                // Create and add a custom item
                CustomItem BackpackItem = new CustomItem(BackpackPrefab2, true);
                ItemManager.Instance.AddItem(BackpackItem);

                // Create and add a recipe for the backpack
                Recipe BackpackRecipe = ScriptableObject.CreateInstance<Recipe>();
                BackpackRecipe.name = "Recipe_Backpack";
                BackpackRecipe.m_item = BackpackPrefab2.gameObject.GetComponent<ItemDrop>();
                BackpackRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
                List<Piece.Requirement> BackpackReqs = new List<Piece.Requirement>{
                    MockRequirement.Create("LeatherScraps", 10, true),
                    MockRequirement.Create("DeerHide", 2, true),
                    MockRequirement.Create("Iron", 4, true)
                };
                // Same leather and hide as the silver recipe, but with 4 Iron instead of 4 Silver.
                BackpackRecipe.m_resources = BackpackReqs.ToArray();
                CustomRecipe BackpackRecipeConfig = new CustomRecipe(BackpackRecipe, true, true);
                ItemManager.Instance.AddRecipe(BackpackRecipeConfig);

                // Make sure the backpack gets reordered to the right bone
                BoneReorder.ApplyOnEquipmentChanged();
            }

            // Unload asset bundle without unloading assets
            EmbeddedResourceBundle.Unload(false);
        }
    }
}

// Stand-in for Jotunn, the modding library the BackPacks plug-in builds on: its id and logger, loading an asset
// bundle from a plug-in's resources, the item manager (which keeps the items and recipes added), the custom
// item and recipe, the mocks that name game objects not yet loaded, and BoneReorder (which only records that it is on).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>Loads the bundle in the resource whose name ends with the bundle's name; null if there is none.</summary>
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resourceName = resourceAssembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(bundleName));
            if (resourceName == null)
                return null;
            using var stream = resourceAssembly.GetManifestResourceStream(resourceName);
            return AssetBundle.LoadFromStream(stream);
        }
    }

    public static class BoneReorder
    {
        public static bool Applied { get; private set; }

        public static void ApplyOnEquipmentChanged() => Applied = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject gamePrefab, bool fixReference) { ItemPrefab = gamePrefab; }

        public GameObject ItemPrefab { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; }

        public Recipe Recipe { get; }
    }

    /// <summary>A stand-in object of the given name, for a game object that is resolved by name later.</summary>
    public static class Mock<T> where T : Component
    {
        public static T Create(string name) => new GameObject(name).AddComponent<T>();
    }

    public static class MockRequirement
    {
        public static Piece.Requirement Create(string name, int amount, bool recover) =>
            new Piece.Requirement { m_resItem = Mock<ItemDrop>.Create(name), m_amount = amount, m_recover = recover };
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomRecipe> Recipes { get; } = new List<CustomRecipe>();

        public void AddItem(CustomItem customItem) => Items.Add(customItem);
        public void AddRecipe(CustomRecipe customRecipe) => Recipes.Add(customRecipe);
    }
}

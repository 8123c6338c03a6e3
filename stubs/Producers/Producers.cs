// Stand-in for the Producers mod: a plugin that asks PieceManager for custom hammer tags, each of
// which registers a custom category, "Crafting" included; ProducersFix guards that registration.
using System.Collections.Generic;
using BepInEx;

namespace PieceManager
{
    public static class PiecePrefabManager
    {
        public static readonly List<string> CustomCategories = new List<string>();

        public static string GetCustomTag(string name)
        {
            RegisterCustomCategory(name);
            return "custom_" + name;
        }

        public static void RegisterCustomCategory(string name)
        {
            if (!CustomCategories.Contains(name))
            {
                CustomCategories.Add(name);
            }
        }
    }
}

[BepInPlugin("standin.producers", "Producers", "1.0.0")]
public sealed class ProducersPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        PieceManager.PiecePrefabManager.GetCustomTag("Crafting");
        PieceManager.PiecePrefabManager.GetCustomTag("Producers");
        Logger.LogInfo("Custom categories: " + string.Join(", ", PieceManager.PiecePrefabManager.CustomCategories));
    }
}

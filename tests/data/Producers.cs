// Test data: a Producers whose GetCustomTag registers twice, a shape that ProducersFix does not know.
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
            // The second call registers the same name again, and with no duplicate check below,
            // "Crafting" is listed twice.
            RegisterCustomCategory(name);
            return name;
        }

        public static void RegisterCustomCategory(string name)
        {
            CustomCategories.Add(name);
        }
    }
}

[BepInPlugin("test.producers", "Producers", "1.0.0")]
public sealed class ProducersPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        PieceManager.PiecePrefabManager.GetCustomTag("Crafting");
        Logger.LogInfo("Custom categories: " + string.Join(", ", PieceManager.PiecePrefabManager.CustomCategories));
    }
}

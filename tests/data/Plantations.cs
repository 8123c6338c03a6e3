// Test data: a Plantations that PlantationsFix must leave alone. It calls Set("Silvestres") but has no
// typed Set at 0x060000A2; built with NO_CALL, its author has moved the piece to another tab instead.
using BepInEx;

namespace PieceManager
{
    public sealed class BuildingPieceCategory
    {
        public string Category;

        public void Set(string category)
        {
            Category = category;
        }
    }
}

[BepInPlugin("test.plantations", "Plantations", "1.0.0")]
public sealed class PlantationsPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        PieceManager.BuildingPieceCategory category = new PieceManager.BuildingPieceCategory();
#if NO_CALL
        category.Set("Misc");
#else
        category.Set("Silvestres");
#endif
        Logger.LogInfo("Piece category: " + category.Category);
    }
}

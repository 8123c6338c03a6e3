// Stand-in for the Plantations mod: a plugin that puts its piece in the custom "Silvestres" hammer tab
// through PieceManager's Set(string), the registration that PlantationsFix guards.
using System;
using BepInEx;

namespace PieceManager
{
    // Stands in for the rest of PieceManager. Its 159 methods (79 pairs of event accessors and a
    // constructor) come after the plugin's two, which the compiler emits first, and put the typed
    // Set at the metadata token that PlantationsFix knows (0x060000A2).
    internal sealed class PieceManagerRest
    {
#pragma warning disable CS0067
        public event Action E00, E01, E02, E03, E04, E05, E06, E07, E08, E09, E10, E11, E12, E13, E14, E15, E16, E17, E18, E19, E20, E21, E22, E23, E24, E25, E26, E27, E28, E29, E30, E31, E32, E33, E34, E35, E36, E37, E38, E39, E40, E41, E42, E43, E44, E45, E46, E47, E48, E49, E50, E51, E52, E53, E54, E55, E56, E57, E58, E59, E60, E61, E62, E63, E64, E65, E66, E67, E68, E69, E70, E71, E72, E73, E74, E75, E76, E77, E78;
#pragma warning restore CS0067
    }

    public enum BuildPieceCategory
    {
        Misc = 0,
        Custom,
    }

    public sealed class BuildingPieceCategory
    {
        public BuildPieceCategory Category;
        public string CustomCategory;

        // Declared first in its type, so it follows PieceManagerRest's methods.
        public void Set(BuildPieceCategory category)
        {
            Category = category;
            CustomCategory = null;
        }

        public void Set(string customCategory)
        {
            Category = BuildPieceCategory.Custom;
            CustomCategory = customCategory;
        }
    }
}

[BepInPlugin("standin.plantations", "Plantations", "1.0.0")]
public sealed class PlantationsPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        PieceManager.BuildingPieceCategory category = new PieceManager.BuildingPieceCategory();
        category.Set("Silvestres");
        Logger.LogInfo("Piece category: " + (category.CustomCategory ?? category.Category.ToString()));
    }
}

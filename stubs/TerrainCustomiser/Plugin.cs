// Stand-in for the custom-terrain mod: its switch for owning the map, as the randomiser's companion reads it.
using BepInEx;
using BepInEx.Configuration;

namespace TerrainCustomiser
{
    [BepInPlugin("com.tcauthor.terraincustomiser", "TerrainCustomiser", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> CustomMap;

        private void Awake()
        {
            CustomMap = Config.Bind("General", "Use Custom Map", false, "Replace the island with the custom map.");
        }
    }
}

namespace TerrainCustomiser.Managers
{
    public static class TrCompat
    {
        /// <summary>The custom map replaces the island, so the randomiser stands aside.</summary>
        public static bool TcOwnsMap => Plugin.CustomMap != null && Plugin.CustomMap.Value;
    }
}

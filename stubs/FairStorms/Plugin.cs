// Stand-in for the wind mod: its two settings for taking over the Roots and Alpine storms.
using BepInEx;
using BepInEx.Configuration;

namespace FairStorms
{
    [BepInPlugin("com.an0n.fairStorms", "FairStorms", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> manageRootWinds;
        public static ConfigEntry<bool> manageAlpineWinds;

        private void Awake()
        {
            manageRootWinds = Config.Bind("Storms", "Manage Root Winds", true, "Take over the Roots wind storms.");
            manageAlpineWinds = Config.Bind("Storms", "Manage Alpine Winds", true, "Take over the Alpine snow storms.");
        }
    }
}

/*
 * Unity calls OnGUI on this component for each GUI event, and it forwards every call to Gui.Draw.
 */
using UnityEngine;

namespace RandomTerrainEnhance
{
    /// <summary>Minimal GUI anchor hosting the shared IMGUI renderer.</summary>
    public class GuiHost : MonoBehaviour
    {
        private void OnGUI()
        {
            Gui.Draw();
        }
    }
}

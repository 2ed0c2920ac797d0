using System;
using UnityEngine;

namespace WhipItUp.Ui
{
    /// <summary>
    /// The 3D picture behind the viewer tab: a model shown to a camera that renders into a
    /// texture the tab displays.
    /// </summary>
    internal interface IWeaponScene : IDisposable
    {
        /// <summary>The texture the camera renders into; null until Resize.</summary>
        Texture Texture { get; }

        /// <summary>Shows a weapon (coiled when asked and the family has the pose). False when no model could be made.</summary>
        bool Show(WeaponInfo weapon, bool coiled);

        /// <summary>Sizes the texture in screen pixels. True when a new texture was made.</summary>
        bool Resize(int width, int height);

        /// <summary>Renders the model from the orbit: angles in degrees, zoom as a factor, pan in view heights.</summary>
        bool Render(float yaw, float pitch, float zoom, float panX, float panY, float panZ);
    }
}

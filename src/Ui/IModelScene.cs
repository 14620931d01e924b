using System;
using UnityEngine;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// An offscreen scene a model viewport draws: it shows one model by id, renders it into its
    /// texture from an orbit (yaw, pitch, zoom, pan) and is disposed with the viewport.
    /// </summary>
    internal interface IModelScene : IDisposable
    {
        Texture Texture { get; }
        bool Show(string modelId);
        bool Resize(int widthPx, int heightPx);
        bool Render(float yawDeg, float pitchDeg, float zoom, float panX, float panY, float panZ);
    }
}

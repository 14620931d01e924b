using System;
using KydlCore.Common;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Presentation.Hub.Pages;

/// <summary>Fits the shared 3D model viewer (ModelViewerRig) into our hub page, and decides the free layer.</summary>
internal static class ViewerScene
{
    /// <summary>The first layer tried; the search goes down from here.</summary>
    private const int FirstLayer = 31;

    /// <summary>The last layer tried.</summary>
    private const int LastLayer = 24;

    /// <summary>
    /// The highest layer from FirstLayer down to LastLayer that has no name; FirstLayer, with a warning, when all of them have names.
    /// </summary>
    private static int PickLayer()
    {
        // Counts down, so 31 is taken first and 24 last, eight layers in all.
        for (int layer = FirstLayer; layer >= LastLayer; layer--)
        {
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
            {
                return layer;
            }
        }
        // Falling back to a named layer means the preview camera may also draw the game's objects
        // on it.
        ModLog.Warn("ViewerScene: layers " + LastLayer + ".." + FirstLayer + " all have names in the game - using " + FirstLayer
            + " ('" + LayerMask.LayerToName(FirstLayer) + "'); the view may show other objects");
        return FirstLayer;
    }


    /// <summary>A model viewer rig on a free layer; each slot stands 500 m further along. settings may be null.</summary>
    internal static IModelScene Make(Func<string, GameObject> makeModel, ViewerSettings settings, int slot = 0, bool upright = false)
    {
        // The layer is picked again each call, so a name given to a layer later is honoured.
        int layer = PickLayer();

        var main = Camera.main;
        // Only for the log; a main camera that sees the layer could show the model in the world.
        bool seen = main != null && (main.cullingMask & (1 << layer)) != 0;
        ModLog.Verbose("ViewerScene: layer " + layer + " ('" + LayerMask.LayerToName(layer) + "'), main camera "
            + (main != (UnityEngine.Object)null
                ? "'" + main.name + "' far clip " + main.farClipPlane.ToString("0") + " m, sees the layer " + seen + ", rendering path " + main.actualRenderingPath
                : "none")
            + " (the rig stands " + Vector3.Distance(main != (UnityEngine.Object)null ? main.transform.position : Vector3.zero, ModelViewerRig.Park).ToString("0") + " m away)");

        // Slot 0 keeps the plain name and spot; slot 2, for example, gets
        // "SteveTheTroll_ViewerRig2" at Park plus 1000 m along x, so rigs do not overlap.
        return new ModelViewerRig(makeModel, layer, settings, KydlCore.Ui.UiKit.Track, s => ModLog.Verbose(s),
            "SteveTheTroll_ViewerRig" + (slot > 0 ? slot.ToString() : ""), ModelViewerRig.Park + Vector3.right * 500f * slot, upright);
    }
}

using System;
using System.IO;
using System.Reflection;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Integrations.Unity;

/// <summary>
/// Sprites decoded from PNG files compiled into the DLL, with no asset bundle.
///
/// ImageConversion.LoadImage(Texture2D, byte[], bool) is looked up by reflection; when the game lacks it, a warning is logged and no sprite is made.
///
/// A sprite shows the PNG at its own size - scaling is left to the caller.
/// </summary>
internal static class EmbeddedImages
{
    private static MethodInfo _loadImage;

    private static bool Load(Texture2D tex, byte[] data, bool markNonReadable)
    {
        // Looked up once and cached; when the lookup fails it is tried again on each call.
        if (_loadImage == null)
        {
            _loadImage = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
        }
        if (_loadImage == null)
        {
            ModLog.Warn("EmbeddedImages: ImageConversion.LoadImage(Texture2D, byte[], bool) not found in this game version");
            return false;
        }
        // Returns LoadImage's own result, false when the bytes are not a readable image.
        return (bool)_loadImage.Invoke(null, new object[] { tex, data, markNonReadable });
    }

    /// <summary>The sprite of an embedded image - null when the resource or the PNG is missing.</summary>
    internal static Sprite Sprite(string logicalName)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName))
        {
            if (stream == null)
            {
                ModLog.Warn("EmbeddedImages: no resource '" + logicalName + "' in the DLL");
                return null;
            }
            // The whole resource is read in one call; a short read counts as a failure below.
            var data = new byte[stream.Length];
            int read = stream.Read(data, 0, data.Length);

            // The 2 x 2 size is only a start; LoadImage resizes the texture to the PNG.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = logicalName };
            if (read != data.Length || !Load(tex, data, false))
            {
                ModLog.Warn("EmbeddedImages: '" + logicalName + "' could not be read as an image (" + read + " of " + data.Length + " bytes)");
                return null;
            }
            // Pivot at the centre and 100 pixels per unit, so a 128 px image is 1.28 units wide.
            var sprite = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = Path.GetFileNameWithoutExtension(logicalName);
            ModLog.Verbose("EmbeddedImages: '" + logicalName + "' -> sprite " + tex.width + " x " + tex.height);
            // Logs a check of the width against an expected 128 px.
            ModLog.Check("EmbeddedImages: " + logicalName + " width", tex.width, 128d, 0d, "px");
            return sprite;
        }
    }
}

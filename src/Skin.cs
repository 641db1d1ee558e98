/*
 * Loads a fixed set of PNG images embedded in the assembly into textures, kept in a static
 * dictionary keyed by name. Load decodes each name once and Get returns the texture or null.
 * Dispose destroys the textures and empties the dictionary, so a later Load starts afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace FeylightBloom
{
    public static class Skin
    {
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        public static int Count => textures.Count;

        public static Texture2D Get(string name)
        {
            return textures.TryGetValue(name, out Texture2D texture) ? texture : null;
        }

        public static void Load()
        {
            // Once any texture has loaded, later calls return at once, so names that failed are
            // not retried until Dispose.
            if (textures.Count > 0)
                return;
            foreach (string name in new[] { "panel-background", "title-wordmark", "mode-selector", "slider-track", "slider-thumb", "action-button", "close-button", "checkbox-off", "checkbox-on" })
                LoadFrom(name);
        }

        private static void LoadFrom(string name)
        {
            Texture2D texture = null;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FeylightBloom.Art." + name + ".png"))
                {
                    if (stream == null)
                        throw new Exception("Missing embedded artwork " + name);
                    // Loops until the stream-length buffer is full because Read may return fewer
                    // bytes than asked. A zero read before that means the stream ended early.
                    byte[] encoded = new byte[stream.Length];
                    int offset = 0;
                    while (offset < encoded.Length)
                    {
                        int read = stream.Read(encoded, offset, encoded.Length - offset);
                        if (read == 0)
                            throw new Exception("Incomplete artwork " + name);
                        offset += read;
                    }
                    // The 2x2 size is a placeholder that LoadImage replaces with the decoded
                    // image's size and pixels.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = "FeylightBloom." + name;
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    if (!TryLoadImage(texture, encoded))
                        throw new Exception("Invalid artwork " + name);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    textures.Add(name, texture);
                }
            }
            catch (Exception exception)
            {
                // Any failure destroys the partly built texture and logs a warning. The name never
                // enters the dictionary, so Get returns null for it.
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
                Debug.LogWarning("Feylight Bloom: " + exception.Message);
            }
        }

        private static bool TryLoadImage(Texture2D texture, byte[] encoded)
        {
            // Calls ImageConversion.LoadImage through reflection, passing true to mark the texture
            // non-readable after upload. Any exception thrown here is caught by LoadFrom.
            return (bool)Assembly.Load("UnityEngine.ImageConversionModule")
                .GetType("UnityEngine.ImageConversion", true)
                .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                .Invoke(null, new object[] { texture, encoded, true });
        }

        public static void Dispose()
        {
            foreach (Texture2D texture in textures.Values)
            {
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
            }
            textures.Clear();
        }
    }
}

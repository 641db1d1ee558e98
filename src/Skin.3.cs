/*
 * Loads a fixed set of PNG images embedded in the assembly into Unity textures and caches them by
 * name in a static dictionary. Load fills the cache once, Get looks textures up, and Dispose
 * destroys them and empties the cache so a later Load starts over. Artwork that is missing,
 * truncated or undecodable is skipped with a warning, and the remaining images still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace FeylightBloom
{
    public static class Skin
    {
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        public static int Count => textures.Count;
        /// <summary>
        /// Returns null for any name that failed to load or was never in the list.
        /// </summary>
        public static Texture2D Get(string name) { Texture2D t; return textures.TryGetValue(name, out t) ? t : null; }

        public static void Load()
        {
            // Any cached texture counts as loaded, so a partial load is not retried until Dispose
            // clears the cache.
            if (textures.Count > 0) return;
            string[] names = { "panel-background", "title-wordmark", "mode-selector", "slider-track",
                "slider-thumb", "action-button", "close-button", "checkbox-off", "checkbox-on" };
            foreach (string name in names)
            {
                Texture2D tex = null;
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FeylightBloom.Art." + name + ".png"))
                    {
                        if (stream == null) throw new Exception("Missing embedded artwork " + name);
                        byte[] bytes = new byte[stream.Length];
                        int offset = 0;
                        // Read may return fewer bytes than asked for, so this loops until the
                        // buffer is full; a zero read means the stream ended early.
                        while (offset < bytes.Length)
                        {
                            int read = stream.Read(bytes, offset, bytes.Length - offset);
                            if (read == 0) throw new Exception("Incomplete artwork " + name);
                            offset += read;
                        }
                        // The 2x2 size is a placeholder, because LoadImage resizes the texture to
                        // the decoded image.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        tex.name = "FeylightBloom." + name;
                        tex.hideFlags = HideFlags.HideAndDontSave;
                        Assembly loader = Assembly.Load("UnityEngine.ImageConversionModule");
                        System.Type convType = loader.GetType("UnityEngine.ImageConversion", true);
                        var load = convType.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                        // The true argument marks the texture non-readable after upload, which
                        // releases its CPU-side pixel copy.
                        if (!(bool)load.Invoke(null, new object[] { tex, bytes, true })) throw new Exception("Invalid artwork " + name);
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        textures.Add(name, tex);
                    }
                }
                catch (Exception exception)
                {
                    // HideAndDontSave textures are not cleaned up with scenes, so a texture that
                    // failed to load is destroyed here.
                    if (tex != null) Object.Destroy(tex);
                    Debug.LogWarning("Feylight Bloom: " + exception.Message);
                }
            }
        }

        public static void Dispose()
        {
            foreach (Texture2D texture in textures.Values)
                if (texture != null) Object.Destroy(texture);
            textures.Clear();
        }
    }
}

/*
 * Loads a fixed set of PNG images embedded in the assembly into named textures, once, and hands
 * them out by name. Each image is read fully from its manifest resource stream and decoded through
 * UnityEngine.ImageConversion.LoadImage, reached by reflection. An image that is missing,
 * truncated or undecodable is logged and skipped without stopping the rest. Dispose destroys every
 * loaded texture and empties the table, after which Load can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FeylightBloom
{
    public static class Skin
    {
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        public static int Count { get { return textures.Count; } }
        /// <summary>
        /// Returns null for a name that was never loaded, including any image that failed.
        /// </summary>
        public static Texture2D Get(string name) { Texture2D texture; return textures.TryGetValue(name, out texture)? texture : null; }

        public static void Load()
        {
            // Skips all work once any texture is loaded; if every image failed, a later call tries
            // again.
            if (textures.Count > 0) return;
            var names = new[] { "panel-background", "title-wordmark", "mode-selector", "slider-track",
                "slider-thumb", "action-button", "close-button", "checkbox-off", "checkbox-on" };
            foreach (var name in names)
            {
                Texture2D texture = null;
                try
                {
                    using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("FeylightBloom.Art." + name + ".png"))
                    {
                        if (input == null) throw new Exception("Missing embedded artwork " + name);
                        byte[] bytes = new byte[input.Length];
                        // Stream.Read may return fewer bytes than asked, so this loops until the
                        // buffer is full; a zero return before then means the stream ended early.
                        for (int read = 0; read < bytes.Length;)
                        {
                            int count = input.Read(bytes, read, bytes.Length - read);
                            if (count == 0) throw new Exception("Incomplete artwork " + name);
                            read += count;
                        }
                        // LoadImage replaces this 2x2 texture's size and contents with the decoded
                        // image.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        texture.name = "FeylightBloom." + name;
                        texture.hideFlags = HideFlags.HideAndDontSave;
                        Assembly imagingModule = Assembly.Load("UnityEngine.ImageConversionModule");
                        Type imaging = imagingModule.GetType("UnityEngine.ImageConversion", true);
                        MethodInfo method = imaging.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                        // The third argument marks the texture non-readable after upload,
                        // releasing its CPU copy.
                        if (!(bool)method.Invoke(null, new object[] { texture, bytes, true })) throw new Exception("Invalid artwork " + name);
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;
                        textures.Add(name, texture);
                    }
                }
                catch (Exception error)
                {
                    // Destroys a texture created before the failure so a skipped image leaves no
                    // object behind.
                    if (texture != null) UnityEngine.Object.Destroy(texture);
                    Debug.LogWarning("Feylight Bloom: " + error.Message);
                }
            }
        }

        public static void Dispose()
        {
            foreach (Texture2D texture in textures.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
            textures.Clear();
        }
    }
}

/*
 * Stand-in for the Unity engine's ImageConversion: decodes PNG and other images into a texture
 * with StbImageSharp.
 */
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Resizes the texture to the image and fills it; false, with the texture untouched, when
        /// the data is no image.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height);
            tex.LoadRawTextureData(image.Data);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}

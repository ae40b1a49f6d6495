// Stand-in for Unity's UnityEngine.ImageConversionModule: decodes an image file into a texture with StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height);
            tex.LoadRawTextureData(image.Data);
            return true;
        }
    }
}

// Stand-in for Unity's image conversion module: PNG and other image bytes are decoded with
// StbImageSharp into the texture's pixels, bottom row first as Unity keeps them.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height);
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.SetPixels32(pixels);
            return true;
        }
    }
}

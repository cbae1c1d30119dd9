/*
 * Paints the mud onto a copy of a texture: value noise, scaled so that spots keep their size on
 * any texture resolution, picks the crusted pixels, and the stage's coverage sets how many.
 */
using Vintagestory.API.Common;
using SkiaSharp;

namespace livestockwelfare;

public static partial class DirtTextures
{
    /// Noise width over which a spot's edge fades from clean to full mud.
    const float SpotEdge = 0.1f;

    /// Mud-speckled copy of the source for a dirt stage. Stage 0 keeps every pixel; transparent
    /// pixels stay transparent, and the same input always gives the same copy.
    public static SKBitmap PaintBitmap(IBitmap source, int stage)
    {
        int width = source.Width, height = source.Height;
        var painted = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        float coverage = Coverage[Math.Clamp(stage, 0, Stages)];
        // SpotSize is for a 128 px texture, so a 64 px one gets spots half as wide.
        float spot = Math.Max(1f, SpotSize * width / 128f);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                SKColor pixel = source.GetPixel(x, y);
                // Noise above 1 - coverage is mud; with coverage 0 nothing is.
                float mud = pixel.Alpha == 0 || coverage <= 0 ? 0
                    : MudOpacity * Math.Clamp((Noise(x / spot, y / spot) - (1 - coverage)) / SpotEdge, 0, 1);
                painted.SetPixel(x, y, mud <= 0 ? pixel : new SKColor(
                    Lerp(pixel.Red, Mud.Red, mud), Lerp(pixel.Green, Mud.Green, mud), Lerp(pixel.Blue, Mud.Blue, mud), pixel.Alpha));
            }
        }
        return painted;
    }
}

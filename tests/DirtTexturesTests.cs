/*
 * Checks that DirtTextures.PaintBitmap leaves a texture untouched at stage 0, paints more mud as
 * the stage rises, paints the same result for the same input, and leaves fully transparent pixels
 * transparent. Plain builds solid test textures and Changed counts the pixels that differ from the
 * source.
 */
using livestockwelfare;
using SkiaSharp;
using Vintagestory.API.Common;
using Xunit;

public class DirtTexturesTests
{
    static readonly SKColor Wool = new(230, 225, 210);

    /// <summary>
    /// Builds a square unpremultiplied RGBA bitmap, fills each pixel from the callback given its x
    /// and y, and wraps it for the mod's IBitmap side.
    /// </summary>
    static BitmapExternal Plain(int size, Func<int, int, SKColor> color)
    {
        var bmp = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) bmp.SetPixel(x, y, color(x, y));
        return new BitmapExternal(bmp);
    }

    /// <summary>
    /// Walks the source's full width and height, so a stage-0 paint that copies the pixels
    /// unchanged yields 0.
    /// </summary>
    static int Changed(SKBitmap painted, IBitmap source)
    {
        int changed = 0;
        for (int y = 0; y < source.Height; y++)
            for (int x = 0; x < source.Width; x++)
                if (painted.GetPixel(x, y) != source.GetPixel(x, y)) changed++;
        return changed;
    }

    [Fact]
    public void MudGrowsWithTheStageAndStage0KeepsThePixels()
    {
        var source = Plain(64, (_, _) => Wool);
        using var clean = DirtTextures.PaintBitmap(source, 0);
        using var stage1 = DirtTextures.PaintBitmap(source, 1);
        using var stage3 = DirtTextures.PaintBitmap(source, 3);
        using var again = DirtTextures.PaintBitmap(source, 3);

        Assert.Equal(0, Changed(clean, source));
        // Stage 1 must change at least one pixel, yet strictly fewer than stage 3 does.
        Assert.InRange(Changed(stage1, source), 1, Changed(stage3, source) - 1);
        // Mud darkens toward its brown, and the same input paints the same copy.
        SKColor muddy = Enumerable.Range(0, 64 * 64).Select(i => stage3.GetPixel(i % 64, i / 64)).First(c => c != Wool);
        Assert.True(muddy.Red < Wool.Red && muddy.Blue < Wool.Blue && muddy.Alpha == 255);
        Assert.Equal(stage3.Pixels, again.Pixels);
    }

    [Fact]
    public void TransparentPixelsStayTransparent()
    {
        // The left half is transparent and the right half wool, so only columns 0 to 15 are
        // checked for alpha 0.
        var source = Plain(32, (x, _) => x < 16 ? SKColors.Transparent : Wool);
        using var painted = DirtTextures.PaintBitmap(source, 3);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 16; x++) Assert.Equal(0, painted.GetPixel(x, y).Alpha);
    }
}

namespace GlanceSwitch.Core.Tracking;

/// <summary>Pixels of one frame, top-down, B G R X per pixel.</summary>
public readonly struct Frame(byte[] pixels, int width, int height, int stride)
{
    public byte[] Pixels { get; } = pixels;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride { get; } = stride;
}

/// <summary>A rotated rectangle on the frame, in pixels.</summary>
internal readonly record struct RotatedRect(
    double CenterX, double CenterY, double Width, double Height, double Rotation)
{
    /// <summary>Image point for a unit-square coordinate (0..1) measured along the rectangle's sides.</summary>
    public (double X, double Y) ToImage(double u, double v)
    {
        // Rotation is in radians; (0.5, 0.5) maps to the centre, and the sides stay aligned with
        // the rectangle's own axes.
        double lx = (u - 0.5) * Width;
        double ly = (v - 0.5) * Height;
        double c = Math.Cos(Rotation);
        double s = Math.Sin(Rotation);
        return (CenterX + lx * c - ly * s, CenterY + lx * s + ly * c);
    }
}

/// <summary>
/// Cuts a square patch out of a frame, bilinearly resampled at the patch pixel centers, and writes it
/// in the CHW layout the exported network takes. The destination is a reusable buffer, so this runs every frame without allocating.
/// <para>When the patch is clearly more than a pixel per output across, each output averages a grid of box taps instead.</para>
/// </summary>
internal static class Sampler
{
    /// <param name="lo">Floor of the tensor range.</param>
    /// <param name="hi">Ceiling of the tensor range, so a channel becomes lo + value/255 * (hi - lo).</param>
    public static unsafe void Crop(
        Frame frame, RotatedRect rect, int size, bool mirror, float lo, float hi, float[] dst)
    {
        double stepU = rect.Width / size;
        double stepV = rect.Height / size;
        // Box averaging only starts past about 1.25 source pixels per output, so a step of 1.2
        // still resamples bilinearly while 1.3 gives down = 2.
        int down = (int)Math.Ceiling(Math.Max(stepU, stepV) - 0.25);
        if (down > 1)
        {
            CropAveraged(frame, rect, size, mirror, lo, hi, dst, down);
            return;
        }

        double c = Math.Cos(rect.Rotation);
        double s = Math.Sin(rect.Rotation);
        // Channels are stored as whole planes, so channel k of output (row, col) sits at k * plane
        // + row * size + col.
        int plane = size * size;
        float scale = (hi - lo) / 255f;

        int width = frame.Width;
        int height = frame.Height;
        int stride = frame.Stride;

        fixed (byte* src = frame.Pixels)
        {
            for (int row = 0; row < size; row++)
            {
                // The centre of this output row, measured from the rectangle's centre along its height.
                double v = (row + 0.5) * stepV - rect.Height * 0.5;

                for (int col = 0; col < size; col++)
                {
                    // Mirroring reads the source column from the far side, which flips the patch
                    // left to right without changing where it sits on the frame.
                    int srcCol = mirror ? size - 1 - col : col;
                    double u = (srcCol + 0.5) * stepU - rect.Width * 0.5;

                    // Pixel centres sit at half-integers, hence the -0.5.
                    double px = rect.CenterX + u * c - v * s - 0.5;
                    double py = rect.CenterY + u * s + v * c - 0.5;
                    int x0 = (int)Math.Floor(px);
                    int y0 = (int)Math.Floor(py);
                    float fx = (float)(px - x0);
                    float fy = (float)(py - y0);
                    // Clamping repeats the edge pixel for taps past the frame, so a patch hanging
                    // off the image never reads outside the buffer.
                    int xA = Math.Clamp(x0, 0, width - 1);
                    int xB = Math.Clamp(x0 + 1, 0, width - 1);
                    int yA = Math.Clamp(y0, 0, height - 1);
                    int yB = Math.Clamp(y0 + 1, 0, height - 1);
                    // Each pixel is four bytes, B G R X, so the fourth byte is never read.
                    byte* top = src + yA * stride + xA * 4;
                    byte* topR = src + yA * stride + xB * 4;
                    byte* bottom = src + yB * stride + xA * 4;
                    byte* bottomR = src + yB * stride + xB * 4;
                    int at = row * size + col;

                    for (int k = 0; k < 3; k++)
                    {
                        // Output channel 0 is red, which is byte 2, so the planes come out R G B
                        // from B G R memory.
                        int b = 2 - k;
                        float upper = top[b] + (topR[b] - top[b]) * fx;
                        float lower = bottom[b] + (bottomR[b] - bottom[b]) * fx;
                        dst[k * plane + at] = lo + (upper + (lower - upper) * fy) * scale;
                    }
                }
            }
        }
    }

    private static unsafe void CropAveraged(
        Frame frame, RotatedRect rect, int size, bool mirror, float lo, float hi, float[] dst, int block)
    {
        // Each output is the mean of block x block taps; taps outside the frame add nothing.
        double c = Math.Cos(rect.Rotation);
        double s = Math.Sin(rect.Rotation);
        double stepU = rect.Width / size;
        double stepV = rect.Height / size;
        int plane = size * size;
        // The divide by block * block is folded into the scale, so the summed bytes need no
        // separate mean.
        float scale = (hi - lo) / 255f / (block * block);

        int width = frame.Width;
        int height = frame.Height;
        int stride = frame.Stride;

        fixed (byte* src = frame.Pixels)
        {
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    // The sum of block * block bytes fits easily in an int; a block of 16 reaches
                    // at most 65,280.
                    double srcCol = mirror ? size - 1 - col : col;
                    int r = 0, g = 0, b = 0;
                    for (int sy = 0; sy < block; sy++)
                    {
                        double v = (row + (sy + 0.5) / block) * stepV - rect.Height * 0.5;
                        for (int sx = 0; sx < block; sx++)
                        {
                            double u = (srcCol + (sx + 0.5) / block) * stepU - rect.Width * 0.5;
                            // No -0.5 here: flooring a point picks the pixel that contains it,
                            // where bilinear taps need the offset to centre on pixels.
                            int px = (int)Math.Floor(rect.CenterX + u * c - v * s);
                            int py = (int)Math.Floor(rect.CenterY + u * s + v * c);
                            // The unsigned cast rejects negative coordinates and those past the
                            // edge in one compare. Skipped taps still count in the divisor, so the
                            // border darkens towards lo.
                            if ((uint)px >= (uint)width || (uint)py >= (uint)height)
                            {
                                continue;
                            }
                            byte* p = src + py * stride + px * 4;
                            b += p[0];
                            g += p[1];
                            r += p[2];
                        }
                    }
                    int at = row * size + col;
                    dst[at] = lo + r * scale;
                    dst[plane + at] = lo + g * scale;
                    dst[2 * plane + at] = lo + b * scale;
                }
            }
        }
    }
}

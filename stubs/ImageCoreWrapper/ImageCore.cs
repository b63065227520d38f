// Stand-in for the host editor's managed image engine wrapper, P1.C1.ImageCoreWrapper.dll, with
// just the members that CaptureOneImageCoreBridge calls. The white balance conversion is
// computed here: the multipliers neutralise the light, so the light is their inverse in linear sRGB; it is taken to
// CIE XYZ and xy, the temperature follows McCamy's formula, and the tint is the signed distance
// off the Planckian locus in CIE 1960 uv, times 1000.
using System;
using System.IO;

namespace P1.C1.ImageCoreWrapper;

public static class ImageCore
{
    public static void StaticInit(int flags)
    {
    }
}

public sealed class ImageCoreImage
{
    public static ImageCoreImage Create(string filePath, string proxyPath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Image file was not found: " + filePath, filePath);
        }

        return new ImageCoreImage();
    }

    public void ConvertRedGreenBlueToTemperatureAndTint(double red, double green, double blue, out double temperature, out double tint)
    {
        if (red <= 0 || green <= 0 || blue <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(red), "White balance multipliers must be positive.");
        }

        double r = 1 / red, g = 1 / green, b = 1 / blue;
        double x = 0.4124564 * r + 0.3575761 * g + 0.1804375 * b;
        double y = 0.2126729 * r + 0.7151522 * g + 0.0721750 * b;
        double z = 0.0193339 * r + 0.1191920 * g + 0.9503041 * b;
        double cx = x / (x + y + z), cy = y / (x + y + z);

        double n = (cx - 0.3320) / (0.1858 - cy);
        temperature = ((449 * n + 3525) * n + 6823.3) * n + 5520.33;

        // Krystek's fit of the Planckian locus in CIE 1960 uv, held to its 1000 K to 15000 K range.
        double t = Math.Clamp(temperature, 1000, 15000);
        double u = 4 * cx / (-2 * cx + 12 * cy + 3), v = 6 * cy / (-2 * cx + 12 * cy + 3);
        double uT = (0.860117757 + 1.54118254e-4 * t + 1.28641212e-7 * t * t) / (1 + 8.42420235e-4 * t + 7.08145163e-7 * t * t);
        double vT = (0.317398726 + 4.22806245e-5 * t + 4.20481691e-8 * t * t) / (1 - 2.89741816e-5 * t + 1.61456053e-7 * t * t);
        tint = Math.Sign(v - vT) * Math.Sqrt((u - uT) * (u - uT) + (v - vT) * (v - vT)) * 1000;
    }
}

using System;

namespace App.Vision;

internal static class CorrelationMath
{
    public static double PearsonCorrelation(float[] a, float[] b)
    {
        double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0; int n = Math.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++) { sa += a[i]; sb += b[i]; saa += a[i] * a[i]; sbb += b[i] * b[i]; sab += a[i] * b[i]; }
        double variance = (saa - sa * sa / n) * (sbb - sb * sb / n);
        return variance > 0 ? (sab - sa * sb / n) / Math.Sqrt(variance) : 0;
    }

    // Below minimumEnergy (sum of squares) on either side the vectors are not compared and empty is returned.
    public static double CosineSimilarity(float[] a, float[] b, double minimumEnergy, double empty)
    {
        double aa = 0, bb = 0, ab = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) { aa += a[i] * a[i]; bb += b[i] * b[i]; ab += a[i] * b[i]; }
        return aa < minimumEnergy || bb < minimumEnergy ? empty : ab / Math.Sqrt(aa * bb);
    }

    /// <summary>
    /// Pearson correlation over the RGB values of the masked pixels. minimum counts channel samples, so
    /// 72 means 24 visible pixels; fewer, or a flat sample or model, scores 0.
    /// </summary>
    public static double MaskedCorrelation(float[] features, byte[] pixels, bool[] mask, int minimum)
    {
        double sumSample = 0, sumReference = 0, sumSampleSquared = 0, sumReferenceSquared = 0, sumProduct = 0;
        int count = 0;
        for (int i = 0; i < mask.Length; i++)
            if (mask[i])
                for (int c = 0; c < 3; c++)
                {
                    double sample = features[i * 3 + c], reference = pixels[i * 3 + c];
                    sumSample += sample; sumReference += reference;
                    sumSampleSquared += sample * sample; sumReferenceSquared += reference * reference;
                    sumProduct += sample * reference;
                    count++;
                }
        if (count < minimum) return 0;
        double variance = (sumSampleSquared - sumSample * sumSample / count) * (sumReferenceSquared - sumReference * sumReference / count);
        if (!(variance > 1)) return 0;
        return (sumProduct - sumSample * sumReference / count) / Math.Sqrt(variance);
    }
}

namespace DynamicIsland.Services;

public static class Spectrum
{
    /// <summary>In-place radix-2 FFT; length must be a power of two.</summary>
    public static void Fft(float[] re, float[] im)
    {
        // Arrays must be the same length and a power of two; the bit-reversal below assumes it,
        // and other lengths scramble or index out of range.
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // Adds one to j in bit-reversed order: clear the high set bits, then set the first
            // clear one.
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            // Swapping only when i < j touches each pair once; a second swap would undo the first.
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            // Negative angle gives the forward transform; the twiddle advances by one step of
            // e^(-2πi/len) per k.
            double ang = -2.0 * System.Math.PI / len;
            float wr = (float)System.Math.Cos(ang), wi = (float)System.Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                float cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    // Butterfly: a and b sit half a block apart, e.g. len 8, i 0, k 1 pairs bins 1
                    // and 5.
                    int a = i + k, b = a + len / 2;
                    float tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                }
            }
        }
    }

    /// <summary>Hann window, so a sine in the middle of a frame doesn't smear across every bin.</summary>
    public static float[] Hann(int n)
    {
        var w = new float[n];
        for (int i = 0; i < n; i++)
            w[i] = (float)(0.5 - 0.5 * System.Math.Cos(2.0 * System.Math.PI * i / (n - 1)));
        return w;
    }

    /// <summary>Band edges as FFT bin indices, spaced logarithmically from minHz to maxHz.</summary>
    public static int[] BandEdges(int bands, double minHz, double maxHz, int sampleRate, int fftSize)
    {
        var edges = new int[bands + 1];
        double binHz = (double)sampleRate / fftSize;
        // Bin 0 (DC) and the upper half are excluded, so edges stay within 1…fftSize/2 - 1.
        int maxBin = fftSize / 2 - 1;
        for (int i = 0; i <= bands; i++)
        {
            // Geometric spacing: 20 Hz to 20 kHz over 10 bands steps each edge by about ×2.
            double hz = minHz * System.Math.Pow(maxHz / minHz, (double)i / bands);
            edges[i] = System.Math.Clamp((int)System.Math.Round(hz / binHz), 1, maxBin);
            // Low bands can round to the same bin; pushing each edge one past the last keeps every
            // band at least one bin wide.
            if (i > 0 && edges[i] <= edges[i - 1]) edges[i] = System.Math.Min(maxBin, edges[i - 1] + 1);
        }
        return edges;
    }

    /// <summary>Per-band amplitude in 0…1, converted the way a meter expects: magnitude → dBFS → 0…1.</summary>
    public static void Bands(float[] re, float[] im, int[] edges, float[] into)
    {
        int n = re.Length;
        int count = System.Math.Min(into.Length, edges.Length - 1);
        for (int b = 0; b < count; b++)
        {
            float peak = 0;
            // The Max keeps a band from being empty when its two edges meet at maxBin.
            for (int k = edges[b]; k < System.Math.Max(edges[b] + 1, edges[b + 1]); k++)
            {
                // Squared magnitude; the square root is taken once after the peak is found.
                float mag = re[k] * re[k] + im[k] * im[k];
                if (mag > peak) peak = mag;
            }

            // 4 / n is the one-sided amplitude scale for a windowed FFT; dBFS is 0 at a full-scale sine.
            double amp = System.Math.Sqrt(peak) * 4.0 / n;
            double db = 20.0 * System.Math.Log10(System.Math.Max(amp, 1e-9));
            // Maps -70 dBFS and below to 0 and 0 dBFS to 1, so -35 dBFS reads 0.5.
            into[b] = (float)System.Math.Clamp((db + 70.0) / 70.0, 0.0, 1.0);
        }
    }

    /// <summary>Fast attack, slow decay — bars snap up to a beat and settle back rather than ripple.</summary>
    public static void Smooth(float[] shown, float[] now, float attack = 0.6f, float decay = 0.12f)
    {
        for (int i = 0; i < shown.Length && i < now.Length; i++)
            shown[i] += (now[i] - shown[i]) * (now[i] > shown[i] ? attack : decay);
    }
}

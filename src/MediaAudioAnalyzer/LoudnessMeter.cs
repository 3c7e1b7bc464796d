using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MediaAudioAnalyzer;

public static partial class LoudnessMeter
{
    public record LoudnessResult(double IntegratedLufs, double TruePeakDbtp, double Lra);

    /// <summary>
    /// samples is interleaved. startSample and endSample count per-channel frames, and a negative
    /// endSample means the end of the data. An empty window yields -∞ LUFS, -∞ dBTP and an LRA of
    /// 0.
    /// </summary>
    public static LoudnessResult Measure(float[] samples, int sampleRate, int channels,
        long startSample = 0, long endSample = -1)
    {
        // Integer division drops a trailing partial frame.
        long totalSamples = samples.Length / channels;

        // 1. Define the window
        startSample = Math.Clamp(startSample, 0, totalSamples);
        // endSample is clamped to at least startSample, so the window length is never negative.
        endSample = endSample < 0 ? totalSamples : Math.Clamp(endSample, startSample, totalSamples);

        int windowLength = (int)(endSample - startSample);
        if (windowLength == 0)
            return new LoudnessResult(double.NegativeInfinity, double.NegativeInfinity, 0.0);

        // 2. De-interleave the data
        // K-weighting filters operate on a single channel (1D buffer) at a time.
        // de-interleaving allows SIMD to process contiguous memory much faster than
        // strided access, significantly improving CPU cache hit rates.
        float[][] channelData = Deinterleave(samples, channels, startSample, endSample);

        // One peak + K-weight + cumSumSq pass per channel writes disjoint state
        // (channelData[ch], cumSumSq[ch]) and reads only sampleRate, so it parallelises cleanly.
        // Peak and K-weight are fused so the filter reads a still-cache-hot channel buffer.
        // Inner K-weight/prefix-sum loops stay sequential (IIR recurrence / running prefix).
        var perChannelPeak = new double[channels];
        var cumSumSq = new double[channels][];
        Parallel.For(0, channels, ch =>
        {
            perChannelPeak[ch] = CalculateChannelTruePeak(channelData[ch]);
            ApplyKWeightingInPlace(channelData[ch], sampleRate);
            cumSumSq[ch] = BuildCumulativeSumOfSquares(channelData[ch]);
            // Only the prefix sums are used after this point, so the filtered buffer is released
            // early.
            channelData[ch] = null!;
        });

        // Starting at 0 means an all-zero signal has no positive peak and reports -∞ dBTP. For
        // example, a peak of 0.5 gives 20 × log10(0.5) ≈ -6.02 dBTP.
        double truePeak = 0.0;
        for (int ch = 0; ch < channels; ch++)
            if (perChannelPeak[ch] > truePeak) truePeak = perChannelPeak[ch];

        double truePeakDbtp = truePeak > 0.0 ? 20.0 * Math.Log10(truePeak) : double.NegativeInfinity;

        // 3. Standard ITU-R BS.1770 / EBU R 128 speaker weights per channel position
        double[] chWeights = GetChannelWeights(channels);
        // Each prefix array holds one more entry than there are samples, so this is the window
        // length.
        int totalSamplesPerChannel = cumSumSq[0].Length - 1;

        // 4. Gated integrated loudness
        double integratedLufs = CalculateIntegratedLoudness(cumSumSq,
            totalSamplesPerChannel, sampleRate, chWeights);

        // 5. Calculate Loudness Range (LRA)
        double lra = CalculateLra(cumSumSq, totalSamplesPerChannel, sampleRate, chWeights);

        return new LoudnessResult(integratedLufs, truePeakDbtp, lra);
    }

    /// <summary>
    /// cumSumSq[k] is the sum of squares of the first k samples, so any block's energy is
    /// cumSumSq[end] - cumSumSq[start] in O(1). Example: [1, 2, 3] gives [0, 1, 5, 14], and samples
    /// 1..2 sum to 14 - 1 = 13. The sum is accumulated in double to limit rounding over long
    /// inputs.
    /// </summary>
    private static double[] BuildCumulativeSumOfSquares(float[] kWeighted)
    {
        int n = kWeighted.Length;
        var cumSumSq = new double[n + 1];
        double runningSum = 0.0;
        for (int i = 0; i < n; i++)
        {
            double v = kWeighted[i];
            runningSum += v * v;
            cumSumSq[i + 1] = runningSum;
        }
        return cumSumSq;
    }

    /// <summary>
    /// Output is channel-major: data[ch][i] is frame startSample + i of channel ch.
    /// </summary>
    private static float[][] Deinterleave(float[] samples, int channels, long startSample, long endSample)
    {
        int len = (int)(endSample - startSample);
        var data = new float[channels][];
        for (int ch = 0; ch < channels; ch++)
            data[ch] = new float[len];

        long offset = startSample * channels;
        for (int i = 0; i < len; i++)
            for (int ch = 0; ch < channels; ch++)
                data[ch][i] = samples[offset + i * channels + ch];

        return data;
    }

    /// <summary>
    /// Four polyphase phases of 12 taps each. Row 3 is row 0 reversed, and row 2 is row 1 reversed.
    /// </summary>
    private static readonly double[][] TruePeakCoeffs =
    [
        [0.001708984375, 0.010986328125, -0.0196533203125, 0.033203125, -0.0594482421875, 0.1373291015625, 0.97216796875, -0.102294921875, 0.047607421875, -0.026611328125, 0.014892578125, -0.00830078125],
        [-0.0291748046875, 0.029296875, -0.0517578125, 0.089111328125, -0.16650390625, 0.465087890625, 0.77978515625, -0.2003173828125, 0.1015625, -0.0582275390625, 0.0330810546875, -0.0189208984375],
        [-0.0189208984375, 0.0330810546875, -0.0582275390625, 0.1015625, -0.2003173828125, 0.77978515625, 0.465087890625, -0.16650390625, 0.089111328125, -0.0517578125, 0.029296875, -0.0291748046875],
        [-0.00830078125, 0.014892578125, -0.026611328125, 0.047607421875, -0.102294921875, 0.97216796875, 0.1373291015625, -0.0594482421875, 0.033203125, -0.0196533203125, 0.010986328125, 0.001708984375]
    ];

    // Flat 48-element array for the polyphase FIR inner loop: TruePeakCoeffsFlatRev[ip * 12 + k]
    // = TruePeakCoeffs[ip][11 - k], so index within each 12-block runs in forward x-position order
    // and the inner loop is a plain forward dot(TruePeakCoeffsFlatRev[off..off+12], x[pos-11..pos]).
    private static readonly double[] TruePeakCoeffsFlatRev = BuildTruePeakCoeffsFlatRev();

    /// <summary>
    /// Static initialisers run in textual order, so TruePeakCoeffs must stay declared above
    /// TruePeakCoeffsFlatRev, or this method reads null.
    /// </summary>
    private static double[] BuildTruePeakCoeffsFlatRev()
    {
        var flat = new double[48];
        for (int ip = 0; ip < 4; ip++)
            for (int k = 0; k < 12; k++)
                flat[ip * 12 + k] = TruePeakCoeffs[ip][11 - k];
        return flat;
    }


    // Integrated LUFS with gating.
    //
    // Pass 1 — Absolute gate (-70 LUFS):
    //   Keep blocks above the absolute noise floor; build preliminary loudness Lpre.
    //
    // Pass 2 — Relative gate (-10 LU):
    //   Keep blocks above (Lpre - 10); the integrated loudness is measured over those blocks.
    private static double CalculateIntegratedLoudness(double[][] cumSumSq,
        int totalSamples, int sampleRate, double[] weights)
    {
        int nChannels = cumSumSq.Length;
        // At 48 kHz a block is 19,200 samples and the hop is 4,800.
        int length400ms = (int)(0.400 * sampleRate);
        int hopSize = (int)(0.100 * sampleRate); // 75% overlap

        // Input shorter than one block gets a single ungated measurement over the whole window.
        if (totalSamples < length400ms)
            return CalculateUngatedLoudness(cumSumSq, totalSamples, weights);

        // Only whole blocks count. For example, 10 s at 48 kHz gives (480,000 - 19,200) / 4,800 +
        // 1 = 97 blocks. Samples after the last full block are not measured.
        int numBlocks = (totalSamples - length400ms) / hopSize + 1;
        // Per-block per-channel means and total block loudness.
        // layout: blockMeans[i][ch] for means, blockLufs[i] for total.
        var blockMeans = new double[numBlocks][];
        var blockLufs = new double[numBlocks];

        for (int i = 0; i < numBlocks; i++)
        {
            int startIdx = i * hopSize;
            var channelMeans = new double[nChannels];
            double totalLoudness = 0.0;

            for (int ch = 0; ch < nChannels; ch++)
            {
                double blockSum = cumSumSq[ch][startIdx + length400ms] - cumSumSq[ch][startIdx];
                double mean = blockSum / length400ms;
                channelMeans[ch] = mean;
                totalLoudness += weights[ch] * mean;
            }

            blockMeans[i] = channelMeans;
            // Silent blocks get -∞, which always fails the -70 gate below.
            blockLufs[i] = totalLoudness > 0.0
                ? -0.691 + 10.0 * Math.Log10(totalLoudness)
                : double.NegativeInfinity;
        }

        // Pass 1: absolute gate at -70 LUFS
        var absGated = new List<int>();
        for (int i = 0; i < blockLufs.Length; i++)
            if (blockLufs[i] > -70.0) absGated.Add(i);

        if (absGated.Count == 0) return double.NegativeInfinity;

        // Build preliminary gate measurement
        var preSums = new double[nChannels];
        // Gated loudness averages the per-channel mean squares of the blocks, not their LUFS
        // values.
        foreach (int idx in absGated)
            for (int ch = 0; ch < nChannels; ch++) preSums[ch] += blockMeans[idx][ch];

        double preLoudness = 0.0;
        for (int ch = 0; ch < nChannels; ch++)
            preLoudness += weights[ch] * preSums[ch] / absGated.Count;

        double relativeGateLufs = preLoudness > 0.0
            ? -0.691 + 10.0 * Math.Log10(preLoudness) - 10.0 // relative gate: Lpre - 10 LU
            : double.NegativeInfinity;

        // Pass 2: relative gate
        var gated = new List<int>();
        foreach (int idx in absGated)
            if (blockLufs[idx] > relativeGateLufs) gated.Add(idx);

        if (gated.Count == 0) return double.NegativeInfinity;

        // Final measurement over surviving blocks
        var gatedSums = new double[nChannels];
        foreach (int i in gated)
            for (int ch = 0; ch < nChannels; ch++)
                gatedSums[ch] += blockMeans[i][ch];

        double finalLoudness = 0.0;
        for (int ch = 0; ch < nChannels; ch++)
            finalLoudness += weights[ch] * gatedSums[ch] / gated.Count;

        if (finalLoudness <= 0.0) return double.NegativeInfinity;
        return -0.691 + 10.0 * Math.Log10(finalLoudness);
    }

    /// <summary>
    /// Mean square over the whole window. The caller guarantees length &gt; 0.
    /// </summary>
    private static double CalculateUngatedLoudness(double[][] cumSumSq, int length, double[] weights)
    {
        int nChannels = cumSumSq.Length;
        double loudness = 0.0;
        for (int ch = 0; ch < nChannels; ch++)
        {
            double sum = cumSumSq[ch][length] - cumSumSq[ch][0];
            loudness += weights[ch] * sum / length;
        }

        return loudness > 0.0 ? -0.691 + 10.0 * Math.Log10(loudness) : double.NegativeInfinity;
    }

    /// <summary>
    /// Weights follow channel index order. LFE gets 0 and is excluded, and surrounds get √2 (about
    /// +1.5 dB). Seven channels, or more than eight, fall back to all ones.
    /// </summary>
    private static double[] GetChannelWeights(int channels)
    {
        double[] DefaultAllOnes(int n) { var w = new double[n]; for (int i = 0; i < n; i++) w[i] = 1.0; return w; }
        return channels switch
        {
            1 => [1.0],
            2 => [1.0, 1.0],
            3 => [1.0, 1.0, 1.0],
            4 => [1.0, 1.0, 1.4142135623730951, 1.4142135623730951],                // 4.0: L, R, Ls, Rs
            5 => [1.0, 1.0, 1.0, 1.4142135623730951, 1.4142135623730951],           // 5.0: L, R, C, Ls, Rs
            6 => [1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951],      // 5.1: L, R, C, LFE, Ls, Rs
            8 => [1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951], // 7.1
            _ => DefaultAllOnes(channels)
        };
    }

    // EBU R 128 Loudness Range (LRA)
    //
    // 3 s window, 100 ms hop, absolute gate at -70 LUFS, relative gate at mean - 20 LU,
    // 95th minus 10th percentile of the surviving short-term loudness values
    private static double CalculateLra(double[][] cumSumSq, int totalSamples,
        int sampleRate, double[] weights)
    {
        int nChannels = cumSumSq.Length;

        // 3 s short-term loudness window
        int length3s = 3 * sampleRate;
        int hopSize = (int)(0.100 * sampleRate); // 100 ms hop

        if (totalSamples < length3s) return 0.0;

        int numBlocks = (totalSamples - length3s) / hopSize + 1;
        var shortTermLufs = new List<double>(numBlocks);

        // 1. Calculate the raw short-term LUFS for all 3-second blocks
        for (int i = 0; i < numBlocks; i++)
        {
            int startIdx = i * hopSize;
            double sumLoudness = 0.0;
            for (int ch = 0; ch < nChannels; ch++)
            {
                double blockSum = cumSumSq[ch][startIdx + length3s] - cumSumSq[ch][startIdx];
                double meanSq = blockSum / length3s;
                double chLoudness = weights[ch] * meanSq;
                sumLoudness += chLoudness;
            }

            shortTermLufs.Add(sumLoudness > 0.0 ? -0.691 + 10.0 * Math.Log10(sumLoudness) : double.NegativeInfinity);
        }

        // 2. Absolute gate: discard silence / noise-floor below -70 LUFS
        var absGated = shortTermLufs.Where(l => l > -70.0).ToList();
        // Fewer than two values cannot form a range, so the LRA is 0.
        if (absGated.Count < 2) return 0.0;

        // 3. Compute the relative gate threshold (mean minus 20 LU)
        double meanPower = absGated.Average(l => Math.Pow(10.0, (l + 0.691) / 10.0));
        double gammaR = -0.691 + 10.0 * Math.Log10(meanPower) - 20.0;

        // 4. Apply the relative gate and sort surviving blocks
        var gatedLoudness = absGated.Where(l => l > gammaR).OrderBy(l => l).ToList();
        if (gatedLoudness.Count < 2) return 0.0;

        // 5. Extract 10th and 95th percentiles for the final LRA difference
        int lowIdx = Math.Max(0, (int)Math.Ceiling(gatedLoudness.Count * 0.10) - 1);
        int highIdx = Math.Min(gatedLoudness.Count - 1, (int)Math.Ceiling(gatedLoudness.Count * 0.95) - 1);

        return gatedLoudness[highIdx] - gatedLoudness[lowIdx];
    }

    // ITU-R BS.1770 pre-filter (high shelf). Returns (b0,b1,b2,a1,a2) with a0 = 1.
    private static (double b0, double b1, double b2, double a1, double a2) CalcPreFilterCoeffs(double sampleRate)
    {
        const double f0 = 1681.974450955533;
        const double G = 3.99984385397;
        const double Q = 0.7071752369554196;

        // K prewarps f0 for the bilinear transform. All coefficients are divided by a0, so a0 is
        // 1, and each sample rate gets its own filter.
        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double Vh = Math.Pow(10.0, G / 20.0);
        double Vb = Math.Pow(Vh, 0.4996667741545416);
        double denom = 1.0 + K / Q + K * K;
        double b0 = (Vh + Vb * K / Q + K * K) / denom;
        double b1 = 2.0 * (K * K - Vh) / denom;
        double b2 = (Vh - Vb * K / Q + K * K) / denom;
        double a1 = 2.0 * (K * K - 1.0) / denom;
        double a2 = (1.0 - K / Q + K * K) / denom;
        return (b0, b1, b2, a1, a2);
    }

    // ITU-R BS.1770 RLB high-pass. Returns (b0,b1,b2,a1,a2) with a0 = 1.
    private static (double b0, double b1, double b2, double a1, double a2) CalcRlbCoeffs(double sampleRate)
    {
        const double f0 = 38.13547087602444;
        const double Q = 0.5003270373238773;

        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double denom = 1.0 + K / Q + K * K;
        double b0 = 1.0 / denom;
        double b1 = -2.0 / denom;
        double b2 = 1.0 / denom;  // = b0
        double a1 = 2.0 * (K * K - 1.0) / denom;
        double a2 = (1.0 - K / Q + K * K) / denom;
        return (b0, b1, b2, a1, a2);
    }

    // Apply a biquad to a single-channel float buffer in-place (Direct Form I).
    private static void ApplyBiquadInPlace(float[] buffer, double b0, double b1, double b2, double a1, double a2)
    {
        int n = buffer.Length;
        // State starts at zero on every call, so each channel is filtered independently from
        // silence. Intermediate math is done in double, and only the outputs are rounded to float.
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        for (int i = 0; i < n; i++)
        {
            double x = buffer[i];
            double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            buffer[i] = (float)y;
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
        }
    }

    // Apply K-weighting in-place: pre-filter (high shelf) then RLB (high-pass).
    private static void ApplyKWeightingInPlace(float[] buffer, int sampleRate)
    {
        var (pb0, pb1, pb2, pa1, pa2) = CalcPreFilterCoeffs(sampleRate);
        var (rb0, rb1, rb2, ra1, ra2) = CalcRlbCoeffs(sampleRate);

        // The pre-filter runs first, then RLB, on the same buffer.
        ApplyBiquadInPlace(buffer, pb0, pb1, pb2, pa1, pa2);
        ApplyBiquadInPlace(buffer, rb0, rb1, rb2, ra1, ra2);
    }
}

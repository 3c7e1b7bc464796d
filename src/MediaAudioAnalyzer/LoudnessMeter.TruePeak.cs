using System;

namespace MediaAudioAnalyzer;

public static partial class LoudnessMeter
{
    // ── True peak (ITU-R BS.1770 Annex 2) ─────────────────────────────────────
    // 4x oversampling: at each sample position, each of the four phases is the forward dot
    // product of its 12 reversed coefficients with x[pos-11..pos]; samples before the start read as 0.
    private static double CalculateChannelTruePeak(float[] samples)
    {
        // Starts at 0, so an empty channel returns 0.
        double peak = 0.0;
        for (int pos = 0; pos < samples.Length; pos++)
        {
            // For pos 3, first is 8, so tap 8 reads samples[0] and taps 0 to 7, which fall before
            // the start, are skipped as zeros.
            int first = Math.Max(0, 11 - pos);
            for (int ip = 0; ip < 4; ip++)
            {
                int off = ip * 12;
                double acc = 0.0;
                for (int k = first; k < 12; k++)
                    acc += TruePeakCoeffsFlatRev[off + k] * samples[pos - 11 + k];
                peak = Math.Max(peak, Math.Abs(acc));
            }
        }
        return peak;
    }
}

/*
 * Decodes each file named in the arguments, measures it and prints its loudness, true peak and
 * loudness range on one invariant-culture line; a file that throws prints its error to stderr and
 * sets exit code 1 without stopping the rest.
 */
using System;
using System.Globalization;
using System.Threading;
using MediaAudioAnalyzer;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: MediaAudioAnalyzer FILE...");
    return 1;
}

using var cts = new CancellationTokenSource();
// Ctrl+C cancels the token instead of ending the process; the token stays cancelled, so every file
// still to come also fails through the catch.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

int exitCode = 0;
foreach (string path in args)
{
    try
    {
        LibavDecoder.DecodedAudio audio = LibavDecoder.Decode(path, Environment.ProcessorCount, cts.Token);
        LoudnessMeter.LoudnessResult result = LoudnessMeter.Measure(audio.Samples, audio.SampleRate, audio.Channels);
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{path}: {result.IntegratedLufs:F1} LUFS, {result.TruePeakDbtp:F1} dBTP, {result.Lra:F1} LU"));
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"{path}: {ex.Message}");
        exitCode = 1;
    }
}
return exitCode;

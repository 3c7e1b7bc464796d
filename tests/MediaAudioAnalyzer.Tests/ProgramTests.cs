/*
 * Runs the built program through dotnet with a 16-bit WAV and a path that does not exist, then
 * checks the WAV's stdout line at -20.0 LUFS, an error line starting with the missing path, and
 * exit code 1.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MediaAudioAnalyzer.Tests;

public class ProgramTests
{
    [Fact]
    public void PrintsOneLinePerFileAndFailsOnAMissingOne()
    {
        string wav = TestWav.Write(1, 16, 2, 48000, TestWav.Sine(997, 0.1, 3));
        string missing = Path.Combine(Path.GetTempPath(), "no-such-file.wav");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The assembly location is the program's own dll, which dotnet runs with the two paths
        // after it.
        foreach (string arg in new[] { typeof(LibavDecoder).Assembly.Location, wav, missing })
            start.ArgumentList.Add(arg);

        using Process program = Process.Start(start)!;
        string output = program.StandardOutput.ReadToEnd();
        string error = program.StandardError.ReadToEnd();
        program.WaitForExit();
        File.Delete(wav);

        Assert.StartsWith($"{wav}: -20.0 LUFS, ", output);
        Assert.EndsWith(" LU\n", output);
        Assert.StartsWith($"{missing}: ", error);
        Assert.Equal(1, program.ExitCode);
    }
}

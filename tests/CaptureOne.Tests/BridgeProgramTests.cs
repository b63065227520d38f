/*
 * Runs the CaptureOneImageCoreBridge executable from the test output folder as a child process.
 * The test writes tab-separated command lines to its standard input, closes it, then collects
 * everything it wrote to standard output. Each input line gets one answer line, in input order:
 * "ok" with temperature and tint, or "error" with a message. Because of that ordering, tests read
 * the answer array by input position. xUnit makes a new instance for each test, so each test gets
 * its own empty temporary image file, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace CaptureOne.Tests;

/// <summary>
/// CaptureOneImageCoreBridge run as a process, as the library's client runs it, on the install
/// folder of the stand-ins.
/// </summary>
public sealed class BridgeProgramTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates an empty file, so the path passes an existence check even though no
    /// image data is ever written to it.
    /// </summary>
    private readonly string imagePath = Path.GetTempFileName();

    [Fact]
    public void ConvertsNeutralAndWarmLight()
    {
        // By ImageCore's formula, multipliers 1,1,1 put the light at the sRGB white point, xy
        // about 0.3127, 0.3290, which gives about 6505 K. Multipliers 0.5,1,2 invert to redder
        // light at about 3272 K, well below neutral minus 1000.
        var (exitCode, lines) = RunBridge(HostEditorFixture.InstallFolder, Convert(imagePath, 1, 1, 1), Convert(imagePath, 0.5, 1, 2));

        Assert.Equal(0, exitCode);
        var neutral = ParseOk(lines[0]);
        var warm = ParseOk(lines[1]);
        Assert.InRange(neutral.Temperature, 6400, 6600);
        Assert.InRange(neutral.Tint, -5, 5);
        Assert.InRange(warm.Temperature, 2000, neutral.Temperature - 1000);
    }

    [Fact]
    public void FailingLinesAreAnsweredWithErrorAndTheLoopGoesOn()
    {
        // A fresh GUID name in the temp folder cannot exist, so the first line must fail while the
        // lines after it are still answered.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".raw");

        var (exitCode, lines) = RunBridge(HostEditorFixture.InstallFolder, Convert(missing, 1, 1, 1), Convert(imagePath, 1, 1, 1), "resize\tx", "convert\tonly");

        Assert.Equal(0, exitCode);
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("error\t", lines[0]);
        ParseOk(lines[1]);
        // The bridge exits 0 here although three of the four lines failed, because per-line
        // failures only produce error answers.
        Assert.Equal("error\tUnsupported bridge command: resize", lines[2]);
        Assert.StartsWith("error\tconvert command requires", lines[3]);
    }

    [Fact]
    public void StartUpFailuresExitWithOne()
    {
        // No argument, a folder that does not exist, and an existing empty folder are each startup
        // failures, and each ends with exit code 1.
        Assert.Equal(1, RunBridge(null).ExitCode);
        Assert.Equal(1, RunBridge(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).ExitCode);
        var emptyFolder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal(1, RunBridge(emptyFolder).ExitCode);
        }
        finally
        {
            Directory.Delete(emptyFolder);
        }
    }

    public void Dispose() => File.Delete(imagePath);

    /// <summary>
    /// The path is sent as Base64 of its UTF-8 bytes, so a tab in it cannot split fields. The third
    /// field stays empty, and the multipliers use invariant culture so a comma-decimal locale
    /// cannot change the '.'.
    /// </summary>
    private static string Convert(string path, double red, double green, double blue)
        => string.Join('\t', "convert", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(path)), string.Empty,
            red.ToString(CultureInfo.InvariantCulture), green.ToString(CultureInfo.InvariantCulture), blue.ToString(CultureInfo.InvariantCulture));

    private static (double Temperature, double Tint) ParseOk(string line)
    {
        var parts = line.Split('\t');
        Assert.Equal("ok", parts[0]);
        return (double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));
    }

    private static (int ExitCode, string[] Lines) RunBridge(string? installFolder, params string[] input)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CaptureOneImageCoreBridge"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (installFolder != null)
        {
            startInfo.ArgumentList.Add(installFolder);
        }

        using var process = Process.Start(startInfo)!;
        // Standard error is read asynchronously and discarded, so the child cannot block on a full
        // error pipe while the test waits on standard output.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        try
        {
            foreach (var line in input)
            {
                process.StandardInput.WriteLine(line);
            }

            // Closing input tells the bridge there are no more lines. ReadToEnd below only returns
            // once the bridge closes its output.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // A bridge that failed to start has closed its input already.
        }

        // Output is read fully before waiting, because waiting first could deadlock once the child
        // fills the pipe. The 30 second limit fails the test instead of hanging it, and
        // RemoveEmptyEntries drops the empty piece after the last newline.
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }
}

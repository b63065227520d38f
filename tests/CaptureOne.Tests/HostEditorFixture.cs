using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using CaptureOneMemoryReader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaptureOne.Tests;

/// <summary>
/// Starts the host editor stand-in from the install folder with two images, the first one shown,
/// and connects the library's service to it as a controller does: Init, SetLogger,
/// SetAdjustResultCallBack, SetCaptureOneProcess and ConnectCaptureOne.
/// </summary>
public sealed class HostEditorFixture : IDisposable
{
    private readonly Process host;

    public HostEditorFixture()
    {
        host = Process.Start(new ProcessStartInfo(Path.Combine(InstallFolder, "HostEditor"))
        {
            ArgumentList = { ImagePath, OtherImagePath },
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        Pid = int.Parse(host.StandardOutput.ReadLine()!);

        ConnectBeforeInit = CaptureOneBridgeService.ConnectCaptureOne();
        CaptureOneBridgeService.Init();
        CaptureOneBridgeService.SetLogger(_ => { });
        CaptureOneBridgeService.SetAdjustResultCallBack(Results.Add);
        ConnectBeforePid = CaptureOneBridgeService.ConnectCaptureOne();
        CaptureOneBridgeService.SetCaptureOneProcess(Pid);
        ConnectResult = CaptureOneBridgeService.ConnectCaptureOne();
    }

    /// <summary>
    /// stubs/install/, found above the test's own folder.
    /// </summary>
    public static string InstallFolder { get; } = FindInstallFolder();

    public string ImagePath { get; } = Path.GetTempFileName();

    public string OtherImagePath { get; } = Path.GetTempFileName();

    public int Pid { get; }

    public int ConnectBeforeInit { get; }

    public int ConnectBeforePid { get; }

    public int ConnectResult { get; }

    public BlockingCollection<string> Results { get; } = new();

    /// <summary>
    /// Sends one command to the stand-in and checks its answer.
    /// </summary>
    public void Send(string command)
    {
        host.StandardInput.WriteLine(command);
        Assert.Equal("ok", host.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        CaptureOneBridgeService.Dispose();
        host.StandardInput.Close();
        if (!host.WaitForExit(5000))
        {
            host.Kill();
        }

        host.Dispose();
        File.Delete(ImagePath);
        File.Delete(OtherImagePath);
    }

    private static string FindInstallFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var candidate = Path.Combine(folder.FullName, "stubs", "install");
            if (File.Exists(Path.Combine(candidate, "HostEditor")))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException("stubs/install/HostEditor was not found; build the solution first.");
    }
}

/*
 * Drives CaptureOneBridgeService's static entry points against the host editor process that
 * HostEditorFixture starts once for the whole class. Tests change host state with text commands
 * through host.Send. They then observe the service's pushes, "key=value" strings that the
 * fixture's callback adds to host.Results. Watch resets the watched keys and drains old pushes,
 * and WaitForAll blocks until every expected string has arrived, in any order. The service and
 * host are shared by every test, so tests put back what they change: the refresh cycle, the
 * connected pid, and Init after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CaptureOneMemoryReader;
using Xunit;

namespace CaptureOne.Tests;

/// <summary>
/// The library's jobs, called through CaptureOneBridgeService and CaptureOneUtil against the
/// running host editor stand-in. Each test uses values no other test sets, so a late push from
/// an earlier test cannot pass for its own.
/// </summary>
public sealed class BridgeServiceTests : IClassFixture<HostEditorFixture>
{
    private readonly HostEditorFixture host;

    public BridgeServiceTests(HostEditorFixture host)
    {
        this.host = host;
    }

    [Fact]
    public void ConnectReturnsItsStatusCodes()
    {
        // The fixture recorded these codes: -2 when connecting before Init, -5 after Init but
        // before a pid is set, and 0 once connected. Pid 0, a null logger and a null callback are
        // each refused with -1.
        Assert.Equal(-2, host.ConnectBeforeInit);
        Assert.Equal(-5, host.ConnectBeforePid);
        Assert.Equal(0, host.ConnectResult);
        Assert.Equal(-1, CaptureOneBridgeService.SetCaptureOneProcess(0));
        Assert.Equal(-1, CaptureOneBridgeService.SetLogger(null!));
        Assert.Equal(-1, CaptureOneBridgeService.SetAdjustResultCallBack(null!));

        // sleep is a live process that is not a .NET runtime. Selecting it returns 0, but
        // connecting to it must give -6.
        using var notDotNet = Process.Start("sleep", "30");
        try
        {
            Assert.Equal(0, CaptureOneBridgeService.SetCaptureOneProcess(notDotNet.Id));
            Assert.Equal(-6, CaptureOneBridgeService.ConnectCaptureOne());
        }
        finally
        {
            // The host editor's pid is restored and reconnected even if an assert failed, because
            // later tests need the connection.
            CaptureOneBridgeService.SetCaptureOneProcess(host.Pid);
            notDotNet.Kill();
        }

        Assert.Equal(0, CaptureOneBridgeService.ConnectCaptureOne());
    }

    [Fact]
    public void ObservesScalarsWithAliasesAndDisplayDecimals()
    {
        // The host sets HighlightRecovery, but the push must arrive under the watched name
        // Highlights. Exposure shows two decimals (1.2345 gives 1.23, -0.875 gives -0.88).
        // Highlights shows none, and 12.5 must become 13, not a half rounded to even.
        Watch("Exposure", "Highlights");
        Assert.Equal(-1, CaptureOneBridgeService.getInstructValues("NoSuchKey"));

        host.Send("set Exposure 1.2345");
        host.Send("set HighlightRecovery 12.5");
        WaitForAll("Exposure=1.23", "Highlights=13");

        host.Send("set Exposure -0.875");
        WaitForAll("Exposure=-0.88");

        // The key "-1" clears every watched key and answers with its own push, "-1=cleared".
        Assert.Equal(0, CaptureOneBridgeService.getInstructValues("-1"));
        WaitForAll("-1=cleared");
    }

    [Fact]
    public void ObservesColourBalanceWheels()
    {
        Watch("ColorBalanceMasterHue", "ColorBalanceShadowSaturation", "ColorBalanceMidtoneLight");

        // Each wheel command gives hue, saturation and an optional light value. Master sends only
        // two values, and the Midtones wheel is read through keys spelled Midtone.
        host.Send("wheel Master 210.25 0.5");
        host.Send("wheel Shadow 30 0.75 0.1");
        host.Send("wheel Midtones 60 0.2 -0.35");

        WaitForAll("ColorBalanceMasterHue=210.25", "ColorBalanceShadowSaturation=0.75", "ColorBalanceMidtoneLight=-0.35");
    }

    [Fact]
    public void ConvertsWhiteBalanceThroughTheBridgeProgram()
    {
        Watch("Temperature", "Tint");

        // Multipliers 0.5,1,2 go through the bridge program. By ImageCore's formula the light's xy
        // is about 0.413, 0.382, so McCamy's n is about -0.413 and the temperature about 3272 K.
        // Temperature is pushed with no decimals and tint with one.
        host.Send("set WhiteBalance 0.5,1,2");

        WaitForAll("Temperature=3272", "Tint=-5.6");
    }

    [Fact]
    public void LocalLayerOverridesBaseLayer()
    {
        Watch("Contrast");

        host.Send("set Contrast 11");
        WaitForAll("Contrast=11");
        // A local layer value for the same key must replace the base value 11 in the push.
        host.Send("local Contrast 26");
        WaitForAll("Contrast=26");
    }

    [Fact]
    public void VignettingMethodCombinesCenterAndShape()
    {
        Watch("VignettingMethod");

        // Each tuple is center, shape and the expected method: 0,1 gives 1, 0,0 gives 2, 1,0 gives
        // 3, and 1,1 gives a blank. Shape is sent last, so only the final pair of each round must
        // produce the expected push.
        foreach (var (center, shape, method) in new[] { (0, 1, "1"), (0, 0, "2"), (1, 0, "3"), (1, 1, " ") })
        {
            host.Send("set LensVignettingCenter " + center);
            host.Send("set LensVignettingShape " + shape);
            WaitForAll("VignettingMethod=" + method);
        }
    }

    [Fact]
    public void ClosingTheImagePushesBlanks()
    {
        Watch("Brightness", "Saturation");
        host.Send("set Brightness 5");
        WaitForAll("Brightness=5");

        // Closing must push a single-space value for each watched key and leave the presenter with
        // no variant.
        host.Send("close");
        WaitForAll("Brightness= ", "Saturation= ");
        Assert.Contains("m_primaryVariant=<null>", CaptureOneUtil.GetVariantsText(host.Pid));

        host.Send("open " + host.ImagePath);
        WaitForAll("Brightness=5");

        // A shown variant with no image file is no image shown either.
        host.Send("open");
        WaitForAll("Brightness= ", "Saturation= ");
        // After the blanks, a second passes and the queue must still hold no Brightness=5. A
        // variant without a file must not bring back the old value.
        Thread.Sleep(1000);
        Assert.DoesNotContain("Brightness=5", host.Results.ToArray());
        host.Send("open " + host.ImagePath);
        WaitForAll("Brightness=5");
    }

    [Fact]
    public void ReopeningAfterEditsPushesTemperatureAndTintAgain()
    {
        Watch("Temperature", "Tint");
        host.Send("set WhiteBalance 0.8,1,1.25");
        WaitForAll("Temperature=5052", "Tint=0.3");
        // Ten unrelated edits come between the white balance push and the close.
        for (var edit = 1; edit <= 10; edit++)
        {
            host.Send("set ClarityStructure " + edit);
        }

        host.Send("close");
        WaitForAll("Temperature= ", "Tint= ");
        // The same 5052 and 0.3 must be pushed again after the blanks, even though they equal the
        // values pushed before the close.
        host.Send("open " + host.OtherImagePath);
        WaitForAll("Temperature=5052", "Tint=0.3");
    }

    [Fact]
    public void AdjustPushesTheValueEvenWhenUnchanged()
    {
        Watch("Dehaze");
        host.Send("set DehazeAmount 12.34");
        // 12.34 shows as 12.3, because Dehaze is shown with one decimal.
        WaitForAll("Dehaze=12.3");

        // After Adjust returns 0, the current 12.3 must be pushed again although the watched value
        // did not change.
        Assert.Equal(0, CaptureOneBridgeService.Adjust("Dehaze", "1"));
        WaitForAll("Dehaze=12.3");
        Assert.Equal(-1, CaptureOneBridgeService.Adjust("Dehaze", " "));
    }

    [Fact]
    public void RefreshCycleTakesOnlyTheListedValues()
    {
        // 300 and 0 are refused and leave the default 100. 250 is taken, and 100 is set back so
        // other tests keep the default cycle.
        Assert.Equal(-1, CaptureOneBridgeService.SetRefreshCycle(300));
        Assert.Equal(-1, CaptureOneBridgeService.SetRefreshCycle(0));
        Assert.Equal(100, CaptureOneBridgeService.GetRefreshCycle());
        Assert.Equal(0, CaptureOneBridgeService.SetRefreshCycle(250));
        Assert.Equal(250, CaptureOneBridgeService.GetRefreshCycle());
        Assert.Equal(0, CaptureOneBridgeService.SetRefreshCycle(100));
    }

    [Fact]
    public void ListsPresentersAndRefreshesOne()
    {
        var text = CaptureOneUtil.GetVariantsText(host.Pid);
        // Captures the hex address of each presenter whose m_primaryVariant points to a
        // HostEditor.Variant; exactly two must be listed.
        var presenters = Regex.Matches(text, @"object=(0x[0-9A-F]+) type=P1\.C1\.ViewModels\.Presenters\.PrimaryVariantPropertyChangedPresenter m_primaryVariant=0x[0-9A-F]+ \(HostEditor\.Variant\)");
        Assert.Equal(2, presenters.Count);

        var address = presenters[0].Groups[1].Value;
        // The first address refreshes with 0, and the text refresh starts with the same object.
        // 0x10 gives -8 and a blank address gives -1.
        Assert.Equal(0, CaptureOneBridgeService.RefreshManagedObject(address));
        Assert.StartsWith("object=" + address, CaptureOneUtil.RefreshManagedObjectText(host.Pid, CaptureOneUtil.ParseAddress(address)));
        Assert.Equal(-8, CaptureOneBridgeService.RefreshManagedObject("0x10"));
        Assert.Equal(-1, CaptureOneBridgeService.RefreshManagedObject(" "));
    }

    [Fact]
    public void ScanMemoryFindsASetValue()
    {
        host.Send("set BwCyan 4321.5");

        // 4321.5 must be found at least once, since [1-9]\d* rules out zero hits. A list holding
        // only 0 yields no usable values.
        Assert.Matches(@"value 4321\.5: [1-9]\d* hit", CaptureOneBridgeService.ScanMemoryValues("4321.5, 0"));
        Assert.StartsWith("no usable values", CaptureOneBridgeService.ScanMemoryValues("0"));
    }

    [Fact]
    public void DumpWritesPropertyNamesAndWatchedValues()
    {
        host.Send("set Brightness 7.5");
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            // The dump answers with its path. Its report must show 64 known keys, mark the
            // Brightness line matching the watch value 7.5, and list the m_wrappers dictionary
            // entries.
            Assert.Equal("dump written: " + path, CaptureOneBridgeService.DumpNativeDiagnostics(path, "7.5"));

            var report = File.ReadAllText(path);
            Assert.Contains("knownKeys(64)", report);
            Assert.Matches(@"key=\d+ name=Brightness .*<== watch 7\.5", report);
            Assert.Contains("m_wrappers dictionary entries", report);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DisposeEndsTheBridgeProgramAndTheWorker()
    {
        Watch("Tint");
        host.Send("set WhiteBalance 1,1,1");
        // Tint 3.3 for 1,1,1 shows that a bridge conversion ran, so at least one bridge process
        // should exist before Dispose.
        WaitForAll("Tint=3.3");
        var bridges = Process.GetProcessesByName("CaptureOneImageCoreBridge");
        Assert.NotEmpty(bridges);

        try
        {
            CaptureOneBridgeService.Dispose();

            // Every bridge found must have exited, and a later white balance change must push
            // nothing within 1.5 seconds.
            Assert.All(bridges, bridge => Assert.True(bridge.HasExited));
            host.Send("set WhiteBalance 2,1,0.5");
            Assert.False(host.Results.TryTake(out var pushed, TimeSpan.FromSeconds(1.5)), "pushed after Dispose: " + pushed);
        }
        finally
        {
            // Init is called again even when an assert above failed.
            CaptureOneBridgeService.Init();
        }
    }

    /// <summary>
    /// Replaces the observed keys with these and drops what was pushed before.
    /// </summary>
    private void Watch(params string[] keys)
    {
        // The watch is cleared before the queue is drained, so stale pushes cannot satisfy this
        // test's waits. A late "-1=cleared" is harmless, because WaitForAll ignores values it does
        // not expect.
        CaptureOneBridgeService.getInstructValues("-1");
        while (host.Results.TryTake(out _))
        {
        }

        foreach (var key in keys)
        {
            Assert.Equal(0, CaptureOneBridgeService.getInstructValues(key));
        }
    }

    private void WaitForAll(params string[] expected)
    {
        // A set makes order and repeats irrelevant. One 20 second deadline bounds the whole wait,
        // and each TryTake waits only for the time left, clamped at zero.
        var pending = new HashSet<string>(expected);
        var seen = new List<string>();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (pending.Count > 0 && host.Results.TryTake(out var result, TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds))))
        {
            seen.Add(result);
            pending.Remove(result);
        }

        // On failure, the message lists the still missing values and each distinct push seen.
        Assert.True(pending.Count == 0, "not pushed: " + string.Join(", ", pending) + "; pushed: " + string.Join(" | ", seen.Distinct()));
    }
}

// A short controller for the CaptureOneMemoryReader library: it wires the logger and the result
// callback to the console and turns one command a line into one library call.
using System;
using System.Globalization;
using CaptureOneMemoryReader;

// Init runs first, then the logger and result callback are set, all before the loop reads any
// command.
CaptureOneBridgeService.Init();
CaptureOneBridgeService.SetLogger(message => Console.WriteLine("[log] " + message));
CaptureOneBridgeService.SetAdjustResultCallBack(result => Console.WriteLine("[value] " + result));
Console.WriteLine("commands: pid N | watch KEY | adjust KEY SPEED | cycle MS | refresh ADDRESS | variants | scanmem VALUES | dump [PATH] | quit");

// Used by the variants command; a "pid" argument that does not parse resets it to 0, and that line
// is reported as an unknown command.
var pid = 0;
string? line;
while ((line = Console.ReadLine()) is not null)
{
    // Separates the command word from the rest of the line; the rest may still carry spaces, so it
    // is trimmed below.
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
    {
        continue;
    }

    var argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
    switch (parts[0])
    {
        // The pid is set and then a connection is attempted right away, and both results are
        // printed.
        case "pid" when int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid):
            Console.WriteLine("SetCaptureOneProcess: " + CaptureOneBridgeService.SetCaptureOneProcess(pid));
            Console.WriteLine("ConnectCaptureOne: " + CaptureOneBridgeService.ConnectCaptureOne());
            break;
        case "watch":
            Console.WriteLine("getInstructValues: " + CaptureOneBridgeService.getInstructValues(argument));
            break;
        case "adjust":
            var adjust = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A missing key or speed is passed as an empty string, so the library decides how to
            // answer it.
            Console.WriteLine("Adjust: " + CaptureOneBridgeService.Adjust(adjust.Length > 0 ? adjust[0] : string.Empty, adjust.Length > 1 ? adjust[1] : string.Empty));
            break;
        case "cycle" when int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds):
            Console.WriteLine("SetRefreshCycle: " + CaptureOneBridgeService.SetRefreshCycle(milliseconds) + ", cycle=" + CaptureOneBridgeService.GetRefreshCycle());
            break;
        case "refresh":
            Console.WriteLine("RefreshManagedObject: " + CaptureOneBridgeService.RefreshManagedObject(argument));
            break;
        case "variants":
            Console.WriteLine(CaptureOneUtil.GetVariantsText(pid));
            break;
        case "scanmem":
            Console.WriteLine(CaptureOneBridgeService.ScanMemoryValues(argument));
            break;
        case "dump":
            // With no path, null is passed in place of an empty string.
            Console.WriteLine(CaptureOneBridgeService.DumpNativeDiagnostics(argument.Length > 0 ? argument : null));
            break;
        case "quit":
            CaptureOneBridgeService.Dispose();
            return;
        default:
            Console.WriteLine("unknown command: " + line);
            break;
    }
}

// Reached when standard input ends, so the service is disposed even without a quit command.
CaptureOneBridgeService.Dispose();

/*
 * Sends white balance conversions to a separate bridge program over its standard input and output:
 * one tab-separated request line, then one answer line per call. Convert takes the lock, gets a
 * running bridge from EnsureStarted, writes the request and blocks until the answer comes, so
 * calls run one at a time and each answer belongs to its own request. The started process and the
 * pid it serves are the shared state. Reset kills and clears them, and EnsureStarted calls Reset
 * whenever the pid changes or the process has exited. Anything the bridge writes to standard error
 * is read asynchronously into the service log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace CaptureOneMemoryReader
{
    /// <summary>
    /// Converts white balance through the CaptureOneImageCoreBridge program, which lies beside this
    /// library.
    /// One bridge process is kept for the host pid it was started for, with the host's install
    /// folder (the folder of its main module) as its argument.
    /// </summary>
    internal sealed class CaptureOneImageCoreBridgeClient
    {
        private const string BridgeProgramName = "CaptureOneImageCoreBridge";

        /// <summary>
        /// Guards bridgeProcess and bridgeHostPid and keeps a request and its answer together on
        /// the pipes; EnsureStarted expects its caller to hold it, and Reset can take it again from
        /// there because Monitor locks are reentrant.
        /// </summary>
        private readonly object syncRoot = new object();
        private Process bridgeProcess;
        /// <summary>
        /// Pid the running bridge was started for; 0 when no bridge is held.
        /// </summary>
        private int bridgeHostPid;

        /// <summary>
        /// Returns the bridge's temperature and tint for the given colour values; the "R" format
        /// keeps each double exact across the pipe. Throws InvalidOperationException when the
        /// bridge closes its output, answers "error" with a message (which becomes the exception
        /// text), or sends anything else.
        /// </summary>
        public (double Temperature, double Tint) Convert(int pid, string filePath, string proxyPath, double red, double green, double blue)
        {
            lock (syncRoot)
            {
                var process = EnsureStarted(pid);
                // Paths travel as base64 of UTF-8, so tabs and line breaks in them cannot split the
                // command line.
                process.StandardInput.WriteLine(string.Join(
                    "\t",
                    "convert",
                    EncodeArgument(filePath),
                    EncodeArgument(proxyPath),
                    red.ToString("R", CultureInfo.InvariantCulture),
                    green.ToString("R", CultureInfo.InvariantCulture),
                    blue.ToString("R", CultureInfo.InvariantCulture)));
                // Pushes the whole request line out before the blocking read below waits for its
                // answer.
                process.StandardInput.Flush();

                // A null line means the bridge's output has ended; nothing is reset here, so if
                // the bridge has exited, the next call's EnsureStarted sees HasExited and starts a
                // new one.
                var answer = process.StandardOutput.ReadLine()
                    ?? throw new InvalidOperationException("Image core bridge gave no answer.");
                var parts = answer.Split('\t');
                // Example: the answer "ok\t5200\t-3" returns (5200, -3); numbers are parsed with
                // the invariant culture, so a decimal comma would fail to parse and throw.
                if (parts[0] == "ok" && parts.Length >= 3)
                {
                    return (
                        double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture),
                        double.Parse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture));
                }

                // "error\tno image" throws with "no image"; a bare "error" with no message falls
                // through to the generic text that quotes the whole answer.
                throw new InvalidOperationException(parts[0] == "error" && parts.Length >= 2
                    ? parts[1]
                    : "Unexpected image core bridge answer: " + answer);
            }
        }

        /// <summary>
        /// Kills the bridge if it is still running, waits up to three seconds for it to exit, then
        /// disposes and forgets it; a failure while stopping is only logged, and the fields are
        /// cleared either way. Does nothing when no bridge is held.
        /// </summary>
        public void Reset()
        {
            lock (syncRoot)
            {
                if (bridgeProcess == null)
                {
                    return;
                }

                try
                {
                    if (!bridgeProcess.HasExited)
                    {
                        bridgeProcess.Kill();
                        bridgeProcess.WaitForExit(3000);
                    }
                }
                catch (Exception ex)
                {
                    CaptureOneBridgeService.WriteLog("image core bridge stop failed: " + ex.Message);
                }

                bridgeProcess.Dispose();
                bridgeProcess = null;
                bridgeHostPid = 0;
            }
        }

        /// <summary>
        /// Reuses the bridge only when it serves the same pid and is still running; otherwise it
        /// stops the old one and starts a new one, whose one argument is the folder of the host's
        /// main module. Throws when the host's main module path gives no folder or the bridge does
        /// not start; Process.GetProcessById itself throws for a pid with no running process.
        /// </summary>
        private Process EnsureStarted(int pid)
        {
            if (bridgeProcess != null && bridgeHostPid == pid && !bridgeProcess.HasExited)
            {
                return bridgeProcess;
            }

            Reset();
            string installDirectory;
            using (var host = Process.GetProcessById(pid))
            {
                installDirectory = Path.GetDirectoryName(host.MainModule?.FileName)
                    ?? throw new InvalidOperationException("Install folder of pid " + pid.ToString(CultureInfo.InvariantCulture) + " was not found.");
            }

            // The bridge is looked for beside this library's assembly; when the assembly location
            // yields no folder, the application base folder is used instead.
            var bridgeDirectory = Path.GetDirectoryName(typeof(CaptureOneImageCoreBridgeClient).Assembly.Location) ?? AppContext.BaseDirectory;
            // On Windows the program file carries the .exe extension; elsewhere the bare name is
            // started.
            var startInfo = new ProcessStartInfo(Path.Combine(bridgeDirectory, OperatingSystem.IsWindows() ? BridgeProgramName + ".exe" : BridgeProgramName))
            {
                // Redirection requires UseShellExecute to be false; answers on standard output are
                // decoded as UTF-8.
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // ArgumentList passes the folder as a single argument, so spaces in it do not split
            // it.
            startInfo.ArgumentList.Add(installDirectory);

            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Image core bridge did not start.");
            // The bridge writes its diagnostics to standard error. They go to the log file, and
            // reading them keeps the pipe from filling up.
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    CaptureOneBridgeService.WriteLog(e.Data);
                }
            };
            // Starts the asynchronous reading that feeds the handler above, which must already be
            // attached.
            process.BeginErrorReadLine();
            bridgeProcess = process;
            bridgeHostPid = pid;
            return process;
        }

        private static string EncodeArgument(string value)
        {
            // A null path is sent as an empty string; for example "a\tb" (bytes 0x61 0x09 0x62)
            // becomes "YQli", which has no tab left in it.
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
    }
}

/*
 * Mirrors photo-adjustment values out of another running process's memory and pushes them to a
 * client callback as "key=value" text. A client sets the target process id, registers the keys it
 * wants to observe, and supplies a result callback. A single background worker thread then drains
 * queued attach and readback commands and, every refresh cycle, detects the active image variant,
 * rebuilds cached values and pushes only the values that changed. Values come from a native map
 * snapshot that is merged from several layers, from colour-wheel scans, and from a white-balance
 * conversion client, and all of it is cached in static dictionaries guarded by SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;



namespace CaptureOneMemoryReader
{
    /// <summary>
    /// Static facade: every member and every piece of state is static, so there is one bridge, one
    /// worker thread and one attached reader per process that loads this type.
    /// </summary>
    public static class CaptureOneBridgeService
    {
        /// <summary>
        /// Public entry points return Success (0) or one of these negative codes; callers compare
        /// against these values rather than checking for exceptions.
        /// </summary>
        private const int Success = 0;
        private const int ErrorInvalidArgument = -1;
        private const int ErrorNotInitialized = -2;
        private const int ErrorAlreadyRunning = -3;
        private const int ErrorNotRunning = -4;
        private const int ErrorPidNotSet = -5;
        private const int ErrorAttachFailed = -6;
        private const int ErrorScanFailed = -7;
        private const int ErrorRefreshFailed = -8;
        private const int ErrorBufferTooSmall = -9;

        private const string EmptySnapshotText = "No cached managed objects.";
        /// <summary>
        /// Every colour-balance key built here has the form ColorBalance + role + "Wheel." + field,
        /// for example "ColorBalanceShadowWheel.Hue" or "ColorBalanceShadowWheel.IsLive".
        /// </summary>
        private const string ColorBalancePrefix = "ColorBalance";
        private const string ColorBalanceMasterRoleName = "Master";
        private const string ColorBalanceShadowRoleName = "Shadow";
        private const string ColorBalanceMidtonesRoleName = "Midtones";
        private const string ColorBalanceHighlightRoleName = "Highlight";
        /// <summary>
        /// ClearColorBalanceValues iterates these roles, so adding a role here also gives it blank
        /// placeholder entries in CachedValues.
        /// </summary>
        private static readonly IReadOnlyList<string> ColorBalanceWheelRoles = new[]
        {
            ColorBalanceMasterRoleName,
            ColorBalanceShadowRoleName,
            ColorBalanceMidtonesRoleName,
            ColorBalanceHighlightRoleName
        };

        /// <summary>
        /// Guards all mutable static state below. Monitor locks are reentrant, so the nested lock
        /// taken by SetCaptureOneProcess, then EnqueueCommand, then EnsureWorkerStarted on the same
        /// thread does not deadlock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The one memory reader that all attach, scan and resolve calls share; Attach and Dispose
        /// on it are always done while holding SyncRoot.
        /// </summary>
        private static CaptureOneMemoryReader Reader = new CaptureOneMemoryReader();
        /// <summary>
        /// Converts white-balance RGB multipliers into temperature and tint; it is reset on Init,
        /// on every attach and on Dispose so no conversion state outlives a process or image
        /// change.
        /// </summary>
        private static readonly CaptureOneImageCoreBridgeClient ImageCoreBridgeClient = new CaptureOneImageCoreBridgeClient();
        /// <summary>
        /// Case-insensitive store of decoded display values, kept under both the registry property
        /// name and the client's raw key, plus colour-wheel fields, white-balance results and
        /// "*.Error" texts; the read paths answer from here rather than from memory.
        /// </summary>
        private static readonly Dictionary<string, string> CachedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Registry property name to native node address, taken from the last full snapshot decode;
        /// TryReadModelCoreScalar uses it to read one node directly instead of walking the whole
        /// map.
        /// </summary>
        private static readonly Dictionary<string, ulong> EffectiveNodeAddresses = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last node-layout and layer-resolution notes written to the log; a note is written again
        /// only when its text changes, which keeps the log from repeating the same line every poll.
        /// </summary>
        private static string lastNodeLayoutLogged = string.Empty;
        private static string lastLayerResolutionLogged = string.Empty;
        /// <summary>
        /// Last merged snapshot and the root header it came from; ReadEffectiveSnapshot reuses the
        /// snapshot while the variant pointer and the header's root, count and head stay the same.
        /// </summary>
        private static NativeModelCoreSnapshot lastEffectiveSnapshot = null;
        private static ModelCoreNativeMapReader.NativeModelCoreHeader lastEffectiveHeader;
        private const int PublishedPropertyRegistryCandidateLimit = 8;
        /// <summary>
        /// Used both as the starting refresh interval and as the value Init restores.
        /// </summary>
        private const int DefaultRefreshCycleMillis = 100;
        /// <summary>
        /// Delay between an Adjust call and its readback, giving the target process time to apply
        /// the change before it is read back.
        /// </summary>
        private const int DefaultAdjustReadbackDelayMillis = 20;
        /// <summary>
        /// Upper bound of CountValidResultKeys: 22 scalar names, 2 white-balance values, 2 for the
        /// master wheel and 3 for each of the other three wheels, so 22 + 2 + 2 + 9 = 35.
        /// </summary>
        private const int ExpectedResultKeyCount = 35;
        private const int VariantCheckIntervalMillis = 100;
        private const int VariantSuccessCacheMillis = 500;
        private static long lastVariantCheckTick = 0;
        private static long lastVariantSuccessTick = 0;

        private static string lastReconnectReason = null;
        /// <summary>
        /// Set by RebuildCachedValues to the number of non-empty expected results found after the
        /// last rebuild.
        /// </summary>
        private static int lastResultKeyCount = 0;
        /// <summary>
        /// Decimal places used for the display value of float properties; a name that is not
        /// listed, such as NoiseDetailsAmount, falls back to 2 in GetScalarDecimalPlaces.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> ScalarDecimalPlaces = new Dictionary<string, int>(StringComparer.Ordinal)
{
    ["Brightness"] = 0,
    ["Contrast"] = 0,
    ["Exposure"] = 2,
    ["Saturation"] = 0,

    ["Clarity"] = 0,
    ["ClarityStructure"] = 0,
    ["DehazeAmount"] = 1,
    ["FilmGrainAmount"] = 1,
    ["FilmGrainGranularity"] = 1,

    ["HighlightRecovery"] = 0,
    ["ShadowRecovery"] = 0,
    ["WhiteRecovery"] = 0,
    ["BlackRecovery"] = 0,

    ["ColorNoiseReductionAmount"] = 0,
    ["NoiseReductionAmount"] = 0,
    ["CleanNoiseAmount"] = 0,

    ["UnsharpMaskAmount"] = 0,
    ["UnsharpMaskRadius"] = 1,
    ["UnsharpMaskThreshold"] = 1,
    ["UnsharpMaskHalo"] = 0,

    ["LensVignettingAmount"] = 1
};
        /// <summary>
        /// SetRefreshCycle accepts only these exact values; anything else is rejected and the
        /// current interval stays as it is.
        /// </summary>
        private static readonly IReadOnlyList<int> AllowedRefreshCycleMillis = new[] { 100, 250, 500, 1000 };

        /// <summary>
        /// Names counted by CountValidResultKeys when it reports how complete the cache is; these
        /// are registry names, not the client keys from KeyDictionary.
        /// </summary>
        private static readonly IReadOnlyList<string> ExpectedScalarPropertyNames = new[]
        {
            "Brightness",
            "Contrast",
            "Exposure",
            "Saturation",
            "Clarity",
            "ClarityStructure",
            "DehazeAmount",
            "FilmGrainAmount",
            "FilmGrainGranularity",
            "HighlightRecovery",
            "ShadowRecovery",
            "WhiteRecovery",
            "BlackRecovery",
            "ColorNoiseReductionAmount",
            "NoiseDetailsAmount",
            "NoiseReductionAmount",
            "CleanNoiseAmount",
            "UnsharpMaskAmount",
            "UnsharpMaskRadius",
            "UnsharpMaskThreshold",
            "UnsharpMaskHalo",
            "LensVignettingAmount"
        };

        /// <summary>
        /// Roles checked by CountValidResultKeys; a live Master wheel counts 2 (no lightness) and
        /// each other live wheel counts 3.
        /// </summary>
        private static readonly IReadOnlyList<string> ExpectedColorBalanceWheelRoles = new[]
        {
            ColorBalanceMasterRoleName,
            ColorBalanceShadowRoleName,
            ColorBalanceMidtonesRoleName,
            ColorBalanceHighlightRoleName
    };

        /// <summary>
        /// Set and cleared by EnsureWorkerStarted and StopWorker; only one worker thread runs at a
        /// time.
        /// </summary>
        private static System.Threading.Thread? workerThread = null;
        /// <summary>
        /// Read by the worker each time it schedules the next poll, so a new value takes effect
        /// from the next scheduling step onward.
        /// </summary>
        private static int refreshCycleMillis = DefaultRefreshCycleMillis;
        private static int adjustReadbackDelayMillis = DefaultAdjustReadbackDelayMillis;
        private static readonly DateTime PollEpoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Raw client keys in registration order; observedKeyLookup holds the same strings so a key
        /// registered twice is kept only once.
        /// </summary>
        private static readonly List<string> observedKeys = new List<string>();
        private static readonly HashSet<string> observedKeyLookup = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reusable buffers for key copies taken under the lock. pollObservedKeysSnapshot is
        /// refilled by NotifyChangedObservedValues and read later by DetectActiveVariantChanged to
        /// blank keys, so it holds the previous poll's key list.
        /// </summary>
        private static readonly List<string> pollObservedKeysSnapshot = new List<string>();
        private static readonly List<string> decodedKeySnapshot = new List<string>();
        /// <summary>
        /// Last value pushed per raw key, compared ordinally; a key holds " " after it has been
        /// blanked, so the next real value always counts as a change.
        /// </summary>
        private static readonly Dictionary<string, string> lastObservedValues = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Volatile so the worker loop sees StopWorker's write without taking the lock.
        /// </summary>
        private static volatile bool workerRunning;
        private static int initialScanGeneration;
        private static bool initialScanInProgress;
        /// <summary>
        /// The chain recorded at the last rebuild; DetectSilentReconnectNeeded compares it with
        /// currentVariantChain.
        /// </summary>
        private static CaptureOneMemoryReader.VariantChainInfo previousVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
        private static Action<string>? logger = null;
        private static Action<string>? adjustResultCallBack = null;
        /// <summary>
        /// Set once by Init; ConnectCaptureOne refuses to attach until it is true.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Cache of the last white-balance conversion: the RGB and file-path key plus its results,
        /// so an unchanged RGB triple on the same image skips the converter.
        /// </summary>
        private static string lastWhiteBalanceRgbKey = string.Empty;
        private static string lastWhiteBalanceTemperature = string.Empty;
        private static string lastWhiteBalanceTint = string.Empty;
        /// <summary>
        /// -1 before Init, 0 after Init until SetCaptureOneProcess stores a positive id; every read
        /// path treats a value of 0 or less as "no process".
        /// </summary>
        private static int captureOnePid = -1;
        private static CaptureOneMemoryReader.VariantChainInfo currentVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
        /// <summary>
        /// File path seen at the last variant check; an empty path here makes the next non-empty
        /// path count as a change.
        /// </summary>
        private static string lastFilePath = "";

        // ========== Command queue ==========
        private static readonly System.Threading.AutoResetEvent commandSignal = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Work for the worker thread. Attach commands are added at the front so they run before
        /// any queued readbacks; readbacks are added at the back.
        /// </summary>
        private static readonly LinkedList<BridgeCommand> pendingCommands = new LinkedList<BridgeCommand>();
        /// <summary>
        /// Readbacks waiting for their due time; GetWorkerWaitMillis shortens the worker's wait so
        /// the earliest one runs on time.
        /// </summary>
        private static readonly List<PendingAdjustReadback> pendingAdjustReadbacks = new List<PendingAdjustReadback>();
        /// <summary>
        /// One decoded node value in several forms: the raw text, the display text (rounded for
        /// floats), the low 32-bit payload and, for floats, the high 32-bit payload; only
        /// DisplayValue reaches the cache and the client.
        /// </summary>
        private readonly struct DecodedPropertyValue
        {
            public DecodedPropertyValue(string rawValue, string displayValue, string payload0Value, string payload0HighValue = "")
            {
                RawValue = rawValue;
                DisplayValue = displayValue;
                Payload0Value = payload0Value;
                Payload0HighValue = payload0HighValue;
            }

            public string RawValue { get; }
            public string DisplayValue { get; }
            public string Payload0Value { get; }
            public string Payload0HighValue { get; }
            public static readonly DecodedPropertyValue Empty = new DecodedPropertyValue(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// AttachProcess resets caches and re-attaches to a pid; AdjustReadback turns into a
        /// delayed read of one key.
        /// </summary>
        private enum BridgeCommandKind
        {
            AttachProcess,
            AdjustReadback
        }

        /// <summary>
        /// Immutable queued command; Key and DelayMillis matter only for AdjustReadback, Pid only
        /// for AttachProcess.
        /// </summary>
        private sealed class BridgeCommand
        {
            public BridgeCommandKind Kind { get; }
            public int Pid { get; }
            public int Generation { get; }
            public string Reason { get; }
            public string Key { get; }
            public int DelayMillis { get; }

            public BridgeCommand(BridgeCommandKind kind, int pid, int generation, string reason, string key = "", int delayMillis = 0)
            {
                Kind = kind;
                Pid = pid;
                Generation = generation;
                Reason = reason;
                Key = key;
                DelayMillis = delayMillis;
            }
        }

        /// <summary>
        /// A readback due at DueAtMillis, measured on the same clock as GetCurrentMillis.
        /// </summary>
        private sealed class PendingAdjustReadback
        {
            public string Key { get; }
            public long DueAtMillis { get; }

            public PendingAdjustReadback(string key, long dueAtMillis)
            {
                Key = key;
                DueAtMillis = dueAtMillis;
            }
        }
        // ========== Public API ==========

        public static int Init()
        {
            // Starts the worker first, then resets state only on the first call; later calls
            // return Success without clearing anything, so observers and the pid set after the
            // first Init survive.
            EnsureWorkerStarted();
            lock (SyncRoot)
            {
                if (initialized)
                {
                    return Success;
                }

                initialized = true;
                captureOnePid = 0;
                refreshCycleMillis = DefaultRefreshCycleMillis;
                currentVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
                previousVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
                lastReconnectReason = null;
                lastResultKeyCount = 0;
                initialScanGeneration = 0;
                initialScanInProgress = false;
                pendingCommands.Clear();

                CachedValues.Clear();
                EffectiveNodeAddresses.Clear();
                ImageCoreBridgeClient.Reset();
                Reader.Reset();
            }

            WriteLog("init ok", 1);
            return Success;
        }

        /// <summary>
        /// Double-checked start: the unlocked test avoids taking the lock on every call, and the
        /// second test under the lock stops two callers from each starting a thread.
        /// </summary>
        private static void EnsureWorkerStarted()
        {
            if (workerRunning && workerThread != null)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (workerRunning && workerThread != null)
                {
                    return;
                }

                workerRunning = true;
                workerThread = new System.Threading.Thread(BridgeWorkerLoop)
                {
                    IsBackground = true,
                    Name = "CaptureOneBridgeWorker"
                };
                workerThread.Start();
            }
        }

        /// <summary>
        /// Clears the running flag and signals the event so a waiting worker wakes, sees the flag
        /// and exits. Joining is skipped when the worker itself calls this, since a thread cannot
        /// wait for itself; after 3000 ms the reference is dropped even if the thread has not
        /// finished.
        /// </summary>
        public static void StopWorker()
        {
            workerRunning = false;
            commandSignal.Set();
            var thread = workerThread;
            if (thread != null && thread != System.Threading.Thread.CurrentThread)
            {
                thread.Join(3000);
            }
            workerThread = null;
        }

        /// <summary>Enqueue a command for the bridge worker thread.</summary>
        private static void EnqueueCommand(BridgeCommand command, bool atFront = false)
        {
            // Starts the worker if needed, queues the command under the lock, then signals outside
            // the lock so the worker's WaitOne returns at once.
            EnsureWorkerStarted();
            lock (SyncRoot)
            {
                if (atFront)
                {
                    pendingCommands.AddFirst(command);
                }
                else
                {
                    pendingCommands.AddLast(command);
                }
            }
            commandSignal.Set();
        }

        /// <summary>Main loop for the bridge worker thread.</summary>
        private static void BridgeWorkerLoop()
        {
            // The poll schedule is kept in local milliseconds; commands and due readbacks can wake
            // the loop earlier without moving the next poll time.
            long nextPollDueMillis = GetCurrentMillis() + refreshCycleMillis;

            while (workerRunning)
            {
                // Waits until the next poll or the earliest pending readback, whichever is sooner,
                // or until a command is queued.
                commandSignal.WaitOne(GetWorkerWaitMillis(nextPollDueMillis));

                if (!workerRunning)
                {
                    break;
                }

                // Drain all pending commands at once.
                while (true)
                {
                    // Each command is taken out under the lock but run outside it, so long
                    // attaches do not block callers that only queue work.
                    BridgeCommand? command = null;
                    lock (SyncRoot)
                    {
                        if (pendingCommands.Count > 0)
                        {
                            command = pendingCommands.First!.Value;
                            pendingCommands.RemoveFirst();
                        }
                    }

                    if (command == null)
                    {
                        break;
                    }

                    // Each command has its own try so a failing one is logged and the rest of the
                    // queue is still drained in the same wake-up.
                    try
                    {
                        switch (command.Kind)
                        {
                            case BridgeCommandKind.AttachProcess:
                                RunAttachProcess(command.Pid);
                                break;
                            case BridgeCommandKind.AdjustReadback:
                                ScheduleAdjustReadback(command.Key, command.DelayMillis);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("command execution error: " + ex.Message, 1);
                    }
                }

                // noImageShown is the value the previous poll left behind. While no image is
                // shown, due readbacks stay queued and are not run.
                if(!noImageShown)
                {
                    ProcessDueAdjustReadbacks();
                }

                // The next due time is set from the start of the poll, so the poll's own work eats
                // into the interval: with a 100 ms cycle, a poll starting at t=1000 that takes 30
                // ms is followed by a wait of about 70 ms.
                var now = GetCurrentMillis();
                if (now >= nextPollDueMillis)
                {
                    nextPollDueMillis = now + refreshCycleMillis;
                    int pid;
                    lock (SyncRoot)
                    {
                        pid = captureOnePid;
                    }

                    // The poll runs only while a positive pid is set and that process is still
                    // alive; otherwise the loop keeps serving commands and waiting.
                    if (pid > 0 && IsCaptureOneProcessAlive(pid))
                    {
                        try
                        {
                            // A false result means the variant could not be resolved; the reader
                            // is reset and an attach is put at the front of the queue.
                            // EnqueueCommand signals the event, so the next WaitOne returns at
                            // once and the attach runs before anything else.
                            if(! DetectActiveVariantChanged(out noImageShown))
                            {
                                Reader.Reset();
                                EnqueueCommand(new BridgeCommand(BridgeCommandKind.AttachProcess, pid, 0, "variant 0 changed "), atFront: true);
                                continue;
                            }

                            // Reaching this point means the variant resolved, which ends the
                            // attach back-off in RunAttachProcess.
                            attachRetryCount = 0;

                            // Nothing is read unless at least one key is observed and a callback
                            // is set. While no image is shown, every observed key is pushed as
                            // blank and the last values are forgotten, so the first value after an
                            // image appears is pushed even if it equals the old one.
                            if (!ShouldRunPollCycle() || noImageShown)
                            {
                                if(noImageShown)
                                {
                                    var keysToClear = new List<string>();
                                    lock (SyncRoot)
                                    {
                                        CopyObservedKeysSnapshot(keysToClear);
                                    }
                                    foreach (var key in keysToClear)
                                    {
                                        ClearPush(key);
                                    }
                                    lock (SyncRoot)
                                    {
                                        lastObservedValues.Clear();
                                    }
                                }
                                continue;
                            }

                            // Pushes changed values before the reconnect check, so a chain change
                            // found in the same cycle still delivers the values that were just
                            // read.
                            NotifyChangedObservedValues();
                            // Any non-null reason becomes a front-of-queue attach, which clears
                            // caches and blanks all observed keys on the next wake-up.
                            var reconnectReason = DetectSilentReconnectNeeded();
                            if (reconnectReason != null)
                            {
                                WriteLog("poll cycle: rebuild needed, reason=" + reconnectReason, 1);
                                EnqueueCommand(new BridgeCommand(BridgeCommandKind.AttachProcess, pid, 0, reconnectReason), atFront: true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception escaping the poll is treated like a reconnect reason:
                            // the error text is carried in the command's reason and an attach is
                            // queued first.
                            WriteLog("poll cycle error, triggering rebuild: " + ex.Message, 1);
                            EnqueueCommand(new BridgeCommand(BridgeCommandKind.AttachProcess, pid, 0, "poll_exception: " + ex.Message), atFront: true);
                        }
                    }
                }
            }
        }

        private static void StartPolling()
        {
            EnsureWorkerStarted();
        }

        private static void StopPolling()
        {
            // Polling is now handled by the worker thread loop; nothing to cancel.
        }

        /// <summary>
        /// A null delegate is rejected. The same delegate is also given to the reader type's static
        /// Logger so both write to one sink.
        /// </summary>
        public static int SetLogger(Action<string> logFunc)
        {
            if (logFunc == null)
            {
                return ErrorInvalidArgument;
            }

            lock (SyncRoot)
            {
                logger = logFunc;
                CaptureOneMemoryReader.Logger = logFunc;
            }

            WriteLog("logger attached", 1);
            return Success;
        }

        /// <summary>
        /// Until a callback is set, ShouldRunPollCycle returns false and RunAdjustReadback returns
        /// early, so no values are read or pushed.
        /// </summary>
        public static int SetAdjustResultCallBack(Action<string> resultFunc)
        {
            lock (SyncRoot)
            {
                if (resultFunc == null)
                {
                    return ErrorInvalidArgument;
                }

                adjustResultCallBack = resultFunc;
            }

            WriteLog("adjustResultCallBack attached", 1);
            return Success;
        }

        /// <summary>
        /// Both strings must be non-blank, but only key goes into the command. It writes nothing to
        /// the target: it queues a readback of key that the worker schedules
        /// adjustReadbackDelayMillis later, behind any commands already waiting.
        /// </summary>
        public static int Adjust(string key, string speed)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(speed))
            {
                return ErrorInvalidArgument;
            }

            EnsureWorkerStarted();
            lock (SyncRoot)
            {
                pendingCommands.AddLast(new BridgeCommand(
                    BridgeCommandKind.AdjustReadback,
                    captureOnePid,
                    0,
                    "adjust immediate readback",
                    key,
                    adjustReadbackDelayMillis));
            }
            commandSignal.Set();
            return Success;
        }

        /// <summary>
        /// Returns the milliseconds to wait: the time to the next poll, lowered to the time to the
        /// earliest pending readback, clamped at 0. Example: poll due in 80 ms and a readback due
        /// in 20 ms gives 20; a readback already overdue gives 0.
        /// </summary>
        private static int GetWorkerWaitMillis(long nextPollDueMillis)
        {
            var now = GetCurrentMillis();
            var waitMillis = nextPollDueMillis - now;
            if (waitMillis < 0)
            {
                waitMillis = 0;
            }

            lock (SyncRoot)
            {
                long? nextPendingDueMillis = null;
                foreach (var pendingAdjustReadback in pendingAdjustReadbacks)
                {
                    if (!nextPendingDueMillis.HasValue || pendingAdjustReadback.DueAtMillis < nextPendingDueMillis.Value)
                    {
                        nextPendingDueMillis = pendingAdjustReadback.DueAtMillis;
                    }
                }

                if (!nextPendingDueMillis.HasValue)
                {
                    // The clamp to int.MaxValue keeps the cast from wrapping to a negative wait if
                    // the gap is ever larger than an int.
                    return (int)Math.Min(waitMillis, int.MaxValue);
                }

                var pendingWaitMillis = nextPendingDueMillis.Value - now;
                if (pendingWaitMillis < 0)
                {
                    pendingWaitMillis = 0;
                }

                waitMillis = Math.Min(waitMillis, pendingWaitMillis);
                return (int)Math.Min(waitMillis, int.MaxValue);
            }
        }

        /// <summary>
        /// Wall-clock milliseconds from UTC ticks; every due time in this class is compared on this
        /// same scale.
        /// </summary>
        private static long GetCurrentMillis()
        {
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Blank keys are dropped; a negative delay is treated as 0, so the readback becomes due at
        /// once and runs on the worker's next pass.
        /// </summary>
        private static void ScheduleAdjustReadback(string rawKey, int delayMillis)
        {
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return;
            }

            var dueAtMillis = GetCurrentMillis() + Math.Max(0, delayMillis);
            lock (SyncRoot)
            {
                pendingAdjustReadbacks.Add(new PendingAdjustReadback(rawKey, dueAtMillis));
            }
        }

        /// <summary>
        /// Moves every readback whose due time has passed into a local list under the lock, then
        /// runs them outside the lock so memory reads do not block callers.
        /// </summary>
        private static void ProcessDueAdjustReadbacks()
        {
            var dueReadbacks = new List<PendingAdjustReadback>();
            var now = GetCurrentMillis();

            lock (SyncRoot)
            {
                // Walking backwards lets RemoveAt run without shifting the indexes still to be
                // visited.
                for (var index = pendingAdjustReadbacks.Count - 1; index >= 0; index--)
                {
                    var pendingAdjustReadback = pendingAdjustReadbacks[index];
                    if (pendingAdjustReadback.DueAtMillis <= now)
                    {
                        dueReadbacks.Add(pendingAdjustReadback);
                        pendingAdjustReadbacks.RemoveAt(index);
                    }
                }
            }

            // The backwards walk collected entries newest first; reversing restores the order in
            // which they were scheduled, so a key adjusted twice is read back in that order.
            dueReadbacks.Reverse();
            foreach (var pendingAdjustReadback in dueReadbacks)
            {
                RunAdjustReadback(pendingAdjustReadback.Key);
            }
        }

        /// <summary>
        /// Rejects ids of 0 or less. A new pid is stored and an attach is put at the front of the
        /// queue; setting the same pid again queues nothing.
        /// </summary>
        public static int SetCaptureOneProcess(int pid)
        {
            WriteLog("SetCaptureOneProcess enter, pid=" + pid.ToString(), 1);
            if (pid <= 0)
            {
                WriteLog("SetCaptureOneProcess invalid pid=" + pid.ToString(), 0);
                return ErrorInvalidArgument;
            }

            lock (SyncRoot)
            {
                if (captureOnePid != pid)
                {
                    captureOnePid = pid;
                    EnqueueCommand(new BridgeCommand(BridgeCommandKind.AttachProcess, pid, 0, "pid changed"), atFront: true);
                }
            }

            return Success;
        }

        /// <summary>
        /// Rebuilds the connection from scratch: clears variant chains, cached values, node
        /// addresses and last pushed values, blanks every observed key for the client, then
        /// attaches. Errors are logged and swallowed, so the next poll's variant check decides
        /// whether to try again.
        /// </summary>
        private static void RunAttachProcess(int pid)
        {
            WriteLog("RunAttachProcess: pid=" + pid.ToString(), 1);
            try
            {
                var keysToClear = new List<string>();
                lock (SyncRoot)
                {
                    // All cache resets happen in one locked block so no reader sees half-cleared
                    // state between the chain reset and the value reset.
                    ImageCoreBridgeClient.Reset();
                    currentVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
                    previousVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
                    lastObservedValues.Clear();
                    CachedValues.Clear();
                    EffectiveNodeAddresses.Clear();
                    initialScanInProgress = true;
                    initialScanGeneration++;
                    CopyObservedKeysSnapshot(keysToClear);
                }
                // Blanks are pushed outside the lock because ClearPush takes the lock itself and
                // then calls the client callback.
                foreach (var key in keysToClear)
                {
                    ClearPush(key);
                }
                // Under SyncRoot, like ConnectCaptureOne's attach, so the two never run at once.
                lock (SyncRoot)
                {
                    Reader.Attach(pid);
                }
                // Back-off on repeated attaches. The first attach has no delay, the second sleeps
                // 100 ms, the third 200 ms, up to 1 s, until a poll cycle that resolves the variant
                // resets the counter to 0.
                attachRetryCount++;
                // The counter is cleared only by the worker after a poll resolves the variant, so
                // a process that keeps failing to resolve is re-attached at most about once per
                // second; from the eleventh attempt on the sleep stays at 1000 ms.
                if (attachRetryCount > 1)
                {
                    System.Threading.Thread.Sleep(Math.Min(attachRetryCount - 1, 10) * 100);
                    WriteLog("RunAttachProcess: attached retry:" + attachRetryCount, 1);
                }
                WriteLog("RunAttachProcess: attached to pid=" + pid.ToString(), 1);
            }
            catch (Exception ex)
            {
                WriteLog("RunAttachProcess error: " + ex.Message, 1);
            }
        }

        /// <summary>
        /// Both an observed key and a callback are needed; without either there is nothing to read
        /// or nowhere to push results.
        /// </summary>
        private static bool ShouldRunPollCycle()
        {
            lock (SyncRoot)
            {
                return observedKeys.Count > 0 && adjustResultCallBack != null;
            }
        }

        /// <summary>
        /// Caller must hold SyncRoot; the destination is cleared first, so reusing a buffer never
        /// leaves stale keys in it.
        /// </summary>
        private static void CopyObservedKeysSnapshot(List<string> destination)
        {
            destination.Clear();
            destination.AddRange(observedKeys);
        }

        /// <summary>
        /// Registers one key to observe. A message of exactly "-1" clears all observers and pushes
        /// "-1=cleared", but only if there was something to clear. Unknown keys are rejected with
        /// ErrorInvalidArgument, and registering a key twice is a no-op that still returns Success.
        /// </summary>
        public static int getInstructValues(string message)
        {
            var normalizedMessage = (message ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedMessage))
            {
                return ErrorInvalidArgument;
            }


            WriteLog("getInstructValues called, message=" + normalizedMessage, 1);

            if (string.Equals(normalizedMessage, "-1", StringComparison.Ordinal))
            {
                lock (SyncRoot)
                {
                    if (observedKeys.Count == 0)
                    {
                        return Success;
                    }

                    observedKeys.Clear();
                    observedKeyLookup.Clear();
                    lastObservedValues.Clear();
                }

                WriteLog("observer list cleared", 1);
                PushAdjustResult("-1=cleared");
                return Success;
            }



            // The key is checked against the router table before it is stored, so the observer
            // list only ever holds keys that ResolveRouter can map.
            var router = ResolveRouter(normalizedMessage);
            if (router == null)
            {
                WriteLog("getInstructValues unknown key: " + normalizedMessage, 1);
                return ErrorInvalidArgument;
            }

            lock (SyncRoot)
            {
                if (observedKeyLookup.Add(normalizedMessage))
                {
                    observedKeys.Add(normalizedMessage);
                }
            }

            return Success;
        }

        /// <summary>
        /// Looks the key up as a client key first, then as a router target. Example: "Clarity" is
        /// not a dictionary key, but the scan finds the "ClarityAmount" entry whose key is
        /// "Clarity" and returns that router. The scan is linear and returns the first ordinal
        /// match.
        /// </summary>
        private static Router? ResolveRouter(string rawKey)
        {
            if (KeyDictionary.TryGetValue(rawKey, out var exactRouter))
            {
                return exactRouter;
            }

            // Fallback: try to match the router key value directly (ignores the dictionary alias key)
            foreach (var kv in KeyDictionary)
            {
                if (string.Equals(kv.Value.key, rawKey, StringComparison.Ordinal))
                {
                    return kv.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Parse "ColorBalance{Role}{Property}" e.g. ColorBalanceMasterHue, ColorBalanceHighlightLight
        /// Returns the mapped query key (e.g. "ColorBalanceMasterWheel.Hue", "ColorBalanceHighlightWheel.Lightness")
        /// </summary>
        private static string? ResolveColorBalanceQuery(string routerKey)
        {
            // Format: "ColorBalance" + Role("Master"/"Shadow"/"Midtone(s)"/"Highlight") + Property("Hue"/"Saturation"/"Light"/"Lightness")
            // e.g. ColorBalanceMasterHue -> "ColorBalanceMasterWheel.Hue"
            if (!routerKey.StartsWith(ColorBalancePrefix, StringComparison.Ordinal))
            {
                return null;
            }

            // After the prefix, the suffix must start with a role and end with a ring name; an
            // empty suffix, an unknown role or nothing left after the role all give null.
            var suffix = routerKey.Substring(ColorBalancePrefix.Length);
            if (suffix.Length == 0)
            {
                return null;
            }

            // Find role prefix: "Master", "Shadow", "Midtones", "Highlight"
            // Note: "Midtones" must be checked before "Midtone" (no extra 's')
            string? roleName = null;
            string? rest = null;
            // Matching is ordinal and so case-sensitive: "MidtoneSaturation" does not match
            // "Midtones" because the capital S differs from the lower-case s, so it falls through
            // to "Midtone" and leaves "Saturation" as the ring.
            var roleCandidates = new[] { ColorBalanceMasterRoleName, ColorBalanceShadowRoleName, ColorBalanceMidtonesRoleName, "Midtone", ColorBalanceHighlightRoleName };
            foreach (var candidate in roleCandidates)
            {
                if (suffix.StartsWith(candidate, StringComparison.Ordinal))
                {
                    roleName = candidate;
                    rest = suffix.Substring(candidate.Length);
                    break;
                }
            }

            if (roleName == null || rest == null || rest.Length == 0)
            {
                return null;
            }

            // Normalize role: "Midtone" -> "Midtones"
            var normalizedRole = string.Equals(roleName, "Midtone", StringComparison.Ordinal) ? ColorBalanceMidtonesRoleName : roleName;

            // Worked example: "ColorBalanceMidtoneLight" gives role "Midtone", normalised to
            // "Midtones", and ring "Light" mapped to "Lightness", so the result is
            // "ColorBalanceMidtonesWheel.Lightness".
            string? ring = rest switch
            {
                "Hue" => "Hue",
                "Saturation" => "Saturation",
                "Light" => "Lightness",
                "Lightness" => "Lightness",
                _ => null
            };

            if (ring == null)
            {
                return null;
            }

            // The Master wheel has no lightness value in this code
            // (PopulateColorBalanceWheelValues never fills one), so asking for it yields null
            // rather than a key that would stay empty.
            if (string.Equals(normalizedRole, ColorBalanceMasterRoleName, StringComparison.Ordinal) &&
                string.Equals(ring, "Lightness", StringComparison.Ordinal))
            {
                return null;
            }

            return $"{ColorBalancePrefix}{normalizedRole}Wheel.{ring}";
        }

        /// <summary>
        /// Called with the client's raw key, not the router key; both the short and the long names
        /// map to the cache keys that PopulateWhiteBalanceConvertedValues fills.
        /// </summary>
        private static string? ResolveWhiteBalanceQuery(string routerKey)
        {
            return routerKey switch
            {
                "Temperature" => "WhiteBalanceTemperature",
                "Tint" => "WhiteBalanceTint",
                "WhiteBalanceTemperature" => "WhiteBalanceTemperature",
                "WhiteBalanceTint" => "WhiteBalanceTint",
                _ => null
            };
        }

        /// <summary>
        /// Requires Init and a positive pid. Attach is called on every use even when already
        /// attached to that pid; only a new attachment is logged. Any attach exception becomes
        /// ErrorAttachFailed.
        /// </summary>
        public static int ConnectCaptureOne()
        {
            int pidSnapshot;
            lock (SyncRoot)
            {
                if (!initialized)
                {
                    return ErrorNotInitialized;
                }

                pidSnapshot = captureOnePid;
            }

            if (pidSnapshot <= 0)
            {
                WriteLog("pid =0", 0);
                return ErrorPidNotSet;
            }

            try
            {
                lock (SyncRoot)
                {
                    // The attached pid is compared under the same lock as the attach, so the "was
                    // attached" test and the attach see one consistent reader state.
                    var wasAttached = Reader.AttachedPid == pidSnapshot;
                    Reader.Attach(pidSnapshot);

                    if (!wasAttached)
                    {
                        WriteLog(string.Format(CultureInfo.InvariantCulture, "attached to Capture One pid={0}", pidSnapshot), 1);
                    }
                }

                return Success;
            }
            catch (Exception ex)
            {
                WriteLog("attach failed: " + ex.Message, 1);
                return ErrorAttachFailed;
            }
        }
        /// <summary>
        /// Only exact entries of AllowedRefreshCycleMillis are accepted. Example: 250 is stored;
        /// 300 leaves normalizedInterval at the default 100, fails the equality test and returns
        /// ErrorInvalidArgument without changing the current interval.
        /// </summary>
        public static int SetRefreshCycle(int milliseconds)
        {
            if (milliseconds <= 0)
            {
                return ErrorInvalidArgument;
            }

            var normalizedInterval = DefaultRefreshCycleMillis;
            foreach (var allowedRefreshCycleMillis in AllowedRefreshCycleMillis)
            {
                if (allowedRefreshCycleMillis == milliseconds)
                {
                    normalizedInterval = allowedRefreshCycleMillis;
                    break;
                }
            }

            if (normalizedInterval != milliseconds)
            {
                WriteLog("refresh cycle " + milliseconds + " not allowed, using default " + DefaultRefreshCycleMillis, 0);
                return ErrorInvalidArgument;
            }

            lock (SyncRoot)
            {
                refreshCycleMillis = normalizedInterval;
            }

            WriteLog("refresh cycle set to " + normalizedInterval + " ms", 1);
            return Success;
        }

        /// <summary>
        /// Returns the interval under the lock, so a value set by SetRefreshCycle on another thread
        /// is seen once that call has returned.
        /// </summary>
        public static int GetRefreshCycle()
        {
            lock (SyncRoot)
            {
                return refreshCycleMillis;
            }
        }

        /// <summary>
        /// Re-reads one managed object by the address text and only logs its display text. A failed
        /// connect is tolerated when the reader is already attached, for example to a pid attached
        /// earlier by the worker.
        /// </summary>
        public static int RefreshManagedObject(string objectAddressText)
        {
            if (string.IsNullOrWhiteSpace(objectAddressText))
            {
                return ErrorInvalidArgument;
            }

            var connectResult = ConnectCaptureOne();
            if (connectResult != Success && !IsReaderAttached())
            {
                return ErrorAttachFailed;
            }
            try
            {
                // Address parsing happens inside the try, so malformed text is reported as
                // ErrorRefreshFailed rather than ErrorInvalidArgument.
                var objectAddress = CaptureOneUtil.ParseAddress(objectAddressText);
                string currentText;
                lock (SyncRoot)
                {
                    currentText = Reader.RefreshObject(objectAddress).ToDisplayText();
                }

                WriteLog("refreshed managed object: " + currentText, 0);
                return Success;
            }
            catch (Exception ex)
            {
                WriteLog("refresh managed object failed: " + ex.Message, 0);
                return ErrorRefreshFailed;
            }
        }

        /// <summary>
        /// type greater than 0 also sends the message to the client logger; every message, whatever
        /// its type, goes to the log file. File errors are swallowed so logging can never throw
        /// into a caller.
        /// </summary>
        public static void WriteLog(string message, int type = 0)
        {
            Action<string>? logAction;
            lock (SyncRoot)
            {
                logAction = logger;
            }

            if (type > 0)
            {
                logAction?.Invoke(message);
            }

            // Also write to log file (works even when logger is null/closed)
            try
            {
                WriteLogToFile(message);
            }
            catch
            {
                // Swallow errors in logging - we don't want to recursively log
            }

        }

        /// <summary>
        /// Opens the log file lazily on first use and keeps it open with AutoFlush so each line
        /// reaches disk at once. FileShare.ReadWrite lets other processes read or write the same
        /// file meanwhile.
        /// </summary>
        private static void WriteLogToFile(string message)
        {
            lock (s_LogSyncRoot)
            {
                if (s_LogWriterInitFailed)
                {
                    return;
                }

                if (s_LogWriter == null)
                {
                    // File logging happens only if the file already exists; if it is missing on
                    // the first attempt, the flag turns file logging off for the rest of the
                    // process, even if the file is created later.
                    if (!File.Exists(s_LogFile))
                    {
                        s_LogWriterInitFailed = true;
                        return;
                    }

                    var fs = new FileStream(s_LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    s_LogWriter = new StreamWriter(fs, Encoding.UTF8) { AutoFlush = true };
                }

                s_LogWriter.WriteLine(message);
            }
        }

        /// <summary>
        /// Records " " as the key's last value and pushes "key= "; because " " never equals a
        /// decoded value, the next real reading of that key is always pushed.
        /// </summary>
        private static void ClearPush(string key)
        {
            lock (SyncRoot)
            {
                lastObservedValues[key] = " ";
            }
            PushAdjustResult(key + "= ");
        }

        /// <summary>
        /// The callback is copied under the lock and invoked outside it, so a slow client cannot
        /// hold SyncRoot and the client may call back into this class.
        /// </summary>
        private static void PushAdjustResult(string message)
        {
            Action<string>? callBack;
            lock (SyncRoot)
            {
                callBack = adjustResultCallBack;
            }

            callBack?.Invoke(message);
        }

        /// <summary>
        /// Reads every observed key once per poll and pushes only values that differ from the last
        /// pushed text. One snapshot and one direct reader are shared by all keys in the cycle and
        /// the reader is disposed at the end. A key with no readable value is pushed as blank on
        /// every poll.
        /// </summary>
        private static void NotifyChangedObservedValues()
        {
            Action<string>? callBack;
            // The copy is taken into the shared pollObservedKeysSnapshot buffer, which
            // DetectActiveVariantChanged reads on a later poll to blank the same keys.
            List<string> observedKeysCopy = pollObservedKeysSnapshot;
            NativeModelCoreSnapshot? sharedSnapshot = null;
            ModelCoreNativeMapReader? directReader = null;

            lock (SyncRoot)
            {
                if (observedKeys.Count == 0)
                {
                    return;
                }

                callBack = adjustResultCallBack;
                CopyObservedKeysSnapshot(observedKeysCopy);
            }

            if (callBack == null)
            {
                return;
            }

            try
            {
                foreach (var rawKey in observedKeysCopy)
                {
                    var router = ResolveRouter(rawKey);
                    if (router == null)
                    {
                        continue;
                    }

                    // Router type selects the query: 0 and 3 use the router key as is, 1 converts
                    // the key to a wheel query, and 2 maps the raw client key. A null query skips
                    // the key without pushing anything.
                    var query = router.type switch
                    {
                        0 => router.key,
                        1 => ResolveColorBalanceQuery(router.key),
                        2 => ResolveWhiteBalanceQuery(rawKey),
                        3 => router.key,
                        _ => null
                    };

                    if (query == null)
                    {
                        continue;
                    }

                    // Read using pre-acquired reader/snapshot if available
                    var currentValue = ReadSingleValue(router, query, ref sharedSnapshot, ref directReader);

                    // The "" stored here is at once overwritten with " " by ClearPush, so the key
                    // reads as changed as soon as a value appears again.
                    if (currentValue == null)
                    {
                        lock (SyncRoot)
                        {
                            lastObservedValues[rawKey] = "";
                        }
                        ClearPush(rawKey);
                        continue;
                    }

                    bool changed;
                    lock (SyncRoot)
                    {
                        // A key never pushed before counts as changed, so every newly observed key
                        // is pushed on its first successful read.
                        changed = !lastObservedValues.TryGetValue(rawKey, out var previousValue) || !string.Equals(previousValue, currentValue, StringComparison.Ordinal);
                        if (changed)
                        {
                            lastObservedValues[rawKey] = currentValue;
                        }
                    }

                    if (changed)
                    {
                        WriteLog("Observed value changed: " + rawKey + "=" + currentValue, 1);
                        PushAdjustResult(rawKey + "=" + currentValue);
                    }
                }
            }
            finally
            {
                // Only the direct reader is disposed; the shared snapshot is plain data and is
                // dropped with the locals.
                directReader?.Dispose();
            }
        }

        /// <summary>
        /// Reads one key right after an Adjust and pushes it even if unchanged, then records it as
        /// the last value so the following poll does not push it again. It gives up quietly when
        /// there is no callback, no live process or no attached reader; empty results are not
        /// pushed.
        /// </summary>
        private static void RunAdjustReadback(string rawKey)
        {
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return;
            }

            Action<string>? callBack;
            int pid;
            lock (SyncRoot)
            {
                callBack = adjustResultCallBack;
                pid = captureOnePid;
            }

            // The liveness and attachment checks run before any memory read, so readbacks queued
            // for a process that has gone away do nothing.
            if (callBack == null || pid <= 0 || !IsCaptureOneProcessAlive(pid) || !IsReaderAttached())
            {
                return;
            }

            var router = ResolveRouter(rawKey);
            if (router == null)
            {
                WriteLog("Adjust readback skipped, unknown key: " + rawKey, 1);
                return;
            }

            var query = router.type switch
            {
                0 => router.key,
                1 => ResolveColorBalanceQuery(router.key),
                2 => ResolveWhiteBalanceQuery(rawKey),
                3 => router.key,
                _ => null
            };
            if (query == null)
            {
                return;
            }
            NativeModelCoreSnapshot? cachedSnapshot = null;
            ModelCoreNativeMapReader? directReader = null;

            try
            {
                var currentValue = ReadSingleValue(router, query, ref cachedSnapshot, ref directReader);
                if (string.IsNullOrEmpty(currentValue))
                {
                    return;
                }

                // Storing the value here keeps NotifyChangedObservedValues from pushing the same
                // text a second time on the next poll.
                lock (SyncRoot)
                {
                    lastObservedValues[rawKey] = currentValue;
                }

                WriteLog("Adjust readback: " + rawKey + "=" + currentValue, 1);
                PushAdjustResult(rawKey + "=" + currentValue);
            }
            catch (Exception ex)
            {
                WriteLog("Adjust readback failed for " + rawKey + ": " + ex.Message, 1);
            }
            finally
            {
                directReader?.Dispose();
            }
        }

        /// <summary>
        /// A positive attached pid on the shared reader is the only test used for "attached".
        /// </summary>
        private static bool IsReaderAttached()
        {
            lock (SyncRoot)
            {
                return Reader.AttachedPid > 0;
            }
        }

        /// <summary>
        /// Called by the variant check each poll. The variant and registry are re-resolved only
        /// when the variant changed and the reader's registry is empty; native values and colour
        /// wheels are re-read every time. It then records the chain and the completeness count.
        /// </summary>
        private static void RebuildCachedValues(IReadOnlyList<CaptureOneMemoryReader.ManagedObjectInfo> items, bool change)
        {
            // Clearing CachedValues here drops every cached value and error text, so values the
            // later steps do not refill stay missing until read again.
            if (change && Reader.CachedPropertyRegistry.Count == 0)
            {
                CachedValues.Clear();
                PopulateActiveVariantValues(items);
                PopulateModelCorePropertyRegistryValues();
            }
            PopulateNativeModelCoreValues();
            PopulateColorBalanceValues();
            previousVariantChain = currentVariantChain;
            lastResultKeyCount = CountValidResultKeys();
        }
        /// <summary>
        /// Counts how many of the 35 expected results hold non-empty text. Example: 20 scalars,
        /// both white-balance values, a live Master wheel and a live Shadow wheel give 20 + 2 + 2 +
        /// 3 = 27.
        /// </summary>
        private static int CountValidResultKeys()
        {
            int validCount = 0;
            foreach (var name in ExpectedScalarPropertyNames)
            {
                if (CachedValues.TryGetValue(name, out var val) && !string.IsNullOrEmpty(val))
                {
                    validCount++;
                }
            }

            if (CachedValues.TryGetValue("WhiteBalanceTemperature", out var temp) && !string.IsNullOrEmpty(temp))
            {
                validCount++;
            }
            if (CachedValues.TryGetValue("WhiteBalanceTint", out var tint) && !string.IsNullOrEmpty(tint))
            {
                validCount++;
            }

            foreach (var role in ExpectedColorBalanceWheelRoles)
            {
                var prefix = ColorBalancePrefix + role + "Wheel";
                var hasLightness = !string.Equals(role, ColorBalanceMasterRoleName, StringComparison.Ordinal);
                // A wheel is counted by its IsLive flag alone, whether or not its Hue, Saturation
                // or Lightness text is set.
                if (CachedValues.TryGetValue(prefix + ".IsLive", out var isLive) && string.Equals(isLive, "1", StringComparison.Ordinal))
                {
                    validCount += 2;
                    if (hasLightness)
                    {
                        validCount += 1;
                    }
                }
            }

            return validCount;
        }

        /// <summary>
        /// Reads the merged snapshot once per caller scope and hands the same instance to later
        /// keys through the ref parameter.
        /// </summary>
        private static NativeModelCoreSnapshot GetOrReadSharedSnapshot(ref NativeModelCoreSnapshot? sharedSnapshot, ModelCoreNativeMapReader? directReader = null)
        {
            sharedSnapshot ??= ReadEffectiveSnapshot(directReader);
            return sharedSnapshot;
        }

        /// <summary>
        /// Creates a reader for the current pid on first use and returns the same one afterward;
        /// with no pid it returns null and the callers fall back to their own snapshot read.
        /// </summary>
        private static ModelCoreNativeMapReader? GetOrCreateDirectReader(ref ModelCoreNativeMapReader? directReader)
        {
            if (directReader == null && captureOnePid > 0)
            {
                directReader = new ModelCoreNativeMapReader(captureOnePid);
            }
            return directReader;
        }

        /// <summary>
        /// Only scalar reads (type 0) use the direct reader for fast node reads; white balance and
        /// vignetting take the shared snapshot, and colour balance answers purely from
        /// CachedValues. Any other type returns null.
        /// </summary>
        private static string? ReadSingleValue(Router router, string query, ref NativeModelCoreSnapshot? sharedSnapshot, ref ModelCoreNativeMapReader? directReader)
        {
            string? currentValue = null;
            switch (router.type)
            {
                case 0:
                    currentValue = TryReadModelCoreScalar(query, GetOrCreateDirectReader(ref directReader));
                    break;
                case 1:
                    currentValue = TryReadColorBalanceValue(query);
                    break;
                case 2:
                    currentValue = TryReadWhiteBalanceValue(query, GetOrReadSharedSnapshot(ref sharedSnapshot, directReader), directReader);
                    break;
                case 3:
                    currentValue = TryReadVignettingMethodValue(query, GetOrReadSharedSnapshot(ref sharedSnapshot, directReader), directReader);
                    break;
            }

            return currentValue;
        }

        // ---------------- small utilities ----------------


        private static bool DetectActiveVariantChanged(out bool noImageShown)
        {
            // noImageShown is true only when the resolved primary variant address is 0 or the
            // variant's file path is empty.
            noImageShown = false;
            // Returns false when not attached, which the worker answers by resetting the reader
            // and queueing an attach.
            if (Reader.AttachedPid <= 0)
            {
                return false;
            }

            var now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            lastVariantCheckTick = now;

            try
            {
                // Cached presenters are tried first; only if they fail is a full presenter scan
                // done, followed by one more resolve. A second failure returns false.
                if (!Reader.TryResolveActiveVariantFromCachedPresenters(out var resolvedVariant))
                {
                    Reader.ScanPrimaryVariantPresenters();
                    if(! Reader.TryResolveActiveVariantFromCachedPresenters(out resolvedVariant))
                    return false;
                }

                // Address 0 means nothing is selected: the result is true with noImageShown set,
                // and the worker blanks all observed keys.
                if (resolvedVariant.PrimaryVariantAddress == 0)
                {
                    noImageShown = true;
                    return true;
                }
                // A chain whose native pointer is 0 cannot be read, so it is reported as
                // unresolved and leads to a re-attach.
                var data = Reader.ResolveVariantChain(resolvedVariant.PrimaryVariantAddress);
                var address = data.VariantPtrNative;
                if (address == 0)
                {
                    return false;
                }

                // The comparison runs before lastFilePath is overwritten, so it tells whether this
                // poll shows a different image than the last one.
                var filePathChanged = !string.Equals(data.FilePath, lastFilePath, StringComparison.Ordinal);
                lastFilePath = data.FilePath ?? string.Empty;
                WriteLog("new path:" + data.FilePath, 0);
                // An empty file path means no image is loaded. It pushes a blank for every key in
                // the last poll's key copy, sets noImageShown and returns true without touching
                // currentVariantChain. Because lastFilePath is now empty, the next non-empty path
                // counts as a change.
                if (data.FilePath == "")
                {
                    for (var j = 0; j < pollObservedKeysSnapshot.Count; j++)
                    {
                        ClearPush(pollObservedKeysSnapshot[j]);
                    }
                    noImageShown = true;
                    return true;
                }
                // Either a new file path or a new native pointer counts as a variant change; only
                // a change lets RebuildCachedValues re-resolve the variant and scan the registry.
                bool change =  filePathChanged || address != currentVariantChain.VariantPtrNative;

                // Registry cache is only rebuilt when the variant changed
                currentVariantChain = data;

                // Presenter infos from the reader's cache are passed on so
                // PopulateActiveVariantValues can resolve the active variant without a new scan.
                var presenters = Reader.GetCachedPresenterInfos();
                RebuildCachedValues(presenters, change);

                lastVariantSuccessTick = now;
                return true;
            }
            catch (Exception ex)
            {
                // Any read error yields false, and the worker then re-attaches; noImageShown stays
                // false, so keys are not blanked for this cycle.
                WriteLog("detect active variant changed failed: " + ex.Message, 0);
                // Transient memory read failures do not set a reconnect reason.
                return false;
            }
        }

        /// <summary>
        /// Needs the query in the reader's property registry. With a direct reader and a cached
        /// node address it reads just that node, accepting it only if the node's key id matches and
        /// it is not nil; otherwise it falls back to the merged snapshot. The result is the decoded
        /// DisplayValue.
        /// </summary>
        private static string? TryReadModelCoreScalar(string query, ModelCoreNativeMapReader? directReader = null, NativeModelCoreSnapshot? sharedSnapshot = null)
        {
            if (!Reader.CachedPropertyRegistry.TryGetValue(query, out var propertyInfo))
            {
                WriteLog("TryReadModelCoreScalar: not in the property registry: " + query, 0);
                return null;
            }

            // Fast path: if the node address is known and no new scan is needed, do a targeted read.
            if (directReader != null && EffectiveNodeAddresses.TryGetValue(query, out var cachedAddr) && cachedAddr != 0)
            {
                if (directReader.TryReadNodeAt(cachedAddr, out var node, out _))
                {
                    if ((int)node.Key == propertyInfo.KeyId && node.IsNil == 0)
                    {
                        return DecodePropertyValue(propertyInfo, node).DisplayValue;
                    }
                }
                // Dropping both the address and the cached snapshot forces the fallback below to
                // do a full read, which also re-records node addresses for the observed keys.
                lock (SyncRoot)
                {
                    EffectiveNodeAddresses.Remove(query); // Force a new scan
                    lastEffectiveSnapshot = null;
                }
            }

            // Fallback for full snapshot
            var snapshot = sharedSnapshot ?? ReadEffectiveSnapshot(directReader);
            // A node missing from the merged snapshot gives null, which the poll turns into a
            // blank push.
            if (!snapshot.TryGetNode((uint)propertyInfo.KeyId, out NativeModelCoreNode? scalarNode) || scalarNode == null)
            {
                WriteLog("TryReadModelCoreScalar: no node for " + query, 0);
                return null;
            }

            return DecodePropertyValue(propertyInfo, scalarNode).DisplayValue;
        }

        /// <summary>
        /// Answers from CachedValues only, filled by the colour-wheel scan at the last rebuild, so
        /// a value changes only after a later rebuild. Example: "ColorBalanceShadowWheel.Hue" gives
        /// role "Shadow", ring "Hue", and the live flag key "ColorBalanceShadowWheel.IsLive".
        /// </summary>
        private static string? TryReadColorBalanceValue(string query, CaptureOneMemoryReader? colorBalanceReader = null)
        {
            // Parse "ColorBalance{Role}Wheel.{Ring}" and read the corresponding value
            if (!query.StartsWith(ColorBalancePrefix, StringComparison.Ordinal))
            {
                return null;
            }

            var suffix = query.Substring(ColorBalancePrefix.Length);
            // An index of 0 means an empty role, and -1 means no "Wheel." part; both are rejected.
            var wheelDotIndex = suffix.IndexOf("Wheel.", StringComparison.Ordinal);
            if (wheelDotIndex <= 0)
            {
                return null;
            }

            var role = suffix.Substring(0, wheelDotIndex);
            var ring = suffix.Substring(wheelDotIndex + "Wheel.".Length);

            var isLiveKey = ColorBalancePrefix + role + "Wheel.IsLive";
            string? isLive;
            string? valueStr;
            lock (SyncRoot)
            {
                if (captureOnePid <= 0)
                {
                    return null;
                }

                CachedValues.TryGetValue(query, out valueStr);
                var found = CachedValues.TryGetValue(isLiveKey, out isLive);
                // A wheel that is not live, or a value that is empty, gives null so the client
                // sees a blank rather than a stale number.
                if (!found || !string.Equals(isLive, "1", StringComparison.Ordinal) || string.IsNullOrEmpty(valueStr))
                {
                    return null;
                }
            }

            return ring switch
            {
                "Hue" => valueStr,
                "Saturation" => valueStr,
                "Lightness" => valueStr,
                _ => null
            };
        }

        /// <summary>
        /// Re-runs the conversion with the query as the target key. This is what makes a client key
        /// "Temperature" work, since the observer check in PopulateWhiteBalanceConvertedValues
        /// looks only for the long names. Values are cleared first, so a failed conversion yields
        /// null.
        /// </summary>
        private static string? TryReadWhiteBalanceValue(string query, NativeModelCoreSnapshot? sharedSnapshot = null, ModelCoreNativeMapReader? directReader = null)
        {
            PopulateWhiteBalanceConvertedValues(sharedSnapshot ?? ReadEffectiveSnapshot(directReader), query);
            if (CachedValues.TryGetValue(query, out var value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Relies on the merged snapshot read having decoded both parts into CachedValues; when a
        /// snapshot was already passed, that decode happened when it was read.
        /// </summary>
        private static string? TryReadVignettingMethodValue(string query, NativeModelCoreSnapshot? sharedSnapshot = null, ModelCoreNativeMapReader? directReader = null)
        {
            if (sharedSnapshot == null)
            {
            ReadEffectiveSnapshot(directReader);
            }
            var parts = query.Split('|'); // LensVignettingCenter|LensVignettingShape
            if (parts.Length != 2)
            {
                return null;
            }

            // Both parts must be decoded and non-empty. The pairs center/shape "0"/"1", "0"/"0"
            // and "1"/"0" map to "1", "2" and "3"; any other pair, including "1"/"1", gives null.
            if (CachedValues.TryGetValue(parts[0], out var center) && !string.IsNullOrEmpty(center) &&
                CachedValues.TryGetValue(parts[1], out var shape) && !string.IsNullOrEmpty(shape))
            {
                if (center == "0" && shape == "1")
                {
                    return "1";
                }

                if (center == "0" && shape == "0")
                {
                    return "2";
                }

                if (center == "1" && shape == "0")
                {
                    return "3";
                }

                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns the merged property snapshot for the current variant, or Empty when there is no
        /// pid or no native pointer. A reader passed in is used and left open; a reader created
        /// here is disposed before returning.
        /// </summary>
        private static NativeModelCoreSnapshot ReadEffectiveSnapshot(ModelCoreNativeMapReader? existingReader = null)
        {
            if (captureOnePid <= 0 || currentVariantChain.VariantPtrNative == 0)
            {
                return NativeModelCoreSnapshot.Empty;
            }

            var nativeReader = existingReader ?? new ModelCoreNativeMapReader(captureOnePid);

            try
            {
                // Variant change check
                if (lastEffectiveSnapshot != null && lastEffectiveSnapshot.VariantPtrNative == currentVariantChain.VariantPtrNative)
                {
                    // A cheap header probe decides reuse: the same root address, node count and
                    // head address mean the cached merged snapshot is returned without re-reading
                    // nodes or re-populating CachedValues.
                    if (nativeReader.TryProbeHeader(currentVariantChain.VariantPtrNative, out var freshHeader, out _))
                    {
                        bool isSame = (freshHeader.RootAddress == lastEffectiveHeader.RootAddress &&
                                       freshHeader.NodeCount == lastEffectiveHeader.NodeCount &&
                                       freshHeader.HeadAddress == lastEffectiveHeader.HeadAddress);
                        if (isSame)
                        {
                            return lastEffectiveSnapshot;
                        }
                        WriteLog($"ReadEffectiveSnapshot: header info. Root: 0x{freshHeader.RootAddress:X}, Count: {freshHeader.NodeCount}, Matched: {isSame}", 1);
                    }
                }

                // A full read: read the root map, resolve and merge its layers, then cache the
                // result with the root's header for the next probe.
                var rootSnapshot = nativeReader.ReadSnapshot(currentVariantChain.VariantPtrNative);
                // Layout and resolution notes are logged only when their text differs from the
                // last logged text.
                if (!string.Equals(lastNodeLayoutLogged, nativeReader.LastNodeLayoutNotes, StringComparison.Ordinal))
                {
                    lastNodeLayoutLogged = nativeReader.LastNodeLayoutNotes;
                    WriteLog("ReadEffectiveSnapshot: node layout probe = " + lastNodeLayoutLogged, 1);
                }

                var effectiveResolution = ResolveNativeLayerResolution(nativeReader, rootSnapshot);
                if (!string.Equals(lastLayerResolutionLogged, effectiveResolution.Notes, StringComparison.Ordinal))
                {
                    lastLayerResolutionLogged = effectiveResolution.Notes;
                    WriteLog("ReadEffectiveSnapshot: layer resolution = " + (effectiveResolution.Notes ?? "(none)"), 1);
                }

                // The merged snapshot is cached but the root header is stored, since the next
                // probe reads the root header again and compares against it.
                lastEffectiveSnapshot = effectiveResolution.EffectiveSnapshot;
                lastEffectiveHeader = rootSnapshot.Header;
                // Every full read refreshes CachedValues and EffectiveNodeAddresses for the
                // observed keys, which is why the vignetting and white-balance paths can read
                // CachedValues right after calling this.
                PopulateDecodedPropertyValues(effectiveResolution.EffectiveSnapshot);

                return effectiveResolution.EffectiveSnapshot;
            }
            finally
            {
                if (existingReader == null)
                {
                    nativeReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Resolves the active variant from presenter infos and stores its chain, or Empty when
        /// nothing is active or chain resolution throws; callers then see VariantPtrNative 0 and
        /// skip native reads.
        /// </summary>
        private static void PopulateActiveVariantValues(IReadOnlyList<CaptureOneMemoryReader.ManagedObjectInfo> items)
        {
            var activeVariant = Reader.ResolveActiveVariant(items);
            if (activeVariant.PrimaryVariantAddress == 0)
            {
                currentVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
                return;
            }
            try
            {
                currentVariantChain = Reader.ResolveVariantChain(activeVariant.PrimaryVariantAddress);
            }
            catch (Exception ex)
            {
                currentVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
                WriteLog("resolve active variant chain failed: " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Scans readable memory of the attached Capture One process for raw float bit patterns
        /// matching any of the given values (±2 ulp tolerance). Used to locate a parameter value's
        /// inline storage location directly. Read-only.
        /// </summary>
        public static string ScanMemoryValues(string valuesText)
        {
            // Blank input returns the usage text rather than an error code, since this method
            // reports through its returned string.
            if (string.IsNullOrWhiteSpace(valuesText))
            {
                return "usage: scanmem 20,49,0.2,0.4,0.5,0.98";
            }
            var values = new List<float>();
            // Values may be separated by commas, spaces or semicolons. Zero and text that does not
            // parse are dropped, so "0,1.5,x" scans only for 1.5.
            foreach (var piece in valuesText.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (float.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed != 0f)
                {
                    values.Add(parsed);
                }
            }
            if (values.Count == 0)
            {
                return "no usable values (0 is skipped; use e.g. 'scanmem 20,49,0.2,0.4,0.5,0.98').";
            }
            // The pid is copied under the lock and then checked; ConnectCaptureOne also requires
            // Init, so an uninitialised bridge reports an attach failure here.
            int pid;
            lock (SyncRoot)
            {
                pid = captureOnePid;
            }
            if (pid <= 0)
            {
                return "scanmem failed: captureOne pid not set (use 'pid <number>' or 'active' first).";
            }
            var attachResult = ConnectCaptureOne();
            if (attachResult != Success)
            {
                return "scanmem failed: attach failed for pid " + pid.ToString(CultureInfo.InvariantCulture);
            }
            var report = new System.Text.StringBuilder();
            report.AppendLine("memory scan for float patterns (±2 ulp):");
            report.AppendLine("pid=" + pid.ToString(CultureInfo.InvariantCulture) + ", values=" + string.Join(", ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            try
            {
                // The scan uses its own reader for this pid, disposed at the end of the try block;
                // a scan failure is added to the report instead of being thrown.
                using var nativeReader = new ModelCoreNativeMapReader(pid);
                var lines = nativeReader.ScanMemoryForFloatValues(values, 48);
                foreach (var line in lines)
                {
                    report.AppendLine(line);
                }
            }
            catch (Exception ex)
            {
                report.AppendLine("scan failed: " + ex.Message);
            }
            return report.ToString();
        }

        /// <summary>
        /// Writes a native ModelCore diagnostic report to "%TEMP%\c1-native-dump-&lt;yyyyMMdd-HHmmss&gt;.txt"
        /// (or outputPath).
        /// </summary>
        public static string DumpNativeDiagnostics(string? outputPath = null, string? watchValuesText = null)
        {
            // Builds a text report about the current variant's native map and writes it to a file.
            // Each probe step catches its own failure and writes it into the report, so one failed
            // step does not stop the rest.
            int pid;
            lock (SyncRoot)
            {
                pid = captureOnePid;
            }
            if (pid <= 0)
            {
                return "dump failed: captureOne pid not set (use 'pid <number>' or 'active' first).";
            }
            var attachResult = ConnectCaptureOne();
            if (attachResult != Success)
            {
                return "dump failed: attach failed for pid " + pid.ToString(CultureInfo.InvariantCulture);
            }

            CaptureOneMemoryReader.VariantChainInfo variantChain;
            lock (SyncRoot)
            {
                variantChain = currentVariantChain;
            }
            // With no chain resolved yet, a presenter scan is tried once; if the pointer is still
            // 0 the dump stops with a message.
            if (variantChain.VariantPtrNative == 0)
            {
                try
                {
                    var activeVariants = Reader.ScanPrimaryVariantPresenters();
                    PopulateActiveVariantValues(activeVariants);
                }
                catch (Exception ex)
                {
                    WriteLog("dump diagnostics: resolve variant chain failed: " + ex.Message, 0);
                }
                lock (SyncRoot)
                {
                    variantChain = currentVariantChain;
                }
            }
            if (variantChain.VariantPtrNative == 0)
            {
                return "dump failed: native variant pointer is 0 (no active variant or chain resolution failed).";
            }

            // An empty cached registry triggers one scan; on failure the dump goes on with the
            // empty registry and the report shows no known key names.
            var propertyRegistry = Reader.CachedPropertyRegistry;
            if (propertyRegistry.Count == 0)
            {
                try
                {
                    propertyRegistry = Reader.ScanModelCorePropertyRegistry();
                }
                catch (Exception ex)
                {
                    WriteLog("dump diagnostics: property registry scan failed: " + ex.Message, 0);
                }
            }
            // Key ids are ordered ascending so the "knownKeys" line lists them as "id=name,
            // id=name" in id order.
            var propertyNames = new Dictionary<uint, string>();
            var registryDescription = new System.Text.StringBuilder();
            foreach (var item in propertyRegistry.Values.OrderBy(item => item.KeyId))
            {
                propertyNames[(uint)item.KeyId] = item.PropertyName;
                if (registryDescription.Length > 0)
                {
                    registryDescription.Append(", ");
                }
                registryDescription.Append(item.KeyId.ToString(CultureInfo.InvariantCulture)).Append('=').Append(item.PropertyName);
            }
            // Watch values are split on commas only, and unlike ScanMemoryValues, zero is kept.
            var watchValues = new List<float>();
            if (!string.IsNullOrWhiteSpace(watchValuesText))
            {
                foreach (var piece in watchValuesText.Split(new[] { ',' }))
                {
                    var trimmed = piece.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }
                    if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    {
                        watchValues.Add(parsed);
                    }
                }
            }

            // Reading the main module can fail for a process of another bitness or with restricted
            // access; the version then stays "<unknown>".
            string captureOneVersion = "<unknown>";
            try
            {
                using var proc = Process.GetProcessById(pid);
                captureOneVersion = proc.MainModule?.FileVersionInfo?.FileVersion ?? "<unknown>";
            }
            catch
            {
                // ignored
            }

            var report = new System.Text.StringBuilder();
            report.AppendLine("=== CaptureOne native ModelCore probe ===");
            report.AppendLine("timeUtc: " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            report.AppendLine("pid: " + pid.ToString(CultureInfo.InvariantCulture));
            report.AppendLine("captureOneVersion: " + captureOneVersion);
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "primaryVariant: 0x{0:X} ({1})", variantChain.CaptureOneVariantAddress, variantChain.CaptureOneVariantTypeName ?? "?"));
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "wrappedVariant: 0x{0:X}", variantChain.WrappedVariantAddress));
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "settings: 0x{0:X}", variantChain.SettingsAddress));
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "modelCoreVariant: 0x{0:X} ({1})", variantChain.ModelCoreVariantAddress, variantChain.ModelCoreVariantTypeName ?? "?"));
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "variantPtrNative: 0x{0:X}", variantChain.VariantPtrNative));
            report.AppendLine("imageFilePath: " + (variantChain.FilePath ?? "<null>"));
            report.AppendLine("propertyRegistry: " + propertyRegistry.Count.ToString(CultureInfo.InvariantCulture) + " entries");
            report.AppendLine("knownKeys(" + propertyNames.Count.ToString(CultureInfo.InvariantCulture) + "): " + registryDescription.ToString());
            report.AppendLine("watchValues(" + watchValues.Count.ToString(CultureInfo.InvariantCulture) + "): " + string.Join(", ", watchValues.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            report.AppendLine();

            report.AppendLine("--- McVariant instance fields ---");
            var fieldLines = new List<string>();
            try
            {
                fieldLines.AddRange(Reader.DescribeInstanceFields(variantChain.ModelCoreVariantAddress));
            }
            catch (Exception ex)
            {
                fieldLines.Add("field dump failed: " + ex.Message);
            }
            foreach (var line in fieldLines)
            {
                report.AppendLine(line);
            }
            report.AppendLine();

            // Every hex number in the field dump is a candidate address if it parses and falls
            // inside the range tested below; duplicates are dropped and at most the first 32 are
            // probed.
            var addressCandidates = new List<ulong>();
            foreach (var fieldLine in fieldLines)
            {
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(fieldLine, "0x[0-9A-Fa-f]+"))
                {
                    if (match.Value.Length <= 2)
                    {
                        continue;
                    }
                    if (!ulong.TryParse(match.Value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsedValue))
                    {
                        continue;
                    }
                    if (parsedValue < 0x10000UL || parsedValue > 0x7F0000000000UL)
                    {
                        continue;
                    }
                    if (!addressCandidates.Contains(parsedValue))
                    {
                        addressCandidates.Add(parsedValue);
                    }
                }
            }
            if (addressCandidates.Count > 0)
            {
                report.AppendLine("--- candidate address shapes ---");
                try
                {
                    using var nativeReader = new ModelCoreNativeMapReader(pid);
                    foreach (var candidate in addressCandidates.Take(32))
                    {
                        report.AppendLine(string.Format(
                            CultureInfo.InvariantCulture,
                            "0x{0:X}: {1}",
                            candidate,
                            nativeReader.DescribeContainerShape(candidate)));
                    }
                }
                catch (Exception ex)
                {
                    report.AppendLine("shape probe failed: " + ex.Message);
                }
                report.AppendLine();
            }

            try
            {
                // Dump the main container and all supplemental targets with the same native reader.
                using var nativeReader = new ModelCoreNativeMapReader(pid);
                // One native reader serves the main dump, the supplemental dumps and the wrappers
                // walk; it is disposed when the try block ends.
                var nativeReport = nativeReader.DumpMemoryReport(variantChain.VariantPtrNative, propertyNames, watchValues, 512, 96, 4);
                report.Append(nativeReport);
                // Also dump any sibling supplemental containers the McVariant references.
                var supplementalAddresses = new List<ulong>();
                // Only field lines mentioning Ptr, Native or SideCar (any case) add supplemental
                // targets, and the main native pointer is skipped so it is not dumped twice.
                foreach (var fieldLine in fieldLines)
                {
                    if (fieldLine.IndexOf("Ptr", StringComparison.OrdinalIgnoreCase) < 0
                        && fieldLine.IndexOf("Native", StringComparison.OrdinalIgnoreCase) < 0
                        && fieldLine.IndexOf("SideCar", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(fieldLine, "0x[0-9A-Fa-f]+"))
                    {
                        if (match.Value.Length <= 2)
                        {
                            continue;
                        }
                        if (!ulong.TryParse(match.Value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsedValue))
                        {
                            continue;
                        }
                        if (parsedValue < 0x10000UL || parsedValue > 0x7F0000000000UL)
                        {
                            continue;
                        }
                        if (!supplementalAddresses.Contains(parsedValue))
                        {
                            supplementalAddresses.Add(parsedValue);
                        }
                    }
                }
                foreach (var supplementalAddress in supplementalAddresses)
                {
                    if (supplementalAddress == variantChain.VariantPtrNative)
                    {
                        continue;
                    }
                    report.AppendLine();
                    report.AppendLine(string.Format(CultureInfo.InvariantCulture, "=== supplemental native target 0x{0:X} ===", supplementalAddress));
                    try
                    {
                        var supplementalReport = nativeReader.DumpMemoryReport(supplementalAddress, propertyNames, watchValues, 512, 96, 4);
                        report.Append(supplementalReport);
                    }
                    catch (Exception ex)
                    {
                        report.AppendLine("supplemental dump failed: " + ex.Message);
                    }
                }
                // Walk m_wrappers dictionary entries that the McVariant references directly.
                foreach (var fieldLine in fieldLines)
                {
                    // Only the first line mentioning m_wrappers is used, and only the first hex
                    // number on it; the break stops after that one dictionary, whether or not its
                    // dump succeeded.
                    if (fieldLine.IndexOf("m_wrappers", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    var dictAddressMatch = System.Text.RegularExpressions.Regex.Match(fieldLine, "0x[0-9A-Fa-f]+");
                    if (!dictAddressMatch.Success || dictAddressMatch.Value.Length <= 2)
                    {
                        continue;
                    }
                    if (!ulong.TryParse(dictAddressMatch.Value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var dictAddress))
                    {
                        continue;
                    }
                    report.AppendLine();
                    report.AppendLine("--- m_wrappers dictionary entries ---");
                    try
                    {
                        foreach (var line in Reader.DescribeIntKeyDictionary(dictAddress, 128))
                        {
                            report.AppendLine(line);
                        }
                    }
                    catch (Exception ex)
                    {
                        report.AppendLine("wrappers dump failed: " + ex.Message);
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                report.AppendLine("probe failed: " + ex.Message);
            }

            // With no path given, the file goes to the temp folder named with the local time to
            // the second, so two dumps within the same second write to the same file.
            var effectiveOutputPath = string.IsNullOrWhiteSpace(outputPath)
                ? Path.Combine(Path.GetTempPath(), string.Format(CultureInfo.InvariantCulture, "c1-native-dump-{0:yyyyMMdd-HHmmss}.txt", DateTime.Now))
                : outputPath!;
            // The write is outside every try block, so a file error reaches the caller instead of
            // the report.
            File.WriteAllText(effectiveOutputPath, report.ToString(), Encoding.UTF8);
            WriteLog("native dump written: " + effectiveOutputPath, 1);
            return "dump written: " + effectiveOutputPath;
        }

        /// <summary>
        /// Runs the registry scan for its effect on the reader and discards the returned value; a
        /// failure is logged and the rebuild carries on.
        /// </summary>
        private static void PopulateModelCorePropertyRegistryValues()
        {
            try
            {
                _ = Reader.ScanModelCorePropertyRegistry();
            }
            catch (Exception ex)
            {
                WriteLog("scan modelcore property registry failed: " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Reads the merged snapshot with a short-lived reader and decodes values for the observed
        /// keys plus an optional target key. Errors go into CachedValues under
        /// "ModelCoreNative.Error" and are not thrown.
        /// </summary>
        private static void PopulateNativeModelCoreValues(string? targetKey = null)
        {
            if (captureOnePid <= 0 || currentVariantChain.VariantPtrNative == 0)
            {
                return;
            }

            try
            {
                using var nativeReader = new ModelCoreNativeMapReader(captureOnePid);
                var effectiveSnapshot = ReadEffectiveSnapshot(nativeReader);
                PopulateDecodedPropertyValues(effectiveSnapshot, targetKey);

                WriteLog(string.Format(CultureInfo.InvariantCulture, "populated native ModelCore values (optimized), effectiveNodeCount={0}", effectiveSnapshot.NodeCount), 0);
            }
            catch (Exception ex)
            {
                CachedValues["ModelCoreNative.Error"] = ex.Message;
                WriteLog("read native ModelCore dictionary failed: " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Decodes the observed keys, plus targetKey if it is not already among them (compared
        /// case-insensitively), from the given snapshot into CachedValues and records each node's
        /// address. It ends with the white-balance conversion.
        /// </summary>
        private static void PopulateDecodedPropertyValues(NativeModelCoreSnapshot snapshot, string? targetKey = null)
        {
            // The reusable buffer decodedKeySnapshot is refilled under the lock, so keys added by
            // other threads during decoding are picked up on the next call.
            var keysSnapshot = decodedKeySnapshot;
            lock (SyncRoot)
            {
                keysSnapshot.Clear();
                keysSnapshot.AddRange(observedKeys);
            }

            if (!string.IsNullOrEmpty(targetKey))
            {
                bool found = false;
                foreach (var k in keysSnapshot)
                {
                    if (string.Equals(k, targetKey, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    keysSnapshot.Add(targetKey);
                }
            }

            foreach (var rawKey in keysSnapshot)
            {
                var router = ResolveRouter(rawKey);
                // A combined router key such as LensVignettingCenter|LensVignettingShape is decoded
                // part by part, each part under its own registry name.
                foreach (var routerKey in router?.key.Split('|') ?? Array.Empty<string>())
                {
                    // Keys missing from the registry, or whose node is absent from the snapshot,
                    // are skipped and keep whatever cached value they had before.
                    if (Reader.CachedPropertyRegistry.TryGetValue(routerKey, out var propertyInfo))
                    {
                        if (snapshot.TryGetNode((uint)propertyInfo.KeyId, out var scalarNode) && scalarNode != null)
                        {
                            var computedAddress = scalarNode.Address;
                            // An address change is logged; the new address replaces the old one,
                            // so the scalar fast path reads the node that this snapshot found.
                            if (EffectiveNodeAddresses.TryGetValue(routerKey, out var oldAddress) && oldAddress != computedAddress)
                            {
                                WriteLog("Address change for " + rawKey + " (" + routerKey + "): " + FormatHex(oldAddress) + " -> " + FormatHex(computedAddress), 1);
                            }
                            EffectiveNodeAddresses[routerKey] = computedAddress;

                            var decodedValue = DecodePropertyValue(propertyInfo, scalarNode);
                            // The value is stored under both names. Example: raw key "Highlights"
                            // stores the same text under "HighlightRecovery" and "Highlights". For
                            // "VignettingMethod" each part is stored under its own name, and the
                            // raw key ends up holding the last part's value.
                            CachedValues[routerKey] = decodedValue.DisplayValue;
                            CachedValues[rawKey] = decodedValue.DisplayValue;
                        }
                    }
                }
            }

            // White balance conversion happens inside the bridge.
            PopulateWhiteBalanceConvertedValues(snapshot, targetKey);
        }

        /// <summary>
        /// A root without variant keys 0, 1 or 2 is used directly. Otherwise the base (0),
        /// background (1) and local (2) layers are resolved and merged, and the notes record how
        /// each layer was found.
        /// </summary>
        private static NativeLayerResolution ResolveNativeLayerResolution(ModelCoreNativeMapReader nativeReader, NativeModelCoreSnapshot rootSnapshot)
        {
            if (!IsTopLevelVariantContainer(rootSnapshot))
            {
                return NativeLayerResolution.Direct(rootSnapshot);
            }

            List<string> notes = new List<string>();
            var baseLayer = ResolveLayerSnapshot(nativeReader, rootSnapshot, 0, "base", notes);
            var backgroundLayer = ResolveLayerSnapshot(nativeReader, rootSnapshot, 1, "background", notes);
            var localLayers = ResolveLocalAdjustmentLayers(nativeReader, rootSnapshot, notes);

            // Later layers overwrite earlier ones by key id: base, then background, then each
            // local layer in order. Example: a key in both base and a local layer takes the local
            // node.
            var mergedNodes = new Dictionary<uint, NativeModelCoreNode>();
            ApplyLayer(mergedNodes, baseLayer);
            ApplyLayer(mergedNodes, backgroundLayer);
            foreach (var localLayer in localLayers)
            {
                ApplyLayer(mergedNodes, localLayer);
            }

            NativeModelCoreSnapshot effectiveSnapshot;
            // The merged nodes are sorted by key id and wrapped with the root's pointer and
            // header, so header probes in ReadEffectiveSnapshot still compare against the root.
            if (mergedNodes.Count > 0)
            {
                var mergedList = new List<NativeModelCoreNode>(mergedNodes.Values);
                mergedList.Sort((x, y) => x.Key.CompareTo(y.Key));
                effectiveSnapshot = new NativeModelCoreSnapshot(
                    rootSnapshot.VariantPtrNative,
                    rootSnapshot.Header,
                    mergedList,
                    null);
            }
            else
            {
                // When no layer gave any node, for example because the registry is empty and the
                // keyed probes all fail, the root snapshot itself stands as the effective one.
                effectiveSnapshot = rootSnapshot;
            }

            return new NativeLayerResolution(
                "layered",
                rootSnapshot,
                baseLayer,
                backgroundLayer,
                localLayers,
                effectiveSnapshot,
                string.Join(" | ", notes));
        }

        /// <summary>
        /// Finds the variant node under variantKey and follows its pointer fields to a nested map
        /// that holds known property keys; a missing node or a failed probe adds a note and returns
        /// Empty.
        /// </summary>
        private static NativeModelCoreSnapshot ResolveLayerSnapshot(
            ModelCoreNativeMapReader nativeReader,
            NativeModelCoreSnapshot rootSnapshot,
            uint variantKey,
            string layerName,
            List<string> notes)
        {
            if (!rootSnapshot.TryGetNode(variantKey, out var variantNode) || variantNode == null)
            {
                notes.Add(layerName + ": missing variant key " + variantKey.ToString(CultureInfo.InvariantCulture));
                return NativeModelCoreSnapshot.Empty;
            }

            if (TryProbeNestedSnapshotWithKeys(nativeReader, variantNode, rootSnapshot, out var resolvedLayer, out var resolvedField, out var probeError))
            {
                notes.Add(string.Format(CultureInfo.InvariantCulture, "{0}: resolved from {1} -> 0x{2:X}", layerName, resolvedField, resolvedLayer.ContainerAddress));
                return resolvedLayer;
            }

            notes.Add(layerName + ": probe failed - " + probeError);
            return NativeModelCoreSnapshot.Empty;
        }

        /// <summary>
        /// Follows key 2 to the local container. If that container itself holds known property keys
        /// it is the single local layer; otherwise each child node, in key order, is probed and
        /// kept only if its map holds known keys.
        /// </summary>
        private static IReadOnlyList<NativeModelCoreSnapshot> ResolveLocalAdjustmentLayers(
            ModelCoreNativeMapReader nativeReader,
            NativeModelCoreSnapshot rootSnapshot,
            List<string> notes)
        {
            if (!rootSnapshot.TryGetNode(2, out var localVariantNode) || localVariantNode == null)
            {
                notes.Add("local: missing variant key 2");
                return Array.Empty<NativeModelCoreSnapshot>();
            }

            if (!TryProbeNestedSnapshot(nativeReader, localVariantNode, rootSnapshot, out var localContainer, out var sourceField, out var probeError))
            {
                notes.Add("local: probe failed - " + probeError);
                return Array.Empty<NativeModelCoreSnapshot>();
            }

            notes.Add(string.Format(CultureInfo.InvariantCulture, "local: container resolved from {0} -> 0x{1:X}", sourceField, localContainer.ContainerAddress));

            if (CountMatchingPropertyKeys(localContainer) > 0)
            {
                return new[] { localContainer };
            }

            var layers = new List<NativeModelCoreSnapshot>();
            foreach (var localNode in localContainer.Nodes.OrderBy(node => node.Key))
            {
                if (TryProbeNestedSnapshot(nativeReader, localNode, localContainer, out var adjustmentLayer, out var adjustmentField, out var adjustmentProbeError)
                    && CountMatchingPropertyKeys(adjustmentLayer) > 0)
                {
                    layers.Add(adjustmentLayer);
                    notes.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "local[{0}]: resolved from {1} -> 0x{2:X}",
                        localNode.Key,
                        adjustmentField,
                        adjustmentLayer.ContainerAddress));
                }
                else if (!string.IsNullOrWhiteSpace(adjustmentProbeError))
                {
                    notes.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "local[{0}]: probe skipped - {1}",
                        localNode.Key,
                        adjustmentProbeError));
                }
            }

            return layers;
        }

        /// <summary>
        /// Tries the node's pointer fields in a fixed order and returns the first that reads as a
        /// valid map. Zero, the parent's own container or head address, and any address already
        /// tried are skipped so a self-reference cannot be taken for a child.
        /// </summary>
        private static bool TryProbeNestedSnapshot(
            ModelCoreNativeMapReader nativeReader,
            NativeModelCoreNode node,
            NativeModelCoreSnapshot parentSnapshot,
            out NativeModelCoreSnapshot snapshot,
            out string sourceField,
            out string error)
        {
            var seen = new HashSet<ulong>();
            foreach (var candidate in EnumerateNodePointerCandidates(node))
            {
                if (candidate.Address == 0 || candidate.Address == parentSnapshot.ContainerAddress || candidate.Address == parentSnapshot.HeadAddress || !seen.Add(candidate.Address))
                {
                    continue;
                }

                if (nativeReader.TryReadSnapshot(candidate.Address, out snapshot, out _))
                {
                    sourceField = candidate.Name;
                    error = string.Empty;
                    return true;
                }
            }

            snapshot = NativeModelCoreSnapshot.Empty;
            sourceField = string.Empty;
            error = "no nested map pointer candidate produced a valid snapshot";
            return false;
        }

        /// <summary>
        /// Same walk as TryProbeNestedSnapshot, but a readable map counts only if it holds at least
        /// one known property key; each rejection is collected so the error lists why every
        /// candidate failed.
        /// </summary>
        private static bool TryProbeNestedSnapshotWithKeys(
            ModelCoreNativeMapReader nativeReader,
            NativeModelCoreNode node,
            NativeModelCoreSnapshot parentSnapshot,
            out NativeModelCoreSnapshot snapshot,
            out string sourceField,
            out string error)
        {
            var seen = new HashSet<ulong>();
            var errorsCollected = new List<string>();
            foreach (var candidate in EnumerateNodePointerCandidates(node))
            {
                if (candidate.Address == 0 || candidate.Address == parentSnapshot.ContainerAddress || candidate.Address == parentSnapshot.HeadAddress || !seen.Add(candidate.Address))
                {
                    continue;
                }

                if (!nativeReader.TryReadSnapshot(candidate.Address, out var candidateSnapshot, out var readError))
                {
                    errorsCollected.Add(candidate.Name + ": " + (readError ?? "read failed"));
                    continue;
                }

                int matchedKeysCount = CountMatchingPropertyKeys(candidateSnapshot);
                if (matchedKeysCount > 0)
                {
                    snapshot = candidateSnapshot;
                    sourceField = candidate.Name + "(keys=" + matchedKeysCount.ToString(CultureInfo.InvariantCulture) + ")";
                    error = string.Empty;
                    return true;
                }
                else
                {
                    errorsCollected.Add(candidate.Name + ": read ok but 0 matching keys (nodes=" + candidateSnapshot.Nodes.Count.ToString(CultureInfo.InvariantCulture) + ")");
                }
            }

            snapshot = NativeModelCoreSnapshot.Empty;
            sourceField = string.Empty;
            error = errorsCollected.Count > 0 ? string.Join("; ", errorsCollected) : "no nested map pointer candidate produced a valid snapshot";
            return false;
        }

        /// <summary>
        /// The fixed order payload0, payload1, payload2, objectManager sets which pointer wins when
        /// more than one leads to a valid map.
        /// </summary>
        private static IEnumerable<(string Name, ulong Address)> EnumerateNodePointerCandidates(NativeModelCoreNode node)
        {
            yield return ("payload0", node.Payload0);
            yield return ("payload1", node.Payload1);
            yield return ("payload2", node.Payload2);
            yield return ("objectManager", node.ObjectManager);
        }

        /// <summary>
        /// True when any of keys 0, 1 or 2 is present, which is what switches
        /// ResolveNativeLayerResolution into layered mode.
        /// </summary>
        private static bool IsTopLevelVariantContainer(NativeModelCoreSnapshot snapshot)
        {
            return snapshot.TryGetNode(0, out _) || snapshot.TryGetNode(1, out _) || snapshot.TryGetNode(2, out _);
        }

        /// <summary>
        /// Counts the nodes whose key id appears in the reader's registry; an empty registry gives
        /// 0, which makes every keyed probe fail.
        /// </summary>
        private static int CountMatchingPropertyKeys(NativeModelCoreSnapshot snapshot)
        {
            if (Reader.CachedPropertyRegistry.Count == 0)
            {
                return 0;
            }

            var knownKeys = Reader.CachedPropertyRegistry.Values
                .Select(info => (uint)info.KeyId)
                .ToHashSet();

            return snapshot.Nodes.Count(node => knownKeys.Contains(node.Key));
        }

        /// <summary>
        /// Writes each node under its key id, overwriting any node from an earlier layer.
        /// </summary>
        private static void ApplyLayer(IDictionary<uint, NativeModelCoreNode> mergedNodes, NativeModelCoreSnapshot layerSnapshot)
        {
            foreach (var node in layerSnapshot.Nodes)
            {
                mergedNodes[node.Key] = node;
            }
        }

        // ---------------- ModelCore decoding ----------------


        private static DecodedPropertyValue DecodePropertyValue(
            CaptureOneMemoryReader.ModelCorePropertyInfo propertyInfo,
            NativeModelCoreNode node)
        {
            // Dispatch by the registry's storage type; an unknown type gives Empty, whose
            // DisplayValue is an empty string rather than null.
            return propertyInfo.StorageType switch
            {
                CaptureOneMemoryReader.PropertyStorageType.Float => DecodeFloatPropertyValue(propertyInfo.PropertyName, node),
                CaptureOneMemoryReader.PropertyStorageType.Int => DecodeIntPropertyValue(node),
                CaptureOneMemoryReader.PropertyStorageType.Rgb32F => DecodeRgbPropertyValue(node),
                CaptureOneMemoryReader.PropertyStorageType.Bool => DecodeBoolPropertyValue(node),
                _ => DecodedPropertyValue.Empty
            };
        }

        /// <summary>
        /// The low 32 bits of payload0 are the value and the high 32 bits go into
        /// Payload0HighValue. Only the display text is rounded, using the per-property decimals.
        /// </summary>
        private static DecodedPropertyValue DecodeFloatPropertyValue(string propertyName, NativeModelCoreNode node)
        {
            var float0 = DecodeFloat32(node.Payload0);
            var float1 = DecodeFloat32(node.Payload0 >> 32);
            var decimals = GetScalarDecimalPlaces(propertyName);
            // AwayFromZero rounds midpoints outward. Example: Exposure 0.125 with 2 decimals
            // becomes "0.13"; Brightness 12.5 with 0 decimals becomes "13".
            var rounded = Math.Round((double)float0, decimals, MidpointRounding.AwayFromZero);
            return new DecodedPropertyValue(
                float0.ToString("R", CultureInfo.InvariantCulture),
                rounded.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
                DecodeFloat32(node.Payload0).ToString("R", CultureInfo.InvariantCulture),
                float1.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The low 32 bits are read as a signed int, so a payload of 0xFFFFFFFF becomes "-1".
        /// </summary>
        private static DecodedPropertyValue DecodeIntPropertyValue(NativeModelCoreNode node)
        {
            var int0 = DecodeInt32(node.Payload0).ToString(CultureInfo.InvariantCulture);
            return new DecodedPropertyValue(
                int0,
                int0,
                int0);
        }

        /// <summary>
        /// Only bit 0 counts, and the text is "True" or "False", not "1" or "0".
        /// </summary>
        private static DecodedPropertyValue DecodeBoolPropertyValue(NativeModelCoreNode node)
        {
            var bool0 = DecodeBool(node.Payload0).ToString(CultureInfo.InvariantCulture);
            return new DecodedPropertyValue(
                bool0,
                bool0,
                bool0);
        }

        /// <summary>
        /// Display form "a,b,c": two floats from the low and high halves of payload0, then a third
        /// from the low half of payload1.
        /// </summary>
        private static DecodedPropertyValue DecodeRgbPropertyValue(NativeModelCoreNode node)
        {
            var rgb = string.Format(
                CultureInfo.InvariantCulture,
                "{0:R},{1:R}",
               DecodeFloat32(node.Payload0),
               DecodeFloat32(node.Payload0 >> 32));
            var scalar = DecodeFloat32(node.Payload1).ToString("R", CultureInfo.InvariantCulture);
            var display = string.Format(CultureInfo.InvariantCulture, "{0},{1}", rgb, scalar);
            return new DecodedPropertyValue(display, display, display);
        }

        /// <summary>
        /// Reinterprets the low 32 bits as an IEEE single. Example: 0x3F800000 gives 1.0; the high
        /// bits are ignored.
        /// </summary>
        private static float DecodeFloat32(ulong payload)
        {
            var bits = unchecked((int)(payload & 0xFFFFFFFFUL));
            return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
        }

        /// <summary>
        /// The unchecked cast keeps the bit pattern and does not throw on values above
        /// int.MaxValue.
        /// </summary>
        private static int DecodeInt32(ulong payload)
        {
            return unchecked((int)(payload & 0xFFFFFFFFUL));
        }

        private static bool DecodeBool(ulong payload)
        {
            return (payload & 1UL) != 0;
        }

        /// <summary>
        /// Properties not in ScalarDecimalPlaces get 2 decimals.
        /// </summary>
        private static int GetScalarDecimalPlaces(string propertyName)
        {
            return ScalarDecimalPlaces.TryGetValue(propertyName, out var decimals) ? decimals : 2;
        }

        /// <summary>
        /// Fills WhiteBalanceRgb, WhiteBalanceTemperature and WhiteBalanceTint for the current
        /// image, but only when one of them is observed or is the target key. The RGB multipliers
        /// are read from the "WhiteBalance" node and converted through the bridge client, with the
        /// last result cached per RGB and file path.
        /// </summary>
        private static void PopulateWhiteBalanceConvertedValues(NativeModelCoreSnapshot snapshot, string? targetKey = null)
        {
            // Values are cleared first, so each early return below leaves them empty and readers
            // see no value instead of a stale one.
            ClearWhiteBalanceConvertedValues();

            // Matching is exact and case-sensitive against the long names; a client key
            // "Temperature" is covered through the target key that TryReadWhiteBalanceValue
            // passes.
            var hasWhiteBalanceObserver = observedKeys.Any(k =>
                k.Equals("WhiteBalanceTemperature", StringComparison.Ordinal) ||
                k.Equals("WhiteBalanceTint", StringComparison.Ordinal) ||
                k.Equals("WhiteBalanceRgb", StringComparison.Ordinal));

            if (!hasWhiteBalanceObserver && targetKey != null)
            {
                hasWhiteBalanceObserver = targetKey.Equals("WhiteBalanceTemperature", StringComparison.Ordinal) ||
                                          targetKey.Equals("WhiteBalanceTint", StringComparison.Ordinal) ||
                                          targetKey.Equals("WhiteBalanceRgb", StringComparison.Ordinal);
            }

            if (!hasWhiteBalanceObserver)
            {
                return;
            }

            if (!Reader.CachedPropertyRegistry.TryGetValue("WhiteBalance", out var propertyInfo))
            {
                CachedValues["ImageCore.Error"] = "WhiteBalance property is missing from property registry.";
                WriteLog("convert WhiteBalance skipped: property is missing from property registry", 0);
                return;
            }

            if (!snapshot.TryGetNode((uint)propertyInfo.KeyId, out var whiteBalanceNode) || whiteBalanceNode == null)
            {
                CachedValues["ImageCore.Error"] = string.Format(CultureInfo.InvariantCulture, "WhiteBalance node is missing from effective snapshot. keyId={0}", propertyInfo.KeyId);
                WriteLog(string.Format(CultureInfo.InvariantCulture, "convert WhiteBalance skipped: node missing from effective snapshot, keyId={0}", propertyInfo.KeyId), 0);
                return;
            }

            if (captureOnePid <= 0)
            {
                CachedValues["ImageCore.Error"] = "Capture One pid is not set.";
                return;
            }

            if (string.IsNullOrWhiteSpace(currentVariantChain.FilePath))
            {
                CachedValues["ImageCore.Error"] = "Current image file path is empty.";
                return;
            }

            // Red and green come from the two halves of payload0, blue from the low half of
            // payload1, the same layout as DecodeRgbPropertyValue.
            var r = DecodeFloat32(whiteBalanceNode.Payload0);
            var g = DecodeFloat32(whiteBalanceNode.Payload0 >> 32);
            var b = DecodeFloat32(whiteBalanceNode.Payload1);
            CachedValues["WhiteBalanceRgb"] = string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", r, g, b);

            // The cache key joins the round-trip RGB text with the file path, so the same
            // multipliers on a different image are converted again.
            var conversionKey = r.ToString("R", CultureInfo.InvariantCulture) + "," +
                g.ToString("R", CultureInfo.InvariantCulture) + "," +
                b.ToString("R", CultureInfo.InvariantCulture) + "|" + (currentVariantChain.FilePath ?? string.Empty);
            // A cache hit needs both cached strings to be non-empty; a failed earlier conversion
            // never stores results, so it cannot be replayed as a hit.
            if (string.Equals(conversionKey, lastWhiteBalanceRgbKey, StringComparison.Ordinal) &&
                !string.IsNullOrEmpty(lastWhiteBalanceTemperature) &&
                !string.IsNullOrEmpty(lastWhiteBalanceTint))
            {
                CachedValues["WhiteBalanceTemperature"] = lastWhiteBalanceTemperature;
                CachedValues["WhiteBalanceTint"] = lastWhiteBalanceTint;
                CachedValues["ImageCore.Error"] = string.Empty;
                return;
            }

            try
            {
                var result = ImageCoreBridgeClient.Convert(
                    captureOnePid,
                    currentVariantChain.FilePath,
                    currentVariantChain.ProxyPath,
                    r,
                    g,
                    b);

                // Temperature is shown without decimals and tint with at most one, dropping a
                // trailing zero. Example: 5200.4 gives "5200", 4.0 gives "4", -2.46 gives "-2.5".
                var temperatureText = FormatConvertedNumber(result.Temperature, "0");
                var tintText = FormatConvertedNumber(result.Tint, "0.#");
                lastWhiteBalanceRgbKey = conversionKey;
                lastWhiteBalanceTemperature = temperatureText;
                lastWhiteBalanceTint = tintText;
                CachedValues["WhiteBalanceTemperature"] = temperatureText;
                CachedValues["WhiteBalanceTint"] = tintText;
                CachedValues["ImageCore.Error"] = string.Empty;
                WriteLog(string.Format(CultureInfo.InvariantCulture, "converted WhiteBalance rgb={0:R},{1:R},{2:R} to temperature={3} tint={4}", r, g, b, temperatureText, tintText), 0);
            }
            catch (Exception ex)
            {
                // On failure the message goes to "ImageCore.Error" and the earlier conversion
                // cache is kept, so the same RGB is tried again on the next call.
                CachedValues["ImageCore.Error"] = ex.Message;
                WriteLog("convert WhiteBalance failed: " + ex.Message, 0);
                if (ex is System.IO.FileNotFoundException fileNotFoundEx)
                {
                    WriteLog("path:" + fileNotFoundEx.FileName, 0);
                }
            }
        }

        /// <summary>
        /// Resets the three white-balance outputs and their error text to empty strings while
        /// keeping the keys in the cache.
        /// </summary>
        private static void ClearWhiteBalanceConvertedValues()
        {
            CachedValues["WhiteBalanceRgb"] = string.Empty;
            CachedValues["WhiteBalanceTemperature"] = string.Empty;
            CachedValues["WhiteBalanceTint"] = string.Empty;
            CachedValues["ImageCore.Error"] = string.Empty;
        }

        private static string FormatConvertedNumber(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static void ClearNativeModelCoreValues()
        {
            lock (SyncRoot)
            {
                EffectiveNodeAddresses.Clear();
                lastEffectiveSnapshot = null;
            }
            ClearWhiteBalanceConvertedValues();
        }

        // ---------------- ColorBalance / wheels ----------------

        private static void PopulateColorBalanceValues(string? targetKey = null, bool change = false)
        {
            // Placeholders for all four wheels are written first, so a missing pid, no observer or
            // a failed scan still leaves every wheel marked not live.
            ClearColorBalanceValues();

            if (captureOnePid <= 0)
            {
                return;
            }

            // Only scan when ColorBalance observers are watching
            var hasColorBalanceObserver = observedKeys.Any(k => k.StartsWith(ColorBalancePrefix, StringComparison.Ordinal));
            // The scan runs only if some observed key starts with "ColorBalance", or the target
            // key does, because scanning the wheels is a separate walk of the process.
            if (!hasColorBalanceObserver && targetKey != null)
            {
                hasColorBalanceObserver = targetKey.StartsWith(ColorBalancePrefix, StringComparison.Ordinal);
            }
            if (!hasColorBalanceObserver)
            {
                return;
            }

            CaptureOneMemoryReader.ColorBalanceSnapshot colorBalanceSnapshot;
            try
            {
                colorBalanceSnapshot = Reader.ScanColorBalanceWheels();
            }
            catch (Exception ex)
            {
                CachedValues["ColorBalance.Error"] = ex.Message;
                WriteLog("scan color balance wheels failed: " + ex.Message, 0);
                return;
            }

            // Each role is looked up in the scan result; a role that is not found is written as
            // not live with empty fields.
            CachedValues["ColorBalance.WheelCount"] = colorBalanceSnapshot.Wheels.Count.ToString(CultureInfo.InvariantCulture);
            PopulateColorBalanceWheelValues(ColorBalanceMasterRoleName, colorBalanceSnapshot.Find(ColorBalanceMasterRoleName));
            PopulateColorBalanceWheelValues(ColorBalanceShadowRoleName, colorBalanceSnapshot.Find(ColorBalanceShadowRoleName));
            PopulateColorBalanceWheelValues(ColorBalanceMidtonesRoleName, colorBalanceSnapshot.Find(ColorBalanceMidtonesRoleName));
            PopulateColorBalanceWheelValues(ColorBalanceHighlightRoleName, colorBalanceSnapshot.Find(ColorBalanceHighlightRoleName));
        }

        private static void PopulateColorBalanceValues(CaptureOneMemoryReader.ColorBalanceSnapshot snapshot)
        {
            ClearColorBalanceValues();
            CachedValues["ColorBalance.WheelCount"] = snapshot.Wheels.Count.ToString(CultureInfo.InvariantCulture);
            PopulateColorBalanceWheelValues(ColorBalanceMasterRoleName, snapshot.Find(ColorBalanceMasterRoleName));
            PopulateColorBalanceWheelValues(ColorBalanceShadowRoleName, snapshot.Find(ColorBalanceShadowRoleName));
            PopulateColorBalanceWheelValues(ColorBalanceMidtonesRoleName, snapshot.Find(ColorBalanceMidtonesRoleName));
            PopulateColorBalanceWheelValues(ColorBalanceHighlightRoleName, snapshot.Find(ColorBalanceHighlightRoleName));
        }

        /// <summary>
        /// Writes one wheel's entries under "ColorBalance{role}Wheel.*". Hue and saturation are set
        /// only when the wheel is live, and lightness only for non-Master wheels that are live and
        /// have a value.
        /// </summary>
        private static void PopulateColorBalanceWheelValues(string role, CaptureOneMemoryReader.ColorBalanceWheelInfo? wheel)
        {
            var prefix = ColorBalancePrefix + role + "Wheel";
            var hasLightness = !string.Equals(role, ColorBalanceMasterRoleName, StringComparison.Ordinal);
            // A null wheel counts as not live, which also keeps the null-forgiving accesses below
            // from being reached.
            var isLive = wheel?.IsLive ?? false;
            CachedValues[prefix + ".Role"] = role;
            CachedValues[prefix + ".IsLive"] = isLive ? "1" : "0";
            CachedValues[prefix + ".WheelAddress"] = wheel == null ? string.Empty : FormatAddress(wheel.WheelAddress);
            CachedValues[prefix + ".ViewModelAddress"] = wheel == null ? string.Empty : FormatAddress(wheel.ViewModelAddress);
            CachedValues[prefix + ".Hue"] = isLive ? wheel!.Hue.ToString("R", CultureInfo.InvariantCulture) : string.Empty;
            CachedValues[prefix + ".Saturation"] = isLive ? wheel!.Saturation.ToString("R", CultureInfo.InvariantCulture) : string.Empty;
            CachedValues[prefix + ".Lightness"] = (hasLightness && isLive && wheel!.Lightness.HasValue)
                ? wheel.Lightness.Value.ToString("R", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Resets the wheel count to "0", clears the error text and writes not-live placeholders
        /// for every role in ColorBalanceWheelRoles.
        /// </summary>
        private static void ClearColorBalanceValues()
        {
            CachedValues["ColorBalance.WheelCount"] = "0";
            CachedValues["ColorBalance.Error"] = string.Empty;
            foreach (var role in ColorBalanceWheelRoles)
            {
                var prefix = ColorBalancePrefix + role + "Wheel";
                CachedValues[prefix + ".Role"] = role;
                CachedValues[prefix + ".IsLive"] = "0";
                CachedValues[prefix + ".WheelAddress"] = string.Empty;
                CachedValues[prefix + ".ViewModelAddress"] = string.Empty;
                CachedValues[prefix + ".Hue"] = string.Empty;
                CachedValues[prefix + ".Saturation"] = string.Empty;
                CachedValues[prefix + ".Lightness"] = string.Empty;
            }
        }

        /// <summary>
        /// Returns the first reason found, checked in order: no pid, attached pid different from
        /// the requested one, process gone, reader detached, variant chain differs from the one
        /// recorded at the last rebuild. Null means no re-attach is needed.
        /// </summary>
        private static string DetectSilentReconnectNeeded()
        {
            if (captureOnePid <= 0)
            {
                return "capture-one pid not set";
            }

            // Attached pid differs from the requested one
            if (Reader.AttachedPid != captureOnePid)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "capture-one pid changed attached={0} expected={1}",
                    Reader.AttachedPid,
                    captureOnePid);
            }

            // Verify process liveness
            if (!IsCaptureOneProcessAlive(captureOnePid))
            {
                return "capture-one process exited";
            }

            // Verify managed ClrMD reference is still attached (backup liveness check)
            if (Reader.AttachedPid <= 0)
            {
                return "ClrMD reference invalidated";
            }

            // Only the active variant changing means photos were navigated —
            // actual structural breakage is detected by exceptions in the poll loop
            if (!previousVariantChain.Equals(currentVariantChain))
            {
                return "active variant chain changed";
            }

            return null;
        }

        /// <summary>
        /// True while the process exists and has not exited. A missing pid gives false. Access
        /// errors and any other unexpected errors give true, so a momentary failure does not tear
        /// down a working attachment.
        /// </summary>
        private static bool IsCaptureOneProcessAlive(int pid)
        {
            if (pid <= 0)
            {
                return false;
            }

            try
            {
                var process = Process.GetProcessById(pid);
                if (process == null)
                {
                    return false;
                }

                var hasExited = false;
                // If HasExited cannot be read, the process is treated as exited.
                try { hasExited = process.HasExited; } catch { hasExited = true; }
                process.Dispose();
                return !hasExited;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has this id.
                return false;
            }
            catch (Win32Exception e)
            {
                // "Unable to retrieve information about processes running on the local computer."
                // Transient; do not reconnect, do not kill pending attach.
                WriteLog("capture-one process check failed: " + e.Message, 0);
                return true;
            }
            catch (Exception e)
            {
                WriteLog("capture-one process check unexpected: " + e.Message, 0);
                return true;
            }
        }

        // ---------------- cleanup / internals ----------------

        public static void Dispose()
        {
            // The worker is stopped first so no poll is using the reader while it is disposed
            // under the lock.
            StopWorker();
            ImageCoreBridgeClient.Reset();
            lock (SyncRoot)
            {
                Reader.Dispose();
            }
        }

        /// <summary>
        /// Silent reconnect: reset the image-core bridge and reader, clear cached state,
        /// re-attach and rebuild cached values.
        /// </summary>
        private static void PerformSilentReconnect(string reason)
        {
            lastReconnectReason = reason;
            WriteLog("silent reconnect triggered: " + reason, 1);

            try
            {
                ImageCoreBridgeClient.Reset();
            }
            catch (Exception ex)
            {
                WriteLog("silent reconnect: image-core bridge reset failed: " + ex.Message, 0);
            }

            // Reset reader state so it's forced to rebuild ClrMD snapshot
            try
            {
                Reader.Reset();
            }
            catch (Exception ex)
            {
                WriteLog("silent reconnect: reader reset failed: " + ex.Message, 0);
            }

            currentVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
            previousVariantChain = CaptureOneMemoryReader.VariantChainInfo.Empty;
            CachedValues.Clear();
            lastResultKeyCount = 0;

            try
            {
                // Force re-attachment which triggers fresh ClrMD snapshot
                Reader.Attach(captureOnePid);
                RebuildCachedValues(Reader.ScanPrimaryVariantPresenters(),true);

                WriteLog("silent reconnect completed: " + lastResultKeyCount.ToString() + "/" + ExpectedResultKeyCount.ToString() + " results", 1);
            }
            catch (Exception ex)
            {
                WriteLog("silent reconnect failed: " + ex.Message, 0);
                throw;
            }
        }

        private static bool TryParsePresenterParameter(string parameterName, out int presenterIndex)
        {
            presenterIndex = -1;
            const string prefix = "PrimaryVariant.Presenter[";
            if (!parameterName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var suffixIndex = parameterName.IndexOf(']', prefix.Length);
            if (suffixIndex < 0)
            {
                return false;
            }

            var indexText = parameterName.Substring(prefix.Length, suffixIndex - prefix.Length);
            return int.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out presenterIndex);
        }

        /// <summary>
        /// Address 0 becomes an empty string, so missing wheel or view-model addresses show as
        /// blank cache entries.
        /// </summary>
        private static string FormatAddress(ulong address)
        {
            return address == 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture, "0x{0:X}", address);
        }

        /// <summary>
        /// Always 16 hex digits with a 0x prefix. Example: 0x1A2B becomes "0x0000000000001A2B".
        /// </summary>
        private static string FormatHex(ulong value)
        {
            return string.Format(CultureInfo.InvariantCulture, "0x{0:X16}", value);
        }
        /// <summary>
        /// Routes a client key to a read path: type 0 is a registry scalar, 1 a colour-balance
        /// wheel value, 2 white balance, 3 a combined vignetting value whose key joins two registry
        /// names with '|'.
        /// </summary>
        private sealed class Router
        {
            public int type = 0;
            public string key = "";
            public Router(int type, string key)
            {
                this.type = type;
                this.key = key;
            }
        }

        /// <summary>
        /// Result of layer merging: the root, each resolved layer, the merged snapshot that callers
        /// use, and the notes text that ReadEffectiveSnapshot logs when it changes.
        /// </summary>
        private sealed class NativeLayerResolution
        {
            public NativeLayerResolution(
                string mergeMode,
                NativeModelCoreSnapshot rootSnapshot,
                NativeModelCoreSnapshot baseLayer,
                NativeModelCoreSnapshot backgroundLayer,
                IReadOnlyList<NativeModelCoreSnapshot> localLayers,
                NativeModelCoreSnapshot effectiveSnapshot,
                string notes)
            {
                MergeMode = mergeMode;
                RootSnapshot = rootSnapshot;
                BaseLayer = baseLayer;
                BackgroundLayer = backgroundLayer;
                LocalLayers = localLayers;
                EffectiveSnapshot = effectiveSnapshot;
                Notes = notes;
            }

            public string MergeMode { get; }
            public NativeModelCoreSnapshot RootSnapshot { get; }
            public NativeModelCoreSnapshot BaseLayer { get; }
            public NativeModelCoreSnapshot BackgroundLayer { get; }
            public IReadOnlyList<NativeModelCoreSnapshot> LocalLayers { get; }
            public NativeModelCoreSnapshot EffectiveSnapshot { get; }
            public string Notes { get; }

            /// <summary>
            /// Used when the root exposes none of keys 0, 1 or 2: the root becomes the effective
            /// snapshot and every layer is Empty.
            /// </summary>
            public static NativeLayerResolution Direct(NativeModelCoreSnapshot snapshot)
            {
                return new NativeLayerResolution(
                    "direct",
                    snapshot,
                    NativeModelCoreSnapshot.Empty,
                    NativeModelCoreSnapshot.Empty,
                    Array.Empty<NativeModelCoreSnapshot>(),
                    snapshot,
                    "root snapshot does not expose variant keys 0/1/2");
            }
        }
        /// <summary>
        /// Client key to router, compared ordinally. Colour-balance routers keep the client key,
        /// which ResolveColorBalanceQuery parses; most scalar routers name the registry property.
        /// Keys not listed here are still found by ResolveRouter when they equal a router key.
        /// </summary>
        private static readonly Dictionary<string, Router> KeyDictionary = new Dictionary<string, Router>(StringComparer.Ordinal)
        {
            ["Temperature"] = new Router(2, "WhiteBalanceTemperature"),
            ["Tint"] = new Router(2, "WhiteBalanceTint"),

            ["ColorBalanceHighlightHue"] = new Router(1, "ColorBalanceHighlightHue"),
            ["ColorBalanceHighlightLight"] = new Router(1, "ColorBalanceHighlightLight"),
            ["ColorBalanceHighlightSaturation"] = new Router(1, "ColorBalanceHighlightSaturation"),

            ["ColorBalanceMidtoneHue"] = new Router(1, "ColorBalanceMidtoneHue"),
            ["ColorBalanceMidtoneLight"] = new Router(1, "ColorBalanceMidtoneLight"),
            ["ColorBalanceMidtoneSaturation"] = new Router(1, "ColorBalanceMidtoneSaturation"),

            ["ColorBalanceShadowHue"] = new Router(1, "ColorBalanceShadowHue"),
            ["ColorBalanceShadowLight"] = new Router(1, "ColorBalanceShadowLight"),
            ["ColorBalanceShadowSaturation"] = new Router(1, "ColorBalanceShadowSaturation"),

            ["ColorBalanceMasterHue"] = new Router(1, "ColorBalanceMasterHue"),
            ["ColorBalanceMasterSaturation"] = new Router(1, "ColorBalanceMasterSaturation"),

            ["BlackAndWhiteBlueSensitivity"] = new Router(0, "BwBlue"),
            ["BlackAndWhiteCyanSensitivity"] = new Router(0, "BwCyan"),
            ["BlackAndWhiteGreenSensitivity"] = new Router(0, "BwGreen"),
            ["BlackAndWhiteMagentaSensitivity"] = new Router(0, "BwMagenta"),
            ["BlackAndWhiteRedSensitivity"] = new Router(0, "BwRed"),
            ["BlackAndWhiteYellowSensitivity"] = new Router(0, "BwYellow"),
            ["BlackAndWhiteSplitHighlightHue"] = new Router(0, "BwLightHue"),
            ["BlackAndWhiteSplitHighlightSaturation"] = new Router(0, "BwLightSaturation"),
            ["BlackAndWhiteSplitShadowHue"] = new Router(0, "BwDarkHue"),
            ["BlackAndWhiteSplitShadowSaturation"] = new Router(0, "BwDarkSaturation"),
            ["ToggleBlackAndWhite"] = new Router(0, "BwEnabled"),

            ["Exposure"] = new Router(0, "Exposure"),
            ["Contrast"] = new Router(0, "Contrast"),
            ["Brightness"] = new Router(0, "Brightness"),
            ["Saturation"] = new Router(0, "Saturation"),
            ["Highlights"] = new Router(0, "HighlightRecovery"),
            ["Shadows"] = new Router(0, "ShadowRecovery"),
            ["White"] = new Router(0, "WhiteRecovery"),
            ["Black"] = new Router(0, "BlackRecovery"),

            ["ClarityMethod"] = new Router(0, "ClarityMethod"),

            ["ClarityAmount"] = new Router(0, "Clarity"),
            ["ClarityStructure"] = new Router(0, "ClarityStructure"),
            ["Dehaze"] = new Router(0, "DehazeAmount"),

            ["LevelsHighlightRgb"] = new Router(0, "HighlightRGB"),
            ["LevelsMidtoneRgb"] = new Router(0, "MidtoneRGB"),
            ["LevelsShadowRgb"] = new Router(0, "ShadowRGB"),
            ["LevelsTargetShadowRgb"] = new Router(0, "TargetShadowRGB"),
            ["LevelsTargetHighlightRgb"] = new Router(0, "TargetHighlightRGB"),

            ["LevelsHighlightRed"] = new Router(0, "HighlightR"),
            ["LevelsMidtoneRed"] = new Router(0, "MidtoneR"),
            ["LevelsShadowRed"] = new Router(0, "ShadowR"),
            ["LevelsTargetShadowRed"] = new Router(0, "TargetShadowR"),
            ["LevelsTargetHighlightRed"] = new Router(0, "TargetHighlightR"),

            ["LevelsHighlightGreen"] = new Router(0, "HighlightG"),
            ["LevelsMidtoneGreen"] = new Router(0, "MidtoneG"),
            ["LevelsShadowGreen"] = new Router(0, "ShadowG"),
            ["LevelsTargetShadowGreen"] = new Router(0, "TargetShadowG"),
            ["LevelsTargetHighlightGreen"] = new Router(0, "TargetHighlightG"),

            ["LevelsHighlightBlue"] = new Router(0, "HighlightB"),
            ["LevelsMidtoneBlue"] = new Router(0, "MidtoneB"),
            ["LevelsShadowBlue"] = new Router(0, "ShadowB"),
            ["LevelsTargetShadowBlue"] = new Router(0, "TargetShadowB"),
            ["LevelsTargetHighlightBlue"] = new Router(0, "TargetHighlightB"),

            ["VignettingAmount"] = new Router(0, "LensVignettingAmount"),

            // VignettingMethod is composite: Center("LensVignettingCenter") and Shape("LensVignettingShape") combined
            ["VignettingMethod"] = new Router(3, "LensVignettingCenter|LensVignettingShape"),

            ["SharpeningAmount"] = new Router(0, "UnsharpMaskAmount"),
            ["SharpeningRadius"] = new Router(0, "UnsharpMaskRadius"),
            ["SharpeningThreshold"] = new Router(0, "UnsharpMaskThreshold"),
            ["SharpeningHaloSuppression"] = new Router(0, "UnsharpMaskHalo"),

            ["NoiseReductionLuminance"] = new Router(0, "NoiseReductionAmount"),

            ["NoiseReductionDetails"] = new Router(0, "NoiseDetailsAmount"),

            ["NoiseReductionColor"] = new Router(0, "ColorNoiseReductionAmount"),

            ["NoiseReductionSinglePixel"] = new Router(0, "CleanNoiseAmount"),

            ["FilmGrainTypeAdjustment"] = new Router(0, "FilmGrainType"),
            ["FilmGrainImpact"] = new Router(0, "FilmGrainAmount"),
            ["FilmGrainGranularity"] = new Router(0, "FilmGrainGranularity"),

            ["MoireAmount"] = new Router(0, "MoireAmount"),
            ["MoirePattern"] = new Router(0, "MoirePattern"),

            ["Rotate"] = new Router(0, "Rotation"),
            ["Distortion"] = new Router(0, "LensGeometricAberrationAmount"),
            ["SharpnessFalloff"] = new Router(0, "LensRadialBlurAmount"),
            ["LightFalloff"] = new Router(0, "LensLightFallOffAmount")
        };

        /// <summary>
        /// Number of attaches since the last poll that resolved the variant; RunAttachProcess uses
        /// it for the back-off sleep.
        /// </summary>
        private static int attachRetryCount = 0;

        /// <summary>
        /// Set by each poll from DetectActiveVariantChanged. It is true while the resolved primary
        /// variant address is 0 or the variant's file path is empty.
        /// </summary>
        private static bool noImageShown = false;

        // Log file path for logging
        private static readonly string s_LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelreNia Console");
        /// <summary>
        /// The log file sits under the roaming application-data folder; WriteLogToFile writes only
        /// if this file already exists.
        /// </summary>
        private static readonly string s_LogFile = Path.Combine(s_LogDirectory, "c1log");
        private static readonly object s_LogSyncRoot = new object();
        /// <summary>
        /// Opened once and kept for the process lifetime; s_LogWriterInitFailed stays true once
        /// set, so file logging does not retry after the file was missing.
        /// </summary>
        private static StreamWriter s_LogWriter;
        private static bool s_LogWriterInitFailed;
    }
}

/*
 * Attaches to another .NET process through ClrMD without suspending it, then reads that process's
 * managed heap to find a variant object, the objects and file paths reachable from it, a table of
 * adjustment property descriptors, and four color balance wheel values. Attach must run first,
 * because every scan gets its heap through EnsureAttached. One heap walk in
 * ScanPrimaryVariantPresenters sorts types by method table and stores presenter and tool-view
 * addresses. ResolveActiveVariant, TryResolveActiveVariantFromCachedPresenters and
 * ScanColorBalanceWheels then reuse those stored addresses instead of walking the heap again.
 * ResolveVariantChain follows fixed field names from a chosen variant, and
 * ScanModelCorePropertyRegistry merges and validates descriptors taken from matching string-keyed
 * dictionaries. Reset and Dispose drop every cache and the attachment together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Diagnostics.Runtime;


namespace CaptureOneMemoryReader
{
    /// <summary>
    /// Holds at most one attachment at a time. Every cache is an instance field tied to that
    /// attachment, and Reset clears all of them in one call. The nested info types are read-only
    /// snapshots, except VariantChainInfo.FilePath, which has a setter.
    /// </summary>
    public sealed class CaptureOneMemoryReader : IDisposable
    {
        /// <summary>
        /// Snapshot of one presenter object, built by BuildManagedObjectInfo. It holds the heap
        /// address, the type name, and the object that the presenter's IVariant-typed field pointed
        /// at when it was read. Nothing updates it afterwards; RefreshObject builds a new instance
        /// with a new ScannedAtUtc and replaces the cached one.
        /// </summary>
        public sealed class ManagedObjectInfo
        {
            public ManagedObjectInfo(ulong address, string typeName, ulong primaryVariantAddress, string primaryVariantTypeName, DateTime scannedAtUtc)
            {
                Address = address;
                TypeName = typeName;
                PrimaryVariantAddress = primaryVariantAddress;
                PrimaryVariantTypeName = primaryVariantTypeName;
                ScannedAtUtc = scannedAtUtc;
            }

            public ulong Address { get; }

            public string TypeName { get; }

            public ulong PrimaryVariantAddress { get; }

            public string PrimaryVariantTypeName { get; }

            public DateTime ScannedAtUtc { get; }

            /// <summary>
            /// Produces one invariant-culture line with uppercase hex and no leading zeros. A zero
            /// variant address prints &lt;null&gt;, and a missing variant type name prints
            /// &lt;unknown&gt;: for example, variant address 42 with no type gives
            /// m_primaryVariant=0x2A (&lt;unknown&gt;). The timestamp uses the round-trip O format,
            /// so it keeps its UTC marker.
            /// </summary>
            public string ToDisplayText()
            {
                var primaryVariantText = PrimaryVariantAddress == 0
                    ? "<null>"
                    : string.Format(CultureInfo.InvariantCulture, "0x{0:X} ({1})", PrimaryVariantAddress, PrimaryVariantTypeName ?? "<unknown>");

                return string.Format(CultureInfo.InvariantCulture,
                    "object=0x{0:X} type={1} m_primaryVariant={2} scannedAtUtc={3:O}",
                    Address,
                    TypeName,
                    primaryVariantText,
                    ScannedAtUtc);
            }
        }

        /// <summary>
        /// Result of counting which variant the presenters point at. It holds the winning variant
        /// address and its type name, the number of presenters that pointed at it, and those
        /// presenters' addresses sorted ascending.
        /// </summary>
        public sealed class ActiveVariantInfo
        {
            public ActiveVariantInfo(ulong primaryVariantAddress, string primaryVariantTypeName, int presenterCount, IReadOnlyList<ulong> presenterAddresses)
            {
                PrimaryVariantAddress = primaryVariantAddress;
                PrimaryVariantTypeName = primaryVariantTypeName;
                PresenterCount = presenterCount;
                PresenterAddresses = presenterAddresses;
            }

            public ulong PrimaryVariantAddress { get; }

            public string PrimaryVariantTypeName { get; }

            public int PresenterCount { get; }

            public IReadOnlyList<ulong> PresenterAddresses { get; }

            /// <summary>
            /// Returned when no presenter held a non-null variant. Its presenter list is an empty
            /// array, not null, so callers can enumerate it without a null check.
            /// </summary>
            public static readonly ActiveVariantInfo Empty =
                new ActiveVariantInfo(0, null, 0, Array.Empty<ulong>());
        }

        /// <summary>
        /// Flat result of ResolveVariantChain, with one address and type name per link from the
        /// variant object down to the native pointer, followed by the image links and the two path
        /// strings. The variant links are required and throw when missing. The image links may be 0
        /// with null type names when the image object is absent.
        /// </summary>
        public sealed class VariantChainInfo
        {
            public VariantChainInfo(
                ulong captureOneVariantAddress,
                string captureOneVariantTypeName,
                ulong wrappedVariantAddress,
                string wrappedVariantTypeName,
                ulong settingsAddress,
                string settingsTypeName,
                ulong modelCoreVariantAddress,
                string modelCoreVariantTypeName,
                ulong variantPtrNative,
                ulong captureOneImageAddress,
                string captureOneImageTypeName,
                ulong wrappedImageAddress,
                string wrappedImageTypeName,
                ulong imageHandleAddress,
                string imageHandleTypeName,
                string filePath,
                string proxyPath)
            {
                CaptureOneVariantAddress = captureOneVariantAddress;
                CaptureOneVariantTypeName = captureOneVariantTypeName;
                WrappedVariantAddress = wrappedVariantAddress;
                WrappedVariantTypeName = wrappedVariantTypeName;
                SettingsAddress = settingsAddress;
                SettingsTypeName = settingsTypeName;
                ModelCoreVariantAddress = modelCoreVariantAddress;
                ModelCoreVariantTypeName = modelCoreVariantTypeName;
                VariantPtrNative = variantPtrNative;
                CaptureOneImageAddress = captureOneImageAddress;
                CaptureOneImageTypeName = captureOneImageTypeName;
                WrappedImageAddress = wrappedImageAddress;
                WrappedImageTypeName = wrappedImageTypeName;
                ImageHandleAddress = imageHandleAddress;
                ImageHandleTypeName = imageHandleTypeName;
                FilePath = filePath;
                ProxyPath = proxyPath;
            }

            public ulong CaptureOneVariantAddress { get; }

            public string CaptureOneVariantTypeName { get; }

            public ulong WrappedVariantAddress { get; }

            public string WrappedVariantTypeName { get; }

            public ulong SettingsAddress { get; }

            public string SettingsTypeName { get; }

            public ulong ModelCoreVariantAddress { get; }

            public string ModelCoreVariantTypeName { get; }

            public ulong VariantPtrNative { get; }

            public ulong CaptureOneImageAddress { get; }

            public string CaptureOneImageTypeName { get; }

            public ulong WrappedImageAddress { get; }

            public string WrappedImageTypeName { get; }

            public ulong ImageHandleAddress { get; }

            public string ImageHandleTypeName { get; }

            /// <summary>
            /// The only writable member. Because it takes part in Equals and GetHashCode, assigning
            /// it changes both the equality and the hash code of the instance.
            /// </summary>
            public string FilePath { get; set; }

            public string ProxyPath { get; }

            /// <summary>
            /// Compares every address and both paths ordinally, and leaves all type names out. Two
            /// chains that reach the same objects and paths are therefore equal even if their
            /// type-name strings differ.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is VariantChainInfo other))
                {
                    return false;
                }

                return CaptureOneVariantAddress == other.CaptureOneVariantAddress
                    && WrappedVariantAddress == other.WrappedVariantAddress
                    && SettingsAddress == other.SettingsAddress
                    && ModelCoreVariantAddress == other.ModelCoreVariantAddress
                    && VariantPtrNative == other.VariantPtrNative
                    && CaptureOneImageAddress == other.CaptureOneImageAddress
                    && WrappedImageAddress == other.WrappedImageAddress
                    && ImageHandleAddress == other.ImageHandleAddress
                    && string.Equals(FilePath, other.FilePath, StringComparison.Ordinal)
                    && string.Equals(ProxyPath, other.ProxyPath, StringComparison.Ordinal);
            }

            /// <summary>
            /// Combines the same ten values as Equals using the 17/31 multiply-add pattern. The
            /// unchecked block lets the arithmetic wrap instead of throwing when overflow checking
            /// is on. A null path adds 0.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = 17;
                    hash = hash * 31 + CaptureOneVariantAddress.GetHashCode();
                    hash = hash * 31 + WrappedVariantAddress.GetHashCode();
                    hash = hash * 31 + SettingsAddress.GetHashCode();
                    hash = hash * 31 + ModelCoreVariantAddress.GetHashCode();
                    hash = hash * 31 + VariantPtrNative.GetHashCode();
                    hash = hash * 31 + CaptureOneImageAddress.GetHashCode();
                    hash = hash * 31 + WrappedImageAddress.GetHashCode();
                    hash = hash * 31 + ImageHandleAddress.GetHashCode();
                    hash = hash * 31 + (FilePath?.GetHashCode() ?? 0);
                    hash = hash * 31 + (ProxyPath?.GetHashCode() ?? 0);
                    return hash;
                }
            }

            /// <summary>
            /// Returned by ResolveVariantChain when the address is 0. Every address is 0 and every
            /// string is null.
            /// </summary>
            public static readonly VariantChainInfo Empty = new VariantChainInfo(
                captureOneVariantAddress: 0,
                captureOneVariantTypeName: null,
                wrappedVariantAddress: 0,
                wrappedVariantTypeName: null,
                settingsAddress: 0,
                settingsTypeName: null,
                modelCoreVariantAddress: 0,
                modelCoreVariantTypeName: null,
                variantPtrNative: 0,
                captureOneImageAddress: 0,
                captureOneImageTypeName: null,
                wrappedImageAddress: 0,
                wrappedImageTypeName: null,
                imageHandleAddress: 0,
                imageHandleTypeName: null,
                filePath: null,
                proxyPath: null);
        }

        /// <summary>
        /// Internal carrier that ResolveVariantImageInfo fills in and ResolveVariantChain copies
        /// field by field into a VariantChainInfo. Its Empty instance stands for an image field
        /// that was absent or unreadable.
        /// </summary>
        private sealed class VariantImageInfo
        {
            public VariantImageInfo(
                ulong captureOneImageAddress,
                string captureOneImageTypeName,
                ulong wrappedImageAddress,
                string wrappedImageTypeName,
                ulong imageHandleAddress,
                string imageHandleTypeName,
                string filePath,
                string proxyPath)
            {
                CaptureOneImageAddress = captureOneImageAddress;
                CaptureOneImageTypeName = captureOneImageTypeName;
                WrappedImageAddress = wrappedImageAddress;
                WrappedImageTypeName = wrappedImageTypeName;
                ImageHandleAddress = imageHandleAddress;
                ImageHandleTypeName = imageHandleTypeName;
                FilePath = filePath;
                ProxyPath = proxyPath;
            }

            public ulong CaptureOneImageAddress { get; }

            public string CaptureOneImageTypeName { get; }

            public ulong WrappedImageAddress { get; }

            public string WrappedImageTypeName { get; }

            public ulong ImageHandleAddress { get; }

            public string ImageHandleTypeName { get; }

            public string FilePath { get; }

            public string ProxyPath { get; }

            public static readonly VariantImageInfo Empty = new VariantImageInfo(
                captureOneImageAddress: 0,
                captureOneImageTypeName: null,
                wrappedImageAddress: 0,
                wrappedImageTypeName: null,
                imageHandleAddress: 0,
                imageHandleTypeName: null,
                filePath: null,
                proxyPath: null);
        }

        /// <summary>
        /// Storage class that TryResolveStorageType infers from a descriptor's type name and that
        /// is compared with RequiredPropertyDefinitions. Unknown is only produced alongside a false
        /// return, so TryParsePropertyDescriptor never stores it in a ModelCorePropertyInfo.
        /// </summary>
        public enum PropertyStorageType
        {
            Unknown,
            Float,
            Int,
            Rgb32F,
            Bool
        }

        /// <summary>
        /// One accepted registry entry: the dictionary key, the integer key id parsed from the last
        /// digit run in the descriptor's type name, the inferred storage class, and that type name.
        /// </summary>
        public sealed class ModelCorePropertyInfo
        {
            public ModelCorePropertyInfo(string propertyName, int keyId, PropertyStorageType storageType, string typeName)
            {
                PropertyName = propertyName;
                KeyId = keyId;
                StorageType = storageType;
                TypeName = typeName;
            }

            public string PropertyName { get; }

            public int KeyId { get; }

            public PropertyStorageType StorageType { get; }

            public string TypeName { get; }
        }

        /// <summary>
        /// Outcome of inspecting one candidate dictionary. Properties holds the required names that
        /// parsed. SeenRequiredProperties lists required names found as keys, in ordinal order.
        /// RejectedRequiredProperties gives each seen name that failed, with a reason.
        /// MissingRequiredProperties lists required names absent from Properties, so it includes
        /// both the rejected and the unseen names. AllEntries maps every string key to a readable
        /// value text.
        /// </summary>
        public sealed class PropertyRegistryCandidateInfo
        {
            public PropertyRegistryCandidateInfo(
                ulong address,
                string typeName,
                IReadOnlyDictionary<string, ModelCorePropertyInfo> properties,
                IReadOnlyList<string> seenRequiredProperties,
                IReadOnlyList<string> rejectedRequiredProperties,
                IReadOnlyList<string> missingRequiredProperties,
                IReadOnlyDictionary<string, string> allEntries)
            {
                Address = address;
                TypeName = typeName;
                Properties = properties;
                SeenRequiredProperties = seenRequiredProperties;
                RejectedRequiredProperties = rejectedRequiredProperties;
                MissingRequiredProperties = missingRequiredProperties;
                AllEntries = allEntries;
            }

            public ulong Address { get; }

            public string TypeName { get; }

            public IReadOnlyDictionary<string, ModelCorePropertyInfo> Properties { get; }

            public IReadOnlyList<string> SeenRequiredProperties { get; }

            public IReadOnlyList<string> RejectedRequiredProperties { get; }

            public IReadOnlyList<string> MissingRequiredProperties { get; }

            public IReadOnlyDictionary<string, string> AllEntries { get; }
        }

        /// <summary>
        /// Checks a merged registry. MissingProperties lists required names with no descriptor.
        /// DuplicateKeyGroups has one text line for each key id shared by two or more names.
        /// </summary>
        public sealed class PropertyRegistryValidationResult
        {
            public PropertyRegistryValidationResult(
                IReadOnlyList<string> missingProperties,
                IReadOnlyList<string> duplicateKeyGroups)
            {
                MissingProperties = missingProperties;
                DuplicateKeyGroups = duplicateKeyGroups;
            }

            public IReadOnlyList<string> MissingProperties { get; }

            public IReadOnlyList<string> DuplicateKeyGroups { get; }

            /// <summary>
            /// True only when no required name is missing and no key id is shared; the Empty
            /// instance is therefore complete.
            /// </summary>
            public bool IsComplete => MissingProperties.Count == 0 && DuplicateKeyGroups.Count == 0;

            public static readonly PropertyRegistryValidationResult Empty =
                new PropertyRegistryValidationResult(Array.Empty<string>(), Array.Empty<string>());
        }

        // COLORBALANCE
        public sealed class ColorBalanceWheelInfo
        {
            /// <summary>
            /// Values of one wheel. Role is one of the four role names, and the builder that fills
            /// this in chooses which object's address goes into WheelAddress. Hue and Saturation
            /// can be NaN when they were not read. Lightness is null for the Master role and, in
            /// the rounded builder, also when it is not finite. IsLive reports whether the values
            /// passed the finiteness checks.
            /// </summary>
            public ColorBalanceWheelInfo(
                string role,
                ulong wheelAddress,
                string wheelTypeName,
                ulong viewModelAddress,
                string viewModelTypeName,
                float hue,
                float saturation,
                float? lightness,
                bool isLive)
            {
                Role = role;
                WheelAddress = wheelAddress;
                WheelTypeName = wheelTypeName;
                ViewModelAddress = viewModelAddress;
                ViewModelTypeName = viewModelTypeName;
                Hue = hue;
                Saturation = saturation;
                Lightness = lightness;
                IsLive = isLive;
            }

            public string Role { get; }

            public ulong WheelAddress { get; }

            public string WheelTypeName { get; }

            public ulong ViewModelAddress { get; }

            public string ViewModelTypeName { get; }

            public float Hue { get; }

            public float Saturation { get; }

            public float? Lightness { get; }

            public bool IsLive { get; }
        }

        /// <summary>
        /// List of wheels from one tool view. ScanColorBalanceWheels fills it either with four
        /// wheels or with none.
        /// </summary>
        public sealed class ColorBalanceSnapshot
        {
            public ColorBalanceSnapshot(IReadOnlyList<ColorBalanceWheelInfo> wheels)
            {
                Wheels = wheels;
            }

            public IReadOnlyList<ColorBalanceWheelInfo> Wheels { get; }

            /// <summary>
            /// Linear ordinal search by role name that returns the first match, or null when no
            /// wheel has that role, including when the list is empty.
            /// </summary>
            public ColorBalanceWheelInfo Find(string role)
            {
                foreach (var wheel in Wheels)
                {
                    if (string.Equals(wheel.Role, role, StringComparison.Ordinal))
                    {
                        return wheel;
                    }
                }

                return null;
            }

            public static readonly ColorBalanceSnapshot Empty = new ColorBalanceSnapshot(Array.Empty<ColorBalanceWheelInfo>());
        }

        /// <summary>
        /// Static, so every reader instance shares the same sink. WriteLog calls it only for
        /// messages logged with a positive type.
        /// </summary>
        public static Action<string> Logger { get; set; }

        /// <summary>
        /// Fully qualified type names and instance field names used to find presenters and to walk
        /// from a variant to its settings, native pointer and image. All comparisons against them
        /// are ordinal and case-sensitive.
        /// </summary>
        private const string PrimaryVariantPresenterTypeName = "P1.C1.ViewModels.Presenters.PrimaryVariantPropertyChangedPresenter";
        private const string PrimaryVariantFieldName = "m_primaryVariant";
        private const string PrimaryVariantTypeName = "P1.C1.Core.IVariant";
        private const string WrappedVariantFieldName = "mWrappedVariant";
        private const string SettingsFieldName = "m_settings";
        private const string ModelCoreVariantFieldName = "m_modelCoreVariant";
        private const string VariantPtrNativeFieldName = "m_variantPtrNative";
        private const string ImageFieldName = "mImage";
        private const string WrappedImageFieldName = "mWrappedImage";
        private const string ImageHandleFieldName = "m_handle";
        private const string FilePathFieldName = "m_filePath";
        private const string ProxyPathFieldName = "m_proxyPath";

        /// <summary>
        /// A dictionary type name must contain this text, as well as System.String, before
        /// IsStringKeyDictionary accepts it as a registry candidate.
        /// </summary>
        private const string SmartLayerPropertyTypeName =  "P1.ModelCoreWrapper.McSmartLayerProperty";

        /// <summary>
        /// Type and field names on the path from the tool view through each wheel container, its
        /// HsvWheel and its view model, to the hue, saturation and lightness fields.
        /// </summary>
        private const string ColorBalanceToolViewTypeName = "P1.C1.Tools.ColorBalance.ColorBalanceToolView";
        private const string ColorBalanceMasterWheelFieldName = "MasterWheel";
        private const string ColorBalanceShadowWheelFieldName = "ShadowWheel";
        private const string ColorBalanceMidtonesWheelFieldName = "MidtonesWheel";
        private const string ColorBalanceHighlightWheelFieldName = "HighlightWheel";
        private const string ColorBalanceWheelViewModelFieldName = "m_viewModel";
        private const string ColorBalanceHsvWheelFieldName = "HsvWheel";
        private const string ColorBalanceHueAndSaturationFieldName = "m_hueAndSaturation";
        private const string ColorBalanceHueFieldName = "m_h";
        private const string ColorBalanceSaturationFieldName = "m_s";
        private const string ColorBalanceLightnessFieldName = "m_lightness";
        /// <summary>
        /// Role names stored in ColorBalanceWheelInfo.Role. Find matches them exactly, while
        /// TryResolveColorBalanceWheelRole compares lowercased copies against field names.
        /// </summary>
        private const string ColorBalanceMasterRoleName = "Master";
        private const string ColorBalanceShadowRoleName = "Shadow";
        private const string ColorBalanceMidtonesRoleName = "Midtones";
        private const string ColorBalanceHighlightRoleName = "Highlight";
        /// <summary>
        /// Maximum number of characters read for any string key, path or value, so a damaged or
        /// very long string cannot make a read unbounded.
        /// </summary>
        private const int MaxStringFieldLength = 512;

        /// <summary>
        /// Address of the top-ranked candidate dictionary after sorting. The merged registry can
        /// still contain entries taken from lower-ranked candidates. Zero means no candidate was
        /// found.
        /// </summary>
        private ulong selectedPropertyRegistryAddress;
        /// <summary>
        /// Owned by this instance: created in Attach and disposed in Reset. The runtime and the
        /// heap come from it and are cleared with it.
        /// </summary>
        private DataTarget target;
        private ClrRuntime runtime;
        private ClrHeap heap;
        /// <summary>
        /// Zero means detached. EnsureAttached rejects any value that is zero or below.
        /// </summary>
        private int attachedPid;

        public int AttachedPid => attachedPid;

        /// <summary>
        /// A positive type sends the message to Logger as well. The file write happens for every
        /// call, but only when the log file already exists, so the file is never created here. Any
        /// IO error is swallowed so that logging cannot interrupt a scan.
        /// </summary>
        private static void WriteLog(string message, int type = 0)
        {
            if (type > 0)
            {
                Logger?.Invoke(message);   
            }
            
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelreNia Console");
                var debugLog = Path.Combine(dir, "c1log");

                if (File.Exists(debugLog))
                {
                    File.AppendAllText(debugLog, message + Environment.NewLine);
                }
            }
            catch
            {
                // ignored
            }
        }
        /// <summary>
        /// These properties expose the internal collections themselves, not copies, so a later scan
        /// or Reset changes what an earlier caller is holding.
        /// </summary>
        public IReadOnlyDictionary<ulong, ManagedObjectInfo> CachedObjects => cachedObjects;

        public IReadOnlyDictionary<string, ModelCorePropertyInfo> CachedPropertyRegistry => cachedPropertyRegistry;

        public IReadOnlyList<PropertyRegistryCandidateInfo> PropertyRegistryCandidates => propertyRegistryCandidates;

        public PropertyRegistryValidationResult PropertyRegistryValidation => propertyRegistryValidation;

        public ulong SelectedPropertyRegistryAddress => selectedPropertyRegistryAddress;

        /// <summary>
        /// Throws for a non-positive pid. Calling again with the pid already attached, while
        /// target, runtime and heap are all set, does nothing.
        /// </summary>
        public void Attach(int pid)
        {
            if (pid <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pid), "PID must be greater than zero.");
            }

            if (attachedPid == pid && target != null && runtime != null && heap != null)
            {
                return;
            }

            // Disposes any previous target and clears every method-table cache, because
            // method-table addresses from one process are meaningless in another.
            Reset();

            // The DAC callback writes each path it is offered to the console.
            // ForceCompleteRuntimeEnumeration is passed to ClrMD as it stands.
            var options = new DataTargetOptions
            {
                DacSignatureVerificationOverride = static path =>
                {
                    Console.WriteLine($"DAC loading: {path}");
                    return false;
                },
                ForceCompleteRuntimeEnumeration = true
            };

            // The target keeps running while it is read, so objects can move or die during a walk.
            // Every reader here therefore checks IsValid and skips or fails softly.
            target = DataTarget.AttachToProcess(pid, suspend: false, options);

            foreach (var info in target.ClrVersions)
            {
                Console.WriteLine($"CLR Version : {info.Version}");
            }

            // With no CLR found, the target is disposed through Reset before throwing, so a failed
            // attach leaves the instance detached.
            if (!target.ClrVersions.Any())
            {
                Reset();
                throw new InvalidOperationException("No CLR runtime was found in target process.");
            }

            // Only the first runtime reported is used, even if the process hosts more than one.
            runtime = target.ClrVersions[0].CreateRuntime();

            // Use the real CLR-managed heap here (not SubHeaps-backed heaps).
            heap = runtime.Heap;
            attachedPid = pid;
        }

        /// <summary>
        /// Full heap walk that rebuilds the presenter and tool-view caches. It returns the shared
        /// cachedResult list, which a later scan or GetCachedPresenterInfos will clear and refill
        /// in place.
        /// </summary>
        public IReadOnlyList<ManagedObjectInfo> ScanPrimaryVariantPresenters()
        {
            var currentHeap = EnsureAttached();
            cachedObjects.Clear();
            cachedPresenterAddresses.Clear();
            cachedResult.Clear();
            cachedColorBalanceAddresses.Clear();
            
            // GC.Collect acts on this reader's own process, not on the attached one.
            GC.Collect();

            ScanManagedObjects(currentHeap);
            
            // Order follows cachedObjects enumeration. ResolveActiveVariant does not depend on
            // this order, because it sorts the winning presenter addresses itself.
            foreach (var item in cachedObjects.Values)
            {
                cachedResult.Add(item);
            }

            return cachedResult;
        }
        
        /// <summary>
        /// Throws when the address is no longer a valid object. Otherwise it stores a fresh
        /// snapshot under that address, adding an entry even if the address was not cached before.
        /// </summary>
        public ManagedObjectInfo RefreshObject(ulong address)
        {
            var currentHeap = EnsureAttached();
            var obj = currentHeap.GetObject(address);
            if (!obj.IsValid || obj.Type == null)
            {
                throw new InvalidOperationException($"Managed object 0x{address:X} is not valid.");
            }

            var refreshed = BuildManagedObjectInfo(obj);
            cachedObjects[address] = refreshed;
            return refreshed;
        }

        /// <summary>
        /// Counts how many presenters point at each non-zero variant address. The highest count
        /// wins, and ties go to the lower address. For example, counts {0x3000:3, 0x1000:3,
        /// 0x5000:1} pick 0x1000 with count 3. Reads only snapshots, never the heap.
        /// </summary>
        public ActiveVariantInfo ResolveActiveVariant(IReadOnlyList<ManagedObjectInfo> presenters = null)
        {
            // With no argument it falls back to the snapshots from the last
            // ScanPrimaryVariantPresenters.
            var presenterList = presenters ?? cachedResult;
            var variantCounts = new Dictionary<ulong, int>();
            var variantTypeNames = new Dictionary<ulong, string>();

            foreach (var presenter in presenterList)
            {
                var variantAddress = presenter.PrimaryVariantAddress;
                if (variantAddress == 0)
                {
                    continue;
                }

                // The type name is recorded only at the first sighting of an address, so later
                // snapshots of the same variant do not overwrite it.
                if (variantCounts.TryGetValue(variantAddress, out var count))
                {
                    variantCounts[variantAddress] = count + 1;
                }
                else
                {
                    variantCounts[variantAddress] = 1;
                    variantTypeNames[variantAddress] = presenter.PrimaryVariantTypeName;
                }
            }

            ulong bestVariantAddress = 0;
            int bestCount = 0;
            foreach (var kvp in variantCounts)
            {
                // bestCount starts at 0 and every stored count is at least 1, so the first entry
                // always replaces the initial zero address before any tie-break applies.
                if (kvp.Value > bestCount || (kvp.Value == bestCount && kvp.Key < bestVariantAddress))
                {
                    bestVariantAddress = kvp.Key;
                    bestCount = kvp.Value;
                }
            }

            // Zero here means every presenter held a null variant, or the list was empty.
            if (bestVariantAddress == 0)
            {
                return ActiveVariantInfo.Empty;
            }

            var typeName = variantTypeNames[bestVariantAddress];
            // A second pass collects the addresses of the presenters that voted for the winner, so
            // the list length equals bestCount.
            var presenterIds = new List<ulong>();
            foreach (var presenter in presenterList)
            {
                if (presenter.PrimaryVariantAddress == bestVariantAddress)
                {
                    presenterIds.Add(presenter.Address);
                }
            }

            presenterIds.Sort();
            return new ActiveVariantInfo(bestVariantAddress, typeName, bestCount, presenterIds);
        }

        /// <summary>
        /// Walks the variant through mWrappedVariant, m_settings and m_modelCoreVariant to
        /// m_variantPtrNative. Each link must exist and be non-null, or an
        /// InvalidOperationException names the missing field. Address 0 returns Empty before the
        /// attachment is checked.
        /// </summary>
        public VariantChainInfo ResolveVariantChain(ulong primaryVariantAddress)
        {
            if (primaryVariantAddress == 0)
            {
                return VariantChainInfo.Empty;
            }

            var currentHeap = EnsureAttached();
            var captureOneVariant = currentHeap.GetObject(primaryVariantAddress);
            if (!captureOneVariant.IsValid || captureOneVariant.Type == null)
            {
                throw new InvalidOperationException($"Active primary variant 0x{primaryVariantAddress:X} is not valid.");
            }

            var wrappedVariant = ReadRequiredObjectField(captureOneVariant, WrappedVariantFieldName);
            var settings = ReadRequiredObjectField(wrappedVariant, SettingsFieldName);
            var modelCoreVariant = ReadRequiredObjectField(settings, ModelCoreVariantFieldName);
            var variantPtrNative = ReadPointerField(modelCoreVariant, VariantPtrNativeFieldName);
            // The image part is optional: a missing mImage gives zero addresses and null paths
            // instead of throwing.
            var imageInfo = ResolveVariantImageInfo(captureOneVariant);

            return new VariantChainInfo(
                captureOneVariant.Address,
                captureOneVariant.Type?.Name,
                wrappedVariant.Address,
                wrappedVariant.Type?.Name,
                settings.Address,
                settings.Type?.Name,
                modelCoreVariant.Address,
                modelCoreVariant.Type?.Name,
                variantPtrNative,
                imageInfo.CaptureOneImageAddress,
                imageInfo.CaptureOneImageTypeName,
                imageInfo.WrappedImageAddress,
                imageInfo.WrappedImageTypeName,
                imageInfo.ImageHandleAddress,
                imageInfo.ImageHandleTypeName,
                imageInfo.FilePath,
                imageInfo.ProxyPath);
        }

        /// <summary>
        /// Scans the whole heap once per attachment. A non-empty cached registry is returned
        /// unchanged until Reset clears it, while an empty result leaves the cache empty so the
        /// next call scans again. EnsureAttached still runs first, so a detached reader throws even
        /// when a cache exists.
        /// </summary>
        public IReadOnlyDictionary<string, ModelCorePropertyInfo> ScanModelCorePropertyRegistry()
        {
            EnsureAttached();

            if (cachedPropertyRegistry.Count > 0)
            {
                return cachedPropertyRegistry;
            }

            propertyRegistryCandidates.Clear();
            selectedPropertyRegistryAddress = 0;

            foreach (var obj in EnsureAttached().EnumerateObjects())
            {
                // Logs every dictionary type that passes the name filter, including those later
                // dropped for having no required names.
                if (obj.IsValid && obj.Type != null && obj.Type.Name != null && IsStringKeyDictionary(obj.Type.Name))
                {
                    WriteLog($"[objtype:{obj.Type.Name}]");
                }
                
                if (!obj.IsValid || obj.Type == null || !IsStringKeyDictionary(obj.Type.Name))
                {
                    continue;
                }

                PropertyRegistryCandidateInfo candidate;
                try
                {
                    // A failure on one dictionary, such as one without an entries field, is logged
                    // and skipped so that the other candidates are still examined.
                    candidate = ExtractPropertyRegistryCandidate(obj);
                }
                catch (Exception ex)
                {
                    WriteLog(string.Format(
                        CultureInfo.InvariantCulture,
                        "[extract-candidate-failed type={0} addr=0x{1:X} ex={2}]",
                        obj.Type?.Name ?? "<unknown>",
                        obj.Address,
                        ex.Message));
                    continue;
                }

                // Keeps only dictionaries that contained at least one required name as a key,
                // whether or not its descriptor parsed.
                if (candidate.SeenRequiredProperties.Count == 0)
                {
                    continue;
                }

                propertyRegistryCandidates.Add(candidate);
            }

            // Orders candidates by parsed property count, highest first, and then by address
            // ascending, so the ranking is the same for the same heap. Example: counts 40, 12 and
            // 40 at 0x900, 0x100 and 0x500 sort as 0x500, 0x900, 0x100.
            propertyRegistryCandidates.Sort(static (left, right) =>
            {
                var byCount = right.Properties.Count.CompareTo(left.Properties.Count);
                if (byCount != 0)
                {
                    return byCount;
                }

                return left.Address.CompareTo(right.Address);
            });

            cachedPropertyRegistry.Clear();
            selectedPropertyRegistryAddress = propertyRegistryCandidates.Count > 0
                ? propertyRegistryCandidates[0].Address
                : 0;

            // Merge properties from ALL candidates, not just the best one.
            // The global registry may be split across multiple dictionaries.
            foreach (var candidate in propertyRegistryCandidates)
            {
                // The first candidate in ranked order to supply a name wins. Lower-ranked
                // dictionaries only add names that are still absent.
                foreach (var kvp in candidate.Properties)
                {
                    if (!cachedPropertyRegistry.ContainsKey(kvp.Key))
                    {
                        cachedPropertyRegistry[kvp.Key] = kvp.Value;
                    }
                }
            }

            // Validation always runs on the merged set, so a name supplied by any candidate counts
            // as present.
            propertyRegistryValidation = ValidatePropertyRegistry(cachedPropertyRegistry);
            return cachedPropertyRegistry;
        }

        /// <summary>
        /// Classifies each valid object's type once per method table: 1 for a presenter, 2 for a
        /// color balance tool view, 0 for anything else. It records presenter snapshots and
        /// tool-view addresses. The classification persists until Reset, so later walks and
        /// TryResolveActiveVariantFromCachedPresenters skip the string comparisons for types
        /// already seen.
        /// </summary>
        private void ScanManagedObjects(ClrHeap currentHeap)
        {
            foreach (var obj in currentHeap.EnumerateObjects())
            {
                if (!obj.IsValid || obj.Type == null)
                    continue;

                var methodTable = obj.Type.MethodTable;
                if (!presenterTypeCache.TryGetValue(methodTable, out var cacheStatus))
                {
                    var typeName = obj.Type.Name;
                    if (string.IsNullOrEmpty(typeName))
                    {
                        // A type with no name is cached as 0, so it is never compared again.
                        presenterTypeCache[methodTable] = 0;
                        continue;
                    }

                    var isPrimaryVariantPresenter = IsPrimaryVariantPresenter(typeName);
                    cacheStatus = 0;
                    
                    if (isPrimaryVariantPresenter)
                    {
                        cacheStatus = 1;
                    }
                    else
                    {
                        cacheStatus = IsColorBalanceToolView(typeName) ? 2 : 0;
                    }
                    
                    presenterTypeCache[methodTable] = cacheStatus;
                }

                // Each presenter gets a snapshot keyed by address, and its address goes to
                // cachedPresenterAddresses for later re-reading.
                if (cacheStatus == 1)
                {
                    var address = obj.Address;
                    cachedPresenterAddresses.Add(address);
                    var info = BuildManagedObjectInfo(obj);
                    cachedObjects[address] = info;
                }
                else if (cacheStatus == 2)
                {
                    // The tool-view address is logged in decimal, because the format string has no
                    // hex specifier.
                    CaptureOneBridgeService.WriteLog(string.Format(
                        CultureInfo.InvariantCulture,
                        "[cachedColorBalanceAddress:{0}]",
                        obj.Address));
                    cachedColorBalanceAddresses.Add(obj.Address);
                }
            }

            WriteLog(string.Format(
                CultureInfo.InvariantCulture,
                "[cachedColorBalanceAddresses:{0}]",
                cachedColorBalanceAddresses.Count));
        }

        /// <summary>
        /// Tries each cached tool view in turn and stops at the first one that yields four non-null
        /// wheel infos. A tool view with fewer is discarded. The result is therefore four wheels or
        /// none, and with no cached addresses the heap is not touched at all.
        /// </summary>
        public ColorBalanceSnapshot ScanColorBalanceWheels()
        {
            var liveWheels = new List<ColorBalanceWheelInfo>();

            if (cachedColorBalanceAddresses.Count() > 0)
            {
                var currentHeap = EnsureAttached();

                foreach (var item in cachedColorBalanceAddresses)
                {
                    foreach (var entry in EnumerateColorBalanceWheels(currentHeap.GetObject(item)))
                    {
                        var wheelRole = entry.Role;
                        var wheelContainer = entry.WheelContainer;
                        // A wheel field that is absent or null produces a default ClrObject, which
                        // fails this check and is skipped.
                        if (!wheelContainer.IsValid || wheelContainer.IsNull)
                        {
                            continue;
                        }

                        var live = TryBuildColorBalanceWheelInfo(wheelRole, wheelContainer);
                        if (live != null)
                        {
                            liveWheels.Add(live);
                        }
                    }

                    // TryBuildColorBalanceWheelInfo returns a non-null info even when IsLive is
                    // false, so this count checks that the objects were reachable, not that the
                    // values are finite.
                    if (liveWheels.Count() == 4)
                    {
                        break;
                    }
                    else
                    {
                        liveWheels.Clear();
                    }
                }
            }

            return new ColorBalanceSnapshot(liveWheels);
        }

        /// <summary>
        /// Exact ordinal match only. A type in another namespace or a subclass name does not match.
        /// </summary>
        private static bool IsColorBalanceToolView(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            return string.Equals(typeName, ColorBalanceToolViewTypeName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Yields the four wheels in a fixed role order. Each field is read only when the caller
        /// reaches that item. A missing field yields a default ClrObject rather than throwing.
        /// </summary>
        private static IEnumerable<(string Role, ClrObject WheelContainer)> EnumerateColorBalanceWheels(ClrObject toolView)
        {            
            yield return (ColorBalanceMasterRoleName, TryReadObjectField(toolView, ColorBalanceMasterWheelFieldName));
            yield return (ColorBalanceShadowRoleName, TryReadObjectField(toolView, ColorBalanceShadowWheelFieldName));
            yield return (ColorBalanceMidtonesRoleName, TryReadObjectField(toolView, ColorBalanceMidtonesWheelFieldName));
            yield return (ColorBalanceHighlightRoleName, TryReadObjectField(toolView, ColorBalanceHighlightWheelFieldName));
        }
        
        /// <summary>
        /// Re-reads each wheel from the address stored in the snapshot, passing that object in as
        /// the container and keeping the cached role. Wheels that are no longer valid or that build
        /// to null are dropped. A null or empty input, or no surviving wheel, returns Empty.
        /// </summary>
        private ColorBalanceSnapshot RefreshColorBalanceWheelInfo(ColorBalanceSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Wheels.Count == 0)
            {
                return ColorBalanceSnapshot.Empty;
            }

            var currentHeap = EnsureAttached();
            var liveWheels = new List<ColorBalanceWheelInfo>();
            foreach (var cached in snapshot.Wheels)
            {
                var wheelContainer = currentHeap.GetObject(cached.WheelAddress);
                if (!wheelContainer.IsValid || wheelContainer.IsNull)
                {
                    continue;
                }

                var live = TryBuildColorBalanceWheelInfo(cached.Role, wheelContainer);
                if (live != null)
                {
                    liveWheels.Add(live);
                }
            }

            if (liveWheels.Count == 0)
            {
                return ColorBalanceSnapshot.Empty;
            }

            return new ColorBalanceSnapshot(liveWheels);
        }

        /// <summary>
        /// Follows container, then HsvWheel, then m_viewModel, and returns null with a log line
        /// when either link is missing. Hue and saturation come from the view model's
        /// m_hueAndSaturation object, and lightness comes from a double field on the view model
        /// itself. WheelAddress is set to the HsvWheel object, not to the container.
        /// </summary>
        private static ColorBalanceWheelInfo TryBuildColorBalanceWheelInfo(string wheelRole, ClrObject wheelContainer)
        {
            var hsvWheel = TryReadObjectField(wheelContainer, ColorBalanceHsvWheelFieldName);
            if (!hsvWheel.IsValid || hsvWheel.IsNull || hsvWheel.Type == null)
            {
                WriteLog(string.Format(
                    CultureInfo.InvariantCulture,
                    "[color-balance-wheel role={0} containerAddr=0x{1:X} hsvWheel missing]",
                    wheelRole,
                    wheelContainer.Address));
                return null;
            }

            var viewModel = TryReadObjectField(hsvWheel, ColorBalanceWheelViewModelFieldName);
            if (!viewModel.IsValid || viewModel.IsNull || viewModel.Type == null)
            {
                WriteLog(string.Format(
                    CultureInfo.InvariantCulture,
                    "[color-balance-wheel role={0} hsvWheelAddr=0x{1:X} viewModel missing]",
                    wheelRole,
                    hsvWheel.Address));
                return null;
            }

            var (hue, saturation, hueSaturationResolved) = TryReadHueAndSaturation(viewModel);
            // The double is rounded to two decimals, away from zero, before it is narrowed to
            // float: 0.125 becomes 0.13 and -0.125 becomes -0.13. NaN passes through rounding
            // unchanged, so a failed read stays NaN.
            var lightness = (float)Math.Round(TryReadDoubleField(viewModel, ColorBalanceLightnessFieldName), 2, MidpointRounding.AwayFromZero);

            var lightnessFinite = IsFiniteFloat(lightness);
            var isMaster = string.Equals(wheelRole, ColorBalanceMasterRoleName, StringComparison.Ordinal);
            // The Master role needs only finite hue and saturation. Every other role also needs a
            // finite lightness.
            var isLive = hueSaturationResolved && (isMaster || lightnessFinite);

            // Lightness is reported only for non-master wheels, and only when it is finite. A NaN
            // or out-of-range value becomes null.
            float? lightnessValue = (!isMaster && lightnessFinite)
                ? lightness
                : (float?)null;

            return new ColorBalanceWheelInfo(
                wheelRole,
                hsvWheel.Address,
                hsvWheel.Type?.Name,
                viewModel.Address,
                viewModel.Type?.Name,
                hue,
                saturation,
                lightnessValue,
                isLive);
        }

        /// <summary>
        /// Reads m_h and m_s from the view model's m_hueAndSaturation object. Resolved is false
        /// when that object is missing or either value is not finite. The values themselves are
        /// returned even when they are NaN.
        /// </summary>
        private static (float Hue, float Saturation, bool Resolved) TryReadHueAndSaturation(ClrObject viewModel)
        {
            var hueAndSat = TryReadObjectField(viewModel, ColorBalanceHueAndSaturationFieldName);
            if (!hueAndSat.IsValid || hueAndSat.IsNull || hueAndSat.Type == null)
            {
                return (0f, 0f, false);
            }

            // Same two-decimal, away-from-zero rounding as lightness, so 12.5 stays 12.5 and 0.125
            // becomes 0.13.
            var hue = (float)Math.Round(TryReadFloatField(hueAndSat, ColorBalanceHueFieldName), 2, MidpointRounding.AwayFromZero);
            var saturation = (float)Math.Round(TryReadFloatField(hueAndSat, ColorBalanceSaturationFieldName), 2, MidpointRounding.AwayFromZero);
            var resolved = IsFiniteFloat(hue) && IsFiniteFloat(saturation);
            return (hue, saturation, resolved);
        }

        /// <summary>
        /// Never throws. An invalid parent, an unknown field name or a failed read all give NaN,
        /// which IsFiniteFloat later rejects.
        /// </summary>
        private static float TryReadFloatField(ClrObject parent, string fieldName)
        {
            if (!parent.IsValid || parent.IsNull || parent.Type == null)
            {
                return float.NaN;
            }

            var field = FindInstanceField(parent.Type, fieldName);
            if (field == null)
            {
                return float.NaN;
            }

            try
            {
                return parent.ReadField<float>(field);
            }
            catch
            {
                return float.NaN;
            }
        }

        /// <summary>
        /// Double counterpart of the float reader, with the same NaN results for every failure.
        /// </summary>
        private static double TryReadDoubleField(ClrObject parent, string fieldName)
        {
            if (!parent.IsValid || parent.IsNull || parent.Type == null)
            {
                return double.NaN;
            }

            var field = FindInstanceField(parent.Type, fieldName);
            if (field == null)
            {
                return double.NaN;
            }

            try
            {
                return parent.ReadField<double>(field);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Rejects NaN, infinities and any magnitude of 1e6 or more, so 999999 passes while 1e6 and
        /// -1e6 fail.
        /// </summary>
        private static bool IsFiniteFloat(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 1e6f;
        }

        /// <summary>
        /// Re-reads the cached presenter addresses instead of walking the heap. It returns false,
        /// with active left as Empty, if any cached presenter is gone, is classified as 0 or lacks
        /// an IVariant field, or if no tool view yields four wheels. The winner is chosen as in
        /// ResolveActiveVariant: highest count, then lowest address.
        /// </summary>
        public bool TryResolveActiveVariantFromCachedPresenters(out ActiveVariantInfo active)
        {
            active = ActiveVariantInfo.Empty;
            // No cached presenters means ScanPrimaryVariantPresenters has not found any since the
            // last reset.
            if (cachedPresenterAddresses.Count == 0)
            {
                return false;
            }

            var currentHeap = EnsureAttached();

            var variantCounts = new Dictionary<ulong, int>();
            var variantTypeNames = new Dictionary<ulong, string>();
            var presenterIdsByVariant = new Dictionary<ulong, List<ulong>>();

            foreach (var presenterAddress in cachedPresenterAddresses)
            {
                var presenter = currentHeap.GetObject(presenterAddress);
                if (!presenter.IsValid || presenter.IsNull || presenter.Type == null)
                {
                    // A single presenter that is no longer valid rejects the whole attempt, rather
                    // than counting only the survivors.
                    return false;
                }

                var presenterType = presenter.Type;
                var methodTable = presenterType.MethodTable;
                // Shares presenterTypeCache with the heap walk, so a method table first seen here
                // is classified the same way and the result is stored for the walk.
                if (!presenterTypeCache.TryGetValue(methodTable, out var presenterKind))
                {
                    var isPrimaryVariantPresenter = IsPrimaryVariantPresenter(presenterType.Name);

                    presenterKind = 0;

                    if (isPrimaryVariantPresenter)
                    {
                        presenterKind = 1;
                    }
                    else
                    {
                        presenterKind = IsColorBalanceToolView(presenterType.Name) ? 2 : 0;
                    }

                    presenterTypeCache[methodTable] = presenterKind;
                }

                // Only kind 0 is refused here, so an address whose type is classified as a tool
                // view (kind 2) continues to the field lookup.
                if (presenterKind == 0)
                {
                    return false;
                }

                var primaryVariantField = GetPrimaryVariantField(presenterType);
                if (primaryVariantField == null)
                {
                    return false;
                }

                var primaryVariant = presenter.ReadObjectField(primaryVariantField);
                // A presenter with a null variant is not a failure. It simply casts no vote.
                if (!primaryVariant.IsNull && primaryVariant.IsValid)
                {
                    var variantAddress = primaryVariant.Address;
                    if (variantCounts.TryGetValue(variantAddress, out var value))
                    {
                        variantCounts[variantAddress] = value + 1;
                    }
                    else
                    {
                        variantCounts[variantAddress] = 1;
                        variantTypeNames[variantAddress] = primaryVariant.Type?.Name;
                        presenterIdsByVariant[variantAddress] = new List<ulong>();
                    }

                    presenterIdsByVariant[variantAddress].Add(presenter.Address);
                }
            }

            // Runs a full color balance read as a second condition. The variant count is not used
            // unless that read produced four wheels.
            var liveColorBalance = ScanColorBalanceWheels();
            if (liveColorBalance.Wheels.Count() == 0)
            {
                return false;
            }

            ulong bestVariantAddress = 0;
            int bestCount = 0;
            string bestTypeName = null;
            foreach (var kvp in variantCounts)
            {
                var variantAddress = kvp.Key;
                var count = kvp.Value;
                if (count > bestCount || (count == bestCount && variantAddress < bestVariantAddress))
                {
                    bestVariantAddress = variantAddress;
                    bestCount = count;
                    bestTypeName = variantTypeNames[variantAddress];
                }
            }

            // Reached when every presenter held a null variant. The method still returns true,
            // with address 0, count 0 and an empty presenter list.
            if (bestVariantAddress == 0)
            {
                active = new ActiveVariantInfo(bestVariantAddress, bestTypeName, bestCount, new List<ulong>());
                return true;
            }

            // This list already belongs to the winning variant, so no second pass over the
            // presenters is needed; it is sorted in place before being returned.
            var ids = presenterIdsByVariant[bestVariantAddress];
            ids.Sort();
            active = new ActiveVariantInfo(bestVariantAddress, bestTypeName, bestCount, ids);
            return true;
        }

        /// <summary>
        /// Maps a field name to a role by lowercase substring, checked in the order master, shadow,
        /// midtone, highlight. For example, "m_shadowWheel" gives Shadow and "MidtonesWheel" gives
        /// Midtones through the shorter stem "midtone". A name that contains two stems takes the
        /// earlier one in this order, and a blank name or no match gives null.
        /// </summary>
        private static string TryResolveColorBalanceWheelRole(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            var lowerName = fieldName.ToLowerInvariant();
            if (lowerName.AsSpan().Contains(ColorBalanceMasterRoleName.ToLowerInvariant().AsSpan(), StringComparison.Ordinal))
            {
                return ColorBalanceMasterRoleName;
            }

            if (lowerName.AsSpan().Contains(ColorBalanceShadowRoleName.ToLowerInvariant().AsSpan(), StringComparison.Ordinal))
            {
                return ColorBalanceShadowRoleName;
            }

            if (lowerName.AsSpan().Contains("midtone".AsSpan(), StringComparison.Ordinal))
            {
                return ColorBalanceMidtonesRoleName;
            }

            if (lowerName.AsSpan().Contains(ColorBalanceHighlightRoleName.ToLowerInvariant().AsSpan(), StringComparison.Ordinal))
            {
                return ColorBalanceHighlightRoleName;
            }

            return null;
        }

        /// <summary>
        /// Same walk as TryBuildColorBalanceWheelInfo, but it always returns an object: a missing
        /// HsvWheel or view model gives NaN values and IsLive false. Lightness is read as a float,
        /// not a double, and is not rounded. Non-master wheels report it even when it is NaN.
        /// </summary>
        private static ColorBalanceWheelInfo BuildColorBalanceWheelInfo(string wheelRole, ClrObject wheelContainer)
        {
            var hsvWheel = TryReadObjectField(wheelContainer, ColorBalanceHsvWheelFieldName);
            if (!hsvWheel.IsValid || hsvWheel.IsNull || hsvWheel.Type == null)
            {
                return new ColorBalanceWheelInfo(wheelRole, wheelContainer.Address, wheelContainer.Type?.Name, 0, null, float.NaN, float.NaN, null, false);
            }

            var wheelViewModel = TryReadObjectField(hsvWheel, ColorBalanceWheelViewModelFieldName);
            if (!wheelViewModel.IsValid || wheelViewModel.IsNull || wheelViewModel.Type == null)
            {
                return new ColorBalanceWheelInfo(wheelRole, hsvWheel.Address, hsvWheel.Type?.Name, 0, null, float.NaN, float.NaN, null, false);
            }

            var (hue, saturation, isHueSaturationLive) = TryReadHueAndSaturation(wheelViewModel);
            var lightness = TryReadFloatField(wheelViewModel, ColorBalanceLightnessFieldName);
            var isLightnessLive = IsFiniteFloat(lightness);
            var isMaster = string.Equals(wheelRole, ColorBalanceMasterRoleName, StringComparison.Ordinal);
            var isLive = isHueSaturationLive && (isMaster || isLightnessLive);
            var lightnessValue = !isMaster
                ? lightness
                : (float?)null;

            return new ColorBalanceWheelInfo(
                wheelRole,
                hsvWheel.Address,
                hsvWheel.Type?.Name,
                wheelViewModel.Address,
                wheelViewModel.Type?.Name,
                hue,
                saturation,
                lightnessValue,
                isLive);
        }

        /// <summary>
        /// Reads a float field from a value type by name and logs the exception message before
        /// returning NaN on any failure.
        /// </summary>
        private static float TryReadFloatField(ClrValueType value, string fieldName)
        {
            try
            {
                return value.ReadField<float>(fieldName);
            }
            catch (Exception ex)
            {
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "[color-balance: read value float {0} failed ex={1}]",
                    fieldName,
                    ex.Message));
                return float.NaN;
            }
        }

        /// <summary>
        /// Dumps all instance fields of the given managed object. For each field,
        /// reports name, type name, and a preview of primitive/string values.
        /// Used to discover which fields on a class hold the live parameter values.
        /// </summary>
        public IReadOnlyList<string> DescribeInstanceFields(ulong address)
        {
            // An invalid address gives a single-line result instead of throwing, so a caller can
            // print whatever comes back.
            var currentHeap = EnsureAttached();
            var obj = currentHeap.GetObject(address);
            if (!obj.IsValid || obj.IsNull || obj.Type == null)
            {
                return new[] { string.Format(CultureInfo.InvariantCulture, "object 0x{0:X} is not valid.", address) };
            }

            var lines = new List<string>();
            // The header counts every entry in Fields, while the loop below prints only instance
            // fields, so the two numbers can differ.
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "type={0} fieldCount={1}",
                obj.Type.Name ?? "<unknown>",
                obj.Type.Fields.Count()));

            foreach (var fieldObj in obj.Type.Fields)
            {
                if (!(fieldObj is ClrInstanceField field))
                {
                    continue;
                }

                var fieldName = field.Name ?? "<unnamed>";
                var fieldTypeName = field.Type?.Name ?? "<unknown>";

                string value;
                try
                {
                    // A reference field prints its target's address and type, or null. It is never
                    // followed further.
                    if (field.IsObjectReference)
                    {
                        var refObj = obj.ReadObjectField(field);
                        value = refObj.IsValid && !refObj.IsNull
                            ? string.Format(CultureInfo.InvariantCulture,
                                "0x{0:X} ({1})",
                                refObj.Address,
                                refObj.Type?.Name ?? "?")
                            : "null";
                    }
                    else
                    {
                        // Scalar types are decoded. Any other value-type field falls back to a raw
                        // hex preview of its bytes.
                        value = ReadScalarField(obj, fieldName, fieldTypeName)
                            ?? ReadFieldPreview(obj, field);
                    }
                }
                catch (Exception ex)
                {
                    // A failed read becomes part of the output line, so one bad field does not
                    // stop the listing.
                    value = "<read-failed:" + ex.Message + ">";
                }

                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} : {1} = {2}", fieldName, fieldTypeName, value));
            }

            return lines;
        }

        private static string ReadFieldPreview(ClrObject obj, ClrInstanceField field)
        {
            // Best effort: read raw bytes as hex when we can't decode the value.
            try
            {
                var size = field.Size;
                // A 4-byte field holding 255 prints 0x000000FF. Sizes other than 1, 4 and 8, such
                // as 2-byte or 16-byte structs, print only their size.
                if (size == 1)
                {
                    byte v = obj.ReadField<byte>(field);
                    return "0x" + v.ToString("X2", CultureInfo.InvariantCulture);
                }
                if (size == 4)
                {
                    uint v = obj.ReadField<uint>(field);
                    return "0x" + v.ToString("X8", CultureInfo.InvariantCulture);
                }
                if (size == 8)
                {
                    ulong v = obj.ReadField<ulong>(field);
                    return "0x" + v.ToString("X16", CultureInfo.InvariantCulture);
                }
                return "<size=" + size.ToString(CultureInfo.InvariantCulture) + ">";
            }
            catch
            {
                return "<n/a>";
            }
        }

        /// <summary>
        /// Walk the entries array of a Dictionary&lt;int, X&gt; (or any Dictionary whose
        /// key type is System.Int32) and emit each entry's key and value identity.
        /// </summary>
        public IReadOnlyList<string> DescribeIntKeyDictionary(ulong dictionaryAddress, int maxEntries = 128)
        {
            var lines = new List<string>();
            var currentHeap = EnsureAttached();
            var dict = currentHeap.GetObject(dictionaryAddress);
            if (!dict.IsValid || dict.IsNull || dict.Type == null || dict.IsArray)
            {
                lines.Add("dictionary not valid: 0x" + dictionaryAddress.ToString("X", CultureInfo.InvariantCulture));
                return lines;
            }

            // Accepts either the entries or the _entries field name on the dictionary object.
            var entriesField = FindInstanceField(dict.Type, "entries") ?? FindInstanceField(dict.Type, "_entries");
            if (entriesField == null)
            {
                lines.Add("entries field not found on " + (dict.Type.Name ?? "?"));
                return lines;
            }

            var entriesObj = dict.ReadObjectField(entriesField);
            if (!entriesObj.IsValid || entriesObj.IsNull || !entriesObj.IsArray)
            {
                lines.Add("entries array not valid");
                return lines;
            }

            var arr = entriesObj.AsArray();
            int emitted = 0;
            // maxEntries limits the lines emitted, not the slots visited. Skipped slots do not
            // count toward it, and the bracketed number printed is the array slot index.
            for (int i = 0; i < arr.Length && emitted < maxEntries; i++)
            {
                var entry = arr.GetStructValue(i);
                if (!entry.IsValid)
                {
                    continue;
                }

                int key;
                // An entry whose key cannot be read as an int is skipped, so dictionaries with
                // other key types produce only the summary line.
                try { key = entry.ReadField<int>("key"); }
                catch { continue; }

                try
                {
                    // A negative hashCode skips the slot. If the field cannot be read, the entry
                    // is still listed.
                    int hashCode = entry.ReadField<int>("hashCode");
                    if (hashCode < 0)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                string valueText;
                try
                {
                    var valueObj = entry.ReadObjectField("value");
                    valueText = valueObj.IsValid && !valueObj.IsNull
                        ? string.Format(CultureInfo.InvariantCulture, "0x{0:X} ({1})", valueObj.Address, valueObj.Type?.Name ?? "?")
                        : "null";
                }
                catch (Exception ex)
                {
                    valueText = "<read-failed:" + ex.Message + ">";
                }

                lines.Add("[" + i.ToString(CultureInfo.InvariantCulture) + "] "
                    + key.ToString(CultureInfo.InvariantCulture) + " -> " + valueText);
                emitted++;
            }

            // The final line counts only the entries listed, which is at most maxEntries.
            lines.Add("totalNonEmptyEntriesListed: " + emitted.ToString(CultureInfo.InvariantCulture));
            return lines;
        }

        /// <summary>
        /// Lists the cached presenter snapshots sorted by address, one per line. TrimEnd removes
        /// the last line break.
        /// </summary>
        public string GetSnapshotText()
        {
            if (cachedObjects.Count == 0)
            {
                return "No cached managed objects.";
            }

            var sb = new StringBuilder();
            foreach (var item in cachedObjects.Values.OrderBy(item => item.Address))
            {
                sb.AppendLine(item.ToDisplayText());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Clears the registry, every presenter and tool-view cache and the field and type caches,
        /// and disposes the target. It is safe to call when nothing is attached, which is how
        /// Attach uses it before attaching.
        /// </summary>
        public void Reset()
        {
            cachedObjects.Clear();
            cachedPropertyRegistry.Clear();
            propertyRegistryCandidates.Clear();
            propertyRegistryValidation = PropertyRegistryValidationResult.Empty;
            selectedPropertyRegistryAddress = 0;
            heap = null;
            runtime = null;

            if (target != null)
            {
                target.Dispose();
                target = null;
            }

            attachedPid = 0;
            presenterTypeCache.Clear();
            primaryVariantFieldCache.Clear();
            InvalidatePresenterCache();
        }

        public void Dispose()
        {
            Reset();
        }

        /// <summary>
        /// Every heap read goes through this check, so using any scan before Attach, or after
        /// Reset, throws instead of reading stale handles.
        /// </summary>
        private ClrHeap EnsureAttached()
        {
            if (heap == null || runtime == null || target == null || attachedPid <= 0)
            {
                throw new InvalidOperationException("Call Attach before scanning managed objects.");
            }

            return heap;
        }

        /// <summary>
        /// Accepts the exact configured name, or any type in another namespace whose simple name is
        /// PrimaryVariantPropertyChangedPresenter.
        /// </summary>
        private static bool IsPrimaryVariantPresenter(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            return string.Equals(typeName, PrimaryVariantPresenterTypeName, StringComparison.Ordinal)
                || typeName.EndsWith(".PrimaryVariantPropertyChangedPresenter", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts generic Dictionary type names that mention both System.String and the smart
        /// layer property type. It excludes entry struct types and array types, because the same
        /// text also appears in those type names. The check is by substring, so the String could in
        /// principle be the value type rather than the key.
        /// </summary>
        private static bool IsStringKeyDictionary(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            return typeName.StartsWith("System.Collections.Generic.Dictionary<", StringComparison.Ordinal)
                && !typeName.AsSpan().Contains("+Entry".AsSpan(), StringComparison.Ordinal)
                && !typeName.EndsWith("[]", StringComparison.Ordinal)
                && typeName.AsSpan().Contains("System.String".AsSpan(), StringComparison.Ordinal)
                && typeName.AsSpan().Contains(SmartLayerPropertyTypeName.AsSpan(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks the first instance field whose declared type is exactly IVariant, by type rather
        /// than by field name. The answer, including null, is cached per method table, so types
        /// without such a field are scanned only once.
        /// </summary>
        private ClrInstanceField GetPrimaryVariantField(ClrType type)
        {
            var methodTable = type.MethodTable;
            if (primaryVariantFieldCache.TryGetValue(methodTable, out var cachedField))
            {
                return cachedField;
            }

            foreach (ClrInstanceField field in type.Fields)
            {
                if (string.Equals(field.Type?.Name, PrimaryVariantTypeName, StringComparison.Ordinal))
                {
                    primaryVariantFieldCache[methodTable] = field;
                    return field;
                }
            }

            primaryVariantFieldCache[methodTable] = null;
            return null;
        }

        /// <summary>
        /// A type with no IVariant field, or a null or invalid value in it, gives variant address 0
        /// and a null variant type name.
        /// </summary>
        private ManagedObjectInfo BuildManagedObjectInfo(ClrObject obj)
        {
            var typeName = obj.Type?.Name ?? "<unknown>";
            ulong primaryVariantAddress = 0;
            string primaryVariantTypeName = null;

            if (obj.Type != null)
            {
                var primaryVariantField = GetPrimaryVariantField(obj.Type);
                if (primaryVariantField != null)
                {
                    var primaryVariantObj = obj.ReadObjectField(primaryVariantField);
                    if (!primaryVariantObj.IsNull && primaryVariantObj.IsValid)
                    {
                        primaryVariantAddress = primaryVariantObj.Address;
                        primaryVariantTypeName = primaryVariantObj.Type?.Name;
                    }
                }
            }

            return new ManagedObjectInfo(obj.Address, typeName, primaryVariantAddress, primaryVariantTypeName, DateTime.UtcNow);
        }

        /// <summary>
        /// Unlike TryReadObjectField, it throws when the field is missing or its value is null,
        /// invalid or of unknown type. This is what makes every link of the variant chain required.
        /// </summary>
        private static ClrObject ReadRequiredObjectField(ClrObject parent, string fieldName)
        {
            var field = FindInstanceField(parent.Type, fieldName);
            if (field == null)
            {
                throw new InvalidOperationException($"Field {fieldName} was not found on {parent.Type?.Name ?? "<unknown>"}.");
            }

            var child = parent.ReadObjectField(field);
            if (!child.IsValid || child.IsNull || child.Type == null)
            {
                throw new InvalidOperationException($"Field {fieldName} on {parent.Type?.Name ?? "<unknown>"} is null or invalid.");
            }

            return child;
        }

        /// <summary>
        /// Widens an integer-typed field to ulong. Unsigned 32-bit values are zero-extended, and
        /// signed ones are sign-extended by the unchecked cast, so an Int32 of -1 becomes
        /// 0xFFFFFFFFFFFFFFFF. Any other field type throws as unsupported, and a failed read is
        /// rethrown with the field and type named.
        /// </summary>
        private static ulong ReadPointerField(ClrObject parent, string fieldName)
        {
            var field = FindInstanceField(parent.Type, fieldName);
            if (field == null)
            {
                throw new InvalidOperationException($"Field {fieldName} was not found on {parent.Type?.Name ?? "<unknown>"}.");
            }

            var fieldTypeName = field.Type?.Name ?? string.Empty;
            try
            {
                if (string.Equals(fieldTypeName, "System.UInt64", StringComparison.Ordinal)
                    || string.Equals(fieldTypeName, "System.UIntPtr", StringComparison.Ordinal))
                {
                    return field.Read<ulong>(parent.Address, interior: false);
                }

                if (string.Equals(fieldTypeName, "System.Int64", StringComparison.Ordinal)
                    || string.Equals(fieldTypeName, "System.IntPtr", StringComparison.Ordinal))
                {
                    return unchecked((ulong)field.Read<long>(parent.Address, interior: false));
                }

                if (string.Equals(fieldTypeName, "System.UInt32", StringComparison.Ordinal))
                {
                    return field.Read<uint>(parent.Address, interior: false);
                }

                if (string.Equals(fieldTypeName, "System.Int32", StringComparison.Ordinal))
                {
                    return unchecked((ulong)field.Read<int>(parent.Address, interior: false));
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to read pointer field {fieldName} on {parent.Type?.Name ?? "<unknown>"} as {fieldTypeName}.",
                    ex);
            }

            throw new InvalidOperationException(
                $"Unsupported pointer field type {fieldTypeName} for {fieldName} on {parent.Type?.Name ?? "<unknown>"}.");
        }

        /// <summary>
        /// Walks mImage, then mWrappedImage, then m_handle. TryReadObjectField returns a default
        /// object for an invalid parent, so a broken link leaves the deeper links at address 0
        /// instead of throwing.
        /// </summary>
        private static VariantImageInfo ResolveVariantImageInfo(ClrObject captureOneVariant)
        {
            var captureOneImage = TryReadObjectField(captureOneVariant, ImageFieldName);
            if (!captureOneImage.IsValid || captureOneImage.IsNull || captureOneImage.Type == null)
            {
                return VariantImageInfo.Empty;
            }

            var wrappedImage = captureOneImage.Type == null ? default(ClrObject) : TryReadObjectField(captureOneImage, WrappedImageFieldName);
            var imageHandle = wrappedImage.Type == null ? default(ClrObject) : TryReadObjectField(wrappedImage, ImageHandleFieldName);

            // Each path is taken from the innermost object that has it: the handle first, then the
            // wrapped image, then the outer image. Null results fall through to the next object.
            var filePath = TryReadStringField(imageHandle, FilePathFieldName)
                ?? TryReadStringField(wrappedImage, FilePathFieldName)
                ?? TryReadStringField(captureOneImage, FilePathFieldName);
            var proxyPath = TryReadStringField(imageHandle, ProxyPathFieldName)
                ?? TryReadStringField(wrappedImage, ProxyPathFieldName)
                ?? TryReadStringField(captureOneImage, ProxyPathFieldName);

            return new VariantImageInfo(
                captureOneImage.Address,
                captureOneImage.Type?.Name,
                wrappedImage.Address,
                wrappedImage.Type?.Name,
                imageHandle.Address,
                imageHandle.Type?.Name,
                filePath,
                proxyPath);
        }

        /// <summary>
        /// Never throws. An invalid parent, an unknown field or a failed read all return default,
        /// which has IsValid false.
        /// </summary>
        private static ClrObject TryReadObjectField(ClrObject parent, string fieldName)
        {
            if (!parent.IsValid || parent.IsNull || parent.Type == null)
            {
                return default;
            }

            var field = FindInstanceField(parent.Type, fieldName);
            if (field == null)
            {
                return default;
            }

            try
            {
                return parent.ReadObjectField(field);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Returns null unless the field points at a System.String, and reads at most
        /// MaxStringFieldLength characters.
        /// </summary>
        private static string TryReadStringField(ClrObject parent, string fieldName)
        {
            var child = TryReadObjectField(parent, fieldName);
            if (!child.IsValid || child.IsNull || child.Type == null)
            {
                return null;
            }

            if (!string.Equals(child.Type.Name, "System.String", StringComparison.Ordinal))
            {
                return null;
            }

            return child.AsString(MaxStringFieldLength);
        }

        /// <summary>
        /// The first instance field with an exactly equal name, compared ordinally. A null type
        /// gives null, which callers treat as a missing field.
        /// </summary>
        private static ClrInstanceField FindInstanceField(ClrType type, string fieldName)
        {
            if (type == null)
            {
                return null;
            }

            return type.Fields.OfType<ClrInstanceField>().FirstOrDefault(field => string.Equals(field.Name, fieldName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Walks the dictionary's entries array. Every string key goes into AllEntries, but only
        /// names listed in RequiredPropertyDefinitions are parsed into descriptors. A descriptor is
        /// accepted only when its type name yields the expected storage type and a key id. An
        /// invalid object or an unreadable entries array yields a candidate with nothing seen,
        /// which the caller then drops.
        /// </summary>
        private static PropertyRegistryCandidateInfo ExtractPropertyRegistryCandidate(ClrObject dictionaryObject)
        {
            var result = new Dictionary<string, ModelCorePropertyInfo>(StringComparer.Ordinal);
            var allEntries = new Dictionary<string, string>(StringComparer.Ordinal);
            var seenRequiredProperties = new HashSet<string>(StringComparer.Ordinal);
            var rejectedRequiredProperties = new List<string>();

            if (!dictionaryObject.IsValid || dictionaryObject.IsNull || dictionaryObject.Type == null || dictionaryObject.IsArray)
            {
                return new PropertyRegistryCandidateInfo(
                    dictionaryObject.Address,
                    dictionaryObject.Type?.Name ?? string.Empty,
                    result,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    RequiredPropertyDefinitions.Keys.OrderBy(static name => name, StringComparer.Ordinal).ToList(),
                    allEntries);
            }

            // Throws, listing the available field names, when neither layout's field exists. The
            // caller logs this and skips the dictionary.
            var entriesField = FindInstanceField(dictionaryObject.Type, "entries");
            if (entriesField == null)
            {
                entriesField = FindInstanceField(dictionaryObject.Type, "_entries");
                if (entriesField == null)
                    throw new InvalidOperationException(
                        $"Field entries was not found on {dictionaryObject.Type.Name}. Available fields: {string.Join(", ", dictionaryObject.Type.Fields.Select(static field => field.Name))}.");
            }

            var entriesObject = dictionaryObject.ReadObjectField(entriesField);
            if (!entriesObject.IsValid || entriesObject.IsNull || !entriesObject.IsArray)
            {
                return new PropertyRegistryCandidateInfo(
                    dictionaryObject.Address,
                    dictionaryObject.Type.Name ?? string.Empty,
                    result,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    RequiredPropertyDefinitions.Keys.OrderBy(static name => name, StringComparer.Ordinal).ToList(),
                    allEntries);
            }

            var arr = entriesObject.AsArray();

            for (var i = 0; i < arr.Length; i++)
            {
                var entryValue = arr.GetStructValue(i);
                // Slots are read as structs. Unused slots usually have a null key and are dropped
                // by the blank-key check below.
                if (!entryValue.IsValid)
                {
                    continue;
                }

                var propertyName = TryReadEntryKey(entryValue);
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    continue;
                }

                var entryValueAsString = TryReadEntryValueAsString(entryValue);
                // Every named entry is recorded as text, whether or not it is required, so the
                // candidate can be inspected for names that are not in the table.
                allEntries[propertyName] = entryValueAsString;

                if (!RequiredPropertyDefinitions.TryGetValue(propertyName, out var expectedStorageType))
                {
                    continue;
                }

                // A name counts as seen as soon as it appears as a key, even if its value is later
                // rejected. This is what keeps the candidate in the caller's list.
                seenRequiredProperties.Add(propertyName);

                var valueObj = entryValue.ReadObjectField("value");
                if (!valueObj.IsValid || valueObj.IsNull || valueObj.Type == null)
                {
                    rejectedRequiredProperties.Add(propertyName + ": value is null or invalid");
                    continue;
                }

                // The storage type comes from the value object's runtime type name and must equal
                // the table's expected type. For example, a required Float name whose value type
                // classifies as Int is rejected with its type name recorded.
                if (!TryParsePropertyDescriptor(propertyName, valueObj.Type.Name, expectedStorageType, out var propertyInfo))
                {
                    rejectedRequiredProperties.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0}: type={1}",
                        propertyName,
                        valueObj.Type.Name ?? string.Empty));
                    continue;
                }

                result[propertyName] = propertyInfo;
            }

            // Missing names include both rejected and unseen required names, sorted ordinally.
            var missingRequiredProperties = RequiredPropertyDefinitions.Keys
                .Where(name => !result.ContainsKey(name))
                .OrderBy(static name => name, StringComparer.Ordinal)
                .ToList();

            return new PropertyRegistryCandidateInfo(
                dictionaryObject.Address,
                dictionaryObject.Type.Name ?? string.Empty,
                result,
                seenRequiredProperties.OrderBy(static name => name, StringComparer.Ordinal).ToList(),
                rejectedRequiredProperties,
                missingRequiredProperties,
                allEntries);
        }

        // Read entry.key: entries[index].key is a string for class-key dictionaries.
        private static string TryReadEntryKey(ClrValueType entryValue)
        {
            try
            {
                var keyObj = entryValue.ReadObjectField("key");
                if (!keyObj.IsValid || keyObj.IsNull || keyObj.Type == null)
                {
                    return null;
                }

                // Non-string keys give null, so a dictionary keyed by something other than strings
                // contributes no entries at all.
                if (!string.Equals(keyObj.Type.Name, "System.String", StringComparison.Ordinal))
                {
                    return null;
                }

                return keyObj.AsString(MaxStringFieldLength);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Read entry.value as a human-readable string for every entry. For primitive wrappers
        // (Float, Int32, Boolean) we get the underlying scalar. For everything else we fall back
        // to the type name with the address.
        private static string TryReadEntryValueAsString(ClrValueType entryValue)
        {
            try
            {
                var valueObj = entryValue.ReadObjectField("value");
                if (!valueObj.IsValid || valueObj.IsNull || valueObj.Type == null)
                {
                    return "<null>";
                }

                // Descends at most a few levels through the value object graph.
                return ReadClrObjectValue(valueObj, depth: 0);
            }
            catch (Exception ex)
            {
                return string.Format(CultureInfo.InvariantCulture, "<read-failed:{0}>", ex.Message);
            }
        }

        // Depth-limited recursive value printer for CLR class instances. Strategy:
        //   - String: as-is.
        //   - Class with a single scalar primitive field: unwrap it (covers
        //     McSmartLayerPropertyFloatValue, MCSmartLayerPropertyInt, etc.).
        //   - Class with multiple fields: show as ClassName{field=value,...}.
        //   - Otherwise: type=Name@0xADDR.
        private static string ReadClrObjectValue(ClrObject obj, int depth)
        {
            // Depth starts at 0 and recursion adds 1, so at most five object levels are examined
            // before the placeholder is returned.
            if (depth > 4)
            {
                return "...";
            }

            var type = obj.Type;
            if (type == null)
            {
                return "<null-type>";
            }

            var typeName = type.Name ?? string.Empty;

            if (string.Equals(typeName, "System.String", StringComparison.Ordinal))
            {
                return obj.AsString(MaxStringFieldLength) ?? string.Empty;
            }

            var scalarFields = new List<string>();
            foreach (var field in type.Fields)
            {
                try
                {
                    if (field.IsObjectReference || field.Type == null)
                    {
                        continue;
                    }

                    var fieldTypeName = field.Type.Name ?? string.Empty;
                    var fieldName = field.Name ?? string.Empty;
                    var scalarText = ReadScalarField(obj, fieldName, fieldTypeName);
                    if (scalarText != null)
                    {
                        scalarFields.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1}", field.Name, scalarText));
                    }
                }
                catch
                {
                    // Best-effort; continue scanning fields.
                }
            }

            // A single scalar keeps its field name, so a wrapper holding 1.5 in a field named
            // value prints value=1.5, not just 1.5.
            if (scalarFields.Count == 1)
            {
                return scalarFields[0];
            }

            if (scalarFields.Count > 1)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "{0}{{{1}}}",
                    typeName,
                    string.Join(",", scalarFields));
            }

            // No scalar fields; try shallow object-reference unwrapping.
            foreach (var field in type.Fields)
            {
                try
                {
                    if (!field.IsObjectReference)
                    {
                        continue;
                    }

                    var child = obj.ReadObjectField(field.Name);
                    if (!child.IsValid || child.IsNull || child.Type == null)
                    {
                        continue;
                    }

                    var childValue = ReadClrObjectValue(child, depth + 1);
                    // The first child that gives a real value wins. Placeholders and type=
                    // fallbacks from deeper levels are ignored so that a later field gets a
                    // chance.
                    if (!string.IsNullOrEmpty(childValue) && childValue != "..." && !childValue.StartsWith("type=", StringComparison.Ordinal))
                    {
                        return childValue;
                    }
                }
                catch
                {
                    // Best-effort; continue scanning fields.
                }
            }

            return string.Format(CultureInfo.InvariantCulture,
                "type={0}@0x{1:X}",
                typeName,
                obj.Address);
        }

        /// <summary>
        /// Decodes six primitive types by their full type name and returns null for any other type.
        /// Floats and doubles use the round-trip format, so 0.1f prints as 0.1. Read errors are not
        /// caught here, so each caller wraps the call in a try block.
        /// </summary>
        private static string ReadScalarField(ClrObject obj, string fieldName, string fieldTypeName)
        {
            if (string.Equals(fieldTypeName, "System.Single", StringComparison.Ordinal))
            {
                var v = obj.ReadField<float>(fieldName);
                return v.ToString("R", CultureInfo.InvariantCulture);
            }

            if (string.Equals(fieldTypeName, "System.Double", StringComparison.Ordinal))
            {
                var v = obj.ReadField<double>(fieldName);
                return v.ToString("R", CultureInfo.InvariantCulture);
            }

            if (string.Equals(fieldTypeName, "System.Int32", StringComparison.Ordinal))
            {
                var v = obj.ReadField<int>(fieldName);
                return v.ToString(CultureInfo.InvariantCulture);
            }

            if (string.Equals(fieldTypeName, "System.Int64", StringComparison.Ordinal))
            {
                var v = obj.ReadField<long>(fieldName);
                return v.ToString(CultureInfo.InvariantCulture);
            }

            if (string.Equals(fieldTypeName, "System.Boolean", StringComparison.Ordinal))
            {
                var v = obj.ReadField<bool>(fieldName);
                return v ? "true" : "false";
            }

            if (string.Equals(fieldTypeName, "System.Byte", StringComparison.Ordinal))
            {
                var v = obj.ReadField<byte>(fieldName);
                return v.ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }

        /// <summary>
        /// Succeeds only when the type name classifies, matches the expected storage type, and ends
        /// in a digit run that fits in an int. For a name containing Float_3_17, the key id is 17.
        /// A run of eleven digits fails int.TryParse and rejects the descriptor.
        /// </summary>
        private static bool TryParsePropertyDescriptor(string propertyName, string typeName, PropertyStorageType expectedStorageType, out ModelCorePropertyInfo propertyInfo)
        {
            propertyInfo = null;
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            if (!TryResolveStorageType(typeName, out var storageType))
            {
                return false;
            }

            if (storageType != expectedStorageType)
            {
                return false;
            }

            var match = PropertyKeyRegex.Match(typeName);
            if (!match.Success || !int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var keyId))
            {
                return false;
            }

            propertyInfo = new ModelCorePropertyInfo(propertyName, keyId, storageType, typeName);
            return true;
        }

        private static bool TryResolveStorageType(string typeName, out PropertyStorageType storageType)
        {
            // Matching is by ordinal substring, ignoring case, so the McSmartLayer and MCSmartLayer
            // spellings classify alike. Any longer name that contains one of these stems
            // classifies the same way, e.g. a type ending in FloatValue counts as Float.
            if (typeName.AsSpan().Contains("McSmartLayerPropertyRGB32F".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                storageType = PropertyStorageType.Rgb32F;
                return true;
            }

            if (typeName.AsSpan().Contains("McSmartLayerPropertyFloat".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                storageType = PropertyStorageType.Float;
                return true;
            }

            if (typeName.AsSpan().Contains("McSmartLayerPropertyInt".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || typeName.AsSpan().Contains("McSmartLayerPropertyClarityMethod".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || typeName.AsSpan().Contains("McSmartLayerPropertyFilmGrainType".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || typeName.AsSpan().Contains("McSmartLayerPropertyVignettingCenter".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || typeName.AsSpan().Contains("McSmartLayerPropertyVignettingShape".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                storageType = PropertyStorageType.Int;
                return true;
            }

            if (typeName.AsSpan().Contains("McSmartLayerPropertyBool".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                storageType = PropertyStorageType.Bool;
                return true;
            }

            storageType = PropertyStorageType.Unknown;
            return false;
        }

        /// <summary>
        /// Reports required names absent from the merged set, and every key id claimed by more than
        /// one name, as a line such as "17 =&gt; Exposure, Saturation" with the names sorted
        /// ordinally.
        /// </summary>
        private static PropertyRegistryValidationResult ValidatePropertyRegistry(
            IReadOnlyDictionary<string, ModelCorePropertyInfo> properties)
        {
            var missingProperties = RequiredPropertyDefinitions.Keys
                .Where(name => !properties.ContainsKey(name))
                .OrderBy(static name => name, StringComparer.Ordinal)
                .ToList();

            var duplicateKeyGroups = properties.Values
                .GroupBy(static item => item.KeyId)
                .Where(static group => group.Count() > 1)
                .Select(static group => string.Format(CultureInfo.InvariantCulture,
                    "{0} => {1}",
                    group.Key,
                    string.Join(", ", group.Select(static item => item.PropertyName).OrderBy(static name => name, StringComparer.Ordinal))))
                .ToList();

            return new PropertyRegistryValidationResult(missingProperties, duplicateKeyGroups);
        }

        /// <summary>
        /// Empties the four collections filled by a heap walk, but keeps the type and field caches.
        /// </summary>
        private void InvalidatePresenterCache()
        {
            cachedPresenterAddresses.Clear();
            cachedObjects.Clear();
            cachedResult.Clear();
            cachedColorBalanceAddresses.Clear();
        }

        /// <summary>
        /// Rebuilds the shared cachedResult list from the current snapshots. It returns that same
        /// list instance, so earlier references see it refilled.
        /// </summary>
        public IReadOnlyList<ManagedObjectInfo> GetCachedPresenterInfos()
        {
            cachedResult.Clear();
            foreach (var item in cachedObjects.Values)
            {
                cachedResult.Add(item);
            }

            return cachedResult;
        }

        /// <summary>
        /// Keyed by object address. It is filled by heap walks and RefreshObject, and read by the
        /// snapshot text and the presenter lists.
        /// </summary>
        private readonly Dictionary<ulong, ManagedObjectInfo> cachedObjects = new Dictionary<ulong, ManagedObjectInfo>();
        private readonly Dictionary<string, ModelCorePropertyInfo> cachedPropertyRegistry = new Dictionary<string, ModelCorePropertyInfo>(StringComparer.Ordinal);
        private readonly List<PropertyRegistryCandidateInfo> propertyRegistryCandidates = new List<PropertyRegistryCandidateInfo>();
        private PropertyRegistryValidationResult propertyRegistryValidation = PropertyRegistryValidationResult.Empty;
        /// <summary>
        /// Method table to kind: 0 for neither, 1 for a presenter, 2 for a color balance tool view.
        /// It lives until Reset.
        /// </summary>
        private readonly Dictionary<ulong, int> presenterTypeCache = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, bool> colorBalanceToolViewTypeCache = new Dictionary<ulong, bool>();
        /// <summary>
        /// Presenter addresses in heap-walk order, re-read by
        /// TryResolveActiveVariantFromCachedPresenters without a new walk.
        /// </summary>
        private readonly List<ulong> cachedPresenterAddresses = new List<ulong>();
        /// <summary>
        /// Tool-view addresses from the last walk, tried in this order by ScanColorBalanceWheels.
        /// </summary>
        private readonly List<ulong> cachedColorBalanceAddresses = new List<ulong>();
        private readonly Dictionary<ulong, ClrInstanceField> primaryVariantFieldCache = new Dictionary<ulong, ClrInstanceField>();
        private readonly List<ManagedObjectInfo> cachedResult = new List<ManagedObjectInfo>();

        /// <summary>
        /// Matches the last run of digits in a string. The lookahead rejects any run that has a
        /// digit somewhere after it, so "A12B34" gives 34.
        /// </summary>
        private static readonly Regex PropertyKeyRegex = new Regex(@"(\d+)(?!.*\d)", RegexOptions.Compiled);

        // Keys are the property names (the EntryKey value), not the .NET type names.
        // Type names vary ("McSmartLayerPropertyFloat", "McSmartLayerPropertyFloatValue",
        // "MCSmartLayerPropertyInt", etc.) so we classify by name on the entry instead.
        private static readonly IReadOnlyDictionary<string, PropertyStorageType> RequiredPropertyDefinitions =
            new Dictionary<string, PropertyStorageType>(StringComparer.Ordinal)
            {
                ["Brightness"] = PropertyStorageType.Float,
                ["Contrast"] = PropertyStorageType.Float,
                ["Exposure"] = PropertyStorageType.Float,
                ["Saturation"] = PropertyStorageType.Float,
                ["Clarity"] = PropertyStorageType.Float,
                ["ClarityStructure"] = PropertyStorageType.Float,
                ["DehazeAmount"] = PropertyStorageType.Float,
                ["FilmGrainAmount"] = PropertyStorageType.Float,
                ["FilmGrainGranularity"] = PropertyStorageType.Float,
                ["HighlightRecovery"] = PropertyStorageType.Float,
                ["ShadowRecovery"] = PropertyStorageType.Float,
                ["WhiteRecovery"] = PropertyStorageType.Float,
                ["BlackRecovery"] = PropertyStorageType.Float,
                ["ColorNoiseReductionAmount"] = PropertyStorageType.Float,
                ["NoiseDetailsAmount"] = PropertyStorageType.Int,
                ["NoiseReductionAmount"] = PropertyStorageType.Float,
                ["CleanNoiseAmount"] = PropertyStorageType.Float,
                ["UnsharpMaskAmount"] = PropertyStorageType.Float,
                ["UnsharpMaskRadius"] = PropertyStorageType.Float,
                ["UnsharpMaskThreshold"] = PropertyStorageType.Float,
                ["UnsharpMaskHalo"] = PropertyStorageType.Float,
                ["LensVignettingAmount"] = PropertyStorageType.Float,
                ["WhiteBalance"] = PropertyStorageType.Rgb32F,
                ["BwBlue"] = PropertyStorageType.Float,
                ["BwCyan"] = PropertyStorageType.Float,
                ["BwGreen"] = PropertyStorageType.Float,
                ["BwYellow"] = PropertyStorageType.Float,
                ["BwRed"] = PropertyStorageType.Float,
                ["BwMagenta"] = PropertyStorageType.Float,
                ["BwLightHue"] = PropertyStorageType.Float,
                ["BwLightSaturation"] = PropertyStorageType.Float,
                ["BwDarkHue"] = PropertyStorageType.Float,
                ["BwDarkSaturation"] = PropertyStorageType.Float,
                ["BwEnabled"] = PropertyStorageType.Bool,
                ["ClarityMethod"] = PropertyStorageType.Int,
                ["HighlightRGB"] = PropertyStorageType.Float,
                ["MidtoneRGB"] = PropertyStorageType.Float,
                ["ShadowRGB"] = PropertyStorageType.Float,
                ["TargetShadowRGB"] = PropertyStorageType.Float,
                ["TargetHighlightRGB"] = PropertyStorageType.Float,
                ["HighlightR"] = PropertyStorageType.Float,
                ["MidtoneR"] = PropertyStorageType.Float,
                ["ShadowR"] = PropertyStorageType.Float,
                ["TargetShadowR"] = PropertyStorageType.Float,
                ["TargetHighlightR"] = PropertyStorageType.Float,
                ["HighlightG"] = PropertyStorageType.Float,
                ["MidtoneG"] = PropertyStorageType.Float,
                ["ShadowG"] = PropertyStorageType.Float,
                ["TargetShadowG"] = PropertyStorageType.Float,
                ["TargetHighlightG"] = PropertyStorageType.Float,
                ["HighlightB"] = PropertyStorageType.Float,
                ["MidtoneB"] = PropertyStorageType.Float,
                ["ShadowB"] = PropertyStorageType.Float,
                ["TargetShadowB"] = PropertyStorageType.Float,
                ["TargetHighlightB"] = PropertyStorageType.Float,
                ["FilmGrainType"] = PropertyStorageType.Int,
                ["FilmGrainAmount"] = PropertyStorageType.Float,
                ["FilmGrainGranularity"] = PropertyStorageType.Float,
                ["MoireAmount"] = PropertyStorageType.Float,
                ["MoirePattern"] = PropertyStorageType.Int,
                ["Rotation"] = PropertyStorageType.Float,
                ["LensGeometricAberrationAmount"] = PropertyStorageType.Float,
                ["LensRadialBlurAmount"] = PropertyStorageType.Float,
                ["LensLightFallOffAmount"] = PropertyStorageType.Float,
                ["LensVignettingCenter"] = PropertyStorageType.Int,
                ["LensVignettingShape"] = PropertyStorageType.Int,
            };

        private sealed class PrimaryVariantPropertyChangedPresenter
        {
        }


    }
}

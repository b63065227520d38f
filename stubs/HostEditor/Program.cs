// Stand-in for the host photo editor, which does not run on Linux. It holds, under the type and
// field names that CaptureOneMemoryReader reads with ClrMD, what the library looks for: presenters
// pointing at the shown variant, the variant's chain down to its native settings map and its
// image paths, the colour balance tool view, and the registry of ModelCore properties. Its
// arguments are the image files of its collection; like the host, it holds a variant for each of
// them, with its path, before any is shown, and shows the first one; one more variant has no image
// file (an empty path), as the host's variant with no image loaded. The variants share one
// settings chain, whose values lie in native maps (NativeMap.cs): a root map whose key 0 is the
// base layer, key 1 the background layer and key 2 the local adjustments container. Every edit
// builds the maps anew. Its first output line is its pid; then it takes one command a line on
// standard input and answers "ok" (or "error MESSAGE"); end of input quits.
//   set NAME v[,v,v]                        a base layer value (WhiteBalance takes r,g,b)
//   local NAME v                            a value in a local adjustment layer
//   wheel ROLE hue saturation [lightness]   ROLE is Master, Shadow, Midtones or Highlight
//   open [FILE]                             show one of the images it was started with, or,
//                                           without FILE, the variant with no image file
//   close                                   show no image
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HostEditor;
using P1.C1.Core;
using P1.C1.Tools.ColorBalance;
using P1.C1.ViewModels.Presenters;
using P1.ModelCoreWrapper;

namespace P1.C1.Core
{
    public interface IVariant
    {
    }
}

namespace P1.C1.ViewModels.Presenters
{
    public sealed class PrimaryVariantPropertyChangedPresenter
    {
        public IVariant? m_primaryVariant;
    }
}

namespace P1.C1.Tools.ColorBalance
{
    public sealed class ColorBalanceToolView
    {
        public ColorWheel MasterWheel = new(), ShadowWheel = new(), MidtonesWheel = new(), HighlightWheel = new();
    }

    public sealed class ColorWheel
    {
        public HsvWheel HsvWheel = new();
    }

    public sealed class HsvWheel
    {
        public HsvWheelViewModel m_viewModel = new();
    }

    public sealed class HsvWheelViewModel
    {
        public HueAndSaturation m_hueAndSaturation = new();
        public double m_lightness;
    }

    public sealed class HueAndSaturation
    {
        public float m_h;
        public float m_s;
    }
}

namespace P1.ModelCoreWrapper
{
    /// <summary>
    /// Base of the registry's values. Each property gets its own class, made at start and named
    /// McSmartLayerProperty{kind}{key id}, or, as the host names its Int properties,
    /// MCSmartLayerPropertyInt{key id}.
    /// </summary>
    public abstract class McSmartLayerProperty
    {
    }

    public sealed class McVariant
    {
        public IntPtr m_variantPtrNative;
        public Dictionary<int, object> m_wrappers = new() { [0] = "base", [1] = "background", [2] = "local" };
    }
}

namespace HostEditor
{
    public sealed class Variant : IVariant
    {
        public VariantWrapper mWrappedVariant = null!;
        public Image mImage = new();
    }

    public sealed class VariantWrapper
    {
        public VariantSettings m_settings = new();
    }

    public sealed class VariantSettings
    {
        public McVariant m_modelCoreVariant = new();
    }

    public sealed class Image
    {
        public WrappedImage mWrappedImage = new();
    }

    public sealed class WrappedImage
    {
        public ImageHandle m_handle = new();
    }

    public sealed class ImageHandle
    {
        public string m_filePath = string.Empty;
        public string m_proxyPath = string.Empty;
    }

    internal static class Program
    {
        private const uint FirstKeyId = 100;

        private static readonly string[] FloatProperties =
        {
            "Brightness", "Contrast", "Exposure", "Saturation", "Clarity", "ClarityStructure", "DehazeAmount",
            "FilmGrainAmount", "FilmGrainGranularity", "HighlightRecovery", "ShadowRecovery", "WhiteRecovery",
            "BlackRecovery", "ColorNoiseReductionAmount", "NoiseReductionAmount", "CleanNoiseAmount",
            "UnsharpMaskAmount", "UnsharpMaskRadius", "UnsharpMaskThreshold", "UnsharpMaskHalo",
            "LensVignettingAmount", "BwBlue", "BwCyan", "BwGreen", "BwYellow", "BwRed", "BwMagenta", "BwLightHue",
            "BwLightSaturation", "BwDarkHue", "BwDarkSaturation", "HighlightRGB", "MidtoneRGB", "ShadowRGB",
            "TargetShadowRGB", "TargetHighlightRGB", "HighlightR", "MidtoneR", "ShadowR", "TargetShadowR",
            "TargetHighlightR", "HighlightG", "MidtoneG", "ShadowG", "TargetShadowG", "TargetHighlightG",
            "HighlightB", "MidtoneB", "ShadowB", "TargetShadowB", "TargetHighlightB", "MoireAmount", "Rotation",
            "LensGeometricAberrationAmount", "LensRadialBlurAmount", "LensLightFallOffAmount"
        };

        private static readonly string[] IntProperties =
        {
            "NoiseDetailsAmount", "ClarityMethod", "FilmGrainType", "MoirePattern", "LensVignettingCenter", "LensVignettingShape"
        };

        /// <summary>
        /// Name to kind and key id. Key ids start at 100, clear of the layer keys 0, 1 and 2.
        /// </summary>
        private static readonly Dictionary<string, (string Kind, uint KeyId)> Properties =
            FloatProperties.Select(name => (Name: name, Kind: "Float"))
                .Concat(IntProperties.Select(name => (Name: name, Kind: "Int")))
                .Append((Name: "BwEnabled", Kind: "Bool"))
                .Append((Name: "WhiteBalance", Kind: "RGB32F"))
                .Select((property, index) => (property.Name, property.Kind, KeyId: FirstKeyId + (uint)index))
                .ToDictionary(property => property.Name, property => (property.Kind, property.KeyId));

        // Static fields keep the whole graph alive for the life of the process.
        private static readonly Dictionary<string, McSmartLayerProperty> Registry = new();
        private static readonly VariantWrapper SharedSettings = new();
        private static readonly Dictionary<string, Variant> Collection = new();
        private static readonly PrimaryVariantPropertyChangedPresenter[] Presenters = { new(), new() };
        private static readonly ColorBalanceToolView ColorBalance = new();
        private static readonly Dictionary<string, float[]> BaseValues = Properties.ToDictionary(
            property => property.Key,
            property => property.Value.Kind == "RGB32F" ? new[] { 1f, 1f, 1f } : new[] { 0f });
        private static readonly Dictionary<string, float[]> LocalValues = new();
        private static NativeMap? rootMap;
        private static List<NativeMap> layerMaps = new();

        private static int Main(string[] args)
        {
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("P1.ModelCoreWrapper.Properties"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("P1.ModelCoreWrapper.Properties");
            foreach (var (name, (kind, keyId)) in Properties)
            {
                var type = module.DefineType((kind == "Int" ? "P1.ModelCoreWrapper.MCSmartLayerProperty" : "P1.ModelCoreWrapper.McSmartLayerProperty") + kind + keyId.ToString(CultureInfo.InvariantCulture), TypeAttributes.Public | TypeAttributes.Sealed, typeof(McSmartLayerProperty));
                type.DefineDefaultConstructor(MethodAttributes.Public);
                Registry[name] = (McSmartLayerProperty)Activator.CreateInstance(type.CreateType())!;
            }

            RebuildMaps();
            foreach (var path in args.Prepend(string.Empty))
            {
                Collection[path] = new Variant { mWrappedVariant = SharedSettings };
                Collection[path].mImage.mWrappedImage.m_handle.m_filePath = path;
            }

            if (args.Length > 0)
            {
                Execute(new[] { "open", args[0] });
            }

            Console.WriteLine(Environment.ProcessId);
            string? line;
            while ((line = Console.ReadLine()) is not null)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                try
                {
                    Execute(parts);
                    Console.WriteLine("ok");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error " + ex.Message);
                }
            }

            return 0;
        }

        private static void Execute(string[] parts)
        {
            switch (parts[0])
            {
                case "set" when parts.Length == 3:
                    BaseValues[parts[1]] = ParseValues(parts[1], parts[2]);
                    RebuildMaps();
                    break;
                case "local" when parts.Length == 3:
                    LocalValues[parts[1]] = ParseValues(parts[1], parts[2]);
                    RebuildMaps();
                    break;
                case "wheel" when parts.Length is 4 or 5:
                    var viewModel = (parts[1] switch
                    {
                        "Master" => ColorBalance.MasterWheel,
                        "Shadow" => ColorBalance.ShadowWheel,
                        "Midtones" => ColorBalance.MidtonesWheel,
                        "Highlight" => ColorBalance.HighlightWheel,
                        _ => throw new ArgumentException("unknown wheel role " + parts[1])
                    }).HsvWheel.m_viewModel;
                    viewModel.m_hueAndSaturation.m_h = float.Parse(parts[2], CultureInfo.InvariantCulture);
                    viewModel.m_hueAndSaturation.m_s = float.Parse(parts[3], CultureInfo.InvariantCulture);
                    if (parts.Length == 5)
                    {
                        viewModel.m_lightness = double.Parse(parts[4], CultureInfo.InvariantCulture);
                    }

                    break;
                case "open" when parts.Length is 1 or 2:
                    if (!Collection.TryGetValue(parts.Length == 2 ? parts[1] : string.Empty, out var variant))
                    {
                        throw new ArgumentException("not in the collection: " + parts[1]);
                    }

                    foreach (var presenter in Presenters)
                    {
                        presenter.m_primaryVariant = variant;
                    }

                    break;
                case "close" when parts.Length == 1:
                    foreach (var presenter in Presenters)
                    {
                        presenter.m_primaryVariant = null;
                    }

                    break;
                default:
                    throw new ArgumentException("unknown command or wrong argument count: " + string.Join(' ', parts));
            }
        }

        private static float[] ParseValues(string name, string text)
        {
            if (!Properties.TryGetValue(name, out var property))
            {
                throw new ArgumentException("unknown property " + name);
            }

            var values = text.Split(',').Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length != (property.Kind == "RGB32F" ? 3 : 1))
            {
                throw new ArgumentException(name + " takes " + (property.Kind == "RGB32F" ? "r,g,b" : "one value"));
            }

            return values;
        }

        private static IEnumerable<(uint Key, ulong Payload0, ulong Payload1)> LayerEntries(Dictionary<string, float[]> values)
        {
            foreach (var (name, value) in values)
            {
                var (kind, keyId) = Properties[name];
                yield return kind switch
                {
                    "Float" => (keyId, NativeMap.Float(value[0]), 0UL),
                    "RGB32F" => (keyId, NativeMap.Pair(value[0], value[1]), NativeMap.Float(value[2])),
                    _ => (keyId, unchecked((uint)(int)value[0]), 0UL)
                };
            }
        }

        /// <summary>
        /// The root container keeps its address; its nodes and every layer's map are new, and the
        /// old maps are cleared and freed once the root points at the new ones.
        /// </summary>
        private static void RebuildMaps()
        {
            var baseLayer = new NativeMap(LayerEntries(BaseValues));
            var backgroundLayer = new NativeMap(Array.Empty<(uint, ulong, ulong)>());
            var localLayers = LocalValues.Count > 0 ? new List<NativeMap> { new(LayerEntries(LocalValues)) } : new List<NativeMap>();
            var localContainer = new NativeMap(localLayers.Select((layer, index) => ((uint)index, Address(layer), 0UL)));
            var rootEntries = new[] { (0u, Address(baseLayer), 0UL), (1u, Address(backgroundLayer), 0UL), (2u, Address(localContainer), 0UL) };
            if (rootMap is null)
            {
                rootMap = new NativeMap(rootEntries);
                SharedSettings.m_settings.m_modelCoreVariant.m_variantPtrNative = rootMap.Container;
            }
            else
            {
                rootMap.Rebuild(rootEntries);
            }

            var oldLayers = layerMaps;
            layerMaps = new List<NativeMap> { baseLayer, backgroundLayer, localContainer };
            layerMaps.AddRange(localLayers);
            oldLayers.ForEach(layer => layer.Dispose());
        }

        private static ulong Address(NativeMap map) => unchecked((ulong)map.Container.ToInt64());
    }
}

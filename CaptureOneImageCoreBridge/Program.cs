/*
 * Runs a line-based bridge over standard input and output: each tab-separated "convert" line
 * carries base64 UTF-8 file and proxy paths plus red, green and blue values, and gets back one
 * "ok" line with temperature and tint or one "error" line. ImageCoreBridgeHost is built once from
 * the install directory given as the first argument. It preloads the native library from that
 * directory, loads the wrapper assembly, finds its types and methods by reflection, and calls the
 * static initializer. Each conversion reuses a cached image object while the file and proxy paths
 * stay the same. Diagnostics go to stderr, so stdout carries only replies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace CaptureOneImageCoreBridge;

internal static class Program
{
    /// <summary>
    /// Returns 1 only when startup fails, such as a missing argument or a host constructor
    /// exception; it returns 0 when input ends. Per-command exceptions are caught inside the loop,
    /// so one bad line never ends the process.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                throw new InvalidOperationException("Capture One install directory argument is required.");
            }

            var host = new ImageCoreBridgeHost(args[0]);
            string? line;
            // Reads until end of input, and each non-blank line gets exactly one reply line, so a
            // caller can pair replies with requests in order.
            while ((line = Console.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    Console.WriteLine(ExecuteCommand(host, line));
                }
                catch (Exception ex)
                {
                    // Sanitize turns CR, LF and tab into spaces, so the message stays one line and
                    // one field and the reply framing is kept.
                    Console.WriteLine($"error\t{Sanitize(ex.Message)}");
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Splits on tab with no trimming, so the command name and each field must be exact apart from
    /// the case of the command word.
    /// </summary>
    private static string ExecuteCommand(ImageCoreBridgeHost host, string line)
    {
        var parts = line.Split('\t');
        if (parts.Length == 0)
        {
            throw new InvalidOperationException("Bridge command is empty.");
        }

        if (string.Equals(parts[0], "convert", StringComparison.OrdinalIgnoreCase))
        {
            // Needs at least six fields; any fields beyond the sixth are ignored.
            if (parts.Length < 6)
            {
                throw new InvalidOperationException("convert command requires filePath, proxyPath, red, green, blue.");
            }

            string filePath = DecodeArgument(parts[1]);
            string proxyPath = DecodeArgument(parts[2]);
            // With the invariant culture and AllowThousands, "1,234.5" parses as 1234.5, and a
            // comma is never read as a decimal separator. A malformed number throws
            // FormatException, which becomes an error reply.
            double red = double.Parse(parts[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            double green = double.Parse(parts[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            double blue = double.Parse(parts[5], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);

            var result = host.Convert(filePath, proxyPath, red, green, blue);
            // "R" formatting writes each double so it parses back to exactly the same value on the
            // caller side.
            return string.Format(CultureInfo.InvariantCulture, "ok\t{0:R}\t{1:R}", result.Temperature, result.Tint);
        }

        throw new InvalidOperationException($"Unsupported bridge command: {parts[0]}");
    }

    /// <summary>
    /// Paths travel as base64 so that tabs or newlines inside a path cannot break the line framing.
    /// An empty field yields an empty string, and invalid base64 throws FormatException, which is
    /// reported as an error reply.
    /// </summary>
    private static string DecodeArgument(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var bytes = Convert.FromBase64String(value);
        return Encoding.UTF8.GetString(bytes);
    }

    private static string Sanitize(string text)
        => text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
}

internal sealed class ImageCoreBridgeHost
{
    /// <summary>
    /// Simple names for which ResolveAssembly first returns an assembly already loaded in the
    /// process, before looking for a same-named file in the install directory. Lookups are ordinal,
    /// so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> FrameworkAssemblies = new(StringComparer.Ordinal)
    {
        "System.Runtime",
        "System.Private.CoreLib",
        "System.Collections",
        "System.Linq",
        "System.Threading",
        "System.Reflection",
        "System.Globalization",
        "System.Text.Encoding",
        "System.IO.FileSystem",
        "System.Runtime.InteropServices",
        "System.ObjectModel",
        "System.Collections.Concurrent",
        "System.Threading.Thread",
        "System.Diagnostics.Tracing",
        "System.Memory",
        "System.Buffers",
        "System.Numerics.Vectors",
        "System.Runtime.Extensions",
        "System.Runtime.Intrinsics"
    };

    private readonly string installDirectory;
    private readonly Assembly imageCoreAssembly;
    private readonly Type imageCoreType;
    private readonly Type imageCoreImageType;
    private readonly MethodInfo createImageMethod;
    private readonly MethodInfo convertMethod;

    /// <summary>
    /// Cache of the last created image and the two paths it came from; EnsureImage sets all three
    /// together.
    /// </summary>
    private object? currentImage;
    private string? currentFilePath;
    private string? currentProxyPath;

    /// <summary>
    /// The steps run in a required order. The resolver is hooked before the wrapper assembly is
    /// loaded so its dependencies can be found in the install directory. The native library is
    /// loaded before the wrapper assembly and any reflection over it. Any failure throws, and Main
    /// then exits with code 1.
    /// </summary>
    public ImageCoreBridgeHost(string installDirectory)
    {
        if (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory))
        {
            throw new DirectoryNotFoundException("Capture One install directory was not found.");
        }

        this.installDirectory = installDirectory;
        // The handler is never removed, so it serves every assembly resolution for the rest of the
        // process.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;

        var nativePath = Path.Combine(installDirectory, "ImgCoreDll.dll");
        if (!File.Exists(nativePath))
        {
            throw new FileNotFoundException("ImgCoreDll.dll was not found.", nativePath);
        }

        // This changes the DLL search for the whole process to the default system locations plus
        // directories added with AddDllDirectory. The next call adds the install directory so its
        // dependencies stay findable.
        if (!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | LOAD_LIBRARY_SEARCH_USER_DIRS))
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.InvariantCulture, "SetDefaultDllDirectories failed, error={0}", Marshal.GetLastWin32Error()));
        }

        var directoryResult = AddDllDirectory(installDirectory);
        if (directoryResult == IntPtr.Zero)
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.InvariantCulture, "AddDllDirectory failed for {0}, error={1}", installDirectory, Marshal.GetLastWin32Error()));
        }

        // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR also searches the folder of the library being loaded
        // for its own dependencies. The handle is not stored or freed, so the library stays loaded
        // for the life of the process.
        var nativeHandle = LoadLibraryEx(nativePath, IntPtr.Zero, LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | LOAD_LIBRARY_SEARCH_USER_DIRS | LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR);
        if (nativeHandle == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            var message = new Win32Exception(error).Message;
            Console.Error.WriteLine("LoadLibrary 失败");
            Console.Error.WriteLine($"Path: {nativePath}");
            Console.Error.WriteLine($"Error: {error}");
            Console.Error.WriteLine($"Message: {message}");
            throw new InvalidOperationException("LoadLibrary failed for ImgCoreDll.dll.");
        }

        var imageCorePath = Path.Combine(installDirectory, "P1.C1.ImageCoreWrapper.dll");
        if (!File.Exists(imageCorePath))
        {
            throw new FileNotFoundException("P1.C1.ImageCoreWrapper.dll was not found.", imageCorePath);
        }

        imageCoreAssembly = Assembly.LoadFrom(imageCorePath);
        Console.Error.WriteLine($"[bridge] loaded P1.C1.ImageCoreWrapper, version={imageCoreAssembly.GetName().Version}");

        // FindType matches on the type's simple name alone, ignoring the namespace.
        imageCoreType = FindType(imageCoreAssembly, "ImageCore");
        Console.Error.WriteLine($"[bridge] found ImageCore type: {imageCoreType.FullName}");

        imageCoreImageType = FindType(imageCoreAssembly, "ImageCoreImage");
        Console.Error.WriteLine($"[bridge] found ImageCoreImage type: {imageCoreImageType.FullName}");

        createImageMethod = FindCreateMethod(imageCoreImageType);
        convertMethod = FindConvertMethod(imageCoreImageType);
        Console.Error.WriteLine($"[bridge] Create method: {createImageMethod}");
        Console.Error.WriteLine($"[bridge] Convert method: {convertMethod}");

        var staticInitMethod = imageCoreType.GetMethod(
            "StaticInit",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException(imageCoreType.FullName, "StaticInit");

        Console.Error.WriteLine($"[bridge] StaticInit method: {staticInitMethod}");

        // Assumes StaticInit takes exactly one parameter, because BuildArguments throws when
        // counts differ. The -1 is converted to the parameter's type, or replaced by a default if
        // that parameter is by-ref.
        var args = BuildArguments(
            staticInitMethod.GetParameters(),
            new object?[] { -1 });

        Console.Error.WriteLine("[bridge] calling StaticInit...");
        staticInitMethod.Invoke(null, args);
        Console.Error.WriteLine("[bridge] StaticInit done.");
    }

    /// <summary>
    /// The five values map to red, green, blue and two out slots. The nulls are placeholders,
    /// because BuildArguments fills by-ref slots with defaults. Invoke writes the out values back
    /// into the same args array, which is why args[3] and args[4] are read afterwards.
    /// </summary>
    public ConversionResult Convert(string filePath, string proxyPath, double red, double green, double blue)
    {
        EnsureImage(filePath, proxyPath);

        var args = BuildArguments(
            convertMethod.GetParameters(),
            new object?[] { red, green, blue, null, null });

        Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "[bridge] calling Convert r={0:R} g={1:R} b={2:R}...", red, green, blue));
        convertMethod.Invoke(currentImage, args);

        double temperature = System.Convert.ToDouble(args[3], CultureInfo.InvariantCulture);
        double tint = System.Convert.ToDouble(args[4], CultureInfo.InvariantCulture);
        Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "[bridge] convert ok, temp={0:R} tint={1:R}", temperature, tint));
        return new ConversionResult(temperature, tint);
    }

    /// <summary>
    /// A null proxy path counts as empty. Paths are compared without regard to case, so "C:\a.raw"
    /// after "c:\A.RAW" reuses the cached image instead of creating another.
    /// </summary>
    private void EnsureImage(string filePath, string proxyPath)
    {
        var safeProxyPath = proxyPath ?? string.Empty;
        if (currentImage is not null &&
            string.Equals(currentFilePath, filePath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(currentProxyPath, safeProxyPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "[bridge] Create image: file={0} proxy={1}", filePath, safeProxyPath));
        currentImage = createImageMethod.Invoke(null, new object?[] { filePath, safeProxyPath })
            ?? throw new InvalidOperationException("ImageCoreImage.Create returned null.");

        // These are assigned only after Create returns a non-null image. If Create throws or
        // returns null, the throw happens before any assignment, so the old image and its paths
        // stay consistent.
        currentFilePath = filePath;
        currentProxyPath = safeProxyPath;
    }

    /// <summary>
    /// Only the requested simple name is used; version, culture and key are ignored. Framework
    /// names resolve first to an already-loaded assembly. Any other name tries a same-named file in
    /// the install directory, and if LoadFrom throws, it falls back to an already-loaded match.
    /// Otherwise it returns an already-loaded match or null, and null lets the runtime fail the
    /// load.
    /// </summary>
    private Assembly? ResolveAssembly(object? sender, ResolveEventArgs args)
    {
        var assemblyName = new AssemblyName(args.Name);
        var simpleName = assemblyName.Name ?? string.Empty;

        if (FrameworkAssemblies.Contains(simpleName))
        {
            var loadedFromRuntime = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a =>
                {
                    var name = a.GetName().Name;
                    return name is not null && string.Equals(name, simpleName, StringComparison.Ordinal);
                });

            if (loadedFromRuntime is not null)
            {
                return loadedFromRuntime;
            }
        }

        var candidate = Path.Combine(installDirectory, simpleName + ".dll");
        if (File.Exists(candidate))
        {
            try
            {
                return Assembly.LoadFrom(candidate);
            }
            catch
            {
                var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a =>
                    {
                        var name = a.GetName().Name;
                        return name is not null && string.Equals(name, simpleName, StringComparison.Ordinal);
                    });

                if (alreadyLoaded is not null)
                {
                    return alreadyLoaded;
                }

                return null;
            }
        }

        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a =>
            {
                var name = a.GetName().Name;
                return name is not null && string.Equals(name, simpleName, StringComparison.Ordinal);
            });

        return loaded;
    }

    /// <summary>
    /// When some types fail to load, ex.Types holds null in their places, hence the null filter.
    /// The loader exceptions are logged to stderr and the search continues with the types that did
    /// load.
    /// </summary>
    private static Type FindType(Assembly assembly, string simpleName)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types ?? Array.Empty<Type>();
            Console.Error.WriteLine("GetTypes failed. LoaderExceptions:");
            if (ex.LoaderExceptions is not null)
            {
                foreach (var loaderException in ex.LoaderExceptions)
                {
                    Console.Error.WriteLine("  - " + (loaderException?.ToString() ?? "<null>"));
                }
            }
            else
            {
                Console.Error.WriteLine("  <null>");
            }
        }

        return types.FirstOrDefault(type => type is not null && string.Equals(type.Name, simpleName, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"Failed to locate type {simpleName} in assembly {assembly.FullName}.");
    }

    /// <summary>
    /// Picks the first static "Create" taking exactly two strings, called by EnsureImage as
    /// (filePath, proxyPath).
    /// </summary>
    private static MethodInfo FindCreateMethod(Type imageType)
        => imageType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                   .FirstOrDefault(method =>
                   {
                       if (!string.Equals(method.Name, "Create", StringComparison.Ordinal))
                       {
                           return false;
                       }

                       var parameters = method.GetParameters();
                       return parameters.Length == 2
                           && parameters[0].ParameterType == typeof(string)
                           && parameters[1].ParameterType == typeof(string);
                   })
               ?? throw new MissingMethodException(imageType.FullName, "Create");

    /// <summary>
    /// Requires an instance method with five parameters, the last two of them out. The first three
    /// types are not checked; CoerceValue converts the doubles to whatever they are.
    /// </summary>
    private static MethodInfo FindConvertMethod(Type imageType)
        => imageType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                   .FirstOrDefault(method =>
                   {
                       if (!string.Equals(method.Name, "ConvertRedGreenBlueToTemperatureAndTint", StringComparison.Ordinal))
                       {
                           return false;
                       }

                       var parameters = method.GetParameters();
                       return parameters.Length == 5 && parameters[3].IsOut && parameters[4].IsOut;
                   })
               ?? throw new MissingMethodException(imageType.FullName, "ConvertRedGreenBlueToTemperatureAndTint");

    /// <summary>
    /// Example: for parameters (double, double, double, out double, out double) and values {1.0,
    /// 2.0, 3.0, null, null}, the result is {1.0, 2.0, 3.0, 0.0, 0.0}. A by-ref slot always gets
    /// its element type's default, whatever value was provided.
    /// </summary>
    private static object?[] BuildArguments(ParameterInfo[] parameters, object?[] providedValues)
    {
        if (parameters.Length != providedValues.Length)
        {
            throw new InvalidOperationException("Provided argument count does not match method signature.");
        }

        var result = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameterType = parameters[i].ParameterType;
            if (parameterType.IsByRef)
            {
                var elementType = parameterType.GetElementType() ?? typeof(object);
                result[i] = CreateDefaultValue(elementType);
                continue;
            }

            result[i] = CoerceValue(providedValues[i], parameterType);
        }

        return result;
    }

    /// <summary>
    /// Null becomes the type's default, such as 0 for numbers or null for references. A compatible
    /// value is passed through as is, and anything else goes through ChangeType, so the int -1
    /// becomes -1L for a long parameter. An impossible conversion throws InvalidCastException.
    /// </summary>
    private static object? CoerceValue(object? value, Type targetType)
    {
        if (value is null)
        {
            return CreateDefaultValue(targetType);
        }

        if (targetType.IsInstanceOfType(value))
        {
            return value;
        }

        return System.Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }

    private static object? CreateDefaultValue(Type targetType)
        => targetType.IsValueType ? Activator.CreateInstance(targetType) : null;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AddDllDirectory(string NewDirectory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

    /// <summary>
    /// Standard Win32 flag values shared by SetDefaultDllDirectories and LoadLibraryEx.
    /// </summary>
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
    private const uint LOAD_LIBRARY_SEARCH_USER_DIRS    = 0x00000400;
    private const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100;
}

/// <summary>
/// Immutable temperature and tint pair returned by Convert and formatted into the "ok" reply.
/// </summary>
internal readonly struct ConversionResult
{
    public ConversionResult(double temperature, double tint)
    {
        Temperature = temperature;
        Tint = tint;
    }

    public double Temperature { get; }

    public double Tint { get; }
}

/*
 * Resolves assemblies the runtime cannot find on its own by serving copies embedded as manifest
 * resources in the executing assembly. Attach subscribes ResolveAssembly to the current
 * AppDomain's AssemblyResolve event, and does so only on its first call. Each request first checks
 * a cache of names that already failed. It then looks for an already loaded assembly with the same
 * simple name and culture, and finally tries the resource table filled by the static constructor,
 * inflating resources whose names end in ".compressed". Names that still fail are cached as
 * misses, and retargetable ones are passed to Assembly.Load(AssemblyName).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura{
    /// <summary>
    /// Static, so its tables and flags are shared by every resolve request in the AppDomain; the
    /// type initializer fills assemblyNames before any member runs.
    /// </summary>
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, since AssemblyResolve may be raised on several threads at once.
        /// </summary>
        private static readonly object nullCacheLock = new object();
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a null culture to the empty string, so a null culture and the invariant (neutral)
        /// culture, whose Name is empty, compare as equal.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture both match, ignoring
        /// case; version and public key token are not compared, so any loaded version satisfies the
        /// request.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0 at end of stream, writing only the
        /// bytes each Read actually returned.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Opens a manifest resource by its full name. A name ending in ".compressed" is inflated
        /// with Deflate into a new MemoryStream; any other name returns the raw resource stream,
        /// which is null if no such resource exists.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".compressed"))
            {
                using (var arrStream = thisAssembly.GetManifestResourceStream(fullname))
                using (var zipStream = new DeflateStream(arrStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(zipStream, memStream);
                    // Rewinds so the caller reads from the first byte; the resource and Deflate
                    // streams are disposed on return, while the caller owns the MemoryStream.
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return thisAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the key is absent from the map, which callers treat as "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer to the stream's full Length, so the stream must report a Length, as
            // the decompressed MemoryStream does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        #pragma warning disable 618
        /// <summary>
        /// Builds the lookup key from the lowercase simple name, prefixed with the culture name for
        /// satellite assemblies. It then loads the assembly bytes, plus the symbol bytes when
        /// symbolNames has the same key, and returns null if no assembly resource matches.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                // Example: name "MahApps.Metro.resources" with culture "de" gives the key
                // "de.mahapps.metro.resources", which the static constructor does not register, so
                // null is returned; a neutral culture has an empty Name and adds no prefix.
                assemblyName = $"{requestedAssemblyName.CultureInfo.Name}.{assemblyName}";
            }
            byte[] assemblyBytes;
            // The bytes are copied out inside the using block, so the stream is disposed before
            // Assembly.Load runs.
            using (var assemblyStream = LoadStream(assemblyNames, assemblyName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyBytes = ReadStream(assemblyStream);
            }
            // The static constructor adds no symbol entries, so this lookup returns null and the
            // overload without symbols is used.
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                if (symbolsStream != null)
                {
                    var symbolsBytes = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyBytes, symbolsBytes);
                }
            }
            return Assembly.Load(assemblyBytes);
        }
        #pragma warning restore 618

        /// <summary>
        /// AssemblyResolve handler. Example: "Newtonsoft.Json, Version=..., Culture=neutral,
        /// PublicKeyToken=..." parses to the simple name Newtonsoft.Json and the key
        /// "newtonsoft.json". If no assembly of that name is already loaded, the handler loads the
        /// resource "costura.newtonsoft.json.dll.compressed".
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // Names that failed before return null at once, skipping the scan of loaded assemblies
            // and the resource reads; the key is the full display name, so each version is cached
            // separately.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            // A loaded copy wins over the embedded one, so repeated requests do not load the same
            // bytes into the AppDomain again.
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The miss is recorded before the retargetable load below, so a nested
                    // AssemblyResolve for the same name during that load returns null instead of
                    // recursing.
                    nullCache[e.Name] = true;
                }

                // The equality test means this branch runs only when Retargetable is the only flag
                // set on the requested name.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    // This is needed to load retargetable assemblies
                    // See https://blogs.msdn.microsoft.com/suzcook/2003/09/19/loading-a-retargetable-assembly/
                    // In short: .NET won't resolve these assemblies by itself, so they must be resolved with Assembly.Load(AssemblyName)
#pragma warning disable 618
                    assembly = Assembly.Load(requestedAssemblyName);
#pragma warning restore 618
                }
            }

            // Null means unresolved, and the runtime then reports its usual load failure unless
            // another handler supplies the assembly.
            return assembly;
        }

        /// <summary>
        /// 0 until Attach first runs, then 1; written only through Interlocked.Exchange.
        /// </summary>
        private static int isAttached;


        /// <summary>
        /// Maps a lowercase simple name, or a culture-prefixed name, to the manifest resource that
        /// holds that assembly.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys must be lowercase to match the lowercased lookup, and they must be unique, since
        /// Dictionary.Add throws on a duplicate and would make the type initializer fail. An
        /// embedded library needs an entry here to be resolvable.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("adorners", "costura.adorners.dll.compressed");
            assemblyNames.Add("aliyun.log", "costura.aliyun.log.dll.compressed");
            assemblyNames.Add("aliyun.oss", "costura.aliyun.oss.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.base.v2", "costura.zenvitor.commutilities.base.v2.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities", "costura.zenvitor.commutilities.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.native", "costura.zenvitor.commutilities.native.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.services.base", "costura.zenvitor.commutilities.services.base.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.services.http", "costura.zenvitor.commutilities.services.http.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.services.media", "costura.zenvitor.commutilities.services.media.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.services.oss", "costura.zenvitor.commutilities.services.oss.dll.compressed");
            assemblyNames.Add("zenvitor.commutilities.services.reccloud", "costura.zenvitor.commutilities.services.reccloud.dll.compressed");
            assemblyNames.Add("zenvitor.effects", "costura.zenvitor.effects.dll.compressed");
            assemblyNames.Add("zenvitor.infrastructure", "costura.zenvitor.infrastructure.dll.compressed");
            assemblyNames.Add("zenvitor.media.ffmpeg", "costura.zenvitor.media.ffmpeg.dll.compressed");
            assemblyNames.Add("zenvitor.ui.prompts", "costura.zenvitor.ui.prompts.dll.compressed");
            assemblyNames.Add("zenvitorminiblink", "costura.zenvitorminiblink.dll.compressed");
            assemblyNames.Add("attachedcommandbehavior", "costura.attachedcommandbehavior.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("google.protocolbuffers", "costura.google.protocolbuffers.dll.compressed");
            assemblyNames.Add("guilabs.undo", "costura.guilabs.undo.dll.compressed");
            assemblyNames.Add("hardcodet.wpf.taskbarnotification", "costura.hardcodet.wpf.taskbarnotification.dll.compressed");
            assemblyNames.Add("inifileparser", "costura.inifileparser.dll.compressed");
            assemblyNames.Add("log4net", "costura.log4net.dll.compressed");
            assemblyNames.Add("lz4sharp", "costura.lz4sharp.dll.compressed");
            assemblyNames.Add("mahapps.metro", "costura.mahapps.metro.dll.compressed");
            assemblyNames.Add("materialdesigncolors", "costura.materialdesigncolors.dll.compressed");
            assemblyNames.Add("materialdesignthemes.mahapps", "costura.materialdesignthemes.mahapps.dll.compressed");
            assemblyNames.Add("materialdesignthemes.wpf", "costura.materialdesignthemes.wpf.dll.compressed");
            assemblyNames.Add("microsoft.expression.controls", "costura.microsoft.expression.controls.dll.compressed");
            assemblyNames.Add("microsoft.expression.drawing", "costura.microsoft.expression.drawing.dll.compressed");
            assemblyNames.Add("microsoft.expression.effects", "costura.microsoft.expression.effects.dll.compressed");
            assemblyNames.Add("microsoft.expression.interactions", "costura.microsoft.expression.interactions.dll.compressed");
            assemblyNames.Add("microsoft.expression.prototyping.interactivity", "costura.microsoft.expression.prototyping.interactivity.dll.compressed");
            assemblyNames.Add("microsoft.expression.prototyping.sketchcontrols", "costura.microsoft.expression.prototyping.sketchcontrols.dll.compressed");
            assemblyNames.Add("microsoft.sdk.expression.blend", "costura.microsoft.sdk.expression.blend.dll.compressed");
            assemblyNames.Add("microsoft.windows.shell", "costura.microsoft.windows.shell.dll.compressed");
            assemblyNames.Add("microsoft.windowsapicodepack", "costura.microsoft.windowsapicodepack.dll.compressed");
            assemblyNames.Add("microsoft.windowsapicodepack.shell", "costura.microsoft.windowsapicodepack.shell.dll.compressed");
            assemblyNames.Add("microsoft.windowsapicodepack.shellextensions", "costura.microsoft.windowsapicodepack.shellextensions.dll.compressed");
            assemblyNames.Add("mono.cecil", "costura.mono.cecil.dll.compressed");
            assemblyNames.Add("mono.cecil.mdb", "costura.mono.cecil.mdb.dll.compressed");
            assemblyNames.Add("mono.cecil.pdb", "costura.mono.cecil.pdb.dll.compressed");
            assemblyNames.Add("mono.cecil.rocks", "costura.mono.cecil.rocks.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("nhotkey", "costura.nhotkey.dll.compressed");
            assemblyNames.Add("nhotkey.wpf", "costura.nhotkey.wpf.dll.compressed");
            assemblyNames.Add("parallelextensionsextras", "costura.parallelextensionsextras.dll.compressed");
            assemblyNames.Add("reactiveproperty", "costura.reactiveproperty.dll.compressed");
            assemblyNames.Add("reactiveproperty.net45", "costura.reactiveproperty.net45.dll.compressed");
            assemblyNames.Add("reactiveui.blend", "costura.reactiveui.blend.dll.compressed");
            assemblyNames.Add("reactiveui", "costura.reactiveui.dll.compressed");
            assemblyNames.Add("reactiveui.events", "costura.reactiveui.events.dll.compressed");
            assemblyNames.Add("reactiveui.fody.helpers", "costura.reactiveui.fody.helpers.dll.compressed");
            assemblyNames.Add("servicestack.text", "costura.servicestack.text.dll.compressed");
            assemblyNames.Add("sharpdx.direct3d9", "costura.sharpdx.direct3d9.dll.compressed");
            assemblyNames.Add("sharpdx", "costura.sharpdx.dll.compressed");
            assemblyNames.Add("sharpvectors.converters", "costura.sharpvectors.converters.dll.compressed");
            assemblyNames.Add("sharpvectors.converters.wpf", "costura.sharpvectors.converters.wpf.dll.compressed");
            assemblyNames.Add("sharpvectors.core", "costura.sharpvectors.core.dll.compressed");
            assemblyNames.Add("sharpvectors.css", "costura.sharpvectors.css.dll.compressed");
            assemblyNames.Add("sharpvectors.dom", "costura.sharpvectors.dom.dll.compressed");
            assemblyNames.Add("sharpvectors.model", "costura.sharpvectors.model.dll.compressed");
            assemblyNames.Add("sharpvectors.rendering.gdi", "costura.sharpvectors.rendering.gdi.dll.compressed");
            assemblyNames.Add("sharpvectors.rendering.wpf", "costura.sharpvectors.rendering.wpf.dll.compressed");
            assemblyNames.Add("sharpvectors.runtime", "costura.sharpvectors.runtime.dll.compressed");
            assemblyNames.Add("sharpvectors.runtime.wpf", "costura.sharpvectors.runtime.wpf.dll.compressed");
            assemblyNames.Add("splat", "costura.splat.dll.compressed");
            assemblyNames.Add("system.interactive", "costura.system.interactive.dll.compressed");
            assemblyNames.Add("system.reactive.core", "costura.system.reactive.core.dll.compressed");
            assemblyNames.Add("system.reactive.interfaces", "costura.system.reactive.interfaces.dll.compressed");
            assemblyNames.Add("system.reactive.linq", "costura.system.reactive.linq.dll.compressed");
            assemblyNames.Add("system.reactive.platformservices", "costura.system.reactive.platformservices.dll.compressed");
            assemblyNames.Add("system.reactive.windows.threading", "costura.system.reactive.windows.threading.dll.compressed");
            assemblyNames.Add("system.windows.interactivity", "costura.system.windows.interactivity.dll.compressed");
            assemblyNames.Add("writeablebitmapex.wpf", "costura.writeablebitmapex.wpf.dll.compressed");
            assemblyNames.Add("xceed.wpf.toolkit", "costura.xceed.wpf.toolkit.dll.compressed");
            assemblyNames.Add("zlibnet", "costura.zlibnet.dll.compressed");
        }

        public static void Attach()
        {
            // Exchange sets the flag and returns its previous value, so only the first caller
            // subscribes, even under concurrent calls; without this check the handler could be
            // added twice and run twice per request.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            // Must run before code first touches a type from an embedded assembly, because
            // resolution only starts once this handler is attached.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

    }
}

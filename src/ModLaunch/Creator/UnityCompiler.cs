using System.Reflection.PortableExecutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ModScriptX;
using ModLaunch.Features;

namespace ModLaunch.Creator;

    /// <summary>
    /// Roslyn, in-process, for the plugin: Target.CompileCSharp builds a Unity game's
    /// plugin C# into a dll against the game's own Managed assemblies and BepInEx's core,
    /// without an SDK on the machine. It returns the diagnostics synchronously.
    /// </summary>
    public static class UnityCompiler
    {
        /// <summary>Hands this in-process compiler to the script engine's C# target.</summary>
        public static void Register() => Target.CompileCSharp = Compile;
        /// <summary>One source, the game's references, the game's Managed folder. Returns null on success, else up to 20 errors in Roslyn's own text with the file name, line and column in it.</summary>
        public static string Compile(string source, string assembly, string outDir, string gameDir)
        {
            // Collecting references comes first. An empty table means no *_Data/Managed folder
            // held a readable managed dll, and compiling against nothing would only bury that
            // under a flood of missing-type errors.
            var refs = References(gameDir, out var csharpDll);
            if (refs.Count == 0) return "no game assemblies found (*_Data/Managed)";
            // The file path given here names the source as "{assembly}.cs" in Roslyn's
            // diagnostics.
            var tree = CSharpSyntaxTree.ParseText(source,
                new CSharpParseOptions(LanguageVersion.Latest, DocumentationMode.Parse), $"{assembly}.cs");
            var csc = CSharpCompilation.Create(assembly, [tree], refs.Select(r => r.Reference),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Release, allowUnsafe: true, platform: Platform.AnyCpu));
            // The dll is emitted into memory, so a failed compile writes nothing. outDir is only
            // created after success.
            using var dll = new MemoryStream();
            var emit = csc.Emit(dll);
            if (!emit.Success)
                return string.Join("\n", emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(20)
                    .Select(d => { var p = d.Location.GetLineSpan(); return $"{assembly}.cs({p.StartLinePosition.Line + 1},{p.StartLinePosition.Character + 1}): {d.Id}: {d.GetMessage()}"; }));
            Directory.CreateDirectory(outDir);
            // Any dll from an earlier build with the same assembly name is overwritten.
            File.WriteAllBytes(Path.Combine(outDir, $"{assembly}.dll"), dll.ToArray());
            // the bundled Microsoft.CSharp the plugin was built against goes next to it,
            // since the game does not ship one.
            if (csharpDll is not null) File.WriteAllBytes(Path.Combine(outDir, "Microsoft.CSharp.dll"), csharpDll);
            return null;
        }

        static List<Ref> References(string gameDir, out byte[] bundleCSharp)
        {
            bundleCSharp = null;
            // Names are compared case-insensitively and the first file of a name wins. Managed is
            // scanned before BepInEx/core, so the game's copy of an assembly shadows BepInEx's.
            var list = new List<Ref>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This takes the first *_Data folder that has a Managed subfolder. Enumeration order
            // comes from the file system.
            string managed = Directory.Exists(gameDir)
                ? Directory.EnumerateDirectories(gameDir, "*_Data").Select(d => Path.Combine(d, "Managed")).FirstOrDefault(Directory.Exists) : null;
            Add(managed);
            // Without a Managed folder there is no game, so BepInEx's core is not added either and
            // the caller reports it.
            if (list.Count == 0) return list;
            Add(Path.Combine(gameDir, "BepInEx", "core"));
            // Microsoft.CSharp is how the compiler reaches its dynamic functions, and a
            // game does not ship it: the same file the compiler writes out beside the dll
            // travels out of this assembly's own resources.
            if (!names.Contains("Microsoft.CSharp"))
                if (Embedded() is { } bytes)
                {
                    // Returned so Compile can write the same bytes it compiled against.
                    bundleCSharp = bytes;
                    list.Add(new Ref("Microsoft.CSharp", MetadataReference.CreateFromImage(bytes)));
                }
            return list;

            // plugin references are every managed dll in the game's Managed folder and
            // BepInEx's core. A managed dll Roslyn cannot read (mixed native, obfuscated)
            // is skipped rather than failing the whole table.
            void Add(string dir)
            {
                if (dir is null || !Directory.Exists(dir)) return;
                foreach (var f in Directory.EnumerateFiles(dir, "*.dll"))
                {
                    // The name is claimed before the managed check, so a skipped file still keeps
                    // a same-named file in a later folder out.
                    if (!names.Add(Path.GetFileNameWithoutExtension(f)) || !IsManaged(f)) continue;
                    try { list.Add(new Ref(Path.GetFileNameWithoutExtension(f), MetadataReference.CreateFromFile(f))); }
                    catch { }
                }
            }
        }
        // not every *.dll beside a game is IL: UnityPlayer and the vendored natives
        // are unmanaged PE files that CreateFromFile throws BadImageFormat on.
        // PortableExecutable's own check is the real test, the extension is just caught.
        static bool IsManaged(string file)
        {
            // Any file that cannot be opened or is not a PE image, such as an empty one, counts as
            // unmanaged.
            try { using var fs = File.OpenRead(file); using var pe = new PEReader(fs); return pe.HasMetadata; }
            catch { return false; }
        }
        /// <summary>The compiler's runtime assembly, out of our own manifest: the dynamic functions live behind it.</summary>
        static byte[] Embedded()
        {
            // When the resource is absent, no Microsoft.CSharp reference is added and none is
            // written beside the dll.
            using var s = typeof(UnityCompiler).Assembly.GetManifestResourceStream("modscript-Microsoft.CSharp.dll");
            if (s is null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms); return ms.ToArray();
        }

        sealed record Ref(string Name, MetadataReference Reference);

        [SelfTest]
        static string UnityInjectEndToEnd()
        {
            // the whole chain: stub game assemblies, the example script injected
            // through Roslyn into a folder where BepInEx is already there, and the
            // eject that takes it out.
            var corlib = typeof(object).Assembly.Location;
            // Assembly.Location is empty in a single-file build, so there are no runtime dlls to
            // copy.
            if (corlib == "") return "skipped: single-file build has no assembly paths";
            // The process id keeps concurrent runs in separate processes out of each other's
            // folders.
            var root = Path.Combine(Path.GetTempPath(), "modlaunch-unity-" + Environment.ProcessId);
            try
            {
                string data = Directory.CreateDirectory(Path.Combine(root, "Probe_Data", "Managed")).FullName;
                // The runtime's managed dlls fill the Managed folder so the stub and the script
                // resolve the base types.
                foreach (var f in Directory.EnumerateFiles(Path.GetDirectoryName(corlib), "*.dll"))
                    if (IsManaged(f)) File.Copy(f, Path.Combine(data, Path.GetFileName(f)));
                // The root gets a Unity install's layout: UnityPlayer.dll, a *_Data/Managed folder
                // and BepInEx/core.
                File.WriteAllText(Path.Combine(root, "UnityPlayer.dll"), "");
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "core"));
                // a stub stands in for UnityEngine's assembly: the types the script
                // extends, resolvable the way a real game's are and nothing more.
                var ec = Stub("UnityEngine.CoreModule", """
                    namespace UnityEngine { public class Object {} public class Component : Object {} public class Behaviour : Component {} public class MonoBehaviour : Behaviour {} }
                    namespace UnityEngine.Events { public delegate void UnityAction<T0, T1>(T0 a, T1 b); }
                    namespace UnityEngine.SceneManagement
                    {
                        public struct Scene {}
                        public enum LoadSceneMode { Single, Additive }
                        public static class SceneManager { public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded { add {} remove {} } }
                    }
                    """, data, []);
                // and a stub of BepInEx's core
                Stub("BepInEx", """
                    namespace BepInEx.Logging { public class ManualLogSource { public void LogMessage(object o) {} public void LogInfo(object o) {} } }
                    namespace BepInEx
                    {
                        [System.AttributeUsage(System.AttributeTargets.Class)] public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) {} }
                        public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { protected BepInEx.Logging.ManualLogSource Logger { get; } = new BepInEx.Logging.ManualLogSource(); }
                    }
                    """, Path.Combine(root, "BepInEx", "core"), [ec]);
                var r = ModScriptX.Injector.Inject(ModLaunch.Views.CreatorPage.ArenaExample(), root);
                // The diagnostics go into the message so a wrong engine pick shows why.
                if (r.Target?.Id != "unity")
                    throw new Exception($"engine: {r.Target?.Id} {string.Join("; ", r.Doc.Diags.Select(d => d.Message))}");
                if (!Inject.Built(root, r.Doc.Id)) throw new Exception($"not built: {r.Note}");
                ModScriptX.Injector.Eject(r.Doc.Id, root);
                // The plugin folder is named ModScript_{Id}.
                if (Directory.Exists(Path.Combine(root, "BepInEx", "plugins", $"ModScript_{r.Doc.Id}")))
                    throw new Exception("eject left the plugin");
                return $"{r.Doc.Name}: C# built in-process into the plugin folder, eject removes it";
            }
            finally { try { Directory.Delete(root, true); } catch { } }

            // Each stub compiles against the runtime dlls plus extra. The BepInEx stub needs the
            // UnityEngine stub because BaseUnityPlugin derives from MonoBehaviour.
            string Stub(string name, string code, string dir, string[] extra)
            {
                var refs = Directory.EnumerateFiles(Path.GetDirectoryName(corlib), "*.dll")
                    .Where(IsManaged).Concat(extra).Select(n => MetadataReference.CreateFromFile(n));
                var csc = CSharpCompilation.Create(name, [CSharpSyntaxTree.ParseText(code)], refs,
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
                string path = Path.Combine(dir, name + ".dll");
                var emit = csc.Emit(path);
                if (!emit.Success) throw new Exception($"stub {name}: " + string.Join("; ", emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
                return path;
            }
        }

        [SelfTest]
        static string CompilesWithoutSdk()
        {
            var corlib = typeof(object).Assembly.Location;
            if (corlib == "") return "skipped: single-file build has no assembly paths";
            var root = Path.Combine(Path.GetTempPath(), "modlaunch-roslyn-" + Environment.ProcessId);
            try
            {
                // a few runtime dlls standing in for the game's Managed folder
                string managed = Directory.CreateDirectory(Path.Combine(root, "Probe_Data", "Managed")).FullName;
                // A dll missing from the runtime folder is just not copied.
                foreach (var need in new[] { "System.Private.CoreLib.dll", "System.Runtime.dll", "netstandard.dll" })
                {
                    var from = Path.Combine(Path.GetDirectoryName(corlib), need);
                    if (File.Exists(from)) File.Copy(from, Path.Combine(managed, need));
                }
                // outDir does not exist yet, which checks that Compile creates it.
                string outDir = Path.Combine(root, "BepInEx", "plugins", "ModScript_Probe");
                string err = Compile("public class ModScript_Probe { public static int Gold = 5; public int Add(int x) { Gold += x; return Gold; } }", "ModScript_Probe", outDir, root);
                if (err is not null) throw new Exception($"compile: {err}");
                if (!File.Exists(Path.Combine(outDir, "ModScript_Probe.dll"))) throw new Exception("dll missing");
                // real errors come back as Roslyn wrote them, line and all
                var bad = Compile("public class B { void F() { int x = \"text\"; } }", "B", outDir, root);
                if (bad is null || !bad.Contains("B.cs(1,") || !bad.Contains("CS0029")) throw new Exception($"error text: {bad}");
                // no game folder has to mean a message, not an exception
                var noGame = Compile("class C {}", "C", outDir, Path.Combine(root, "nowhere"));
                if (noGame is null || !noGame.Contains("Managed")) throw new Exception("no game");
                return "plugin dll built in-process, errors carry line numbers";
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }
    }

/*
 * Tests for ManagedPluginHost that compile small plug-in assemblies at run time with Roslyn, each
 * into its own GUID-named temporary folder, then load them and check which type is picked, how
 * dependencies beside the plug-in resolve, and what each call returns. Every source passed through
 * Load is prefixed with Usings, which declares a global ITCCPlugin interface for the plug-in to
 * implement. Dependency tests compile several files into one shared folder instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace PluginHost.Tests {
    public class ManagedPluginHostTests {
        /// <summary>
        /// The code the tests expect from CallFunction when no method matches both the name and a
        /// supported signature.
        /// </summary>
        private const int UnknownFunction = unchecked((int)0xFEDCBA98);
        private const string Usings = "using System; using System.Text; public interface ITCCPlugin {} ";

        // Compiles C# source into a file in dir and returns its path.
        private static string Compile(string dir, string fileName, string source, params string[] references) {
            string path = Path.Combine(dir, fileName);
            // Besides the given paths only the core library is referenced; passing a dependency's
            // path makes its types visible to the plug-in being compiled.
            var refs = references.Append(typeof(object).Assembly.Location).Select(r => MetadataReference.CreateFromFile(r));
            // The assembly name is the file name without extension, so "Counter.dll" yields
            // assembly Counter, the name recorded in a plug-in that references it.
            var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(fileName),
                new[] { CSharpSyntaxTree.ParseText(source) }, refs,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            var result = compilation.Emit(path);
            // On failure the compiler diagnostics become the assertion message.
            Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            return path;
        }

        private static string NewDir() {
            // Each call makes a new folder; nothing here deletes it.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugin-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static ManagedPluginHost Load(string source, string fileName = "Plugin.dll") {
            var host = new ManagedPluginHost();
            host.Load(Compile(NewDir(), fileName, Usings + source));
            return host;
        }

        [Fact]
        public void Load_PrefersTypeImplementingITCCPluginFromAnyNamespace() {
            // ByMethods would pass the fallback and the abstract type implements the interface,
            // yet the concrete type implementing ITCCPlugin from the Other namespace is expected.
            var host = Load("public class ByMethods { public object GetPluginInfo() { return null; } public void Initialize() {} } "
                + "namespace Other { public interface ITCCPlugin {} } "
                + "public abstract class Abstract : Other.ITCCPlugin {} public class Real : Other.ITCCPlugin {}");
            Assert.Equal("Real", host.PluginType.Name);
            Assert.IsType(host.PluginType, host.PluginInstance);
        }

        [Fact]
        public void Load_FallsBackToGetPluginInfoAndParameterlessInitialize() {
            // TakesArgument fails because Initialize has a parameter, NoInfo lacks GetPluginInfo,
            // and Static passes although both its members are static.
            var host = Load("public class TakesArgument { public object GetPluginInfo() { return null; } public void Initialize(int x) {} } "
                + "public class NoInfo { public void Initialize() {} } "
                + "public class Static { public static object GetPluginInfo() { return null; } public static void Initialize() {} }");
            Assert.Equal("Static", host.PluginType.Name);
        }

        [Fact]
        public void Load_ThrowsWhenNoPluginType() {
            // The only candidate lacks GetPluginInfo, so loading is expected to throw.
            Assert.Throws<InvalidOperationException>(() => Load("public class NoInfo { public void Initialize() {} }"));
        }

        [Theory]
        [InlineData(".dll")]
        [InlineData(".exe")]
        public void CallFunction_ResolvesDependencyFromPluginFolder(string extension) {
            string dir = NewDir();
            // For ".exe" the dependency is DependencyExe.exe and the plug-in UserExe.dll, so the
            // test checks that a dependency next to the plug-in is found under either extension.
            string dependency = Compile(dir, "Dependency" + extension.Substring(1) + extension,
                "public static class Dependency { public static int Value() { return 42; } }");
            var host = new ManagedPluginHost();
            host.Load(Compile(dir, "User" + extension.Substring(1) + ".dll",
                Usings + "public class P : ITCCPlugin { public int Use() { return Dependency.Value(); } }", dependency));
            // 42 comes back only if the host resolved Dependency from the plug-in's folder.
            Assert.Equal(42, host.CallFunction("Use", new StringBuilder()));
        }

        [Fact]
        public void CallFunction_SharesDependencyBetweenPlugins() {
            string dir = NewDir();
            string counter = Compile(dir, "Counter.dll", "public static class Counter { static int n; public static int Next() { return ++n; } }");
            var hosts = new[] { "First.dll", "Second.dll" }.Select(name => {
                var host = new ManagedPluginHost();
                host.Load(Compile(dir, name, Usings + "public class P : ITCCPlugin { public int Next() { return Counter.Next(); } }", counter));
                return host;
            }).ToArray();
            // Both plug-ins must share one loaded Counter, so its static count continues to 2;
            // separate copies would give 1 and 1.
            Assert.Equal(new[] { 1, 2 }, hosts.Select(host => host.CallFunction("Next", new StringBuilder())));
        }

        [Theory]
        [InlineData("public bool Initialize() { return true; }", true)]
        [InlineData("public bool Initialize() { return false; }", false)]
        [InlineData("public void Initialize() {}", true)]
        [InlineData("", true)]
        public void CallInitialize_ReturnsPluginResult(string method, bool expected) {
            var host = Load("public class P : ITCCPlugin { " + method + " }");
            Assert.Equal(expected, host.CallInitialize());
        }

        [Fact]
        public void RetrievePluginInfo_CopiesInfoProperties() {
            var host = Load("public class P : ITCCPlugin { public object GetPluginInfo() { return new { Name = \"N\", Author = \"A\", "
                + "Email = \"E\", WWW = \"W\", Description = \"D\", Functions = \"F\", Major = 1, Minor = 2, Build = 3 }; } }");
            host.RetrievePluginInfo();
            Assert.Equal("N A E W D F 1.2.3", string.Join(" ", host.InfoName, host.InfoAuthor, host.InfoEmail, host.InfoWWW,
                host.InfoDescription, host.InfoFunctions, host.InfoMajor + "." + host.InfoMinor + "." + host.InfoBuild));
        }

        [Fact]
        public void RetrievePluginInfo_FallsBackToFileNameAndEmptyStrings_AndRunsOnce() {
            // Name is null and only Minor is set, so the other info must fall back.
            var host = Load("public class P : ITCCPlugin { public int Calls; public object GetPluginInfo() { Calls++; return new { Name = (string)null, Minor = 5 }; } }",
                "Unnamed.dll");
            host.RetrievePluginInfo();
            host.RetrievePluginInfo();
            // The null name falls back to the file name without extension.
            Assert.Equal("Unnamed", host.InfoName);
            Assert.All(new[] { host.InfoAuthor, host.InfoEmail, host.InfoWWW, host.InfoDescription, host.InfoFunctions }, Assert.Empty);
            Assert.Equal(5, host.InfoMinor);
            // Two retrievals must invoke GetPluginInfo only once.
            Assert.Equal(1, host.PluginType.GetField("Calls").GetValue(host.PluginInstance));
        }

        [Theory]
        [InlineData("upper", "abc", 7, "ABC")]
        [InlineData("Length", "abcd", 4, "abcd")]
        [InlineData("NINE", "x", 9, "x")]
        [InlineData("Text", "x", 0, "x")]
        [InlineData("Two", "x", UnknownFunction, "x")]
        [InlineData("Missing", "x", UnknownFunction, "x")]
        public void CallFunction_DispatchesByNameAndSignature(string name, string arguments, int expected, string buffer) {
            var host = Load("public class P : ITCCPlugin { "
                + "public int Upper(StringBuilder b) { string s = b.ToString().ToUpper(); b.Clear().Append(s); return 7; } "
                + "public int Length(string s) { return s.Length; } "
                + "public static int Nine() { return 9; } "
                + "public string Text() { return \"t\"; } "
                + "public int Two(string a, string b) { return 1; } }");
            var sb = new StringBuilder(arguments);
            Assert.Equal(expected, host.CallFunction(name, sb));
            Assert.Equal(buffer, sb.ToString());
        }

        [Fact]
        public void CallShutdown_PassesEndProcessAndReturnsResult() {
            var host = Load("public class P : ITCCPlugin { public bool Shutdown(bool endProcess) { return endProcess; } }");
            Assert.True(host.CallShutdown(true));
            Assert.False(host.CallShutdown(false));
            // A plug-in without Shutdown is expected to report true.
            Assert.True(Load("public class P : ITCCPlugin {}").CallShutdown(false));
        }
    }
}

/*
 * Keeps a process-wide map from plugin name to plugin directory and answers the runtime's
 * AssemblyResolve requests by loading a matching .dll or .exe from one of those directories.
 * ManagedPluginHost.Load registers each plugin before loading it, and each resolved assembly is
 * cached by simple name so later requests get the same Assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PluginHost {
    // Resolves third-party DLL dependencies for plugins by searching
    // directories of loaded/registered plugin assemblies.
    internal sealed class PluginResolver {
        /// <summary>
        /// Created when the class is first used, which also subscribes OnResolve to AssemblyResolve
        /// for the process.
        /// </summary>
        public static PluginResolver Instance = new PluginResolver();
        /// <summary>
        /// Keyed by plugin file name without extension; registering the same name again replaces
        /// the directory.
        /// </summary>
        public Dictionary<string, string> Dirs;
        public Dictionary<string, Assembly> Loaded;

        // Constructor: initialize internal state
        public PluginResolver() {
            Dirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        // Register a plugin assembly directory
        public void Register(string assemblyPath) {
            string name = Path.GetFileNameWithoutExtension(assemblyPath);
            Dirs[name] = Path.GetDirectoryName(assemblyPath);
        }

        // Called by AppDomain.AssemblyResolve
        public Assembly OnResolve(object sender, ResolveEventArgs args) {
            string asmName = args.Name;
            // Version, culture and key are dropped from the display name, e.g. "Foo.Bar,
            // Culture=neutral" becomes Foo.Bar, so whatever file of that name is found is
            // accepted.
            int comma = asmName.IndexOf(',');
            if (comma > 0) {
                asmName = asmName.Substring(0, comma).Trim();
            }

            Assembly loaded;
            if (Loaded.TryGetValue(asmName, out loaded)) {
                return loaded;
            }

            // Directories are tried in dictionary order, with .dll before .exe in each; the first
            // existing file wins.
            foreach (string dir in Dirs.Values) {
                string[] exts = new string[] { ".dll", ".exe" };
                for (int i = 0; i < exts.Length; i++) {
                    string ext = exts[i];
                    string path = Path.Combine(dir, asmName + ext);
                    if (File.Exists(path)) {
                        Assembly a = Assembly.Load(File.ReadAllBytes(path));
                        Loaded[asmName] = a;
                        return a;
                    }
                }
            }

            // Null tells the runtime that this handler could not resolve the name.
            return null;
        }
    }
}

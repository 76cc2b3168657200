/*
 * Loads a plugin assembly from bytes, picks one plugin type, creates a single instance of it and
 * then invokes that type's public methods by name through reflection, passing and returning plain
 * booleans, ints and strings. Load must run first. It registers the plugin's directory with the
 * shared PluginResolver and fills PluginType, PluginInstance and MethodCache. RetrievePluginInfo
 * and every Call method then look their targets up in that cache. Instance methods run on
 * PluginInstance and static ones with a null target. Exceptions thrown by plugin code are not
 * caught here, so they reach the caller wrapped in TargetInvocationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace PluginHost {
    // Host object instantiated by the native C++ loader.
    internal class ManagedPluginHost {
        private const int ErrorSuccess = 0;
        /// <summary>
        /// Returned by CallFunction when the name is not cached or the method's parameters match
        /// none of the supported shapes; unchecked is needed because the literal is above
        /// int.MaxValue.
        /// </summary>
        private const int ErrorUnknownFunction = unchecked((int)0xFEDCBA98);

        public string AssemblyPath;
        public Assembly PluginAssembly;
        public object PluginInstance;
        public Type PluginType;
        /// <summary>
        /// Holds public methods declared directly on PluginType, keyed by name case-insensitively;
        /// only one overload per name is kept.
        /// </summary>
        public Dictionary<string, MethodInfo> MethodCache;

        /// <summary>
        /// The Info fields are filled by RetrievePluginInfo and keep their defaults until it runs.
        /// </summary>
        public string InfoName;
        public string InfoAuthor;
        public string InfoEmail;
        public string InfoWWW;
        public string InfoDescription;
        public string InfoFunctions;
        public int InfoMajor;
        public int InfoMinor;
        public int InfoBuild;
        /// <summary>
        /// Set by the first RetrievePluginInfo call, so later calls return at once and leave the
        /// Info fields as they are.
        /// </summary>
        public bool InfoRetrieved;

        // Constructor: initialize fields and defaults
        public ManagedPluginHost() {
            AssemblyPath = null;
            PluginAssembly = null;
            PluginInstance = null;
            PluginType = null;
            InfoMajor = 0;
            InfoMinor = 0;
            InfoBuild = 0;
            InfoRetrieved = false;
            MethodCache = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        }

        // Load plugin assembly and locate the plugin type among the exported
        // non-abstract, non-interface types:
        // 1) the first type implementing an interface named `ITCCPlugin`
        // 2) otherwise the first type with a public `GetPluginInfo` method and a
        //    public parameterless `Initialize` method (instance or static)
        // Throws InvalidOperationException if neither is found.
        public void Load(string assemblyPath) {
            AssemblyPath = assemblyPath;
            // Registering before the load lets PluginResolver find dependencies that sit in the
            // same directory as the plugin file when the runtime asks for them.
            PluginResolver.Instance.Register(assemblyPath);
            byte[] asmBytes = File.ReadAllBytes(assemblyPath);
            // Loading from a byte array gives the assembly no file location, so its dependencies
            // are found through the AssemblyResolve handler rather than next to the file.
            PluginAssembly = Assembly.Load(asmBytes);

            if (PluginAssembly == null) {
                throw new InvalidOperationException("Unable to load assembly.");
            }

            Type[] types = PluginAssembly.GetExportedTypes();
            for (int i = 0; i < types.Length; i++) {
                Type t = types[i];
                if (!t.IsAbstract && !t.IsInterface) {
                    Type[] ifaceList = t.GetInterfaces();
                    for (int k = 0; k < ifaceList.Length; k++) {
                        Type iface = ifaceList[k];
                        // Only the simple interface name is compared, so an ITCCPlugin from any
                        // namespace or assembly qualifies.
                        if (iface.Name == "ITCCPlugin") {
                            PluginType = t;
                            // This break only leaves the interface loop; the check below ends the
                            // type loop, so the first matching exported type wins.
                            break;
                        }
                    }
                    if (PluginType != null) {
                        break;
                    }
                }
            }

            // No interface found, try to find type by method presence
            if (PluginType == null) {
                for (int j = 0; j < types.Length; j++) {
                    Type u = types[j];
                    if (!u.IsAbstract && !u.IsInterface) {
                        // GetMethod without parameter types throws AmbiguousMatchException if
                        // GetPluginInfo is overloaded, while Initialize is looked up with
                        // Type.EmptyTypes so only its parameterless overload counts.
                        MethodInfo getPluginInfo = u.GetMethod("GetPluginInfo", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                        MethodInfo initialize = u.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
                        if (getPluginInfo != null && initialize != null) {
                            PluginType = u;
                            break;
                        }
                    }
                }
            }

            if (PluginType == null) {
                throw new InvalidOperationException("No TCC plugin type found in assembly. Implement ITCCPlugin or provide GetPluginInfo and Initialize methods.");
            }

            // Create instance
            PluginInstance = Activator.CreateInstance(PluginType);

            // Load methods into immediate cache
            MethodInfo[] methods = PluginType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            for (int m = 0; m < methods.Length; m++) {
                MethodInfo mi = methods[m];
                // With the case-insensitive comparer, overloads and names differing only in case
                // collide and whichever reflection lists first is kept; e.g. Run() and Run(string)
                // give one entry.
                if (!MethodCache.ContainsKey(mi.Name)) {
                    MethodCache[mi.Name] = mi;
                }
            }
        }

        // Call Initialize() if present and return its result
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CallInitialize() {
            MethodInfo m = null;
            // A plugin without an Initialize method counts as initialized.
            if (!MethodCache.TryGetValue("Initialize", out m)) {
                return true;
            }

            object target = m.IsStatic ? null : PluginInstance;
            object result = m.Invoke(target, null);
            // A void method yields null, and any non-bool result is treated as success; only an
            // explicit false reports failure.
            if (result != null && result.GetType() == typeof(bool)) {
                return (bool)result;
            }
            return true;
        }

        // Retrieve plugin info and cache values
        public void RetrievePluginInfo() {
            if (InfoRetrieved) {
                return;
            }

            // The flag is set before invoking, so GetPluginInfo runs at most once even if it
            // throws; if the method is missing or returns null, the fallbacks below are skipped
            // and the string fields stay null.
            InfoRetrieved = true;

            MethodInfo m = null;
            if (!MethodCache.TryGetValue("GetPluginInfo", out m)) {
                return;
            }

            object target = m.IsStatic ? null : PluginInstance;
            object info = m.Invoke(target, null);
            if (info == null) {
                return;
            }

            Type infoType = info.GetType();

            // Properties are found by name on whatever object is returned, so any type with
            // matching public properties works; a missing property leaves its field unchanged.
            PropertyInfo pName = infoType.GetProperty("Name");
            PropertyInfo pAuthor = infoType.GetProperty("Author");
            PropertyInfo pEmail = infoType.GetProperty("Email");
            PropertyInfo pWWW = infoType.GetProperty("WWW");
            PropertyInfo pDescription = infoType.GetProperty("Description");
            PropertyInfo pFunctions = infoType.GetProperty("Functions");

            PropertyInfo pMajor = infoType.GetProperty("Major");
            PropertyInfo pMinor = infoType.GetProperty("Minor");
            PropertyInfo pBuild = infoType.GetProperty("Build");

            if (pName != null) {
                // The cast requires the value to be a string or null; any other type makes
                // InvalidCastException escape.
                InfoName = (string)pName.GetValue(info, null);
            }

            if (pAuthor != null) {
                InfoAuthor = (string)pAuthor.GetValue(info, null);
            }

            if (pEmail != null) {
                InfoEmail = (string)pEmail.GetValue(info, null);
            }

            if (pWWW != null) {
                InfoWWW = (string)pWWW.GetValue(info, null);
            }

            if (pDescription != null) {
                InfoDescription = (string)pDescription.GetValue(info, null);
            }

            if (pFunctions != null) {
                InfoFunctions = (string)pFunctions.GetValue(info, null);
            }

            if (pMajor != null) {
                object valMajor = pMajor.GetValue(info, null);
                if (valMajor != null) {
                    // Unboxing needs exactly an int, so a long or short property value would throw
                    // InvalidCastException; a null value keeps the default 0.
                    InfoMajor = (int)valMajor;
                }
            }

            if (pMinor != null) {
                object valMinor = pMinor.GetValue(info, null);
                if (valMinor != null) {
                    InfoMinor = (int)valMinor;
                }
            }

            if (pBuild != null) {
                object valBuild = pBuild.GetValue(info, null);
                if (valBuild != null) {
                    InfoBuild = (int)valBuild;
                }
            }

            // Fallbacks
            if (string.IsNullOrEmpty(InfoName)) {
                // E.g. an assembly path of plugins/Weather.dll with an empty or missing Name gives
                // InfoName Weather.
                InfoName = Path.GetFileNameWithoutExtension(AssemblyPath);
            }

            // The remaining strings are normalized to empty, so after a successful info call none
            // of them is null.
            if (InfoAuthor == null) {
                InfoAuthor = string.Empty;
            }

            if (InfoEmail == null) {
                InfoEmail = string.Empty;
            }

            if (InfoWWW == null) {
                InfoWWW = string.Empty;
            }

            if (InfoDescription == null) {
                InfoDescription = string.Empty;
            }

            if (InfoFunctions == null) {
                InfoFunctions = string.Empty;
            }
        }

        // Call Shutdown() if present
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CallShutdown([MarshalAs(UnmanagedType.U1)] bool endProcess) {
            MethodInfo m = null;
            // A missing Shutdown counts as success; endProcess becomes the single argument, so a
            // Shutdown with another parameter list makes Invoke throw, and as in CallInitialize
            // any non-bool result returns true.
            if (!MethodCache.TryGetValue("Shutdown", out m)) {
                return true;
            }

            object[] inv = new object[1];
            inv[0] = endProcess;

            object target = m.IsStatic ? null : PluginInstance;
            object res = m.Invoke(target, inv);
            if (res != null && res.GetType() == typeof(bool)) {
                return (bool)res;
            }
            return true;
        }

        // Call a named function. Supports methods with (StringBuilder) or (string) args or no args.
        public int CallFunction(string functionName, StringBuilder arguments) {
            MethodInfo m = null;
            // Lookup is case-insensitive, so a call for getweather reaches a method named
            // GetWeather.
            if (!MethodCache.TryGetValue(functionName, out m)) {
                return ErrorUnknownFunction;
            }

            ParameterInfo[] ps = m.GetParameters();
            object result;

            // A StringBuilder parameter receives the caller's own builder, so text the plugin
            // writes into it is visible to the caller after the call.
            if (ps.Length == 1 && ps[0].ParameterType == typeof(StringBuilder)) {
                object[] inv = new object[1];
                inv[0] = arguments;
                object target = m.IsStatic ? null : PluginInstance;
                result = m.Invoke(target, inv);
            }
            else if (ps.Length == 1 && ps[0].ParameterType == typeof(string)) {
                object[] inv = new object[1];
                // A string parameter gets a snapshot of the builder's contents, so changes made by
                // the plugin are not written back; a null arguments throws here.
                inv[0] = arguments.ToString();
                object target = m.IsStatic ? null : PluginInstance;
                result = m.Invoke(target, inv);
            }
            else if (ps.Length == 0) {
                object target = m.IsStatic ? null : PluginInstance;
                result = m.Invoke(target, null);
            }
            else {
                // Methods with other signatures, such as two parameters or a single int, are
                // reported as unknown rather than invoked.
                return ErrorUnknownFunction;
            }

            // Only a boxed int is passed through as the return code; void, null or any other type,
            // e.g. a returned bool, yields ErrorSuccess.
            if (result != null && result.GetType() == typeof(int)) {
                return (int)result;
            }

            return ErrorSuccess;
        }
    }
}

// Stands in for the native C++ loader and the command shell that loads it: creates
// ManagedPluginHost and drives it in the loader's order.
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PluginHost {
    /// <summary>
    /// Holds only Main; there is no state between calls, and each run loads one plug-in, uses it
    /// and exits with a status code.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// The exit code is 0 only when loading, initialization, the optional call and shutdown all
        /// finish without throwing and Initialize agrees; a missing path, a refusal or any
        /// exception gives 1.
        /// </summary>
        private static int Main(string[] args) {
            if (args.Length < 1) {
                Console.Error.WriteLine("Usage: PluginHost.Example <plugin.dll> [<function> [<arguments>]]");
                return 1;
            }

            try {
                // The calls below keep the loader's sequence: load, initialize, read the info,
                // call at most one function, then shut down.
                ManagedPluginHost host = new ManagedPluginHost();
                host.Load(args[0]);
                if (!host.CallInitialize()) {
                    Console.Error.WriteLine("The plug-in refused to initialize.");
                    return 1;
                }

                host.RetrievePluginInfo();
                Console.WriteLine("Name:        " + host.InfoName);
                Console.WriteLine("Version:     " + host.InfoMajor + "." + host.InfoMinor + "." + host.InfoBuild);
                Console.WriteLine("Author:      " + host.InfoAuthor);
                Console.WriteLine("Email:       " + host.InfoEmail);
                Console.WriteLine("WWW:         " + host.InfoWWW);
                Console.WriteLine("Description: " + host.InfoDescription);
                Console.WriteLine("Functions:   " + host.InfoFunctions);

                if (args.Length > 1) {
                    // Every argument after the function name is joined with single spaces into one
                    // mutable buffer, so "Reverse a b" passes "a b"; with none the buffer is
                    // empty.
                    StringBuilder buffer = new StringBuilder(string.Join(" ", args.Skip(2)));
                    int code = host.CallFunction(args[1], buffer);
                    Console.WriteLine(args[1] + " returned " + code);
                    // The buffer is printed after the call because the plug-in may rewrite it in
                    // place.
                    Console.WriteLine(buffer.ToString());
                }

                // Passes true for endProcess; the result is not checked and 0 is returned either
                // way.
                host.CallShutdown(true);
                return 0;
            }
            catch (Exception e) {
                // Reflection wraps what the plug-in threw; its own message is the one to show.
                if (e is TargetInvocationException && e.InnerException != null) {
                    e = e.InnerException;
                }
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}

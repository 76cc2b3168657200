/*
 * A minimal plug-in that offers the info, initialize and shutdown members the example host calls,
 * plus three functions callable by name that take the arguments as a mutable buffer, as a plain
 * string, or not at all.
 */
using System;
using System.Text;

namespace SamplePlugin {
    // The host matches this interface by its name alone.
    public interface ITCCPlugin {
    }

    public class Sample : ITCCPlugin {
        public object GetPluginInfo() {
            // An anonymous object; the host reads these properties by name.
            return new {
                Name = "SamplePlugin", Author = "PluginHost", Email = "", WWW = "",
                Description = "A sample plug-in for the example host.",
                Functions = "Reverse, Echo, Hello", Major = 1, Minor = 0, Build = 0
            };
        }

        public bool Initialize() {
            return true;
        }

        public bool Shutdown(bool endProcess) {
            Console.WriteLine("SamplePlugin shut down (endProcess: " + endProcess + ")");
            return true;
        }

        // Writes the arguments back reversed.
        public int Reverse(StringBuilder arguments) {
            char[] chars = arguments.ToString().ToCharArray();
            Array.Reverse(chars);
            // Clearing and appending writes into the caller's own builder, so "ab c" comes back to
            // the host as "c ba".
            arguments.Clear().Append(chars);
            return 0;
        }

        /// <summary>
        /// Taking a string gives the text of the arguments but no way to change the caller's
        /// buffer.
        /// </summary>
        public int Echo(string arguments) {
            Console.WriteLine(arguments);
            return 0;
        }

        public int Hello() {
            Console.WriteLine("Hello from SamplePlugin");
            return 0;
        }
    }
}

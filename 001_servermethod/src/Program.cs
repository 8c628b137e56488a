/*
 * Reads the project root from the first argument, collects C# and Visual Basic controller actions
 * under server/Controllers into one paths object, and prints it as indented JSON under a paths
 * key.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace server_method {
    class Program {
        static void Main(string[] args) {
            try {
                var controllersPath = Path.Combine(args[0], "server", "Controllers");
                var paths = new JObject();

                if (Directory.Exists(controllersPath)) {
                    CSharp.Discover(paths, controllersPath);
                    VisualBasic.Discover(paths, controllersPath);
                }

                Console.Write(JsonConvert.SerializeObject(JObject.FromObject(new { paths = paths }), Formatting.Indented));
            } catch (Exception exception) {
                Console.Error.WriteLine(exception.Message);
                Environment.Exit(1);
            }
        }
    }
};

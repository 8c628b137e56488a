using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace tests
{
    static class Programs
    {
        // Starts a built program of the test output folder as a user does, with its standard streams
        // redirected.
        public static Process Start(string program, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            return Process.Start(start);
        }

        // Writes the input, then reads back standard output, standard error and the exit code.
        public static (string Output, string Error, int ExitCode) Run(string program, string input, params string[] args)
        {
            using (var process = Start(program, args))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, error.Result, process.ExitCode);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

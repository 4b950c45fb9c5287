using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;

namespace VELVARIA.Tests
{
    /// <summary>
    /// Starts the stand-in fiscal server (stubs/FiscalServer, built with the tests) on a free
    /// loopback port with its seed file, and kills it when the tests that share it are done.
    /// </summary>
    public sealed class FiscalServerFixture : IDisposable
    {
        readonly Process process;

        /// <summary>Base address, e.g. http://127.0.0.1:port/fs/ (add cmd, doc or pck).</summary>
        public string Url { get; }

        public FiscalServerFixture()
        {
            var dll = typeof(FiscalServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "FiscalServer").Value;
            int port = FreePort();
            process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false },
                EnableRaisingEvents = true,
            };
            process.StartInfo.ArgumentList.Add(dll);
            process.StartInfo.ArgumentList.Add(port.ToString());
            process.StartInfo.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(dll), "seed.json"));
            var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Output is read to the end so the server never blocks on a full pipe.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data?.Contains("listening") == true)
                    listening.TrySetResult(true);
            };
            process.Exited += (_, _) => listening.TrySetResult(false);
            process.Start();
            process.BeginOutputReadLine();
            if (!listening.Task.Wait(TimeSpan.FromSeconds(30)) || !listening.Task.Result)
            {
                Dispose();
                throw new InvalidOperationException("The stand-in fiscal server did not start: " + dll);
            }
            Url = $"http://127.0.0.1:{port}/fs/";
        }

        /// <summary>An address on this machine where nothing listens: the server out of reach.</summary>
        public static string DeadUrl() => $"http://127.0.0.1:{FreePort()}/fs/";

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}

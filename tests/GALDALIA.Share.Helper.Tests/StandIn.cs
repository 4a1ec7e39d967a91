/*
 * Starts the ShareServer build as a separate dotnet process on a free loopback port with its own
 * temporary data folder. The constructor waits until /api/health answers, and Dispose kills the
 * process. Tests point clients at BaseUrl, inspect stored files under DataDir and probe share
 * links with Open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace GALDALIA.Share.Helper.Tests
{
    /// <summary>
    /// The server stand-in (stubs/ShareServer, built with the tests) on a free loopback port, stopped on Dispose.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public string BaseUrl { get; }

        public string DataDir { get; }

        public StandIn(params string[] flags)
        {
            // Binding to port 0 makes the OS pick a free port, and the listener is stopped at once
            // so the server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            DataDir = Path.Combine(Path.GetTempPath(), "gsh-standin", Guid.NewGuid().ToString("N"));

            // bin/{Configuration}/net48 of the tests -> the repository root
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            string configuration = output.Parent.Name;
            // Five parents up from the test output folder bin/{Configuration}/net48 is the
            // repository root, and the same configuration name selects the server's build folder.
            string root = output.Parent.Parent.Parent.Parent.Parent.FullName;
            string dll = Path.Combine(root, "stubs", "ShareServer", "bin", configuration, "net10.0", "ShareServer.dll");

            // Output and error are redirected and drained asynchronously on the next lines, so the
            // child process never stalls on a full pipe.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl} --data \"{DataDir}\" {string.Join(" ", flags)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            using (var client = new HttpClient())
            {
                // Polls up to 200 times at 100 ms intervals, about 20 seconds. A refused
                // connection surfaces from .Result as AggregateException and only leads to another
                // attempt.
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    try
                    {
                        if (client.GetAsync(BaseUrl + "/api/health").Result.IsSuccessStatusCode)
                        {
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(100);
                }
            }
            // If the server never became healthy, the process is killed before the exception is
            // thrown, so it does not keep running.
            Dispose();
            throw new InvalidOperationException("The stand-in did not start: " + dll);
        }

        /// <summary>
        /// Status code of opening a share's link
        /// </summary>
        public static HttpStatusCode Open(string shareUrl)
        {
            using (var client = new HttpClient())
            {
                // The call blocks on .Result and returns only the status code, for example
                // NotFound for an expired or deleted share.
                return client.GetAsync(shareUrl).Result.StatusCode;
            }
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; that exception is swallowed so the
            // handle is still disposed.
            try { _process.Kill(); } catch { }
            _process.Dispose();
        }
    }
}

/*
 * Runs Webrequest.exe under mono against a local gateway process and checks its printed output and
 * exit code. GatewayFixture picks a loopback port, starts Gateway.dll on it, waits for its first
 * output line, then runs cert-sync so the PEM it wrote is trusted in the temporary HOME. Each test
 * writes endpoints.txt into a fresh folder and starts mono there with the fixture's HOME and an
 * optional proxy URL. Gateway request lines accumulate in Lines, shared by all tests of the class.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Webrequest.Tests
{
    // The gateway stand-in on a free port, and a HOME whose Mono store trusts its certificate.
    public class GatewayFixture : IDisposable
    {
        public readonly string Home = Directory.CreateTempSubdirectory().FullName;
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public readonly string Url;
        private readonly Process gateway;

        public GatewayFixture()
        {
            // Port 0 lets the system choose a free port; only its number is kept.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://" + probe.LocalEndpoint;
            probe.Stop();
            string pem = Path.Combine(Home, "gateway.pem");
            gateway = Start("dotnet", "Gateway.dll " + Url.Split(':')[2] + " " + pem, AppContext.BaseDirectory);
            gateway.OutputDataReceived += (sender, e) => Lines.Enqueue(e.Data);
            gateway.BeginOutputReadLine();
            // Gateway prints its first line only after writing the PEM, so cert-sync finds the
            // file; after 300 waits of 100 ms it proceeds regardless.
            for (int i = 0; i < 300 && Lines.IsEmpty; i++)
            {
                Thread.Sleep(100);
            }
            Start("cert-sync", "--user " + pem, Home).WaitForExit();
        }

        public Process Start(string file, string arguments, string folder, string proxy = null)
        {
            var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, WorkingDirectory = folder };
            info.Environment["HOME"] = Home;
            info.Environment["LD_LIBRARY_PATH"] = GatewayCheckTests.Program;
            info.Environment["MMA_PROXY_URL"] = proxy;
            return Process.Start(info);
        }

        public void Dispose()
        {
            gateway.Kill();
        }
    }

    public class GatewayCheckTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Five levels up from the test output folder, then into the program's build output.
        /// </summary>
        public static readonly string Program = Path.GetFullPath(AppContext.BaseDirectory + "../../../../../src/Webrequest/bin/Debug/net48");
        private readonly GatewayFixture fixture;

        public GatewayCheckTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
        }

        private (string, int) Run(string[] endpoints, string proxy)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            if (endpoints != null)
            {
                File.WriteAllLines(folder + "/endpoints.txt", endpoints);
            }
            Process mono = fixture.Start("mono", Program + "/Webrequest.exe", folder, proxy);
            // Reading all output before waiting keeps a full pipe from stalling the child.
            string output = mono.StandardOutput.ReadToEnd();
            mono.WaitForExit();
            return (output, mono.ExitCode);
        }

        [Fact]
        public void ChecksGatewaysThroughTheMmaProxy()
        {
            var (output, exitCode) = Run(new[] { "https://winatp-gw-cus.microsoft.com/test", "https://winatp-gw-eus.microsoft.com/test", "https://events.data.microsoft.com/ping", "https://winatp-gw-weu.microsoft.com/other" }, fixture.Url);

            Assert.Contains("Using OMS proxy " + fixture.Url, output);
            // Both /test gateway URLs get 200 OK; the /other path gets 404, reported as
            // ProtocolError with headers.
            Assert.Equal(2, Regex.Matches(output, "Certificate Issuer is MDE Gateway Stand-in : Test result is OK").Count);
            Assert.Contains("Test for URL https://winatp-gw-weu.microsoft.com/other is failed", output);
            Assert.Contains("status:ProtocolError", output);
            Assert.Contains("Content-Type: text/plain", output);
            Assert.DoesNotContain(fixture.Lines, line => line.Contains("events.data"));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ReportsTheFailureWithoutProxy()
        {
            // The .invalid domain never resolves, so a direct request fails at name lookup.
            var (output, exitCode) = Run(new[] { "https://winatp-gw.invalid/test" }, null);

            Assert.DoesNotContain("Using OMS proxy", output);
            Assert.Contains("status:NameResolutionFailure", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void EndsWithCode10WithoutEndpointsFile()
        {
            var (output, exitCode) = Run(null, null);

            Assert.Contains("Please validate that the file endpoints.txt exist in same folder", output);
            Assert.Equal(10, exitCode);
        }
    }
}

/*
 * Exercises NetworkCheckRunner's ping, TCP, HTTP, DNS, SNMP and Windows-service checks against
 * loopback, sharing one runner across a test class instance and disposing it with the class. Each
 * test starts its own target: a TcpListener, an HttpListener-based server or a foreground snmpd
 * process. It then checks while the target is up, tears it down and repeats a check to reach the
 * failure path. RunAsync pins the device to Local, so the CheckConfig alone chooses the type,
 * port, URL, timeout and thresholds. FreeTcpPort is also used by the notification tests to pick
 * ports with no listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;

namespace TelsaRel.Tests;

// Every check talks to 127.0.0.1 only: listeners and an snmpd the test opens and closes itself.
public sealed class NetworkCheckRunnerTests : IDisposable
{
    private static readonly DeviceConfig Local = new() { Id = "local", Name = "Локальный", Host = "127.0.0.1" };
    private readonly NetworkCheckRunner _runner = new();

    public void Dispose() => _runner.Dispose();

    private Task<CheckResult> RunAsync(CheckConfig check) => _runner.RunAsync(Local, check);

    [Fact]
    public async Task Ping_LocalhostAnswers_UnknownNameFails()
    {
        // Without a Target the check uses the device Host, which is loopback; with a Target under
        // the .invalid top-level name, resolution cannot succeed.
        Assert.True((await RunAsync(new CheckConfig { Type = CheckType.Ping })).IsSuccess);
        Assert.False((await RunAsync(new CheckConfig { Type = CheckType.Ping, Target = "no-such-host.invalid" })).IsSuccess);
    }

    [Fact]
    public async Task Tcp_OpenListenerSucceeds_ClosedPortFails()
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint. After Stop the same
        // number has no listener, so the second check hits a refused port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var open = await RunAsync(new CheckConfig { Type = CheckType.Tcp, Port = port });
        listener.Stop();
        var closed = await RunAsync(new CheckConfig { Type = CheckType.Tcp, Port = port });

        Assert.True(open.IsSuccess, open.Message);
        Assert.False(closed.IsSuccess);
        Assert.Contains("порт закрыт", closed.Message);
    }

    [Fact]
    public async Task Http_ChecksStatusTextLatencyAndTimeout()
    {
        using var server = new LocalHttpServer();
        // Builds a fresh HTTP check per case. The defaults of 0 ms warning and 2000 ms timeout are
        // what the ok case passes with, with no warning set.
        CheckConfig Http(string path, string text = "", int warningMs = 0, int timeoutMs = 2000)
            => new() { Type = CheckType.Http, Url = server.Url(path), ExpectedText = text, WarningLatencyMs = warningMs, TimeoutMs = timeoutMs };

        var ok = await RunAsync(Http("ok", text: "работает"));
        var wrongStatus = await RunAsync(Http("missing"));
        var missingText = await RunAsync(Http("ok", text: "касса"));
        // The /slow path answers after 300 ms. A 100 ms warning threshold still lets the check
        // succeed, but as a warning. A 150 ms timeout cuts the request off before the answer
        // arrives.
        var slow = await RunAsync(Http("slow", warningMs: 100));
        var timedOut = await RunAsync(Http("slow", timeoutMs: 150));
        // Closing the listener makes the same URL refuse connections for the last check.
        server.Dispose();
        var closed = await RunAsync(Http("ok"));

        Assert.True(ok.IsSuccess && !ok.IsWarning, ok.Message);
        Assert.Equal("HTTP 404, ожидался 200", wrongStatus.Message);
        Assert.False(missingText.IsSuccess);
        Assert.Contains("касса", missingText.Message);
        Assert.True(slow.IsWarning, slow.Message);
        Assert.Equal(DeviceStatus.Warning, slow.Status);
        // The configured 150 ms appears in the message, so the timeout value is carried into the
        // text.
        Assert.StartsWith("Нет ответа за 150 мс", timedOut.Message);
        Assert.False(closed.IsSuccess);
    }

    [Fact]
    public async Task Dns_LocalhostResolves_InvalidNameFails()
    {
        Assert.True((await RunAsync(new CheckConfig { Type = CheckType.Dns, Target = "localhost" })).IsSuccess);
        Assert.False((await RunAsync(new CheckConfig { Type = CheckType.Dns, Target = "no-such-host.invalid" })).IsSuccess);
    }

    [Fact]
    public async Task Snmp_GetsValuesFromSnmpd_AndFailsOnMissingObjectWrongCommunityAndClosedPort()
    {
        using var agent = new SnmpAgent();
        // The community travels in Url and the OID in Target. The short 400 ms timeout keeps
        // unanswered cases quick, which matters because snmpd does not answer requests with an
        // unknown community.
        CheckConfig Snmp(string oid, string community = "telsarel") => new() { Type = CheckType.Snmp, Target = oid, Url = community, Port = agent.Port, TimeoutMs = 400 };
        // snmpd needs time after launch, so the uptime query is repeated until it succeeds before
        // any assertion runs.
        await agent.WaitReadyAsync(_runner, Local, Snmp("1.3.6.1.2.1.1.3.0"));

        // The leading dot is accepted; the expected message shows the OID without it.
        var location = await RunAsync(Snmp(".1.3.6.1.2.1.1.6.0"));
        var uptime = await RunAsync(Snmp("1.3.6.1.2.1.1.3.0"));
        // The agent answers this object with a noSuch exception value, which the runner reports as
        // a failure naming it.
        var missing = await RunAsync(Snmp("1.3.6.1.2.1.1.99.0"));
        var wrongCommunity = await RunAsync(Snmp("1.3.6.1.2.1.1.3.0", "other"));
        agent.Dispose();
        var closed = await RunAsync(Snmp("1.3.6.1.2.1.1.3.0"));

        Assert.Equal("SNMP 1.3.6.1.2.1.1.6.0 = Серверная TelsaRel", location.Message);
        Assert.True(uptime.IsSuccess, uptime.Message);
        Assert.False(missing.IsSuccess);
        Assert.Contains("noSuch", missing.Message);
        Assert.StartsWith("Нет ответа за 400 мс", wrongCommunity.Message);
        Assert.False(closed.IsSuccess);
    }

    [Fact]
    public async Task WindowsService_OutsideWindows_FailsWithClearMessage()
    {
        // The expected message assumes a non-Windows host, where the runner reports service checks
        // as Windows-only whatever service is named.
        var result = await RunAsync(new CheckConfig { Type = CheckType.WindowsService, Target = "Spooler", ExpectedText = "RUNNING" });

        Assert.False(result.IsSuccess);
        Assert.Equal("Проверка служб Windows работает только в Windows", result.Message);
    }

    /// <summary>
    /// Binds port 0 to learn a free port, then releases it. Callers get a number that nothing on
    /// loopback listened on at that moment, used either for a listener or for a check meant to find
    /// the port closed.
    /// </summary>
    internal static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Answers /ok with 200 and a Russian body, /missing with 404, /slow after 300 ms.</summary>
    private sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// A field initializer runs before the constructor body, so the prefix added there can
        /// already use this port.
        /// </summary>
        private readonly int _port = FreeTcpPort();

        public LocalHttpServer()
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // The serving loop is started without awaiting; its task is discarded and ends by
            // itself once the listener is closed.
            _ = ServeAsync();
        }

        public string Url(string path) => $"http://127.0.0.1:{_port}/{path}";

        public void Dispose()
        {
            // The guard lets Dispose run twice, since the HTTP test disposes explicitly and again
            // through using.
            if (_listener.IsListening)
            {
                _listener.Close();
            }
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once Close is called, and that exception is the
                    // loop's only exit.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Each request is handled on its own task, so a /slow request does not hold up the
                // next one.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var path = context.Request.Url!.AbsolutePath;
                        if (path == "/slow")
                        {
                            await Task.Delay(300);
                        }

                        // Any path but /missing gets 200 with the same body, including /ok and
                        // /slow.
                        context.Response.StatusCode = path == "/missing" ? 404 : 200;
                        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("Клуб RENVETRA работает"));
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // the client gave up (timeout case)
                    }
                });
            }
        }
    }

    /// <summary>Debian's snmpd in the foreground on a free UDP port of 127.0.0.1 with community "telsarel".</summary>
    private sealed class SnmpAgent : IDisposable
    {
        /// <summary>
        /// The binary path is fixed, and the constructor fails the test at once when it is absent.
        /// </summary>
        private const string Snmpd = "/usr/sbin/snmpd";
        private readonly Process _process;
        private bool _stopped;

        public SnmpAgent()
        {
            Assert.True(File.Exists(Snmpd), "snmpd не установлен: .ci/run ставит его (apt-get install snmpd)");
            // A UDP socket bound to port 0 reveals a free port. It is closed at the end of the
            // block so snmpd can bind that port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            }

            var directory = TestData.NewDirectory();
            var config = Path.Combine(directory, "snmpd.conf");
            // snmpd listens only on that loopback port and grants read-only access to the telsarel
            // community for loopback clients. The sysLocation line is the text the location check
            // reads back.
            File.WriteAllText(config, $"agentAddress udp:127.0.0.1:{Port}\nrocommunity telsarel 127.0.0.1\nsysLocation Серверная TelsaRel\n");
            // -f keeps snmpd in the foreground as this child process, so Kill stops it. -C skips
            // the default config files, so only the written config applies. -Lf sends the log into
            // the temp directory.
            var start = new ProcessStartInfo(Snmpd) { ArgumentList = { "-f", "-C", "-c", config, "-Lf", Path.Combine(directory, "snmpd.log") } };
            // Persistent state and MIB lookup stay inside the temp directory, and the empty MIBS
            // variable loads no MIB modules.
            start.Environment["SNMP_PERSISTENT_DIR"] = Path.Combine(directory, "persist");
            start.Environment["MIBS"] = "";
            start.Environment["MIBDIRS"] = directory;
            _process = Process.Start(start)!;
        }

        public int Port { get; }

        public async Task WaitReadyAsync(NetworkCheckRunner runner, DeviceConfig device, CheckConfig probe)
        {
            // Retries every 100 ms for up to 10 seconds. Each failed probe fails the test early if
            // the deadline has passed or snmpd has exited.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!(await runner.RunAsync(device, probe)).IsSuccess)
            {
                Assert.True(DateTime.UtcNow < deadline && !_process.HasExited, "snmpd не отвечает");
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            // _stopped makes Dispose idempotent, since the SNMP test disposes explicitly and again
            // through using.
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            // Kill only runs if the process is alive. WaitForExit ensures snmpd is gone before the
            // closed-port check runs.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }

            _process.Dispose();
        }
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// Runs the built agent as a user does: a process with NETMON_BASE_URL pointed at the stand-in server
// and XDG_CONFIG_HOME at a temp folder; what the stand-in received is read from what it prints.
public class AgentTests : IDisposable
{
    /// <summary>
    /// Every launched process is kept here so that Dispose can kill the server and any agent a test
    /// left running.
    /// </summary>
    readonly List<Process> started = new();
    /// <summary>
    /// Each test instance gets its own empty temp folder, which becomes XDG_CONFIG_HOME for the
    /// agent.
    /// </summary>
    string home = Directory.CreateTempSubdirectory().FullName;
    string url;

    string ConfigPath => Path.Combine(home, "NetMonAgent", "config.json");

    public void Dispose()
    {
        foreach (var p in started) if (!p.HasExited) p.Kill();
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port; the listener is stopped so the server
    /// process can bind that port itself.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    (Process, StringBuilder) Start(string dll, string arg)
    {
        var psi = new ProcessStartInfo("dotnet", $"{dll} {arg}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.Environment["NETMON_BASE_URL"] = url;
        psi.Environment["XDG_CONFIG_HOME"] = home;
        var p = Process.Start(psi);
        started.Add(p);
        var output = new StringBuilder();
        // The handler runs on another thread, so appends and WaitFor's reads share this lock; the
        // final null Data adds an empty line.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        return (p, output);
    }

    static string WaitFor(StringBuilder output, string text)
    {
        string seen = "";
        // Polls every 100 ms for at most 300 rounds, about 30 seconds; Assert.Contains then fails
        // the test if the text never showed up.
        for (int i = 0; i < 300 && !seen.Contains(text); i++)
        {
            Thread.Sleep(100);
            lock (output) seen = output.ToString();
        }
        Assert.Contains(text, seen);
        return seen;
    }

    StringBuilder StartServer()
    {
        int port = FreePort();
        // Start copies this into NETMON_BASE_URL, so every agent launched afterwards talks to this
        // server.
        url = $"http://127.0.0.1:{port}/api/pwa.php";
        var (_, output) = Start("NetMonServer.dll", port.ToString());
        // "Now listening" is the ASP.NET Core startup log line, printed once the server accepts
        // requests.
        WaitFor(output, "Now listening");
        return output;
    }

    // Types input into the agent, then ends it once `until` is seen, or lets it exit when `until` is null.
    string Agent(string input, string until)
    {
        var (p, output) = Start("NetMonAgent.dll", "");
        p.StandardInput.Write(input);
        if (until == null)
        {
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(30000));
            // The parameterless WaitForExit also waits for redirected output to finish, so the
            // returned text is complete.
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            lock (output) return output.ToString();
        }
        string seen = WaitFor(output, until);
        p.Kill();
        p.WaitForExit();
        return seen;
    }

    JsonNode Config() => JsonNode.Parse(File.ReadAllText(ConfigPath));

    void SaveConfig(JsonNode cfg)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, cfg.ToJsonString());
    }

    static long MinutesAgo(int minutes) => DateTimeOffset.UtcNow.AddMinutes(-minutes).ToUnixTimeMilliseconds();

    [Fact]
    public void SetupAsksAgainForAShortNicknameAndRegisters()
    {
        var server = StartServer();
        string output = Agent("a\nbobby\n", "OK Registered as @bobby");
        // "a" is rejected as too short, so the prompt appears twice with no newline between them
        // before registration starts.
        Assert.Contains("Nickname mo: Nickname mo: Nagrerehistro", output);
        var cfg = Config();
        WaitFor(server, $"registered @bobby as {cfg["UserId"]}");
        Assert.Equal("bobby", (string)cfg["Nickname"]);
        Assert.StartsWith("win-", (string)cfg["DeviceId"]);
    }

    [Fact]
    public void PushSendsBytesAndMinutesSinceTheLastPush()
    {
        var server = StartServer();
        Agent("carla\n", "pushed 0 bytes"); // LastBytes -1: the first push sends 0
        WaitFor(server, "push @carla data_bytes=0 session_minutes=0 ");

        var cfg = Config();
        // With LastBytes 1 and the last push 30 minutes ago, the agent should send its current
        // counter minus 1 and session_minutes=30; it then saves that counter as LastBytes, hence
        // bytes - 1 below.
        cfg["LastBytes"] = 1;
        cfg["LastPushTs"] = MinutesAgo(30);
        SaveConfig(cfg);
        Assert.DoesNotContain("Nickname mo", Agent("", "pushed"));
        cfg = Config();
        long bytes = (long)cfg["LastBytes"];
        // The trailing space keeps "30" from matching the start of a larger number.
        WaitFor(server, $"push @carla data_bytes={bytes - 1} session_minutes=30 ");
        Assert.True((long)cfg["LastPushTs"] > MinutesAgo(1));

        // A counter below the saved one (as after a reboot) sends the whole new count.
        cfg["LastBytes"] = long.MaxValue;
        SaveConfig(cfg);
        Agent("", "pushed");
        // LastPushTs was just set by the previous push, so session_minutes is 0.
        WaitFor(server, $"push @carla data_bytes={(long)Config()["LastBytes"]} session_minutes=0 ");
    }

    [Fact]
    public void RefusedPushPrintsFailedAndSavesNothing()
    {
        StartServer();
        // The server knows no user "nobody" and answers with an error.
        SaveConfig(new JsonObject { ["Nickname"] = "ghost", ["UserId"] = "nobody", ["DeviceId"] = "win-ghost", ["LastBytes"] = 5, ["LastPushTs"] = 123 });
        Agent("", "push failed");
        Assert.Equal(5, (long)Config()["LastBytes"]);
        Assert.Equal(123, (long)Config()["LastPushTs"]);
    }

    [Fact]
    public void SetupRefusedWhenTheNicknameIsTakenOrTheServerUnreachable()
    {
        StartServer();
        Agent("dora\n", "OK Registered as @dora");
        // The first URL is the live server, where dora is already taken; the second is a free port
        // with nothing listening.
        foreach (string badUrl in new[] { url, $"http://127.0.0.1:{FreePort()}/api/pwa.php" })
        {
            url = badUrl;
            // A fresh folder gives the agent no config, so it asks for a nickname again.
            home = Directory.CreateTempSubdirectory().FullName;
            Assert.Contains("X Hindi nag-register", Agent("dora\n", null));
            // Config() reads the file, so this also requires the agent to write a config.json that
            // lacks a UserId.
            Assert.Null(Config()["UserId"]);
        }
    }
}

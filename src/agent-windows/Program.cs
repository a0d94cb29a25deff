/*
 * Runs a console agent that keeps its state in a JSON config under the user's application-data
 * folder, registers the machine once by nickname, and then reports network byte usage every 15
 * minutes. Main loads the Config, assigns a device id if none is stored, and runs Register when
 * the user id or nickname is missing. DoPush then runs immediately and in an endless loop.
 * Register and DoPush both mutate the same Config object and write it back through SaveConfig.
 * Every network call goes through PostRaw, and the server's JSON "status" field must be "ok" for a
 * call to count as successful.
 */
using System.Text.Json;

/// <summary>
/// NetMon Windows agent — background process that registers + pushes network usage.
/// Zero dependency (uses .NET built-in). Config at %APPDATA%\NetMonAgent\config.json
/// </summary>
class Config {
    public string Nickname { get; set; }
    public string UserId { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// -1 means no byte baseline exists yet, so the next push reports 0 bytes and only records the
    /// counter.
    /// </summary>
    public long LastBytes { get; set; } = -1;
    /// <summary>
    /// 0 means no successful push yet, which makes the next session_minutes 0.
    /// </summary>
    public long LastPushTs { get; set; } = 0;
}

class Program {
    const string ApiKey = "YOUR_API_KEY";
    /// <summary>
    /// The NETMON_BASE_URL environment variable overrides the built-in endpoint.
    /// </summary>
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("NETMON_BASE_URL") ?? "https://netmon.example/api/pwa.php";

    static async Task Main(string[] args)
    {
        string cfgDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NetMonAgent"
        );
        Directory.CreateDirectory(cfgDir);
        string cfgPath = Path.Combine(cfgDir, "config.json");

        // A missing, unreadable or unparsable file yields a fresh Config, so the agent gets a new
        // device id and registers again.
        Config cfg = LoadConfig(cfgPath);

        if (string.IsNullOrEmpty(cfg.DeviceId))
        {
            // The "N" format gives 32 hex digits with no dashes; keeping 24 of them plus the
            // "win-" prefix makes a 28-character id. It is saved at once so later runs reuse it.
            cfg.DeviceId = "win-" + Guid.NewGuid().ToString("N")[..24];
            SaveConfig(cfgPath, cfg);
        }

        if (string.IsNullOrEmpty(cfg.UserId) || string.IsNullOrEmpty(cfg.Nickname))
        {
            Console.WriteLine("=== NetMon Agent (Windows) — Setup ===");
            string nick = "";
            // The prompt repeats until the trimmed input has at least two characters.
            while (nick.Trim().Length < 2)
            {
                Console.Write("Nickname mo: ");
                nick = Console.ReadLine() ?? "";
            }
            Console.WriteLine("Nagrerehistro...");

            string userId = await Register(cfg, nick.Trim());
            // A null result covers HTTP failure, a non-ok status, unparsable JSON and thrown
            // exceptions alike. Returning here ends the process.
            if (userId == null)
            {
                Console.WriteLine("X Hindi nag-register (baka kuha na ang nickname o offline).");
                Console.WriteLine("  Pindutin ang Enter para isara, tapos buksan ulit.");
                Console.ReadLine();
                return;
            }
            Console.WriteLine("OK Registered as @" + cfg.Nickname);
        }

        Console.WriteLine("NetMon Agent aktibo bilang @" + cfg.Nickname + ". Auto-push kada 15 min.");
        Console.WriteLine("Pwede mo nang i-minimize ang window. (Ctrl+C para ihinto.)");

        // This first push sets the byte baseline right away instead of waiting 15 minutes.
        await DoPush(cfg, cfgPath);

        while (true)
        {
            // 15 × 60 × 1000 = 900000 ms.
            await Task.Delay(15 * 60 * 1000);
            await DoPush(cfg, cfgPath);
        }
    }

    // Sum bytes over Wi-Fi-ish interfaces. Best-effort.
    static long GetWifiBytes()
    {
        long total = 0;
        bool any = false;
        // Only interfaces that are up and of the Wireless80211 type count here. Each adds its
        // received plus sent byte counters.
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) continue;
            var st = ni.GetIPStatistics();
            total += st.BytesReceived + st.BytesSent;
            any = true;
        }
        // fallback: if no Wi-Fi interface reports, use all non-loopback interfaces
        if (!any)
        {
            // The fallback sums every up interface except loopback and tunnel ones. If none
            // qualify, the result is 0.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                var st = ni.GetIPStatistics();
                total += st.BytesReceived + st.BytesSent;
            }
        }
        return total;
    }

    static async Task DoPush(Config cfg, string cfgPath)
    {
        try
        {
            long cur = GetWifiBytes();
            long prev = cfg.LastBytes;
            // The first push reports 0. If the counter dropped (prev 1000, cur 300), the whole
            // current value, 300, is reported. Otherwise the difference is reported, so prev 1000
            // and cur 1500 give 500.
            long delta = prev < 0 ? 0 : (cur < prev ? cur : cur - prev);
            long nowTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Integer division truncates, so 930000 ms since the last push gives 15 minutes.
            int sessionMins = cfg.LastPushTs > 0 ? (int)Math.Max(0, (nowTs - cfg.LastPushTs) / 60000) : 0;

            // All measured bytes are reported under cat_other, and the other categories are fixed
            // at 0.
            var form = new Dictionary<string, string>
            {
                ["action"] = "push",
                ["key"] = ApiKey,
                ["user_id"] = cfg.UserId ?? "",
                ["nickname"] = cfg.Nickname ?? "",
                ["device_id"] = cfg.DeviceId,
                ["session_minutes"] = sessionMins.ToString(),
                ["data_bytes"] = delta.ToString(),
                ["cat_browsing"] = "0",
                ["cat_streaming"] = "0",
                ["cat_gaming"] = "0",
                ["cat_social"] = "0",
                ["cat_other"] = delta.ToString(),
                ["current_activity"] = "auto",
                ["battery_pct"] = "-1",
                ["battery_charging"] = "-1",
                ["connection"] = "WIFI",
                ["online"] = "1",
                ["consent"] = "yes",
            };

            // The baseline advances only after a successful push. After a failure, the unsent
            // bytes are included in the next delta.
            if (await Post(form))
            {
                cfg.LastBytes = cur;
                cfg.LastPushTs = nowTs;
                SaveConfig(cfgPath, cfg);
                Console.WriteLine($"[{DateTime.Now:HH:mm}] pushed {delta:N0} bytes");
            }
            else
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm}] push failed (check internet)");
            }
        }
        catch (Exception e)
        {
            // This also catches exceptions thrown by PostRaw, such as timeouts or DNS failures, so
            // the loop in Main keeps running.
            Console.WriteLine($"[{DateTime.Now:HH:mm}] push error: {e.Message}");
        }
    }

    static async Task<string> Register(Config cfg, string nick)
    {
        var form = new Dictionary<string, string>
        {
            ["action"] = "register",
            ["key"] = ApiKey,
            ["nickname"] = nick,
            ["device_id"] = cfg.DeviceId,
            ["device_name"] = GetDeviceName(),
            ["device_type"] = "Desktop",
            ["platform"] = "Windows",
            ["screen"] = "native",
        };
        try
        {
            var (ok, raw) = await PostRaw(form);
            if (!ok) return null;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("status", out var st) && st.GetString() == "ok")
            {
                cfg.UserId = root.GetProperty("user_id").GetString();
                // The server's nickname is preferred, and the typed one is used when the response
                // has none.
                cfg.Nickname = root.TryGetProperty("nickname", out var nk) ? nk.GetString() : nick;
                // The path is rebuilt here and resolves to the same file as Main's cfgPath.
                SaveConfig(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NetMonAgent", "config.json"), cfg);
                return cfg.UserId;
            }
        }
        catch { }
        return null;
    }

    static Config LoadConfig(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(path));
                if (c != null) return c;
            }
        }
        catch { }
        return new Config();
    }

    static void SaveConfig(string path, Config cfg)
    {
        // Write errors are swallowed, so the in-memory state still works for this run but is lost
        // on restart.
        try { File.WriteAllText(path, JsonSerializer.Serialize(cfg)); } catch { }
    }

    static async Task<bool> Post(Dictionary<string, string> form)
    {
        var (ok, raw) = await PostRaw(form);
        if (!ok) return false;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // A 2xx response whose body is not JSON, or lacks status "ok", counts as a failure.
            return doc.RootElement.TryGetProperty("status", out var st) && st.GetString() == "ok";
        }
        catch { return false; }
    }

    static async Task<(bool ok, string raw)> PostRaw(Dictionary<string, string> form)
    {
        // Each call creates and disposes its own client with a 20-second timeout.
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var content = new System.Net.Http.FormUrlEncodedContent(form);
        var res = await http.PostAsync(BaseUrl, content);
        string body = await res.Content.ReadAsStringAsync();
        // The body is returned even for non-2xx responses, but callers ignore it when ok is false.
        return (res.IsSuccessStatusCode, body);
    }

    static string GetDeviceName()
    {
        // If reading the machine name throws, the generic name "Windows PC" is used instead.
        try { return Environment.MachineName; }
        catch { return "Windows PC"; }
    }
}

// Stand-in for the NetMon server (.../api/pwa.php), which is not here: answers the agent's
// form POSTs in JSON and keeps its users in memory. Usage: dotnet run -- <port>
var users = new Dictionary<string, string>();
var totals = new Dictionary<string, long>();
var app = WebApplication.Create();

app.MapPost("/api/pwa.php", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    lock (users)
    {
        if (f["key"] != "YOUR_API_KEY") return Error("bad key");
        if (f["action"] == "register")
        {
            string nick = f["nickname"];
            if (users.ContainsValue(nick)) return Error("nickname taken");
            string id = Guid.NewGuid().ToString("N")[..12];
            users[id] = nick;
            Console.WriteLine($"registered @{nick} as {id} ({f["device_id"]})");
            return Results.Json(new { status = "ok", user_id = id, nickname = nick });
        }
        if (f["action"] == "push")
        {
            string id = f["user_id"];
            if (!users.TryGetValue(id, out var who)) return Error("unknown user");
            totals[id] = totals.GetValueOrDefault(id) + long.Parse(f["data_bytes"]);
            Console.WriteLine($"push @{who} data_bytes={f["data_bytes"]} session_minutes={f["session_minutes"]} total={totals[id]}");
            return Results.Json(new { status = "ok" });
        }
        return Error("unknown action");
    }
});

app.Run("http://127.0.0.1:" + args[0]);

static IResult Error(string message) => Results.Json(new { status = "error", message });

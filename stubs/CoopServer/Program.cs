// A plain stand-in for the game's co-op server: the leaderboard, the feedback hook,
// the realm's world boss and the /coop socket, all kept in memory.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CoopServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Server.Build(args).Run();
        }
    }

    /// <summary>Wires the HTTP calls and the /coop socket; `--urls` picks the address.</summary>
    public static class Server
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var board = new Dictionary<string, CoopEntry>();
            var boss = new WorldBoss(app.Configuration.GetValue("respawnHours", 6.0));
            var realm = new Realm();

            app.MapPost("/report", async (HttpRequest req) =>
            {
                var e = await Read<CoopEntry>(req);
                if (e == null || string.IsNullOrEmpty(e.id)) return Results.BadRequest();
                lock (board) board[e.id] = e;
                return Reply(new { ok = true });
            });
            app.MapGet("/leaderboard", () =>
            {
                lock (board) return Reply(new { players = board.Values.OrderByDescending(p => p.level).ThenByDescending(p => p.gold).ToArray() });
            });
            app.MapPost("/feedback", async (HttpRequest req) =>
            {
                var f = await Read<FeedbackMsg>(req);
                if (f == null) return Results.BadRequest();
                Console.WriteLine("[feedback] " + f.name + " (" + f.id + ", Lv " + f.level + ", " + f.scene + ", v" + f.version + "): " + f.note);
                return Reply(new { ok = true });
            });
            app.MapGet("/worldboss", (HttpRequest req) => { lock (boss) return Reply(boss.State(req.Query["id"])); });
            app.MapPost("/worldboss/hit", async (HttpRequest req) =>
            {
                var h = await Read<BossHitMsg>(req);
                lock (boss) return h == null ? Results.BadRequest() : Reply(boss.Hit(h));
            });
            app.MapPost("/worldboss/claim", async (HttpRequest req) =>
            {
                var c = await Read<BossHitMsg>(req);
                lock (boss) return c == null ? Results.BadRequest() : Reply(boss.Claim(c.id));
            });

            app.UseWebSockets();
            app.Map("/coop", realm.Accept);
            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine("QuataZo co-op stand-in listening on " + string.Join(", ", app.Urls)));
            return app;
        }

        static IResult Reply(object o)
        {
            return Results.Text(JsonSerializer.Serialize(o, Json), "application/json");
        }

        static async Task<T> Read<T>(HttpRequest req) where T : class
        {
            try { return await JsonSerializer.DeserializeAsync<T>(req.Body, Json); }
            catch (JsonException) { return null; }
        }
    }

    class CoopEntry { public string id, name, realm; public int level, gold, businesses, standing, bosses; }
    class FeedbackMsg { public string id, name, note, scene, version; public int level; }
    class BossHitMsg { public string id, name; public int dmg; }

    /// <summary>The realm's shared world boss: every rift victory wounds it; once it falls each
    /// hero who drew blood claims their spoils once, and a greater one rises later.</summary>
    class WorldBoss
    {
        static readonly string[] Names = { "Vorgath the Rift-Maw", "Sythara, Queen of Ash", "The Hollow Colossus", "Kragmor the Undying" };

        class Wound { public string name; public int dmg; public bool claimed; }
        class Beast
        {
            public string name;
            public int generation, maxHP, hp;
            public readonly Dictionary<string, Wound> wounds = new Dictionary<string, Wound>();
        }

        readonly double _respawnHours;
        Beast _current, _fallen;
        DateTime _risesAt;

        public WorldBoss(double respawnHours) { _respawnHours = respawnHours; }

        /// <summary>The living beast, or the fallen one until its successor rises.</summary>
        Beast Current()
        {
            if (_current == null || (_current.hp <= 0 && DateTime.UtcNow >= _risesAt))
            {
                int g = _current == null ? 1 : _current.generation + 1;
                _current = new Beast { name = Names[(g - 1) % Names.Length], generation = g, maxHP = 5000 + 15000 * g };
                _current.hp = _current.maxHP;
            }
            return _current;
        }

        public object State(string id, bool justKilled = false)
        {
            var b = Current();
            b.wounds.TryGetValue(id ?? "", out var w);
            return new
            {
                ok = true, justKilled, b.name, b.generation, b.maxHP, b.hp,
                pct = b.hp * 100f / b.maxHP,
                contributors = b.wounds.Count,
                yourDamage = w != null ? w.dmg : 0,
                yourClaimed = w != null && w.claimed,
                defeated = b.hp <= 0,
                nextInHours = b.hp <= 0 ? (float)Math.Max(0.0, (_risesAt - DateTime.UtcNow).TotalHours) : 0f,
                top = b.wounds.Values.OrderByDescending(x => x.dmg).Take(5).Select(x => new { x.name, x.dmg }).ToArray()
            };
        }

        public object Hit(BossHitMsg h)
        {
            var b = Current();
            if (b.hp <= 0 || h.dmg <= 0 || string.IsNullOrEmpty(h.id)) return State(h.id);
            if (!b.wounds.TryGetValue(h.id, out var w)) b.wounds[h.id] = w = new Wound();
            w.name = string.IsNullOrEmpty(h.name) ? "a hero" : h.name;
            w.dmg += Math.Min(h.dmg, b.hp);
            b.hp = Math.Max(0, b.hp - h.dmg);
            if (b.hp > 0) return State(h.id);
            _fallen = b;
            _risesAt = DateTime.UtcNow.AddHours(_respawnHours);
            Console.WriteLine("[worldboss] " + b.name + " falls to " + w.name);
            return State(h.id, true);
        }

        /// <summary>Gold and XP for the last beast that fell, once per hero who wounded it.</summary>
        public object Claim(string id)
        {
            var f = _fallen;
            Wound w = null;
            string no = f == null ? "No beast has fallen yet."
                : !f.wounds.TryGetValue(id ?? "", out w) ? "You dealt no wounds to " + f.name + "."
                : w.claimed ? "Your spoils of " + f.name + " are already claimed." : null;
            if (no != null) return new { ok = false, error = no };
            w.claimed = true;
            return new { ok = true, gold = 100 * f.generation + w.dmg / 40, xp = 80 * f.generation + w.dmg / 25, boss = f.name };
        }
    }
}

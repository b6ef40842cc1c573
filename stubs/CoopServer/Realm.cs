// A plain stand-in for the game's co-op server: the /coop socket, where heroes walk
// the realm, relay what they do to each other and form parties.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CoopServer
{
    /// <summary>A hero as the realm knows them from their hello; kept after they log off,
    /// so their party holds their place.</summary>
    class Hero
    {
        public WebSocket Ws;
        public Realm Realm;
        public string Id, Name;
        public int Level, MaxHp, MaxMp, Atk, Def, Mag;
        public int[] Biz;
        public Party Party;
        public bool Ready;

        public bool Online => Ws != null;
        public void Send(object msg) { if (Ws != null) Realm.Send(Ws, msg); }
    }

    class Party
    {
        public string Code, Leader;
        public readonly List<Hero> Members = new List<Hero>();
        public readonly HashSet<string> Invited = new HashSet<string>();
        public Fight Fight;
    }

    /// <summary>The one realm this server is: presence, relays, parties and their fights.</summary>
    class Realm
    {
        static readonly string[] Relayed = { "pos", "look", "emote", "ping", "biz" };
        readonly Dictionary<string, Hero> _heroes = new Dictionary<string, Hero>();
        readonly Dictionary<string, Party> _parties = new Dictionary<string, Party>();
        readonly Channel<(WebSocket, string)> _out = Channel.CreateUnbounded<(WebSocket, string)>();

        /// <summary>Everything goes out through one queue, so each socket gets its messages in order.</summary>
        public Realm()
        {
            Task.Run(async () =>
            {
                await foreach (var (ws, json) in _out.Reader.ReadAllAsync())
                    try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
                    catch (Exception) { }   // a socket that went away
            });
        }

        public void Send(WebSocket ws, object msg)
        {
            _out.Writer.TryWrite((ws, msg as string ?? JsonSerializer.Serialize(msg, Server.Json)));
        }

        public static object Error(string text) { return new { t = "error", msg = text }; }

        public async Task Accept(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            Hero me = null;
            var buf = new byte[8192];
            var msg = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var res = await ws.ReceiveAsync(buf, CancellationToken.None);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, res.Count);
                    if (!res.EndOfMessage) continue;
                    JsonObject m = null;
                    try { m = JsonNode.Parse(msg.ToArray()) as JsonObject; } catch (JsonException) { }
                    msg.SetLength(0);
                    if (m != null) lock (this) me = Handle(ws, me, m);
                }
                if (ws.State == WebSocketState.CloseReceived) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (WebSocketException) { }
            lock (this) Gone(ws, me);
        }

        static string S(JsonObject m, string key) { return m[key] is JsonValue v ? v.ToString() : null; }
        static int I(JsonObject m, string key) { return double.TryParse(S(m, key), System.Globalization.CultureInfo.InvariantCulture, out var d) ? (int)d : 0; }

        Hero Handle(WebSocket ws, Hero me, JsonObject m)
        {
            string t = S(m, "t");
            if (t == "hello") return Hello(ws, m);
            if (me == null) { Send(ws, Error("Say hello first.")); return null; }
            if (Relayed.Contains(t))
            {
                if (I(m, "level") > 0) me.Level = I(m, "level");
                m["id"] = me.Id;
                m["name"] = me.Name;
                string json = m.ToJsonString(Server.Json);
                foreach (var h in _heroes.Values) if (h != me) h.Send(json);
                return me;
            }
            var p = me.Party;
            bool lead = p != null && p.Leader == me.Id;
            string no = p == null ? "Form a party first." : !lead ? "Only your party leader can do that." : null;
            switch (t)
            {
                case "create":
                case "createParty":
                    if (p != null) { me.Send(Error("You're already in a party.")); break; }
                    string code;
                    do code = new string(Enumerable.Range(0, 5).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]).ToArray());
                    while (_parties.ContainsKey(code));
                    _parties[code] = p = new Party { Code = code, Leader = me.Id };
                    Join(me, p);
                    break;
                case "invite":
                    _heroes.TryGetValue(S(m, "to") ?? "", out var to);
                    if (no == null && (to == null || !to.Online)) no = "That hero isn't in the realm right now.";
                    if (no == null && to.Party == p) no = to.Name + " is already in your party.";
                    if (no != null) { me.Send(Error(no)); break; }
                    p.Invited.Add(to.Id);
                    to.Send(new { t = "invited", id = me.Id, name = me.Name, code = p.Code });
                    me.Send(new { t = "inviteSent", id = to.Id, name = to.Name });
                    break;
                case "inviteResponse":
                    if (!_parties.TryGetValue(S(m, "code") ?? "", out var inv) || !inv.Invited.Remove(me.Id)) { me.Send(Error("That invite has lapsed.")); break; }
                    if (S(m, "accept") != "true")
                    {
                        foreach (var h in inv.Members) if (h.Id == inv.Leader) h.Send(new { t = "inviteDeclined", id = me.Id, name = me.Name });
                        break;
                    }
                    if (p != null) Leave(me);
                    Join(me, inv);
                    break;
                case "kick":
                    var kicked = p == null ? null : p.Members.Find(h => h.Id == S(m, "id") && h != me);
                    if (no == null && kicked == null) no = "That hero isn't in your party.";
                    if (no != null) { me.Send(Error(no)); break; }
                    kicked.Send(new { t = "kicked" });
                    Leave(kicked);
                    break;
                case "disband":
                    if (no != null) { me.Send(Error(no)); break; }
                    _parties.Remove(p.Code);
                    p.Fight = null;
                    foreach (var h in p.Members)
                    {
                        h.Send(new { t = "disbanded" });
                        Drop(h);
                    }
                    break;
                case "leave":
                    if (p != null) Leave(me);
                    break;
                case "ready":
                    if (p == null) { me.Send(Error(no)); break; }
                    me.Ready = S(m, "value") == "true";
                    SendRoom(p);
                    break;
                case "startBattle":
                case "startDungeon":
                    int dungeon = t == "startBattle" ? -1 : I(m, "dungeon");
                    if (no == null && p.Fight != null) no = "Your party is already fighting.";
                    if (no == null && dungeon >= Fight.Dungeons.Length) no = "No such dungeon.";
                    if (no != null) { me.Send(Error(no)); break; }
                    p.Fight = new Fight(p, dungeon);
                    SendRoom(p);
                    p.Fight.Begin();
                    break;
                case "battleAction":
                    if (p == null || p.Fight == null) me.Send(Error("There's no fight to act in."));
                    else p.Fight.Act(me, S(m, "action"));
                    break;
                default:
                    me.Send(Error("Unknown message: " + t));
                    break;
            }
            return me;
        }

        /// <summary>Who this is (their hello), the welcome, and the shops open in the realm.</summary>
        Hero Hello(WebSocket ws, JsonObject m)
        {
            string id = S(m, "id");
            if (string.IsNullOrEmpty(id)) { Send(ws, Error("A hello needs an id.")); return null; }
            if (!_heroes.TryGetValue(id, out var me)) _heroes[id] = me = new Hero { Id = id, Realm = this };
            me.Ws = ws;
            me.Name = string.IsNullOrEmpty(S(m, "name")) ? "a hero" : S(m, "name");
            me.Level = Math.Max(1, I(m, "level"));
            me.MaxHp = Math.Max(1, I(m, "maxHp"));
            me.MaxMp = I(m, "maxMp");
            me.Atk = Math.Max(1, I(m, "atk"));
            me.Def = I(m, "def");
            me.Mag = I(m, "mag");
            me.Biz = m["biz"] is JsonArray a ? a.Select(k => (int)k.GetValue<double>()).ToArray() : new int[0];
            Console.WriteLine("[realm] " + me.Name + " (" + id + ", Lv " + me.Level + ") arrives");

            me.Send(new { t = "welcome", realm = "oathstone", name = "Oathstone" });
            foreach (var h in _heroes.Values.Where(h => h != me && h.Online))
            {
                if (h.Biz.Length > 0) me.Send(new { t = "biz", id = h.Id, name = h.Name, kinds = h.Biz });
                if (me.Biz.Length > 0) h.Send(new { t = "biz", id = me.Id, name = me.Name, kinds = me.Biz });
            }
            if (me.Party != null) SendRoom(me.Party);
            return me;
        }

        /// <summary>The socket closed: tell the realm; the party keeps the hero's place.</summary>
        void Gone(WebSocket ws, Hero me)
        {
            if (me == null || me.Ws != ws) return;
            me.Ws = null;
            Console.WriteLine("[realm] " + me.Name + " (" + me.Id + ") leaves");
            foreach (var h in _heroes.Values) h.Send(new { t = "gone", id = me.Id });
            if (me.Party == null) return;
            SendRoom(me.Party);
            if (me.Party.Fight != null) me.Party.Fight.Gone(me);
        }

        static object Room(Party p)
        {
            return new
            {
                t = "room", code = p != null ? p.Code : "", leader = p != null ? p.Leader : "",
                inBattle = p != null && p.Fight != null,
                members = (p != null ? p.Members : new List<Hero>()).Select(h => new { id = h.Id, name = h.Name, level = h.Level, ready = h.Ready, connected = h.Online }).ToArray()
            };
        }

        public static void SendRoom(Party p)
        {
            string room = JsonSerializer.Serialize(Room(p), Server.Json);
            foreach (var h in p.Members) h.Send(room);
        }

        static void Join(Hero h, Party p)
        {
            p.Members.Add(h);
            h.Party = p;
            h.Ready = false;
            SendRoom(p);
        }

        static void Drop(Hero h)
        {
            h.Party = null;
            h.Ready = false;
            h.Send(Room(null));
        }

        /// <summary>Out of the party; the next member leads if the leader goes, an empty party ends.</summary>
        void Leave(Hero h)
        {
            var p = h.Party;
            p.Members.Remove(h);
            Drop(h);
            if (p.Members.Count == 0) { _parties.Remove(p.Code); return; }
            if (p.Leader == h.Id) p.Leader = p.Members[0].Id;
            SendRoom(p);
            if (p.Fight != null) p.Fight.Gone(h);
        }
    }
}

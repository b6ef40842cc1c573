using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuataZo.Combat;
using QuataZo.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuataZo
{
    /// <summary>
    /// The live co-op connection: a WebSocket to the server's /coop endpoint.
    ///
    /// Thread model: the socket is driven by async/await on ClientWebSocket.
    /// Async continuations resume on a threadpool thread, so every handler is
    /// wrapped in try/catch. State crosses threads through a ConcurrentQueue
    /// drained on Unity's main thread.
    /// </summary>
    public class CoopSession : MonoBehaviour
    {
        public static CoopSession Instance
        {
            get
            {
                // AddComponent runs Awake immediately, which also records the instance.
                if (_instance == null)
                {
                    var go = new GameObject("CoopSession");
                    _instance = go.AddComponent<CoopSession>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }
        static CoopSession _instance;

        public enum Conn { Offline, Connecting, Online }
        public Conn State = Conn.Offline;
        public string Status = "offline";
        public string RoomCode;
        public string LeaderId;
        public bool InBattle;
        public readonly List<RoomMember> Members = new List<RoomMember>();

        /// <summary>The realm this server is (announced by the server). A save slot
        /// is bound to the first realm it connects to.</summary>
        public string RealmId = "oathstone";
        public string RealmName = "Oathstone";

        // ---- Party invites --------------------------------------------------
        // A social invite, separate from the battle room code.
        /// <summary>Last invite received: display name, so the lobby can say
        /// who invites you rather than showing a bare id.</summary>
        public string InviteFrom;
        public string InviteFromId;
        public string InviteCode;
        public float InviteAt = -999f;

        /// <summary>A pending invite, if it's still fresh (under two minutes old).</summary>
        public bool HasInvite => !string.IsNullOrEmpty(InviteCode)
            && Time.unscaledTime - InviteAt < 120f;

        public void CreateParty()  => Send("{\"t\":\"createParty\"}");
        public void Invite(string playerId) => Send("{\"t\":\"invite\",\"to\":\"" + Escape(playerId) + "\"}");
        public void AcceptInvite()
        {
            if (!HasInvite) return;
            // Clearing the code right after sending means the same invite cannot be accepted
            // twice.
            Send("{\"t\":\"inviteResponse\",\"accept\":true,\"code\":\"" + Escape(InviteCode) + "\"}");
            InviteCode = null;
        }
        public void DeclineInvite()
        {
            if (!string.IsNullOrEmpty(InviteCode))
                Send("{\"t\":\"inviteResponse\",\"accept\":false,\"code\":\"" + Escape(InviteCode) + "\"}");
            // Cleared even when stale, so HasInvite drops it immediately.
            InviteCode = null;
        }
        public void Kick(string playerId) => Send("{\"t\":\"kick\",\"id\":\"" + Escape(playerId) + "\"}");
        public void Disband()             => Send("{\"t\":\"disband\"}");

        /// <summary>Other heroes recently seen online, for the invite list.</summary>
        public void OnlineRoster(List<RoomMember> into)
        {
            into.Clear();
            // The roster uses a 70 s window, much longer than the 6 s used for drawing, so a
            // briefly silent hero stays invitable.
            foreach (var a in _allies.Values)
                if (Time.unscaledTime - a.lastMsg < 70f)
                    into.Add(new RoomMember { id = a.id,
                        name = string.IsNullOrEmpty(a.name) ? "a hero" : a.name,
                        level = a.level, connected = true });
        }

        public CoopBattle Battle;        // current client's copy of the shared fight
        public bool BattleEnded;
        public bool BattleWon;
        public CoopReward MyReward;      // this hero's share, once applied
        public readonly List<string> BattleLog = new List<string>();

        /// <summary>New lines arrive in bursts — drip them out so a fast turn doesn't
        /// scroll the whole exchange past before anyone reads it.</summary>
        readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
        readonly Queue<string> _pendingLog = new Queue<string>();
        float _nextLogAt;

        // Proof the receive path works, since everything after it is invisible.
        public int Enqueued;     // messages taken off the socket
        public int Applied;      // ... and actually handed to the UI
        public string LastRaw = "";

        ClientWebSocket _ws;
        CancellationTokenSource _cts;
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        volatile bool _connectedFlag;
        volatile string _socketError;

        // ---- Dungeons -------------------------------------------------------
        // A dungeon to descend is remembered while its room is being made, so
        // startDungeon can follow the room's creation.
        int _pendingDungeon = -1;
        public bool InDungeon;
        public string DungeonName;
        public int DungeonStage;
        public int DungeonStageCount;

        // ---- Other adventurers ----------------------------------------------
        class Ally
        {
            public string id, name, scene;
            public Vector3 target;
            public bool moving;
            public float lastMsg, animT, emoteUntil;
            public int dir = 2, level, hp, maxHp;
            public string emote;
            public GameObject go;
            public SpriteRenderer sr;
            // Their worn kit — same paper-doll pipeline the heroes use. Walk-cycle
            // frames only. Built lazily, and rebuilt only when the look changes.
            public string look, builtLook;
            public Sprite[][] frames;
            public bool hasWeapon;
            public bool weaponMagic;
            public SpriteRenderer weaponSr;
        }
        readonly Dictionary<string, Ally> _allies = new Dictionary<string, Ally>();

        static Sprite[][] _walkFrames;
        Transform _localPlayer;
        Vector3 _lastSentPos;
        float _nextPosSend;
        GUIStyle _allyLabelStyle;
        GUIStyle _emoteStyle;
        Texture2D _labelTex;

        /// <summary>A rally marker dropped by a hero, shown in its scene until it
        /// times out.</summary>
        public Ping ActivePing;
        public struct Ping { public string scene, by; public Vector3 pos; public float until; }

        public static readonly string[] Emotes =
            { "◆  Hello!", "♥  Thanks!", "★  Help!", "➤  Let's fight!", "✦  Nice!", "▶  On my way" };

        // Visual-only local feedback: a floating number over whoever just took a
        // hit or was healed, taken from the difference between successive battle
        // snapshots. It changes nothing in the actual fight.
        public readonly List<CoopHit> RecentHits = new List<CoopHit>();      // who took what, briefly
        public struct CoopHit { public string key; public int amount; public bool heal; public float time; }

        // ---- Public singleton surface ---------------------------------------

        public bool IsLeader => !string.IsNullOrEmpty(RoomCode)
            && LeaderId == CoopClient.Instance.PlayerId;
        public bool InRoom => !string.IsNullOrEmpty(RoomCode);

        /// <summary>A battle is live and local copy exists.</summary>
        public bool HasBattle => Battle != null;
        /// <summary>It's this hero's turn to act.</summary>
        public bool MyTurn => Battle != null && !Battle.over
            && Battle.turnId == CoopClient.Instance.PlayerId;

        /// <summary>The combatant belonging to this player, from the latest snapshot.</summary>
        public CoopHero MeInBattle()
        {
            if (Battle == null || Battle.heroes == null) return null;
            string me = CoopClient.Instance.PlayerId;
            foreach (var h in Battle.heroes)
                if (h.id == me) return h;
            return null;
        }

        void Awake()
        {
            // A second instance, for example one placed in a loaded scene, removes itself so the
            // lazily created one stays the only one.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public void Connect()
        {
            // Connecting twice would start a second socket and orphan the first.
            if (State == Conn.Connecting || State == Conn.Online) return;
            string url = WsUrl(CoopClient.Instance.NormalizedServerUrl);
            if (string.IsNullOrEmpty(url)) { Status = "no server set"; return; }

            State = Conn.Connecting;
            Status = "connecting…";
            _socketError = null;
            _cts = new CancellationTokenSource();
            string hello = HelloJson();
            // RunSocket catches its own exceptions and reports them through _socketError and
            // _connectedFlag, which Update reads.
            RunSocket(url, hello, _cts.Token);   // async; fine to fire-and-forget
        }

        public void Disconnect()
        {
            // Each step is guarded separately because either object may already be cancelled or
            // disposed.
            try { _cts?.Cancel(); } catch { }
            try { _ws?.Abort(); } catch { }
            _ws = null;
            State = Conn.Offline;
            Status = "offline";
            RoomCode = null; LeaderId = null; InBattle = false;
            Members.Clear();
            ClearBattle();
            ClearAllies();
        }

        /// <summary>ws://host/coop for an http:// URL, wss:// for https://.</summary>
        static string WsUrl(string httpUrl)
        {
            if (string.IsNullOrEmpty(httpUrl)) return null;
            string u = httpUrl.Trim().TrimEnd('/');
            // The trailing slash is trimmed first, so an https URL ending in "/" becomes a wss URL
            // with a single "/coop" added.
            if (u.StartsWith("https://")) return "wss://" + u.Substring("https://".Length) + "/coop";
            if (u.StartsWith("http://"))  return "ws://"  + u.Substring("http://".Length)  + "/coop";
            if (u.StartsWith("ws://") || u.StartsWith("wss://")) return u + "/coop";
            // Anything without a scheme is treated as a bare host on plain ws.
            return "ws://" + u + "/coop";   // bare host given
        }

        /// <summary>Owns the socket for its whole life: connect, hello, then read
        /// until closed. Async handlers resume on threadpool threads, so every one is
        /// guarded.</summary>
        async Task RunSocket(string url, string hello, CancellationToken ct)
        {
            var ws = new ClientWebSocket();
            try
            {
                // _ws is published only after the handshake succeeds. Until then Send sees null
                // and reports "not connected" instead of writing to a half-open socket.
                await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
                _ws = ws;
                _connectedFlag = true;
                // The hello goes out before the read loop starts, so it is always the first
                // message the server gets on this connection.
                await RawSend(hello, ct);

                var buf = new byte[8192];
                var sb = new StringBuilder();
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    sb.Clear();
                    WebSocketReceiveResult res;
                    // keep reading until EndOfMessage — a message may span several
                    // frames, and reading one frame and forgetting the rest would
                    // hand the handler a fragment that fails to parse.
                    do
                    {
                        res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                        // On a close frame the inner loop exits with whatever was buffered. The
                        // outer loop then stops because the socket is no longer Open.
                        if (res.MessageType == WebSocketMessageType.Close)
                        {
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                            break;
                        }
                        sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    } while (!res.EndOfMessage);
                    // Empty messages, including the one left by a close, are never queued.
                    if (sb.Length > 0)
                    {
                        Enqueued++;
                        // Only the raw text crosses threads here. Parsing and every Unity call
                        // happen later in Apply, on the main thread.
                        _incoming.Enqueue(sb.ToString());   // take it off the socket NOW, always
                    }
                }
            }
            catch (OperationCanceledException) { /* a deliberate disconnect/leave */ }
            catch (Exception e) { _socketError = e.Message; }
            finally
            {
                // Cleared on every exit path. Update watches this flag to move Online to Offline.
                _connectedFlag = false;
                try { ws.Dispose(); } catch { }
            }
        }

        /// <summary>The hello: player (name, hero snapshot, kit, businesses) + which realm.</summary>
        string HelloJson()
        {
            var c = CoopClient.Instance;
            var party = GameSession.Instance.Party;
            var hero = party.Hero;

            var biz = new StringBuilder();
            // At most nine businesses go into the hello.
            for (int i = 0; i < party.Businesses.Count && i < 9; i++)
            {
                if (i > 0) biz.Append(',');
                biz.Append((int)party.Businesses[i].Kind);
            }

            return "{\"t\":\"hello\",\"id\":\"" + Escape(c.PlayerId) + "\""
                 + ",\"name\":\"" + Escape(c.PlayerName) + "\""
                 + ",\"realm\":\"" + Escape(c.Realm) + "\""
                 + ",\"level\":" + hero.Level
                 + ",\"hp\":" + hero.HP + ",\"maxHp\":" + hero.Stats.maxHP
                 + ",\"mp\":" + hero.MP + ",\"maxMp\":" + hero.Stats.maxMP
                 + ",\"atk\":" + hero.Stats.attack + ",\"def\":" + hero.Stats.defense
                 + ",\"mag\":" + hero.Stats.magic + ",\"spd\":" + hero.Stats.speed
                 + ",\"look\":\"" + Escape(LocalLook()) + "\""
                 + ",\"biz\":[" + biz + "]}";
        }

        /// <summary>The kit this hero is wearing, encoded so it can travel in a plain
        /// string field: seven slots — boots, legs, chest, gloves, helmet, shield,
        /// weapon(b=blade / s=staff / empty=bare) — joined with |.</summary>
        static string LocalLook()
        {
            var p = GameSession.Instance != null ? GameSession.Instance.Party : null;
            if (p == null) return "";

            string item(PlayerParty.EquipPos pos)
            {
                var w = p.Equipped[(int)pos];
                return (w.HasValue && !string.IsNullOrEmpty(w.Value.Art)) ? w.Value.Art : "";
            }
            var w0 = p.Equipped[(int)PlayerParty.EquipPos.Weapon];
            // A weapon counts as a staff when Mag is positive and at least Atk. Mag 5 with Atk 5
            // gives "s". Mag 0 with Atk 0 gives "b".
            string weapon = !w0.HasValue ? "" : (w0.Value.Mag > 0 && w0.Value.Mag >= w0.Value.Atk ? "s" : "b");

            // Always seven fields, even when empty, so the receiver can index by position.
            return string.Join("|", new[] {
                item(PlayerParty.EquipPos.Boots), item(PlayerParty.EquipPos.Legs),
                item(PlayerParty.EquipPos.Chest), item(PlayerParty.EquipPos.Gloves),
                item(PlayerParty.EquipPos.Helmet), item(PlayerParty.EquipPos.Shield), weapon });
        }
        string _lastSentLook;

        void SendLook()
        {
            if (State != Conn.Online) return;
            int level = GameSession.Instance != null ? GameSession.Instance.Party.Hero.Level : 0;
            Send("{\"t\":\"look\",\"level\":" + level + ",\"look\":\"" + Escape(_lastSentLook) + "\"}");
        }

        public void CreateRoom() => Send("{\"t\":\"create\"}");
        /// <summary>
        /// Codes are matched upper-case and trimmed. A null code is sent as empty.
        /// </summary>
        public void JoinRoom(string code) => Send("{\"t\":\"join\",\"code\":\"" + Escape((code ?? "").ToUpperInvariant().Trim()) + "\"}");
        public void Leave()
        {
            // Local room state is dropped at once, even if the leave message could not be sent.
            Send("{\"t\":\"leave\"}");
            RoomCode = null; LeaderId = null; Members.Clear();
            ClearBattle();
            ClearAllies();
        }
        public void SetReady(bool value) => Send("{\"t\":\"ready\",\"value\":" + (value ? "true" : "false") + "}");

        /// <summary>Bring the connection up if it isn't already — called when the player
        /// steps into the overworld, so everyone walks around one shared world.</summary>
        public void EnsureWorld()
        {
            if (State == Conn.Offline) Connect();
        }

        public void StartBattle()  => Send("{\"t\":\"startBattle\"}");
        public void StartDungeon() => Send("{\"t\":\"startDungeon\"}");

        /// <summary>Open a descent into dungeon <paramref name="which"/>. Returns the
        /// reason it couldn't be done, or null if it went through.</summary>
        public string EnterDungeon(int which)
        {
            // Kicks off a connection and reports back. The caller is expected to try again once
            // online.
            if (State != Conn.Online) { EnsureWorld(); return "connecting to the realm — try again in a moment"; }

            if (InRoom)
            {
                if (!IsLeader) return "only your party leader can lead the descent";
                StartDungeon(which);
                return null;
            }
            // Not in a room: open one, then descend as its leader once the room
            // message confirms it exists.
            _pendingDungeon = which;
            CreateRoom();
            return null;
        }

        /// <summary>A dungeon run carries its own world ladder — encounters,
        /// bosses and prizes are that place's.</summary>
        public void StartDungeon(int which) => Send("{\"t\":\"startDungeon\",\"dungeon\":" + which + "}");

        public void BattleAction(string action)
            => Send("{\"t\":\"battleAction\",\"action\":\"" + Escape(action) + "\"}");

        public void ClearBattle()
        {
            // This also clears dungeon progress, so leaving a fight ends any descent shown
            // locally.
            Battle = null; BattleEnded = false; BattleWon = false; MyReward = null;
            BattleLog.Clear();
            InDungeon = false; DungeonName = null;
            DungeonStage = 0; DungeonStageCount = 0;
            _pendingLog.Clear();
            RecentHits.Clear();
        }

        /// <summary>Fire a message without waiting for it to go out.</summary>
        void Send(string json)
        {
            // Messages are dropped, not queued, while the socket is down.
            if (_ws == null || _ws.State != WebSocketState.Open)
            {
                Status = "not connected";
                return;
            }
            _ = RawSend(json, _cts != null ? _cts.Token : CancellationToken.None);
        }

        async Task RawSend(string json, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            // ClientWebSocket allows only one send in flight at a time, so every send, including
            // the hello, waits its turn on this semaphore. Concurrent SendAsync calls would throw.
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            catch (Exception e) { _socketError = e.Message; }
            finally { _sendLock.Release(); }
        }

        void Update()
        {
            // reflect the socket's own state changes into Status (main thread only)
            if (State == Conn.Connecting && _connectedFlag) { State = Conn.Online; Status = "connected"; }
            if (State == Conn.Online && !_connectedFlag)
            {
                State = Conn.Offline;
                Status = _socketError != null ? "lost: " + _socketError : "disconnected";
                // Allies are not cleared here. They stop being drawn because visibility requires
                // Online.
                RoomCode = null; LeaderId = null; InBattle = false; Members.Clear();
                ClearBattle();
            }
            if (State == Conn.Connecting && _socketError != null) { State = Conn.Offline; Status = "failed: " + _socketError; }

            // drain everything that arrived since last frame
            while (_incoming.TryDequeue(out var raw)) Apply(raw);

            UpdatePresence();

            // Reveal one log line at a time — a handful of quick exchanges per
            // party turn buried the previous one before anyone could read it.
            if (_pendingLog.Count > 0 && Time.unscaledTime >= _nextLogAt)
            {
                BattleLog.Add(_pendingLog.Dequeue());
                if (BattleLog.Count > 60)
                    BattleLog.RemoveAt(0);
                _nextLogAt = Time.unscaledTime + (_pendingLog.Count > 4 ? 0.28f : 0.55f);
            }

            // and let the local hit indicators fade
            for (int i = RecentHits.Count - 1; i >= 0; i--)
                if (Time.unscaledTime - RecentHits[i].time > 1.6f)
                    RecentHits.RemoveAt(i);
        }

        /// <summary>When the given key last took damage, or -10 if it hasn't recently.</summary>
        public float LastHitTime(string key)
        {
            // -10 is far enough in the past that any "hit within the last second" check reads
            // false.
            float best = -10f;
            foreach (var h in RecentHits)
                if (h.key == key && !h.heal && h.time > best) best = h.time;
            return best;
        }

        /// <summary>Compare the snapshot that just landed against what we had, and
        /// record a floating number for whoever's HP went down or up.</summary>
        void DetectHits(CoopBattle oldB, CoopBattle newB)
        {
            if (oldB == null || newB == null) return;
            bool anything = false;

            // Damage is counted only while the enemy name stays the same. A fresh enemy at full HP
            // would otherwise show as a negative hit.
            if (oldB.enemy != null && newB.enemy != null && newB.enemy.name == oldB.enemy.name)
            {
                int dmg = oldB.enemy.hp - newB.enemy.hp;
                if (dmg > 0) { RecentHits.Add(new CoopHit { key = "@boss", amount = dmg, time = Time.unscaledTime }); AudioManager.Instance.PlaySfx("sword"); anything = true; }
            }
            if (oldB.heroes != null && newB.heroes != null)
                foreach (var nh in newB.heroes)
                    foreach (var oh in oldB.heroes)
                    {
                        if (oh.id != nh.id) continue;
                        // For example, old hp 30 and new hp 18 give a hit of 12. Old hp 18 and new
                        // hp 30 give a heal of 12, stored as a positive amount.
                        int d = oh.hp - nh.hp;
                        if (d > 0) { RecentHits.Add(new CoopHit { key = nh.id, amount = d, time = Time.unscaledTime });   AudioManager.Instance.PlaySfx("hurt"); anything = true; }
                        else if (d < 0) RecentHits.Add(new CoopHit { key = nh.id, amount = -d, heal = true, time = Time.unscaledTime });
                        // Ids are unique per hero, so the inner search stops at the first match.
                        break;
                    }

            // The list is capped at the newest 24 entries. The trim runs only after a damage hit,
            // not after heals alone.
            if (anything && RecentHits.Count > 24)
                RecentHits.RemoveRange(0, RecentHits.Count - 24);
        }

        void Apply(string raw)
        {
            // This counts every message taken off the queue, including ones that fail to parse.
            Applied++;
            LastRaw = raw.Length > 200 ? raw.Substring(0, 200) : raw;
            NetMsg m;
            try { m = JsonUtility.FromJson<NetMsg>(raw); }
            catch { return; }
            if (m == null || string.IsNullOrEmpty(m.t)) return;

            switch (m.t)
            {
                case "welcome":
                    Status = "connected";
                    RealmId = string.IsNullOrEmpty(m.realm) ? "oathstone" : m.realm;
                    RealmName = string.IsNullOrEmpty(m.name) ? "Oathstone" : m.name;
                    // A save belongs to ONE realm: the first one this slot connects to.
                    string key = PlayerPrefs.GetString("slot_realm_" + SaveSystem.Slot, "");
                    if (string.IsNullOrEmpty(key))
                    {
                        PlayerPrefs.SetString("slot_realm_" + SaveSystem.Slot, RealmId);
                        WorldNews.Enqueue("◈ Welcome to the realm of " + RealmName);
                    }
                    else if (key != RealmId)
                    {
                        WorldNews.Enqueue("✕ This hero is bound to another realm — start a fresh hero to play here.");
                        Disconnect();
                    }
                    break;

                case "invited":       // another hero wants you in their party
                    InviteFromId = m.id;
                    InviteFrom = m.name;
                    InviteCode = m.code;
                    InviteAt = Time.unscaledTime;
                    WorldNews.Enqueue("◆ " + m.name + " invites you to a party — open the Co-op Lobby (Esc)");
                    break;

                case "inviteSent":
                    WorldNews.Enqueue("✉ Invite sent to " + m.name);
                    break;

                case "inviteDeclined":
                    WorldNews.Enqueue("✕ " + m.name + " declined the invite");
                    break;

                case "kicked":        // you were removed from the party
                    WorldNews.Enqueue("✕ You were removed from the party");
                    break;

                case "disbanded":     // the leader dissolved the party
                    WorldNews.Enqueue("◈ The party was disbanded");
                    break;

                case "room":
                    // An empty code means the server has this player outside any room, and InRoom
                    // then reads false.
                    RoomCode = string.IsNullOrEmpty(m.code) ? null : m.code;
                    LeaderId = m.leader;
                    InBattle = m.inBattle;
                    Members.Clear();
                    if (m.members != null) Members.AddRange(m.members);
                    Status = InRoom ? "room " + RoomCode + " · " + Members.Count + " player" + (Members.Count == 1 ? "" : "s") : "connected";

                    // Follow through on a descent that was waiting for this room to exist.
                    if (_pendingDungeon >= 0 && InRoom && IsLeader)
                    {
                        int which = _pendingDungeon;
                        _pendingDungeon = -1;
                        StartDungeon(which);
                    }
                    break;

                case "error":
                    Status = "✕ " + m.msg;
                    break;

                case "battleState":
                    if (m.state != null)
                    {
                        // This must run before Battle is replaced, because it diffs the old
                        // snapshot against the new one.
                        DetectHits(Battle, m.state);     // for the floating hit numbers
                        Battle = m.state;
                        if (m.log != null)
                            foreach (var line in m.log)
                                _pendingLog.Enqueue(line);   // doled out on a timer in Update
                    }
                    break;

                case "battleEnd":
                    BattleEnded = true;
                    BattleWon = m.won;
                    // Marking the snapshot over makes MyTurn false straight away.
                    if (Battle != null) { Battle.over = true; Battle.won = m.won; }
                    MyReward = FindReward(m.rewards);
                    break;

                case "dungeonStage":   // the party took the next rung down
                    InDungeon = true; DungeonName = m.name;
                    DungeonStage = m.stageIndex; DungeonStageCount = m.stageCount;
                    // A new stage starts another fight, so the end flag from the previous one is
                    // reset.
                    BattleEnded = false;
                    break;

                case "pos":           // another adventurer in the world
                    // The server may echo our own position back. That must never spawn an ally for
                    // ourselves.
                    if (string.IsNullOrEmpty(m.id) || m.id == CoopClient.Instance.PlayerId) break;
                    if (!_allies.TryGetValue(m.id, out var al))
                    {
                        al = new Ally { id = m.id };
                        _allies[m.id] = al;
                        WorldNews.Enqueue("◉ " + (string.IsNullOrEmpty(m.name) ? "A hero" : m.name) + " entered the realm");
                    }
                    al.scene = m.scene;
                    al.target = new Vector3(m.x, m.y, 0f);
                    al.moving = m.moving;
                    al.lastMsg = Time.unscaledTime;
                    // Fields are updated only when present. A pos without level or maxHp leaves
                    // the known values in place instead of zeroing them.
                    if (m.level > 0) al.level = m.level;
                    if (m.maxHp > 0) { al.hp = m.hp; al.maxHp = m.maxHp; }
                    if (!string.IsNullOrEmpty(m.look)) al.look = m.look;
                    // a name can ride along in the first few ticks if the member
                    // list hasn't arrived yet
                    if (!string.IsNullOrEmpty(m.name)) al.name = m.name;
                    else foreach (var rm in Members) if (rm.id == m.id) al.name = rm.name;
                    break;

                case "look":          // this ally's kit, sent when they change gear
                    if (string.IsNullOrEmpty(m.id) || m.id == CoopClient.Instance.PlayerId) break;
                    // An ally created from a look message keeps lastMsg at 0 until a pos arrives,
                    // so after the first few seconds it stays hidden.
                    if (!_allies.TryGetValue(m.id, out var lk)) { lk = new Ally { id = m.id }; _allies[m.id] = lk; }
                    lk.look = m.look ?? "";
                    if (m.level > 0) lk.level = m.level;
                    if (!string.IsNullOrEmpty(m.name)) lk.name = m.name;
                    break;

                case "emote":
                    if (string.IsNullOrEmpty(m.id) || m.id == CoopClient.Instance.PlayerId) break;
                    // Emotes from heroes not yet seen are dropped rather than creating an ally.
                    if (_allies.TryGetValue(m.id, out var ea))
                    {
                        ea.emote = EmoteText(m.emote);
                        ea.emoteUntil = Time.unscaledTime + 3.5f;
                    }
                    break;

                case "ping":
                    if (string.IsNullOrEmpty(m.id) || m.id == CoopClient.Instance.PlayerId) break;
                    string who = string.IsNullOrEmpty(m.name) ? "A hero" : m.name;
                    // Only one ping exists at a time. A new one replaces the old, local or remote,
                    // for 12 s.
                    ActivePing = new Ping { scene = m.scene, pos = new Vector3(m.x, m.y, 0f), by = who, until = Time.unscaledTime + 12f };
                    WorldNews.Enqueue("➤ " + who + " pinged: rally here!");
                    break;

                case "gone":          // that ally logged off or left
                    if (!string.IsNullOrEmpty(m.id) && _allies.TryGetValue(m.id, out var gone))
                    {
                        WorldNews.Enqueue("◌ " + (string.IsNullOrEmpty(gone.name) ? "A hero" : gone.name) + " left the realm");
                        if (gone.go != null) Destroy(gone.go);
                        _allies.Remove(m.id);
                    }
                    // Dictionary.Remove throws on a null key, hence the fallback. Shops are
                    // dropped even for an id with no known ally.
                    WorldShops.Remove(m.id ?? "");
                    WorldShopsDirty = true;
                    break;

                case "biz":           // another hero set up shop
                    if (string.IsNullOrEmpty(m.id) || m.id == CoopClient.Instance.PlayerId || m.kinds == null) break;
                    WorldShops[m.id] = new WorldShop { owner = m.name ?? "trader", kinds = m.kinds };
                    WorldShopsDirty = true;
                    break;

                case "dungeonEnd":    // the party cleared it, or every hero fell
                    BattleEnded = true;
                    BattleWon = m.completed;
                    if (Battle != null) { Battle.over = true; Battle.won = m.completed; }
                    MyReward = FindReward(m.rewards);
                    break;
            }
        }

        /// <summary>Names of other heroes recently seen online.</summary>
        public List<string> OnlineNames()
        {
            var names = new List<string>();
            foreach (var a in _allies.Values)
                if (Time.unscaledTime - a.lastMsg < 70f)
                    names.Add(string.IsNullOrEmpty(a.name) ? "a hero" : a.name);
            return names;
        }

        /// <summary>Send our own position (faster while moving) and kit, and keep
        /// the other heroes in this scene walking towards where they last were.</summary>
        void UpdatePresence()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (State == Conn.Online && Time.unscaledTime >= _nextPosSend)
            {
                if (_localPlayer == null)
                {
                    var go = GameObject.Find("Player");
                    _localPlayer = go != null ? go.transform : null;
                }
                if (_localPlayer != null)
                {
                    Vector3 p = _localPlayer.position;
                    // More than 0.02 world units since the last send counts as moving. That is a
                    // squared distance of 0.0004.
                    bool moving = (p - _lastSentPos).sqrMagnitude > 0.0004f;
                    // Position goes out five times a second while moving and once a second when
                    // idle.
                    _nextPosSend = Time.unscaledTime + (moving ? 0.2f : 1f);
                    // InvariantCulture keeps a dot as the decimal separator. A comma would break
                    // the JSON numbers.
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    var hero = GameSession.Instance != null ? GameSession.Instance.Party.Hero : null;
                    int hp = hero != null ? hero.HP : 0;
                    int maxHp = hero != null ? hero.Stats.maxHP : 0;
                    Send("{\"t\":\"pos\",\"scene\":\"" + Escape(scene) + "\""
                       + ",\"x\":" + p.x.ToString("F2", inv)
                       + ",\"y\":" + p.y.ToString("F2", inv)
                       + ",\"moving\":" + (moving ? "true" : "false")
                       + ",\"hp\":" + hp + ",\"maxHp\":" + maxHp + "}");
                    _lastSentPos = p;

                    string look = LocalLook();
                    // _lastSentLook starts null, so the first tick always sends the look. SendLook
                    // reads this field, so it must be set first.
                    if (look != _lastSentLook)
                    {
                        _lastSentLook = look;
                        SendLook();
                    }
                }
            }

            foreach (var a in _allies.Values)
            {
                // An ally is drawn only while online, in the same scene, and heard from within 6
                // s. Otherwise its object is destroyed, and the weapon child goes with it.
                bool visible = State == Conn.Online && a.scene == scene && Time.unscaledTime - a.lastMsg < 6f;
                if (!visible)
                {
                    if (a.go != null) { Destroy(a.go); a.go = null; }
                    continue;
                }

                if (a.go == null)
                {
                    if (_walkFrames == null) LoadWalkFrames();
                    a.go = new GameObject("CoopAlly_" + a.id);
                    a.go.transform.position = a.target;
                    a.sr = a.go.AddComponent<SpriteRenderer>();
                    // A fresh object needs its look applied again.
                    a.builtLook = null;
                }
                if (a.look != a.builtLook) RebuildAllyLook(a);

                // For example, y = 2.5 gives an order of -250, so heroes lower on screen draw in
                // front.
                a.sr.sortingOrder = Overworld.CustomAxisSort ? 0 : Mathf.RoundToInt(-a.go.transform.position.y * 100f);

                Vector3 pos = a.go.transform.position;
                Vector3 delta = a.target - pos;
                float dist = delta.magnitude;
                // Beyond 8 units the ally snaps into place. Closer than that it glides.
                if (dist > 8f)
                {
                    a.go.transform.position = a.target;   // too far behind: snap
                }
                else
                {
                    if (dist > 0.01f)
                    {
                        // The aim is to close the gap in about 0.22 s, with a floor of 2.5
                        // units/s. A gap of 1 unit moves at about 4.5 u/s. A gap of 0.3 units
                        // moves at 2.5 u/s.
                        float speed = Mathf.Max(dist / 0.22f, 2.5f);
                        a.go.transform.position = Vector3.MoveTowards(pos, a.target, speed * Time.deltaTime);
                        // 0 up, 1 left, 2 down, 3 right. This matches the order of the frames
                        // arrays.
                        a.dir = Mathf.Abs(delta.x) > Mathf.Abs(delta.y) ? (delta.x > 0f ? 3 : 1) : (delta.y > 0f ? 0 : 2);
                        a.animT += Time.deltaTime;
                    }
                    else a.animT = 0f;

                    var frames = a.frames ?? _walkFrames;
                    if (frames != null && frames[a.dir] != null && frames[a.dir].Length != 0)
                    {
                        var row = frames[a.dir];
                        // Frame 0 is the standing pose. Walking cycles frames 1 to Length-1 at 9
                        // per second. With 9 frames and animT 0.5, that gives 1 + 4 % 8 = frame 5.
                        int f = a.animT > 0f ? 1 + Mathf.FloorToInt(a.animT * 9f) % (row.Length - 1) : 0;
                        var sprite = row[Mathf.Clamp(f, 0, row.Length - 1)];
                        if (sprite != null) a.sr.sprite = sprite;
                    }
                }

                // Once the ally's object is destroyed, weaponSr compares equal to null, so a
                // respawned ally gets a new weapon child here.
                if (a.hasWeapon && a.weaponSr == null)
                {
                    var weaponGo = new GameObject("AllyWeapon");
                    weaponGo.transform.SetParent(a.go.transform, false);
                    weaponGo.transform.localPosition = new Vector3(0.16f, -0.12f, 0f);
                    weaponGo.transform.localRotation = Quaternion.Euler(0f, 0f, -35f);
                    a.weaponSr = weaponGo.AddComponent<SpriteRenderer>();
                    a.weaponSr.sprite = HeroPaperdoll.WeaponSprite(a.weaponMagic);
                    a.weaponSr.sortingOrder = a.sr.sortingOrder + 1;
                }
                if (a.weaponSr != null)
                {
                    a.weaponSr.enabled = a.hasWeapon;
                    // Kept one above the body every frame, since the body's order changes as it
                    // moves.
                    a.weaponSr.sortingOrder = a.sr.sortingOrder + 1;
                }
            }
        }

        void RebuildAllyLook(Ally a)
        {
            // Recorded before composing, so a look that fails to compose is not retried every
            // frame. The ally then falls back to the shared walk frames.
            a.builtLook = a.look;
            a.frames = null;
            a.hasWeapon = false;
            if (string.IsNullOrEmpty(a.look)) return;

            string[] parts = a.look.Split('|');
            // Missing or empty slots become null, so a look string with fewer than seven parts is
            // still accepted.
            string Get(int i) => i >= parts.Length || string.IsNullOrEmpty(parts[i]) ? null : parts[i];

            // Slot indices 0 to 6 must match the order LocalLook writes them in.
            if (HeroPaperdoll.ComposeRecipe(HeroPaperdoll.BuildRecipe(Get(0), Get(1), Get(2), Get(3), Get(4), Get(5)),
                    out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right))
                a.frames = new[] { up, left, down, right };

            string weapon = Get(6);
            a.hasWeapon = !string.IsNullOrEmpty(weapon);
            a.weaponMagic = weapon == "s";
            if (a.weaponSr != null) a.weaponSr.sprite = HeroPaperdoll.WeaponSprite(a.weaponMagic);
        }

        static void LoadWalkFrames()
        {
            // If loading fails, _walkFrames stays null and is retried the next time an ally object
            // is made.
            if (LpcArt.TryLoadWalk("Sprites/Hero2", out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right, LpcArt.HeroCols, LpcArt.HeroRows))
                _walkFrames = new[] { up, left, down, right };
        }

        void ClearAllies()
        {
            foreach (var a in _allies.Values)
                if (a.go != null) Destroy(a.go);
            _allies.Clear();
        }

        /// <summary>Where the other heroes stand in the current scene.</summary>
        public void AllyPositionsInScene(List<Vector3> into)
        {
            into.Clear();
            if (_allies.Count == 0) return;
            string scene = SceneManager.GetActiveScene().name;
            foreach (var a in _allies.Values)
                if (a.go != null && a.scene == scene)
                    into.Add(a.go.transform.position);
        }

        /// <summary>Name chips, health bars and emote bubbles over the other heroes,
        /// plus the ping marker and our own emote. Call from OnGUI.</summary>
        public void DrawAllyLabels()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // GUI.skin is only usable inside OnGUI, so the styles are built lazily on the first
            // draw call.
            if (_allyLabelStyle == null)
            {
                _allyLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _emoteStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
                _labelTex = new Texture2D(1, 1);
                _labelTex.SetPixel(0, 0, Color.white);
                _labelTex.Apply();
            }

            string scene = SceneManager.GetActiveScene().name;
            foreach (var a in _allies.Values)
            {
                if (a.go == null || a.scene != scene) continue;
                Vector3 head = a.go.transform.position + new Vector3(0f, 1.15f, 0f);
                Vector3 sp = cam.WorldToScreenPoint(head);
                // Points behind the camera project with negative z and would draw mirrored.
                if (sp.z < 0f) continue;

                float x = sp.x / GameManager.UiScale;
                // Screen y grows upwards and GUI y grows downwards, and both are divided by the UI
                // scale.
                float y = (Screen.height - sp.y) / GameManager.UiScale;
                string label = a.level <= 0 ? (a.name ?? "ally") : (a.name ?? "ally") + "  ·  Lv " + a.level;
                DrawNameChip(x, y, label, new Color(0.6f, 0.85f, 1f));

                // The bar is shown only while hurt. It turns red below 30%.
                if (a.maxHp > 0 && a.hp < a.maxHp)
                {
                    float frac = Mathf.Clamp01((float)a.hp / a.maxHp);
                    var bar = new Rect(x - 26f, y + 16f, 52f, 4f);
                    Color old = GUI.color;
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(bar, _labelTex);
                    GUI.color = frac < 0.3f ? new Color(0.9f, 0.25f, 0.2f) : new Color(0.4f, 0.8f, 0.4f);
                    GUI.DrawTexture(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * frac, bar.height - 2f), _labelTex);
                    GUI.color = old;
                }

                if (!string.IsNullOrEmpty(a.emote) && Time.unscaledTime < a.emoteUntil)
                    DrawBubble(x, y - 20f, a.emote, Time.unscaledTime > a.emoteUntil - 0.5f);
            }

            DrawPingMarker(cam, scene);

            if (!string.IsNullOrEmpty(LocalEmote) && Time.unscaledTime < LocalEmoteUntil)
            {
                if (_localPlayer == null)
                {
                    var go = GameObject.Find("Player");
                    _localPlayer = go != null ? go.transform : null;
                }
                if (_localPlayer != null)
                {
                    Vector3 sp = cam.WorldToScreenPoint(_localPlayer.position + new Vector3(0f, 1.15f, 0f));
                    if (sp.z >= 0f)
                        DrawBubble(sp.x / GameManager.UiScale, (Screen.height - sp.y) / GameManager.UiScale - 20f,
                                   LocalEmote, Time.unscaledTime > LocalEmoteUntil - 0.5f);
                }
            }
        }

        /// <summary>A pulsing marker at the ping; pinned to the screen edge with an
        /// arrow when it's off screen or behind the camera.</summary>
        void DrawPingMarker(Camera cam, string sceneName)
        {
            if (!PingActive(sceneName)) return;
            Vector3 sp = cam.WorldToScreenPoint(ActivePing.pos + new Vector3(0f, 0.5f, 0f));
            bool behind = sp.z < 0f;
            float x = sp.x / GameManager.UiScale;
            float y = (Screen.height - sp.y) / GameManager.UiScale;
            // Pulses between 0.2 and 1.0 opacity.
            float alpha = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 5f);
            float w = Screen.width / GameManager.UiScale;
            float h = Screen.height / GameManager.UiScale;
            bool offScreen = behind || x < 30f || x > w - 30f || y < 60f || y > h - 60f;
            // Behind the camera the projection is mirrored. Flipping it back makes the edge marker
            // sit on the correct side.
            if (behind) { x = w - x; y = h - y; }

            string text = "➤ " + (ActivePing.by ?? "rally");
            if (offScreen)
            {
                x = Mathf.Clamp(x, 60f, w - 60f);
                y = Mathf.Clamp(y, 70f, h - 80f);
                text = "➤ " + (ActivePing.by ?? "rally") + " →";
            }

            Color old = GUI.color;
            GUI.color = new Color(1f, 0.85f, 0.3f, alpha);
            GUI.DrawTexture(new Rect(x - 10f, y - 10f, 20f, 20f), _labelTex);
            GUI.color = old;
            DrawNameChip(x, y - 26f, text, new Color(1f, 0.85f, 0.3f));
        }

        void DrawNameChip(float cx, float y, string text, Color col)
        {
            float width = _allyLabelStyle.CalcSize(new GUIContent(text)).x + 14f;
            var rect = new Rect(cx - width / 2f, y, width, 16f);
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.5f);
            GUI.DrawTexture(rect, _labelTex);
            GUI.color = col;
            _allyLabelStyle.normal.textColor = col;
            GUI.Label(rect, text, _allyLabelStyle);
            GUI.color = old;
        }

        void DrawBubble(float cx, float y, string text, bool fading)
        {
            float width = _emoteStyle.CalcSize(new GUIContent(text)).x + 20f;
            var rect = new Rect(cx - width / 2f, y - 24f, width, 22f);
            Color old = GUI.color;
            float fade = fading ? 0.6f : 1f;
            GUI.color = new Color(0.1f, 0.09f, 0.08f, 0.92f * fade);
            GUI.DrawTexture(rect, _labelTex);
            GUI.color = new Color(0.78f, 0.6f, 0.26f, fade);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), _labelTex);
            _emoteStyle.normal.textColor = new Color(1f, 0.95f, 0.85f, fade);
            GUI.Label(rect, text, _emoteStyle);
            GUI.color = old;
        }

        /// <summary>Shops other heroes have open, by owner id.</summary>
        public readonly Dictionary<string, WorldShop> WorldShops = new Dictionary<string, WorldShop>();
        public class WorldShop { public string owner; public int[] kinds; }
        public bool WorldShopsDirty;

        /// <summary>Events for the HUD to announce — joins, leaves, pings, invites.</summary>
        public readonly Queue<string> WorldNews = new Queue<string>();

        public bool PingActive(string scene)
            => ActivePing.until > Time.unscaledTime && ActivePing.scene == scene;

        /// <summary>Drop a marker on the spot. Everyone in the same scene sees where.</summary>
        public void SendPing()
        {
            if (_localPlayer == null)
            {
                var go = GameObject.Find("Player");
                _localPlayer = go != null ? go.transform : null;
            }
            // Without a local player there is no position to mark.
            if (_localPlayer == null) return;

            Vector3 p = _localPlayer.position;
            string scene = SceneManager.GetActiveScene().name;
            ActivePing = new Ping { scene = scene, pos = p, by = CoopClient.Instance.PlayerName,
                                    until = Time.unscaledTime + 12f };
            // The marker is always shown locally, even when offline.
            if (State == Conn.Online)
                Send("{\"t\":\"ping\",\"scene\":\"" + Escape(scene) + "\""
                   + ",\"x\":" + p.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                   + ",\"y\":" + p.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>What the pause screen shows for the room: who's here, their level
        /// and how much health they have left.</summary>
        public void FillPartyFrames(List<PartyFrame> into)
        {
            into.Clear();
            if (!InRoom) return;
            string me = CoopClient.Instance.PlayerId;
            foreach (var m in Members)
            {
                var f = new PartyFrame { name = m.name, level = m.level, online = m.connected, isMe = m.id == me, hpFrac = 1f };
                if (m.id == me)
                {
                    var h = GameSession.Instance != null ? GameSession.Instance.Party.Hero : null;
                    // Max(1, ...) avoids dividing by zero for a hero with no max HP.
                    if (h != null) { f.hpFrac = (float)h.HP / Mathf.Max(1, h.Stats.maxHP); f.level = h.Level; }
                }
                else if (_allies.TryGetValue(m.id, out var a) && a.maxHp > 0)
                    f.hpFrac = (float)a.hp / a.maxHp;
                into.Add(f);
            }
        }

        public struct PartyFrame { public string name; public int level; public float hpFrac; public bool isMe, online; }

        /// <summary>A quick canned line, from the wheel. Shown over this hero locally
        /// and immediately, then sent (fire-and-forget).</summary>
        public void SendEmote(int index)
        {
            LocalEmote = EmoteText(index);
            LocalEmoteUntil = Time.unscaledTime + 3.5f;
            if (State == Conn.Online) Send("{\"t\":\"emote\",\"emote\":" + index + "}");
        }

        public static string EmoteText(int i)
            => i >= 0 && i < Emotes.Length ? Emotes[i] : "…";

        /// <summary>Our own emote text, drawn over the local player.</summary>
        public string LocalEmote;
        public float LocalEmoteUntil;

        CoopReward FindReward(CoopReward[] rewards)
        {
            if (rewards == null) return null;
            string me = CoopClient.Instance.PlayerId;
            // Returns null when this player has no share in the list.
            foreach (var r in rewards) if (r.id == me) return r;
            return null;
        }

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again. Newlines become spaces.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
        }

        void OnDestroy()
        {
            // Only cancels here. The read loop then unwinds and disposes the socket itself.
            try { _cts?.Cancel(); } catch { }
        }

        void OnApplicationQuit()
        {
            // A full disconnect also removes ally objects and room state.
            Disconnect();
        }
    }
}

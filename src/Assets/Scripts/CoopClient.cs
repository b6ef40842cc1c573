using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace QuataZo
{
    /// <summary>
    /// Optional co-op hook for QuataZo: posts your level to a tiny HTTP server
    /// and pulls the group leaderboard. There is NO account —
    /// friends paste the same server URL and your own name; it's a shared pot for a
    /// classroom/club. Completely offline-safe: if the server is unreachable, the
    /// game never notices (your number just isn't posted / list stays cached).
    /// </summary>
    public class CoopClient : MonoBehaviour
    {
        private static CoopClient _instance;
        public static CoopClient Instance
        {
            get
            {
                // AddComponent runs Awake at once, which already assigns _instance and calls
                // DontDestroyOnLoad. The lines after it repeat that work harmlessly.
                if (_instance == null)
                {
                    var go = new GameObject("CoopClient");
                    _instance = go.AddComponent<CoopClient>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public string PlayerId
        {
            get
            {
                string id = PlayerPrefs.GetString("coop_id", "");
                if (string.IsNullOrEmpty(id))
                {
                    // The "N" format is 32 hex digits with no hyphens, so the id is 12 hex
                    // characters. It is created on first read and saved, so later reads on this
                    // device return the same id.
                    id = Guid.NewGuid().ToString("N").Substring(0, 12);
                    PlayerPrefs.SetString("coop_id", id);
                }
                return id;
            }
        }
        public string PlayerName
        {
            get { return PlayerPrefs.GetString("coop_name", "Player"); }
            set { PlayerPrefs.SetString("coop_name", string.IsNullOrEmpty(value) ? "Player" : value); }
        }
        public string Realm
        {
            get { return PlayerPrefs.GetString("realm", "oathstone"); }
            set { PlayerPrefs.SetString("realm", string.IsNullOrEmpty(value) ? "oathstone" : value); }
        }
        /// <summary>Co-op server base URL, e.g. https://coop.server.example — empty = co-op disabled.</summary>
        public string ServerUrl
        {
            get { return PlayerPrefs.GetString("coop_url", DefaultServer); }
            set { PlayerPrefs.SetString("coop_url", value ?? ""); }
        }

        /// <summary>
        /// A default server that just works, so a player switching devices doesn't need to
        /// configure anything. Players/testers can still swap in their own URL (or blank it out
        /// to go offline). No account yet — progress is keyed on a per-device id.
        /// </summary>
        public const string DefaultServer = "https://coop.server.example";

        /// <summary>
        /// The URL actually used for requests: trims whitespace/trailing slashes,
        /// adds a scheme if the player typed a bare host (http:// for localhost or
        /// an IP such as 203.0.113.4, https:// otherwise), and drops a trailing
        /// :7777 port from an https URL.
        /// </summary>
        public string NormalizedServerUrl
        {
            get
            {
                string u = (ServerUrl ?? "").Trim().TrimEnd('/');
                // A blank or whitespace-only setting returns "" so callers can treat it as co-op
                // disabled.
                if (u.Length == 0) return u;
                // URLs that already start with http, https, ws or wss keep their scheme. Only bare
                // hosts get one added.
                if (!u.StartsWith("http://") && !u.StartsWith("https://") && !u.StartsWith("ws://") && !u.StartsWith("wss://"))
                {
                    // host[:port]/path-less guess — assume the scheme matching the host
                    string first = u.Split(new[] { ':', '/' }, StringSplitOptions.None)[0];
                    bool localDev = first == "localhost" || System.Text.RegularExpressions.Regex.IsMatch(first, @"^\d+\.\d+\.\d+\.\d+$");
                    u = (localDev ? "http://" : "https://") + u;
                }
                if (u.StartsWith("https://") && u.EndsWith(":7777")) u = u.Substring(0, u.Length - 5);
                return u;
            }
        }

        public readonly List<CoopEntry> Leaderboard = new List<CoopEntry>();
        public string Status = "not synced yet";
        public bool Fetching;
        public float LastFetch;

        private void Awake()
        {
            // A second CoopClient, for example one placed in a scene after the lazy one exists,
            // destroys itself so only one instance is ever kept.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>Post my current level + a gold/city summary for the cloud-saved leaderboard. Fire-and-forget.</summary>
        public void Report(int level, int gold, int businesses, int standing, int bosses)
        {
            // This checks the raw setting, not the normalized URL.
            if (string.IsNullOrEmpty(ServerUrl)) return;
            StartCoroutine(ReportCo(level, gold, businesses, standing, bosses));
        }

        private IEnumerator ReportCo(int level, int gold, int businesses, int standing, int bosses)
        {
            var e = new CoopEntry { id = PlayerId, name = PlayerName, realm = Realm, level = level,
                                    gold = gold, businesses = businesses, standing = standing, bosses = bosses };
            string json = JsonUtility.ToJson(e);
            using (UnityWebRequest req = new UnityWebRequest(Url("/report"), "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // UnityWebRequest.timeout is in seconds. Reads use 6 seconds, and posts whose
                // answer the player waits on use 8.
                req.timeout = 6;
                yield return req.SendWebRequest();
                // Only the latest report's outcome is shown. Concurrent reports can finish in any
                // order.
                Status = (req.result == UnityWebRequest.Result.Success) ? "synced ✓" : ("offline (" + req.error + ")");
            }
        }

        /// <summary>Send a tester's bug/feedback note to the feedback hook on the co-op
        /// server. Fire-and-forget; onDone gets a status string.</summary>
        public void SendFeedback(string note, string scene, int level, Action<string> onDone = null)
        {
            if (string.IsNullOrEmpty(ServerUrl)) { if (onDone != null) onDone("no server set (Settings → Co-op)"); return; }
            StartCoroutine(FeedbackCo(note, scene, level, onDone));
        }

        private IEnumerator FeedbackCo(string note, string scene, int level, Action<string> onDone)
        {
            var msg = new FeedbackMsg { id = PlayerId, name = PlayerName, note = note, scene = scene,
                                        level = level, version = Application.version };
            string json = JsonUtility.ToJson(msg);
            using (UnityWebRequest req = new UnityWebRequest(Url("/feedback"), "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (onDone != null) onDone(req.result == UnityWebRequest.Result.Success
                    ? "✓ sent — thank you!" : ("couldn't send (" + req.error + ")"));
            }
        }

        /// <summary>Pull the group leaderboard. Safe to call any time (rate-limit yourself).</summary>
        public void Fetch()
        {
            // Fetching stops overlapping leaderboard requests. It is reset only at the end of
            // FetchCo.
            if (Fetching || string.IsNullOrEmpty(ServerUrl)) return;
            StartCoroutine(FetchCo());
        }

        private IEnumerator FetchCo()
        {
            Fetching = true;
            // Unscaled time keeps advancing while timeScale is 0, so callers that rate-limit on
            // LastFetch still work during a pause.
            LastFetch = Time.unscaledTime;
            using (UnityWebRequest req = UnityWebRequest.Get(Url("/leaderboard")))
            {
                req.timeout = 6;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // The parse runs before Clear, so a throwing parse leaves the cached list
                        // in place. A failed request also leaves the list untouched.
                        var board = JsonUtility.FromJson<CoopBoard>(req.downloadHandler.text);
                        Leaderboard.Clear();
                        // A null board or missing players array leaves the list empty but still
                        // counts as a successful update.
                        if (board != null && board.players != null) Leaderboard.AddRange(board.players);
                        Status = "updated ✓  (" + Leaderboard.Count + " players)";
                    }
                    catch (Exception ex) { Status = "parse error: " + ex.Message; }
                }
                else Status = "offline (" + req.error + ")";
            }
            Fetching = false;
        }

        // ===================== WORLD BOSS =====================

        [Serializable] public class WorldBossTop { public string name; public int dmg; }
        /// <summary>
        /// JsonUtility maps public fields by name, so these field names are the server's JSON keys.
        /// Renaming one silently leaves it at its default.
        /// </summary>
        [Serializable]
        public class WorldBossState
        {
            public bool ok, justKilled;
            public string name;
            public int generation, maxHP, hp, contributors, yourDamage;
            public float pct, nextInHours;
            public bool defeated, yourClaimed;
            public WorldBossTop[] top;
        }
        [Serializable] public class WorldBossClaim
        {
            public bool ok;
            public int gold, xp;
            public string boss, error;
        }

        public WorldBossState Boss;

        /// <summary>Fetch the current world-boss state. Callback may be null (ignored then).</summary>
        public void FetchWorldBoss(Action<WorldBossState> onDone = null)
        {
            if (string.IsNullOrEmpty(ServerUrl)) return;
            StartCoroutine(BossFetchCo(onDone));
        }

        private IEnumerator BossFetchCo(Action<WorldBossState> onDone)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(Url("/worldboss?id=" + PlayerId)))
            {
                req.timeout = 6;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    // A parse failure sets Boss to null. A network failure leaves the previous
                    // Boss in place, and either way onDone receives null.
                    try { Boss = JsonUtility.FromJson<WorldBossState>(req.downloadHandler.text); } catch { Boss = null; }
                    if (onDone != null) onDone(Boss);
                }
                else if (onDone != null) onDone(null);
            }
        }

        /// <summary>Report a battle's accumulated damage to the world boss. Fire-and-forget-ish;
        /// onDone gets the fresh state (null on failure) so the UI can update the bar.</summary>
        public void SendWorldBossHit(int dmg, Action<WorldBossState> onDone = null)
        {
            if (string.IsNullOrEmpty(ServerUrl)) return;
            StartCoroutine(BossHitCo(dmg, onDone));
        }

        [Serializable] private class BossHitMsg { public string id, name; public int dmg; }

        private IEnumerator BossHitCo(int dmg, Action<WorldBossState> onDone)
        {
            var hit = new BossHitMsg { id = PlayerId, name = PlayerName, dmg = dmg };
            string json = JsonUtility.ToJson(hit);
            using (UnityWebRequest req = new UnityWebRequest(Url("/worldboss/hit"), "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    // The same rule applies as in BossFetchCo: Boss is replaced with the fresh
                    // state or null, and onDone gets the same value.
                    try { Boss = JsonUtility.FromJson<WorldBossState>(req.downloadHandler.text); } catch { Boss = null; }
                    if (onDone != null) onDone(Boss);
                }
                else if (onDone != null) onDone(null);
            }
        }

        [Serializable] private class BossClaimMsg { public string id; }

        /// <summary>One-time claim of the LAST killed boss's rewards (gold + XP). onDone gets null on failure.</summary>
        public void ClaimWorldBoss(Action<WorldBossClaim> onDone)
        {
            // Unlike the other calls, claiming always answers the callback, even with no server
            // set, so the UI can close its waiting state.
            if (string.IsNullOrEmpty(ServerUrl)) { if (onDone != null) onDone(null); return; }
            StartCoroutine(BossClaimCo(onDone));
        }

        private IEnumerator BossClaimCo(Action<WorldBossClaim> onDone)
        {
            string json = JsonUtility.ToJson(new BossClaimMsg { id = PlayerId });
            using (UnityWebRequest req = new UnityWebRequest(Url("/worldboss/claim"), "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 8;
                yield return req.SendWebRequest();
                WorldBossClaim claim = null;
                if (req.result == UnityWebRequest.Result.Success)
                    try { claim = JsonUtility.FromJson<WorldBossClaim>(req.downloadHandler.text); } catch { }
                if (onDone != null) onDone(claim);
            }
        }

        /// <summary>
        /// The path is appended directly, so it must start with "/" because the base has its
        /// trailing slashes trimmed.
        /// </summary>
        private string Url(string path) { return NormalizedServerUrl + path; }

        [Serializable] private class FeedbackMsg { public string id, name, note, scene, version; public int level; }
    }

    [Serializable]
    public class RoomMember
    {
        public string id, name;
        public int level;
        public bool ready, connected;
    }

    [Serializable]
    public class CoopEnemy
    {
        public string name;
        public int level, hp, maxHp, burn, poison;
    }

    [Serializable]
    public class CoopHero
    {
        public string id, name;
        public int level, hp, maxHp, mp, maxMp, burn, poison;
        public bool defending, dead;
    }

    [Serializable]
    public class CoopBattle
    {
        public CoopEnemy enemy;
        public CoopHero[] heroes;
        public string turnId;
        public int round;
        public bool over, won;
    }

    [Serializable]
    public class CoopReward
    {
        public string id, name;
        public int xp, gold;
    }

    /// <summary>JSON over the co-op wire. One envelope with a type tag — simplest thing that survives
    /// Unity's limited JsonUtility (no polymorphism, so every field optional per type).</summary>
    [Serializable]
    public class NetMsg
    {
        public string t;
        public string id, realm, code, leader;
        public bool inBattle;
        public RoomMember[] members;
        public string msg;
        // battle
        public CoopBattle state;
        public string[] log;
        public bool won;
        public CoopReward[] rewards;
        // position
        public string scene;
        public float x, y;
        public bool moving;
        public int level, hp, maxHp;
        public string look;
        public int emote;
        public string name;
        // shared dungeon progress: where the party is in its route
        public int stageIndex, stageCount;
        public string stageName;
        public bool completed;
        /// <summary>
        /// One entry per step of the route, so its length is expected to match stageCount.
        /// </summary>
        public int[] kinds;           // per-step encounter kinds
    }
}

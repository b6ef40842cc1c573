/*
 * Draws the co-op and world-flavour IMGUI panels for GameManager: a leaderboard read from
 * CoopClient's cached list, a lobby that drives CoopSession through connecting, forming a party,
 * inviting, readying and starting, a timed region-name banner, and the closing epilogue summary.
 * Each Draw method is immediate-mode GUILayout code, so every Begin call must be matched by its
 * End on every return path, and a button's action runs in the same pass that detects the click.
 * The panels share GameManager state: scroll positions, the reused _realmRoster buffer, the banner
 * text and deadline, and _menu, which the Close and Back buttons set to Menu.Pause.
 */
using System.Collections.Generic;
using UnityEngine;
using QuataZo.Combat;
using QuataZo.Data;
using QuataZo.World;

namespace QuataZo
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Ranking is simply the order of CoopClient's Leaderboard list; nothing is sorted here, so
        /// the "#" column is index + 1.
        /// </summary>
        void DrawLeaderboard()
        {
            var c = CoopClient.Instance;
            GUILayout.BeginArea(BeginGuildPanel("◈   C O - O P   L E A D E R B O A R D   ◈", 600, 480));
            GUILayout.Label($"Server: {c.ServerUrl}        {c.Status}", _invSmall);
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // The header widths (28, 170, 48, 90, 50, 80, 60) must stay equal to the row label
            // widths below, or the columns drift out of line.
            GUILayout.Label("#", _invHead, GUILayout.Width(28));
            GUILayout.Label("PLAYER", _invHead, GUILayout.Width(170));
            GUILayout.Label("Lv", _invHead, GUILayout.Width(48));
            GUILayout.Label("Gold", _invHead, GUILayout.Width(90));
            GUILayout.Label("Biz", _invHead, GUILayout.Width(50));
            GUILayout.Label("Standing", _invHead, GUILayout.Width(80));
            GUILayout.Label("Bosses", _invHead, GUILayout.Width(60));
            GUILayout.EndHorizontal();
            // GetRect reserves a 2-pixel-high strip in the layout, and DrawRect fills it to make
            // the divider under the header.
            DrawRect(GUILayoutUtility.GetRect(1, 2), new Color(0.5f, 0.4f, 0.2f, 0.7f));
            _lbScroll = GUILayout.BeginScrollView(_lbScroll);
            // An empty list shows one of two messages, depending on whether a fetch is still in
            // flight or there is simply no data.
            if (c.Leaderboard.Count == 0)
                GUILayout.Label(c.Fetching ? "Fetching…" : "No players yet. Set your Co-op Server in Settings, then play (progress syncs on save).", _invText);
            for (int i = 0; i < c.Leaderboard.Count; i++)
            {
                var e = c.Leaderboard[i];
                // The row whose id matches the local PlayerId gets a gold name style and a "(you)"
                // suffix.
                bool me = e.id == c.PlayerId;
                var nameStyle = me ? Styled(new Color(1f, 0.85f, 0.4f)) : _invText;
                GUILayout.BeginHorizontal(_invCard);
                GUILayout.Label((i + 1).ToString(), _invText, GUILayout.Width(28));
                GUILayout.Label(e.name + (me ? "  (you)" : ""), nameStyle, GUILayout.Width(170));
                GUILayout.Label(e.level.ToString(), _invText, GUILayout.Width(48));
                GUILayout.Label(e.gold.ToString() + "g", _invGold, GUILayout.Width(90));
                GUILayout.Label(e.businesses.ToString(), _invText, GUILayout.Width(50));
                GUILayout.Label(e.standing.ToString(), _invText, GUILayout.Width(80));
                GUILayout.Label(e.bosses.ToString(), _invText, GUILayout.Width(60));
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // Refresh is greyed out while Fetching is set, so Fetch cannot be called again until
            // it finishes. GUI.enabled goes back to true right after; without that, Sync and Close
            // would also be disabled.
            GUI.enabled = !c.Fetching;
            if (GUILayout.Button("Refresh", _invBtn)) c.Fetch();
            GUI.enabled = true;
            // Syncing works by saving the game, matching the empty-list hint that progress syncs
            // on save.
            if (GUILayout.Button("Sync My Progress", _invBtn)) { GameSession.Instance.SaveGame(); }
            if (GUILayout.Button("Close   (Esc)", _invBtn)) _menu = Menu.Pause;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// The lobby has three stages: not online shows a connect prompt and returns early; online
        /// without a room offers Form a Party; in a room it shows members, ready controls, the
        /// leader's start buttons and an invite list.
        /// </summary>
        void DrawLobby()
        {
            var s = CoopSession.Instance;
            GUILayout.BeginArea(BeginGuildPanel("◈   C O - O P   L O B B Y   ◈", 480, 600));
            // The status dot is green when Online, amber when Connecting, and red for any other
            // state.
            var dot = s.State == CoopSession.Conn.Online ? new Color(0.4f, 0.9f, 0.4f)
                : s.State == CoopSession.Conn.Connecting ? new Color(0.95f, 0.8f, 0.3f) : new Color(0.9f, 0.4f, 0.4f);
            GUILayout.Label("● ", Styled(dot));
            GUILayout.Label(s.Status, _invSmall);
            GUILayout.Space(8);
            if (s.State != CoopSession.Conn.Online)
            {
                GUILayout.Label("Connect to your co-op server to play with a friend.\nSet the server URL in Settings → Co-op.", _invText);
                GUILayout.Space(8);
                // Connect is disabled while a connection attempt is running, and its label
                // switches to "Connecting…".
                GUI.enabled = s.State != CoopSession.Conn.Connecting;
                if (GUILayout.Button(s.State == CoopSession.Conn.Connecting ? "Connecting…" : "Connect", _invBtn)) s.Connect();
                GUI.enabled = true;
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Back   (Esc)", _invBtn)) _menu = Menu.Pause;
                // This early return must close the area itself, because the EndArea at the bottom
                // of the method is skipped.
                GUILayout.EndArea();
                return;
            }
            GUILayout.Label("REALM  —  " + s.RealmName.ToUpperInvariant(), _invHead);
            // OnlineRoster fills the shared _realmRoster buffer, which both the hero count below
            // and the leader's invite list read.
            s.OnlineRoster(_realmRoster);
            // The count adds one for the local hero. For example, 2 roster entries shows "3
            // heroes". The plural depends on the roster count, so an empty roster reads "1 hero".
            GUILayout.Label($"{_realmRoster.Count + 1} hero{(_realmRoster.Count == 0 ? "" : "es")} walking the realm", _invSmall);
            GUILayout.Space(6);
            _lobbyScroll = GUILayout.BeginScrollView(_lobbyScroll);
            // A pending invite card appears whether or not the player is already in a room.
            if (s.HasInvite)
            {
                GUILayout.BeginVertical(_invCard);
                GUILayout.Label("◆  " + s.InviteFrom + " invites you to their party", Styled(new Color(1f, 0.85f, 0.4f)));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Accept", _invBtn)) s.AcceptInvite();
                if (GUILayout.Button("Decline", _invBtn)) s.DeclineInvite();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(6);
            }
            if (!s.InRoom)
            {
                GUILayout.Label("Form a party, then invite heroes from the realm — they accept from wherever they are. The party holds until the leader disbands it.", _invText);
                GUILayout.Space(8);
                if (GUILayout.Button("◆  Form a Party", _invBtn)) s.CreateParty();
            }
            else
            {
                GUILayout.Label("YOUR PARTY", _invHead);
                GUILayout.Label(s.IsLeader ? "You lead — invite heroes below, kick, or disband." : "The party holds until the leader disbands it (or kicks you).", _invSmall);
                GUILayout.Space(4);
                DrawRect(GUILayoutUtility.GetRect(1, 2), new Color(0.5f, 0.4f, 0.2f, 0.7f));
                string me = CoopClient.Instance.PlayerId;
                bool meReady = false;
                int readyCount = 0;
                // One pass both draws the member rows and tallies readyCount and the local
                // player's ready flag. meReady stays false if the local id is not among Members.
                for (int i = 0; i < s.Members.Count; i++)
                {
                    var m = s.Members[i];
                    if (m.ready) readyCount++;
                    bool isMe = m.id == me;
                    if (isMe) meReady = m.ready;
                    bool isLead = m.id == s.LeaderId;
                    GUILayout.BeginHorizontal(_invCard);
                    GUILayout.Label(m.ready ? "✔ " : "○ ", Styled(m.ready ? new Color(0.4f, 0.9f, 0.4f) : new Color(0.7f, 0.7f, 0.7f)), GUILayout.Width(24));
                    GUILayout.Label(m.name + (isMe ? "  (you)" : "") + (isLead ? "  ♛" : ""), isMe ? Styled(new Color(1f, 0.85f, 0.4f)) : _invText, GUILayout.Width(200));
                    GUILayout.Label("Lv " + m.level, _invText, GUILayout.Width(52));
                    GUILayout.Label(m.connected ? "" : "(offline)", _invSmall, GUILayout.Width(60));
                    // Because of the && short-circuit, the Kick button is only created on the
                    // leader's screen and never on their own row.
                    if (s.IsLeader && !isMe && GUILayout.Button("Kick", _invBtn, GUILayout.Width(52))) s.Kick(m.id);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(8);
                // The button toggles the current state: a ready player sends SetReady(false), an
                // unready one sends SetReady(true).
                if (GUILayout.Button(meReady ? "✔ Ready — tap to unready" : "Mark Ready", _invBtn)) s.SetReady(!meReady);
                // With an empty Members list, 0 == 0 makes everyoneReady true. The Count >= 1
                // check in canStart keeps that case from enabling Start.
                bool everyoneReady = readyCount == s.Members.Count;
                bool canStart = s.IsLeader && s.Members.Count >= 1 && everyoneReady;
                GUILayout.Space(4);
                if (s.IsLeader)
                {
                    // Both start buttons share the canStart gate. Their labels follow
                    // everyoneReady only, so a disabled button still tells the leader why.
                    GUI.enabled = canStart;
                    if (GUILayout.Button(everyoneReady ? "➤  Start Boss Fight" : "Start Boss Fight  (everyone must be Ready)", _invBtn)) s.StartBattle();
                    GUILayout.Space(3);
                    if (GUILayout.Button(everyoneReady ? "🗝  Enter Dungeon  (4 rooms → big reward)" : "Enter Dungeon  (everyone must be Ready)", _invBtn)) s.StartDungeon();
                    GUI.enabled = true;
                    GUILayout.Label("Boss/dungeon scale with party size — bring a friend for bigger spoils.", _invSmall);
                }
                else
                    GUILayout.Label(everyoneReady ? "All ready — waiting for the leader to start…" : "Mark ready; the leader starts the fight.", _invSmall);
                // The invite list appears only for the leader and only while the party has fewer
                // than 4 members.
                if (s.IsLeader && s.Members.Count < 4)
                {
                    GUILayout.Space(6);
                    GUILayout.Label("IN THE REALM", _invHead);
                    int shown = 0;
                    for (int i = 0; i < _realmRoster.Count; i++)
                    {
                        var r = _realmRoster[i];
                        bool inParty = false;
                        // Roster entries already in the party are skipped by matching ids, which
                        // is a linear scan of Members for each roster entry.
                        for (int j = 0; j < s.Members.Count; j++) if (s.Members[j].id == r.id) { inParty = true; break; }
                        if (inParty) continue;
                        shown++;
                        GUILayout.BeginHorizontal(_invCard);
                        GUILayout.Label(r.name, _invText, GUILayout.Width(200));
                        // A level of 0 or less shows as a blank cell instead of "Lv 0".
                        GUILayout.Label(r.level > 0 ? "Lv " + r.level : "", _invText, GUILayout.Width(52));
                        if (GUILayout.Button("Invite", _invBtn, GUILayout.Width(70))) s.Invite(r.id);
                        GUILayout.EndHorizontal();
                        // The break comes after drawing, so at most 6 invitable heroes are listed.
                        // Skipped party members do not count toward that limit.
                        if (shown >= 6) break;
                    }
                    if (shown == 0) GUILayout.Label("No other heroes in the realm right now.", _invSmall);
                }
                GUILayout.Space(6);
                // The leader gets Disband and everyone else gets Leave, matching the rule shown
                // earlier that the party lasts until the leader disbands it.
                if (s.IsLeader)
                {
                    if (GUILayout.Button("Disband Party", _invBtn)) s.Disband();
                }
                else if (GUILayout.Button("Leave Party", _invBtn)) s.Leave();
            }
            GUILayout.EndScrollView();
            GUILayout.Space(4);
            if (GUILayout.Button("Back   (Esc)", _invBtn)) _menu = Menu.Pause;
            GUILayout.EndArea();
        }

        // ── region banner ─────────────────────────────────────────────

        static string RegionDisplayName(string scene)
        {
            // The if-chain returns plain names, while the switch returns names framed by dashes.
            // Any scene not listed returns null, and DrawRegionBanner draws nothing when its text
            // is null or empty.
            if (scene == "Frostreach") return "The Frostreach";
            if (scene == "Sunscour") return "The Sunscour Wastes";
            if (scene == "CryptDepths") return "The Sunken Crypt";
            if (scene == "EmberdeepMine") return "The Emberdeep Mine";
            if (scene == "BogBarrow") return "The Bog Barrow";
            if (scene == "HollowHalls") return "The Hollow Halls";
            if (scene == "CinderDepths") return "The Cinder Depths";
            switch (scene)
            {
                case "NewWorld": return "— Central Valley —";
                case "Ironpeak": return "— Ironpeak Foothills —";
                case "Sunmeadow": return "— Sunmeadow —";
                case "Greenwood": return "— Greenwood Forest —";
                case "Town": return "— The Town —";
                case "Rivermoot": return "— Rivermoot —";
                case "Mirefen": return "— The Mirefen —";
                case "Ashfall": return "— The Ashfall —";
                case "Duskmoor": return "— The Duskmoor —";
                default: return null;
            }
        }

        /// <summary>
        /// The banner uses Time.unscaledTime, so it keeps timing and fading even when
        /// Time.timeScale is 0.
        /// </summary>
        void DrawRegionBanner()
        {
            if (Time.unscaledTime > _bannerUntil || string.IsNullOrEmpty(_bannerText)) return;
            float left = _bannerUntil - Time.unscaledTime;
            float a = Mathf.Clamp01(left / 0.8f); // 4s total; hold, then fade
            // The alpha is the smaller of a fade-out over the last 0.8 s and a fade-in over the
            // first 0.5 s. With left = 3.9, the fade-in gives (4 − 3.9) / 0.5 = 0.2, so a = 0.2.
            // With left = 0.4, the fade-out gives 0.5, so a = 0.5.
            a = Mathf.Min(a, Mathf.Clamp01((4f - left) / 0.5f));
            // The styles are built once on first draw, since GUI.skin is only usable from GUI
            // code. The shadow copies the main style, so both share the same font size, weight and
            // alignment.
            if (_bannerStyle == null)
            {
                _bannerStyle = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _bannerShadow = new GUIStyle(_bannerStyle);
            }
            // Alpha changes every frame, so both text colours are reassigned on each draw. The
            // shadow is 70% as opaque as the text.
            _bannerStyle.normal.textColor = new Color(1f, 0.9f, 0.6f, a);
            _bannerShadow.normal.textColor = new Color(0f, 0f, 0f, a * 0.7f);
            // The banner sits at 0.16 of SH, and each label spans SW wide and 44 high.
            float y = SH * 0.16f;
            // The shadow is drawn first, offset by 2 pixels, so the gold text lands on top of it.
            GUI.Label(new Rect(2, y + 2, SW, 44), _bannerText, _bannerShadow);
            GUI.Label(new Rect(0, y, SW, 44), _bannerText, _bannerStyle);
        }

        // ── epilogue panel ──────────────────────────────────────────

        void DrawEpilogue()
        {
            // The summary reads live values from the party, the session's defeated-gate set and
            // CoopClient; nothing here changes them.
            PlayerParty p = _party;
            HashSet<string> seals = GameSession.Instance.DefeatedGates;
            GUILayout.BeginArea(BeginGuildPanel("✦   T H E   W O R D   I S   M E N D E D   ✦", 560, 470));
            GUILayout.Space(8);
            GUILayout.Label(
                "Long ago a broken oath sealed the realm's roads — its rivers barred, its vaults locked, its passes frozen, its tombs restless, its north asleep under the ice. Five wardens held the pieces of the Word. You have beaten them all, from the river ford to the frozen citadel, and mended the QuataZo. The realm is open, and it is yours.", _invText);
            GUILayout.Space(14);
            GUILayout.Label("YOUR LEGEND", _invHead);
            // Dungeon tyrants are counted only from the two named seal ids, while "seals broken"
            // counts every entry in DefeatedGates.
            int dungeonBosses = (seals.Contains("crypt_mordrath") ? 1 : 0) + (seals.Contains("mine_ironscale") ? 1 : 0);
            CoopClient.WorldBossState wb = CoopClient.Instance.Boss;
            GUILayout.Label($"{CoopClient.Instance.PlayerName}   ·   Level {p.Hero.Level}      ◈ {p.Gold:n0} gold", _invText);
            GUILayout.Label($"{p.Businesses.Count} businesses   ·   {p.GuildStanding} guild standing   ·   {p.QuestsDone.Count} quests settled", _invText);
            GUILayout.Label($"{seals.Count} seals broken   ·   {dungeonBosses} dungeon tyrants felled" + (p.HasPet ? $"   ·   {p.PetName} at your side" : ""), _invText);
            // Boss may be null when no world-boss state exists, so the damage line needs both a
            // non-null state and positive damage.
            if (wb != null && wb.yourDamage > 0)
                GUILayout.Label($"…and {wb.yourDamage:n0} wounds carved into the realm's great enemy.", _invGold);
            GUILayout.Space(12);
            GUILayout.Label("The story is done — the world isn't. The dungeons still breed, the wastes still whisper, the rift still bleeds, and the realm's ledger never closes.", _invSmall);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Continue", _invBtn, GUILayout.Height(32)))
            {
                // Within this panel, only Continue writes epilogue_seen to PlayerPrefs, and it
                // does so before CloseMenu runs.
                PlayerPrefs.SetInt("epilogue_seen", 1);
                CloseMenu();
            }
            GUILayout.EndArea();
        }
    }
}

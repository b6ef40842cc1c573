/*
 * Draws the overworld's immediate-mode GUI overlays and manages the extra foes that infestation
 * quests add to a scene. Several overlays throttle costly lookups (online names, objectives,
 * quest-marker flags) to twice a second of unscaled time, keeping the result in fields that are
 * reused on the frames in between. World positions are projected through Camera.main, flipped to a
 * top-left origin and divided by UiScale so they match the scaled GUI space. Spawned infestation
 * foes go into both _enemies and _infest, paired with their quest id, so
 * PhaseOutClearedInfestations can remove them from both lists once the quest counts as cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using QuataZo.Combat;
using QuataZo.World;

namespace QuataZo
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Dims the whole screen to black at _fadeAlpha opacity; at 0.001 or below nothing is
        /// drawn, and the 1×1 black texture is built once on first use and then reused.
        /// </summary>
        private void DrawFade()
        {
            if (_fadeAlpha <= 0.001f) return;
            if (_fadeTex == null) { _fadeTex = new Texture2D(1, 1); _fadeTex.SetPixel(0, 0, Color.black); _fadeTex.Apply(); }
            // GUI.color tints the black texture to set the fade alpha, so the previous colour is
            // saved here and restored after drawing; otherwise every later GUI call this frame
            // would come out dark.
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(_fadeAlpha));
            GUI.DrawTexture(new Rect(0, 0, SW, SH), _fadeTex);
            GUI.color = prev;
        }

        /// <summary>Floating level badges above nearby enemies, tinted from green (well below you) through
        /// yellow and orange to red (several levels above).</summary>
        private void DrawEnemyBadges()
        {
            // Badges need the enemy list, the player and a main camera for projection, so any of
            // them missing skips the whole pass.
            if (_enemies == null || _player == null || Camera.main == null) return;
            EnsureInvStyles();
            // The style is copied from _invSmall only once; its text colour is overwritten for
            // each badge below.
            if (_badgeStyle == null) _badgeStyle = new GUIStyle(_invSmall) { alignment = TextAnchor.MiddleCenter, fontSize = 10, fontStyle = FontStyle.Bold };
            int myLevel = _party.Hero.Level;
            foreach (var e in _enemies)
            {
                // Enemies with no positive DisplayLevel get no badge.
                if (e == null || e.DisplayLevel <= 0) continue;
                // Only enemies within 9 world units get a badge; comparing squared distance
                // against 81 avoids a square root.
                if ((e.transform.position - _player.position).sqrMagnitude > 9f * 9f) continue;
                var sp = Camera.main.WorldToScreenPoint(e.transform.position + new Vector3(0f, 0.95f, 0f));
                // A negative z means the point is behind the camera, where the projected x and y
                // would be meaningless.
                if (sp.z < 0f) continue;
                // Screen points have a bottom-left origin and GUI rects a top-left one, so y is
                // flipped and both axes are divided by UiScale.
                float x = sp.x / UiScale, y = (Screen.height - sp.y) / UiScale;
                int diff = e.DisplayLevel - myLevel;
                // Tint comes from the level gap: with a level 5 hero, an enemy at 8 (diff 3) is
                // red, 6 (diff 1) orange, 3 (diff -2) yellow and 2 (diff -3) green.
                var col = diff >= 3 ? new Color(0.95f, 0.30f, 0.25f)
                        : diff >= 1 ? new Color(0.95f, 0.65f, 0.25f)
                        : diff >= -2 ? new Color(0.95f, 0.90f, 0.5f)
                        : new Color(0.6f, 0.85f, 0.6f);
                // A 54×15 box roughly centred on the projected point, drawn over a translucent
                // dark backing.
                var rect = new Rect(x - 27f, y - 8f, 54f, 15f);
                DrawRect(rect, new Color(0f, 0f, 0f, 0.55f));
                _badgeStyle.normal.textColor = col;
                GUI.Label(rect, e.BadgeText ?? "Lv ?", _badgeStyle);
            }
        }

        /// <summary>Pulsing red vignette + a slim screen edge glow while the hero is badly hurt, so you
        /// can SEE you're near death without staring at the HUD. Purely cosmetic, never blocks input.</summary>
        private void DrawLowHpWarning()
        {
            var h = _party.Hero;
            // Max(1, ...) keeps a zero maxHP from dividing by zero.
            float f = (float)h.HP / Mathf.Max(1, h.Stats.maxHP);
            // The glow shows only at 30% HP or below and never once the hero is at 0 HP.
            if (f > 0.30f || h.HP <= 0) return;
            // The bounds are reversed, so severity rises as HP falls: f = 0.30 gives 0, f = 0.19
            // gives 0.5, and f = 0.08 or lower clamps to 1.
            float sev = Mathf.InverseLerp(0.30f, 0.08f, f);                       // 0 mild → 1 near-death
            // Pulse swings between 0 and 1, and its angular speed climbs from 4 to 8 with
            // severity; unscaled time keeps it moving while the game's time scale is paused.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (4f + 4f * sev));
            // Peak alpha grows from 0.10 when mild to 0.35 near death; at severity 0.5 the peak is
            // 0.225 before the pulse factor.
            float a = (0.10f + 0.25f * sev) * pulse;
            var edge = new Color(0.85f, 0.10f, 0.10f, a);
            // t is the thickness of the outer edge strips and corner the depth of the fainter
            // inner band.
            float t = 7f, corner = 22f;
            DrawRect(new Rect(0, 0, SW, t), edge);                                 // top
            DrawRect(new Rect(0, SH - t, SW, t), edge);                           // bottom
            // The side strips start at t and are 2t shorter than the screen, so they do not
            // overlap the top and bottom strips and double the alpha there.
            DrawRect(new Rect(0, t, t, SH - 2f * t), edge);                        // left
            DrawRect(new Rect(SW - t, t, t, SH - 2f * t), edge);                   // right
            var edge2 = new Color(0.85f, 0.10f, 0.10f, a * 0.35f);                 // a touch of depth in, at the corners
            // The inner band sits just inside the outer strips at 35% of their alpha.
            DrawRect(new Rect(t, t, SW - 2f * t, corner), edge2);
            DrawRect(new Rect(t, SH - t - corner, SW - 2f * t, corner), edge2);
            // The inner side bands likewise skip the rows already covered by the inner top and
            // bottom bands.
            DrawRect(new Rect(t, t + corner, corner, SH - 2f * (t + corner)), edge2);
            DrawRect(new Rect(SW - t - corner, t + corner, corner, SH - 2f * (t + corner)), edge2);
        }

        /// <summary>The overworld HUD: a compact bordered card with name/level/gold, then HP, MP, XP bars
        /// (the border flares red at low health).</summary>
        private void DrawHud()
        {
            EnsureInvStyles();
            var h = _party.Hero;
            // The online line is rebuilt at most every half second; on other frames the cached
            // _onlineLine and _onlineCount are drawn.
            if (Time.unscaledTime >= _onlineLineNext)
            {
                _onlineLineNext = Time.unscaledTime + 0.5f;
                var names = CoopSession.Instance.OnlineNames();
                _onlineCount = names.Count;
                // At most three names are listed and the rest are summed, so five players online
                // read as the first three names plus " +2".
                _onlineLine = names.Count == 0 ? "◉ alone in the realm"
                    : "◉ online: " + string.Join(", ", names.GetRange(0, Mathf.Min(3, names.Count))) + (names.Count > 3 ? " +" + (names.Count - 3) : "");
            }
            // The 236-wide card is pinned 12 units from the top-right corner of the scaled screen.
            float width = 236f, x = SW - width - 12f, y = 12f;
            float hpFrac = (float)h.HP / Mathf.Max(1, h.Stats.maxHP);
            // Uses the same 30% threshold as DrawLowHpWarning and likewise leaves out a hero at 0
            // HP.
            bool low = hpFrac <= 0.30f && h.HP > 0;
            // While low, the border alpha ping-pongs between 0.6 and 1.0; otherwise it stays a
            // steady bronze.
            var border = low ? new Color(0.85f, 0.15f, 0.15f, 0.6f + 0.4f * Mathf.PingPong(Time.unscaledTime * 2.2f, 1f)) : new Color(0.6f, 0.45f, 0.2f, 0.9f);
            DrawPanel(new Rect(x, y, width, 176f), new Color(0.10f, 0.09f, 0.08f, 0.92f), border);
            // Names longer than 14 characters are cut to 13 characters plus an ellipsis.
            string nm = h.Name.Length > 14 ? h.Name.Substring(0, 13) + "…" : h.Name;
            GUI.Label(new Rect(x + 12, y + 7, width - 24, 20), (nm.ToUpperInvariant() + "   ·   Level " + h.Level), _invHead);
            DrawRect(new Rect(x + 12f, y + 28f, width - 24f, 1f), new Color(0.5f, 0.4f, 0.2f, 0.7f));   // divider under the name
            float bx = x + 12f, bw = width - 24f, bytop = y + 34f;
            DrawBar(new Rect(bx, bytop, bw, 16f), hpFrac, new Color(0.82f, 0.22f, 0.22f), (low ? "⚠ " : "") + "HP   " + h.HP + " / " + h.Stats.maxHP);
            // The MP bar shows empty when maxMP is zero instead of dividing by it.
            DrawBar(new Rect(bx, bytop + 20f, bw, 16f), h.Stats.maxMP > 0 ? (float)h.MP / h.Stats.maxMP : 0f, new Color(0.26f, 0.46f, 0.92f), "MP   " + h.MP + " / " + h.Stats.maxMP);
            // XPToNext is clamped to at least 1 for the division, while the label shows the raw
            // value.
            DrawBar(new Rect(bx, bytop + 40f, bw, 16f), (float)h.XP / Mathf.Max(1, h.XPToNext), new Color(0.86f, 0.70f, 0.22f), "XP   " + h.XP + " / " + h.XPToNext);
            GUI.Label(new Rect(bx, bytop + 62f, bw, 20f), "◈ " + _party.Gold + " gold      ♥ " + _party.Potions + " potions", _invGold);
            GUI.Label(new Rect(bx, bytop + 84f, bw, 16f), "Guild: " + Professions.Guild.RankName(_party.GuildStanding), _invSmall);
            // The style is created once; its colour is reset each frame, turning green when anyone
            // else is online.
            if (_onlineStyle == null) _onlineStyle = new GUIStyle(_invSmall);
            _onlineStyle.normal.textColor = _onlineCount > 0 ? new Color(0.5f, 0.95f, 0.55f) : _invSmall.normal.textColor;
            GUI.Label(new Rect(bx, bytop + 102f, bw, 16f), _onlineLine, _onlineStyle);
            // The potion hint counts regular and greater potions together; with neither, it points
            // to the Inn, and when not low the row shows the key bindings instead.
            if (low) GUI.Label(new Rect(bx, bytop + 120f, bw, 16f),
                (_party.Potions + _party.GreaterPotions) > 0 ? "⚠ Low HP — press H for a potion!" : "⚠ Low HP — rest at the Inn!", _invGold);
            else GUI.Label(new Rect(bx, bytop + 120f, bw, 16f), "I bag · G gear · M map · N minimap · T scroll", _invSmall);
        }

        /// <summary>Co-op party strip — everyone together (leader or not): name, level, HP. Stacked in a
        /// bottom-left panel so it never collides with the main HUD, and can never be stuck off-screen.</summary>
        private void DrawPartyFrames()
        {
            // FillPartyFrames refills the reused _partyFrames list each frame; with fewer than two
            // entries nothing is drawn.
            CoopSession.Instance.FillPartyFrames(_partyFrames);
            if (_partyFrames.Count < 2) return;
            EnsureInvStyles();
            float w = 208f, rowH = 40f, bx = 10f;
            // Height is a 30-unit header plus 40 per member, and y is measured up from the bottom
            // so the panel grows upward; three members give 150 units, with the top at SH - 162.
            float h = 30f + _partyFrames.Count * rowH;               // header + rows
            float x = 12f, y = SH - h - 12f;
            DrawPanel(new Rect(x, y, w, h), new Color(0.1f, 0.09f, 0.08f, 0.90f), new Color(0.55f, 0.7f, 0.95f, 0.85f));
            GUI.Label(new Rect(x + bx, y + 6f, w - 2f * bx, 18f), "◈  PARTY", _invHead);
            for (int i = 0; i < _partyFrames.Count; i++)
            {
                var fr = _partyFrames[i];
                float ry = y + 28f + i * rowH;
                string line = (fr.isMe ? "➤ " : "") + fr.name + "   Lv " + fr.level;
                var style = fr.isMe ? _invGold : _invText;
                if (!fr.online) line += "   (away)";
                GUI.Label(new Rect(x + bx, ry, w - 2f * bx, 18f), line, style);
                // Away members show an empty bar; the bar turns red below 30% HP and is drawn
                // without a label.
                DrawBar(new Rect(x + bx, ry + 20f, w - 2f * bx, 12f), fr.online ? fr.hpFrac : 0f,
                    fr.hpFrac < 0.3f ? new Color(0.9f, 0.25f, 0.2f) : new Color(0.4f, 0.8f, 0.45f), null);
            }
        }

        /// <summary>
        /// Centred panel with one numbered button per entry of CoopSession.Emotes; a click sends
        /// that emote's index, plays the menu sound and clears _quickChat.
        /// </summary>
        private void DrawQuickChat()
        {
            EnsureInvStyles();
            var emotes = CoopSession.Emotes;
            float w = 260f, rowH = 30f;
            // 44 units of header plus 30 per emote, centred vertically.
            float h = 44f + emotes.Length * rowH;
            float x = SW / 2f - w / 2f, y = SH * 0.5f - h / 2f;
            DrawPanel(new Rect(x, y, w, h), new Color(0.1f, 0.09f, 0.08f, 0.96f), new Color(0.78f, 0.6f, 0.26f));
            GUI.Label(new Rect(x + 14, y + 10, w - 28, 22), "QUICK CHAT", _invHead);
            for (int i = 0; i < emotes.Length; i++)
                if (GUI.Button(new Rect(x + 14, y + 40f + i * rowH, w - 28, rowH - 4), "  " + (i + 1) + ".  " + emotes[i], _invBtn))
                {
                    CoopSession.Instance.SendEmote(i);
                    AudioManager.Instance.PlaySfx("menu");
                    _quickChat = false;
                }
        }

        /// <summary>
        /// Draws a one-line interaction prompt in a panel near the bottom centre, sized to fit its
        /// text.
        /// </summary>
        private void DrawPrompt(string label)
        {
            EnsureInvStyles();
            if (_promptStyle == null) _promptStyle = new GUIStyle(_invHead) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
            // _measure is a reused content object, so measuring the label does not build a new one
            // each frame.
            _measure.text = label;
            // Width is the text width plus 44 padding, but never less than 280.
            float pw = Mathf.Max(280f, _promptStyle.CalcSize(_measure).x + 44f), ph = 38f;
            float px = SW / 2f - pw / 2f, py = SH - ph - 26f;
            DrawPanel(new Rect(px, py, pw, ph), new Color(0.1f, 0.09f, 0.08f, 0.94f), new Color(0.78f, 0.6f, 0.26f));
            GUI.Label(new Rect(px, py, pw, ph), label, _promptStyle);
        }

        /// <summary>Top-left objectives card: the next gate, guild goals and active quests. Clicking the
        /// card opens the quest log.</summary>
        private void DrawObjectives()
        {
            if (_party == null) return;
            EnsureInvStyles();
            // Objectives are rebuilt into _objGoals at most every half second and drawn from that
            // list in between.
            if (Time.unscaledTime >= _objNext) { _objNext = Time.unscaledTime + 0.5f; RebuildObjectives(); }
            var goals = _objGoals;
            // The card grows by 20 units per goal below a 32-unit header.
            float w = 320f, x = 12f, y = 12f, h = 32f + goals.Count * 20f;
            var card = new Rect(x, y, w, h);
            DrawPanel(card, new Color(0.1f, 0.09f, 0.08f, 0.88f), new Color(0.6f, 0.45f, 0.2f, 0.85f));
            GUI.Label(new Rect(x + 12f, y + 6f, w - 24f, 20f), "◈  OBJECTIVES", _invHead);
            // Drawn into the header's own rect but right-aligned, so the title and the quest-log
            // hint share one row.
            GUI.Label(new Rect(x + 12f, y + 6f, w - 26f, 20f), "quest log ▶", new GUIStyle(_invSmall) { alignment = TextAnchor.MiddleRight });
            for (int i = 0; i < goals.Count; i++)
                GUI.Label(new Rect(x + 14f, y + 28f + i * 20, w - 26f, 18f), goals[i], goals[i].StartsWith("◆") ? _invGold : _invText);
            // An invisible button over the whole card, drawn after the labels; it sets
            // _questsRemote before opening the menu, so the board opens as a read-only log.
            if (GUI.Button(card, GUIContent.none, GUIStyle.none)) { _questsRemote = true; OpenMenu(Menu.Quests); }
        }

        /// <summary>
        /// Fills _objGoals in a fixed order: boss status, the next gate, a business or guild goal,
        /// the tracked quest, then up to three other active quests, and finally prefixes bullets.
        /// </summary>
        private void RebuildObjectives()
        {
            var session = GameSession.Instance;
            var goals = _objGoals;
            goals.Clear();
            var boss = CoopClient.Instance.Boss;
            if (boss != null && !boss.defeated)
                goals.Add(string.Format("★ {0}:  {1:0.#}% — Rift in Town plaza", boss.name, boss.pct));
            // Gates are checked in sequence and only the first undefeated one is listed; below its
            // level requirement the line shows progress such as "(4/6)".
            if (!session.DefeatedGates.Contains("overworld_river_pass"))
                goals.Add(_party.Hero.Level < 6 ? string.Format("Reach Level 6   ({0}/6)", _party.Hero.Level) : "Cross the River Ford — beat Gortak");
            else if (!session.DefeatedGates.Contains("cave_deep_vault"))
                goals.Add(_party.Hero.Level < 10 ? string.Format("Reach Level 10 for the Cave Vault   ({0}/10)", _party.Hero.Level) : "Raid the Cave Vault — beat Wyrmfang");
            else if (!session.DefeatedGates.Contains("overworld_frost_pass"))
                goals.Add(_party.Hero.Level < 14 ? string.Format("Reach Level 14 for the Frostmelt   ({0}/14)", _party.Hero.Level) : "Cross the Frostmelt — beat Volkrast");
            else
                goals.Add("All gates open — you rule the realm!");
            // The guild goal appears only after at least one business exists and while standing is
            // under 150.
            if (_party.Businesses.Count == 0)
                goals.Add("Start a business at the Steward (plaza)");
            else if (_party.GuildStanding < 150)
                goals.Add(string.Format("Earn 150 guild standing   ({0}/150)", _party.GuildStanding));
            // the tracked quest first, with a hint where to go
            QuestDef tracked = Quests.Get(_party.TrackedQuest);
            // An empty Id is treated as nothing tracked, and a tracked quest that is no longer
            // active adds no line.
            if (!string.IsNullOrEmpty(tracked.Id) && Quests.IsActive(_party, tracked.Id))
            {
                int prog = Quests.Progress(_party, tracked);
                string hint = "";
                // Only the target scene is used here; the position and flag outputs are discarded.
                if (Quests.TargetFor(_party, tracked, out string targetScene, out Vector2 _, out bool _))
                {
                    string scene = SceneManager.GetActiveScene().name;
                    // In the target scene the hint points at the in-world marker; elsewhere it
                    // names the region, falling back to the raw scene name.
                    hint = targetScene == scene ? "  — follow the gold ◆" : "  — go to " + (RegionDisplayName(targetScene) ?? targetScene);
                }
                // Once progress reaches the required count, the line changes to a turn-in prompt.
                goals.Add(prog >= tracked.Count ? "◆ " + tracked.Title + " — turn in at a quest board!" : string.Format("◆ {0}  ({1}/{2}){3}", tracked.Title, prog, tracked.Count, hint));
            }
            // up to three other active quests
            int shown = 0;
            foreach (var q in Quests.All)
            {
                // Inactive and tracked quests are skipped, and after three lines the loop keeps
                // running but adds nothing more.
                if (!Quests.IsActive(_party, q.Id) || q.Id == _party.TrackedQuest || shown >= 3) continue;
                int prog = Quests.Progress(_party, q);
                goals.Add(prog >= q.Count ? "✓ " + q.Title + " — turn in at a quest board!" : string.Format("{0}   ({1}/{2})", q.Title, prog, q.Count));
                shown++;
            }
            // Every line except the tracked quest's gets a bullet, so the ◆ check in
            // DrawObjectives still finds the tracked line.
            for (int i = 0; i < goals.Count; i++)
                if (!goals[i].StartsWith("◆")) goals[i] = "•  " + goals[i];
        }

        private void OnDestroy()
        {
            // Releases the texture held in _mmTex if one was created.
            if (_mmTex != null) Destroy(_mmTex);
        }

        // ---------------- quests ----------------

        /// <summary>Pulsing '!' above quest givers — green once a finished quest awaits turn-in.</summary>
        private void DrawQuestMarkers()
        {
            if (_interactables == null || Camera.main == null) return;
            // The two quest-board flags are recomputed every half second rather than every frame.
            if (Time.unscaledTime >= _qmNext) { _qmNext = Time.unscaledTime + 0.5f; _qmAvail = Quests.AnyAvailable(_party); _qmReady = Quests.AnyTurnIn(_party); }
            bool has = _qmAvail, turnIn = _qmReady;
            if (!has && !turnIn) return;
            EnsureInvStyles();
            if (_qmStyle == null) _qmStyle = new GUIStyle(_invHead) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            // Turn-in takes precedence: if any quest is ready, every marker shows a green check
            // instead of a yellow '!'.
            _qmStyle.normal.textColor = turnIn ? new Color(0.45f, 0.95f, 0.45f) : new Color(1f, 0.82f, 0.25f);
            string glyph = turnIn ? "✓" : "!";
            foreach (var q in _interactables)
            {
                // Only interactables of the quest-board kind get a marker.
                if (q.kind != Menu.Quests) continue;
                // The 2D position is lifted 1.1 units and given z = 0 before projection.
                var sp = Camera.main.WorldToScreenPoint(new Vector3(q.pos.x, q.pos.y + 1.1f, 0f));
                if (sp.z < 0f) continue;
                // All markers bob by up to 4 units in the same phase.
                float bob = Mathf.Sin(Time.unscaledTime * 3f) * 4f;
                GUI.Label(new Rect(sp.x / UiScale - 14f, (Screen.height - sp.y) / UiScale - 16f + bob, 28f, 26f), glyph, _qmStyle);
            }
        }

        /// <summary>Board screen — completed, active and available postings. Turn-ins and accepts only
        /// happen at a town board; opened remotely it is a read-only quest log with tracking.</summary>
        private void DrawQuests()
        {
            // The same screen serves as both board and remote log; _questsRemote picks the title
            // and hides the turn-in and accept buttons.
            GUILayout.BeginArea(BeginGuildPanel(_questsRemote ? "◈   Q U E S T   L O G   ◈" : "◈   Q U E S T   B O A R D   ◈", 600f, 540f));
            if (_questsRemote) GUILayout.Label("Pick a quest and TRACK it — gold waymarkers will show the way. Accept & turn in at a quest board in town.", _invSmall);
            _questScroll = GUILayout.BeginScrollView(_questScroll);
            // 1) completed — turn in (deliverable only at a town board)
            foreach (var q in Quests.All)
            {
                // Three passes over Quests.All: ready to turn in, still in progress, then
                // available; CanTurnIn is checked again in the second pass so a ready quest never
                // appears twice.
                if (!Quests.CanTurnIn(_party, q)) continue;
                DrawQuestCard(q, "✓ COMPLETE — " + q.Giver, new Color(0.2f, 0.5f, 0.2f, 0.35f));
                if (!_questsRemote && GUILayout.Button(string.Format("Turn in  —  +{0}g  +{1} XP  +{2} standing", q.Gold, q.Xp, q.Standing), _invBtn, GUILayout.Height(30f)))
                {
                    string result = Quests.TurnIn(_party, q);
                    // A null result means nothing was turned in; on success the game shows a
                    // toast, plays a sound and saves.
                    if (result != null) { Toast(result, 5f); AudioManager.Instance.PlaySfx("gold"); GameSession.Instance.SaveGame(); }
                }
                GUILayout.Space(10f);
            }
            // 2) active
            foreach (var q in Quests.All)
            {
                if (!Quests.IsActive(_party, q.Id) || Quests.CanTurnIn(_party, q)) continue;
                int prog = Quests.Progress(_party, q);
                DrawQuestCard(q, string.Format("IN PROGRESS   {0}/{1} — {2}", prog, q.Count, q.Giver), new Color(0.45f, 0.38f, 0.15f, 0.30f));
                GUILayout.Space(10f);
            }
            // 3) available
            foreach (var q in Quests.All)
            {
                if (!Quests.CanAccept(_party, q)) continue;
                DrawQuestCard(q, "NEW — " + q.Giver, new Color(0.25f, 0.22f, 0.16f, 0.40f));
                // The accept button appears only when the card is expanded and the board is used
                // in person.
                if (!_questsRemote && _questExpanded.Contains(q.Id) && GUILayout.Button(string.Format("Accept  —  reward {0}g, {1} XP", q.Gold, q.Xp), _invBtn, GUILayout.Height(28f)))
                {
                    Quests.Accept(_party, q);
                    Toast("Quest accepted: " + q.Title, 3.5f);
                }
                GUILayout.Space(10f);
            }
            int doneTotal = _party.QuestsDone.Count;
            // Shown once the number of finished quests reaches the number of defined quests.
            if (doneTotal >= Quests.All.Length) GUILayout.Label("Every posting settled. The town sleeps easier with you around, hero.", _invText);
            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            if (GUILayout.Button("Leave   (Esc)", _invBtn, GUILayout.Height(30f))) CloseMenu();
            GUILayout.EndArea();
        }

        /// <summary>One posting on the board: a full-width, click-to-expand card. Only the clicked quest
        /// expands to show its full goal/reward/description, so the screen stays tidy.</summary>
        private void DrawQuestCard(QuestDef q, string sub, Color tint)
        {
            // Expansion state lives in _questExpanded, keyed by quest Id, so it persists across
            // frames and menu openings; a click toggles only this quest.
            bool open = _questExpanded.Contains(q.Id);
            GUILayout.BeginVertical(GUI.skin.box);
            var headerStyle = new GUIStyle(_invHead) { alignment = TextAnchor.MiddleLeft };
            string label = (open ? "▼  " : "▶  ") + q.Title + "    ·    " + sub;
            if (GUILayout.Button(label, headerStyle, GUILayout.Height(24f)))
            {
                if (open) _questExpanded.Remove(q.Id); else _questExpanded.Add(q.Id);
                AudioManager.Instance.PlaySfx("menu");
                // The local flag is flipped as well, so the details appear in the same frame as
                // the click.
                open = !open;
            }
            if (open)
            {
                GUILayout.Space(2f);
                GUILayout.Label(q.Blurb, _invSmall);
                // Kill, Deliver and Gate goals each have their own wording; any other goal is
                // shown as travel to q.Scene.
                GUILayout.Label(q.Goal == QuestGoal.Kill ? string.Format("Hunt:  {0} × {1}", q.Count, q.Kind)
                    : q.Goal == QuestGoal.Deliver ? string.Format("Deliver:  {0} × {1}", q.Count, q.Material)
                    : q.Goal == QuestGoal.Gate ? "Slay:  " + q.Material
                    : "Travel to:  " + (RegionDisplayName(q.Scene) ?? q.Scene), _invText);
                if (q.IsInfestation) GUILayout.Label("◈ An infestation haunts " + (RegionDisplayName(q.InfestScene) ?? q.InfestScene) + " — clear it and it STAYS cleared.", Styled(new Color(0.6f, 0.9f, 0.55f)));
                GUILayout.Label(string.Format("Reward:  {0}g   ·   {1} XP   ·   {2} standing", q.Gold, q.Xp, q.Standing), _invGold);
                if (Quests.IsActive(_party, q.Id))
                {
                    bool tracked = _party.TrackedQuest == q.Id;
                    // TrackedQuest is a single field, so tracking one quest replaces any other,
                    // and clicking the tracked one sets it back to empty.
                    if (GUILayout.Button(tracked ? "◆  TRACKING — waymarkers show the way   (click to stop)" : "·  Track this quest — waymarkers will show the way", _invBtn, GUILayout.Height(26f)))
                    { _party.TrackedQuest = tracked ? "" : q.Id; AudioManager.Instance.PlaySfx("menu"); }
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>For every uncleared infestation quest set in the current scene, fill the area with
        /// extra free-roaming foes (spawn packs) around the infestation centre.</summary>
        private void SpawnInfestations()
        {
            string scene = SceneManager.GetActiveScene().name;
            foreach (var q in Quests.All)
            {
                // Skips non-infestation quests, quests set in other scenes, and infestations
                // already cleared.
                if (!q.IsInfestation || q.InfestScene != scene || Quests.InfestCleared(_party, q)) continue;
                // A kill count of 5 gives 7 spawn attempts.
                int n = q.Count + 2;                                     // a bit more than the kill count
                var centre = new Vector2(q.InfestX, q.InfestY);
                // Seeded from the quest Id's hash, so within one run the same quest produces the
                // same sequence of positions.
                var rng = new System.Random(q.Id.GetHashCode());
                for (int i = 0; i < n; i++)
                {
                    // pick a walkable spot near the infestation centre (square may be paved — snap onto one)
                    Vector2 p = centre; bool ok = false;
                    // Up to 24 random picks in a square of side 2 × InfestRadius; if none is
                    // walkable, this foe is skipped, so fewer than n may appear.
                    for (int t = 0; t < 24 && !ok; t++)
                    {
                        var cand = centre + new Vector2((float)(rng.NextDouble() * 2 - 1) * q.InfestRadius, (float)(rng.NextDouble() * 2 - 1) * q.InfestRadius);
                        if (IsWalkablePainted(cand)) { p = cand; ok = true; }
                    }
                    if (!ok) continue;
                    // The factory is kept on the foe as CreateCombatant; this instance is used
                    // only for its sprite, level and animation settings.
                    var create = FactoryFor(q.Kind);
                    var enemy = create();
                    var frames = enemy.PortraitFrames;
                    // Portrait is preferred, then the first animation frame; a foe with neither is
                    // not spawned.
                    var sprite = enemy.Portrait != null ? enemy.Portrait : (frames != null && frames.Length > 0 ? frames[0] : null);
                    if (sprite == null) continue;
                    var go = new GameObject("Infest_" + q.Id + "_" + i);
                    go.AddComponent<SpriteRenderer>();
                    go.transform.localScale = Vector3.one * FieldScale(q.Kind);
                    var foe = go.AddComponent<OverworldEnemy>();
                    foe.CreateCombatant = create;
                    foe.Kind = q.Kind;
                    foe.DisplayLevel = enemy.Level;
                    foe.BadgeText = "◈ Lv " + enemy.Level;
                    foe.wanderRadius = 1.6f; foe.triggerDistance = 0.8f;
                    // Wandering uses the same walkability test that placed the foe.
                    foe.IsWalkable = IsWalkablePainted;
                    foe.Init(new Vector2(p.x, p.y), sprite, _player, OnEnemyContact);
                    // Animation falls back to 6 fps when the enemy reports no positive rate.
                    if (frames != null && frames.Length > 0) foe.SetAnimation(frames, enemy.PortraitFps > 0f ? enemy.PortraitFps : 6f);
                    _enemies.Add(foe);
                    // Recorded with its quest Id so PhaseOutClearedInfestations can find it later.
                    _infest.Add((q.Id, foe));
                }
            }
        }

        /// <summary>
        /// Linear search of _infest for this exact enemy instance.
        /// </summary>
        private bool IsInfestMember(OverworldEnemy e)
        {
            foreach (var (_, m) in _infest) if (m == e) return true;
            return false;
        }

        /// <summary>Once an infestation quest counts as cleared, remove any still-spawned members of that
        /// quest so the area stays clean.</summary>
        private void PhaseOutClearedInfestations()
        {
            var clearedQuests = new HashSet<string>();
            foreach (var q in Quests.All)
                if (q.IsInfestation && Quests.InfestCleared(_party, q)) clearedQuests.Add(q.Id);
            if (clearedQuests.Count == 0) return;
            bool removed = false;
            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = _infest.Count - 1; i >= 0; i--)
                if (clearedQuests.Contains(_infest[i].Item1))
                {
                    // Unity's null check also catches enemies that were already destroyed; those
                    // entries are still dropped from _infest, but they do not count toward the
                    // toast.
                    if (_infest[i].Item2 != null && _infest[i].Item2.gameObject != null) { _enemies.Remove(_infest[i].Item2); Destroy(_infest[i].Item2.gameObject); removed = true; }
                    _infest.RemoveAt(i);
                }
            // The toast and sound play only when at least one live foe was actually removed.
            if (removed) { Toast("✦ The area is cleared — it will stay that way.", 4.5f); AudioManager.Instance.PlaySfx("levelup"); }
        }

        /// <summary>Flush the progression save the instant the player's app/window closes, so no level-up
        /// XP or loot earned since the last fight is lost mid-play.</summary>
        private void OnApplicationQuit()
        {
            // Saves only when a party with a hero exists.
            if (_party != null && _party.Hero != null)
            {
                // Any exception from saving is discarded, so the quit goes ahead regardless.
                try { GameSession.Instance.SaveGame(); } catch { }
            }
        }
    }
}

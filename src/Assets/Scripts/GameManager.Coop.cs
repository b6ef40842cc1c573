/*
 * Shows a battle the co-op server runs as a full-screen IMGUI overlay and turns this hero's button
 * presses into actions sent through CoopSession. EnterCoopBattle and ExitCoopBattle switch
 * _inCoopBattle and freeze or release the field; DrawCoopBattle reads CoopSession.Instance.Battle
 * each frame to draw the foe, the party rows, the log and the action panel. ApplyCoopResult pays
 * this hero's reward and saves, setting _coopResultApplied, which DrawCoopBattle sets back to
 * false whenever the battle hasn't ended. The foe's art is found by matching the server's name
 * against the local enemy kinds and cached by name.
 */
using System;
using QuataZo.Combat;
using QuataZo.World;
using UnityEngine;

namespace QuataZo
{
    /// <summary>The co-op party's shared battle: the server runs the fight, this screen shows it
    /// and sends this hero's moves.</summary>
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>The moves a hero can send on their turn: (button, action name the co-op server knows).</summary>
        static readonly (string label, string action)[] CoopActions =
        {
            ("◆  Attack", "attack"),
            ("✦  Magic", "magic"),
            ("✚  Heal", "heal"),
            ("▼  Defend", "defend"),
            ("♥  Item  (potion)", "item"),
        };

        /// <summary>
        /// Clearing the flag lets the new fight's reward be paid; closing the menu keeps it from
        /// drawing under the battle.
        /// </summary>
        private void EnterCoopBattle()
        {
            _inCoopBattle = true;
            _coopResultApplied = false;
            _menu = Menu.None;
            FreezeField(true);
        }

        private void ExitCoopBattle()
        {
            _inCoopBattle = false;
            FreezeField(false);
        }

        /// <summary>This hero's share of the spoils, paid once when the shared fight ends.</summary>
        private void ApplyCoopResult(CoopSession coop)
        {
            // The flag is set even when there is no reward, so the end of a fight is handled once
            // either way.
            _coopResultApplied = true;
            var r = coop.MyReward;
            if (r != null)
            {
                _party.Gold += r.gold;
                // A positive result from GainXP is taken as at least one level gained.
                if (_party.Hero.GainXP(r.xp) > 0)
                {
                    AudioManager.Instance.PlaySfx("levelup");
                    Toast("LEVEL UP!  You are now level " + _party.Hero.Level + ".", 5f);
                }
            }
            // The victory or hurt sound plays whether or not spoils came with the result.
            AudioManager.Instance.PlaySfx(coop.BattleWon ? "victory" : "hurt");
            GameSession.Instance.SaveGame();
        }

        private void DrawCoopBattle()
        {
            var coop = CoopSession.Instance;
            var b = coop.Battle;
            EnsureInvStyles();
            if (!coop.BattleEnded) _coopResultApplied = false;   // a dungeon's next room pays its own share
            // Built once from _invHead, so EnsureInvStyles has to have run first; DrawCoopHits
            // reuses it for every floating number.
            if (_floatStyleCoop == null) _floatStyleCoop = new GUIStyle(_invHead) { alignment = TextAnchor.MiddleCenter, fontSize = 20 };
            var bg = new Color(0.10f, 0.09f, 0.08f, 0.96f);
            var trim = new Color(0.78f, 0.6f, 0.26f);
            DrawRect(new Rect(0, 0, SW, SH), new Color(0.03f, 0.03f, 0.06f, 0.9f));

            // ---- the foe (top centre) ----
            var foe = b.enemy;
            float ew = 440f, ex = SW / 2f - ew / 2f, ey = 22f;
            DrawPanel(new Rect(ex, ey, ew, 64f), bg, trim);
            string head = foe != null ? foe.name + "   ·   Lv " + foe.level : "…";
            // DungeonStage counts from zero, so stage 0 of 3 reads "1/3".
            if (coop.InDungeon) head = coop.DungeonName + "  " + (coop.DungeonStage + 1) + "/" + coop.DungeonStageCount + "   ·   " + head;
            GUI.Label(new Rect(ex + 14f, ey + 8f, ew - 28f, 22f), head, _invHead);
            // Max(1, …) keeps the fill fraction finite when the server sends a maxHp of 0.
            if (foe != null)
                DrawBar(new Rect(ex + 14f, ey + 36f, ew - 28f, 18f), (float)foe.hp / Mathf.Max(1, foe.maxHp), new Color(0.82f, 0.22f, 0.22f),
                    "HP  " + foe.hp + " / " + foe.maxHp + Ails(foe.burn, foe.poison));
            var art = foe != null ? CoopFoeArt(foe.name) : null;
            var ar = new Rect(SW / 2f - 100f, 100f, 200f, 200f);
            // Hits on the foe are stored under the key "@boss"; the age is time since the last
            // one.
            float hitAge = Time.unscaledTime - coop.LastHitTime("@boss");
            // For 0.3 s after a hit the art shakes sideways by sin(age·90)·6 px.
            if (hitAge < 0.3f) ar.x += Mathf.Sin(hitAge * 90f) * 6f;
            if (art != null && art.Length > 0)
            {
                // Frames advance six a second, wrapping by the frame count.
                var sp = art[Mathf.FloorToInt(Time.unscaledTime * 6f) % art.Length];
                var tex = sp.texture; var sr = sp.rect;
                // Scales to fit the 200×200 box while keeping aspect: a 64×48 frame gets k =
                // min(3.125, 4.17) = 3.125 and is drawn 200×150, sitting on the box's bottom edge.
                float k = Mathf.Min(ar.width / sr.width, ar.height / sr.height);
                var prev = GUI.color;
                if (hitAge < 0.3f) GUI.color = new Color(1f, 0.45f, 0.45f);
                // The texture coordinates select only the sprite's own rectangle, so a frame cut
                // from a sheet draws alone.
                GUI.DrawTextureWithTexCoords(new Rect(ar.center.x - sr.width * k / 2f, ar.yMax - sr.height * k, sr.width * k, sr.height * k), tex,
                    new Rect(sr.x / tex.width, sr.y / tex.height, sr.width / tex.width, sr.height / tex.height));
                GUI.color = prev;
            }
            DrawCoopHits(coop, "@boss", new Vector2(ar.center.x, ar.y + 40f));

            // ---- the party (bottom left) ----
            var heroes = b.heroes ?? new CoopHero[0];
            // turnName stays "the foe" when no hero's id matches the turn id.
            string me = CoopClient.Instance.PlayerId, turnName = "the foe";
            // The panel grows 46 px per hero below a 36 px header and stays anchored 24 px above
            // the screen's bottom.
            float hw = 330f, rowH = 46f, hh = 36f + heroes.Length * rowH, hx = 24f, hy = SH - hh - 24f;
            DrawPanel(new Rect(hx, hy, hw, hh), bg, new Color(0.55f, 0.7f, 0.95f, 0.85f));
            GUI.Label(new Rect(hx + 14f, hy + 8f, hw - 28f, 20f), "THE PARTY   ·   round " + b.round, _invHead);
            for (int i = 0; i < heroes.Length; i++)
            {
                var h = heroes[i];
                if (h.id == b.turnId) turnName = h.name;
                float ry = hy + 32f + i * rowH;
                bool hit = Time.unscaledTime - coop.LastHitTime(h.id) < 0.3f;
                // The turn arrow shows only while the fight runs; a fallen hero shows "fallen"
                // even if also marked defending.
                string line = (h.id == b.turnId && !b.over ? "➤ " : "") + h.name + "   Lv " + h.level + (h.id == me ? "   (you)" : "")
                    + (h.dead ? "   ✝ fallen" : h.defending ? "   ▼ guarding" : "");
                // This player's own row uses the gold style.
                GUI.Label(new Rect(hx + 14f, ry, hw - 28f, 18f), line, h.id == me ? _invGold : _invText);
                DrawBar(new Rect(hx + 14f, ry + 21f, hw - 28f, 14f), (float)h.hp / Mathf.Max(1, h.maxHp),
                    hit ? new Color(1f, 0.5f, 0.4f) : new Color(0.4f, 0.8f, 0.45f),
                    "HP " + h.hp + " / " + h.maxHp + "   ·   MP " + h.mp + " / " + h.maxMp + Ails(h.burn, h.poison));
                DrawCoopHits(coop, h.id, new Vector2(hx + hw - 50f, ry + 4f));
            }

            // ---- the log (bottom centre): the newest lines while the fight runs, all of it to scroll once over ----
            float mw = 380f, mh = 160f, mx = SW / 2f - mw / 2f + 40f, my = SH - mh - 24f;
            DrawPanel(new Rect(mx, my, mw, mh), bg, trim);
            GUILayout.BeginArea(new Rect(mx + 12f, my + 10f, mw - 24f, mh - 20f));
            // While the fight runs only the newest six lines are listed and the view is pinned to
            // the top; once it ends the full log is listed and the scroll position is kept.
            if (!coop.BattleEnded) _coopLogScroll = Vector2.zero;
            _coopLogScroll = GUILayout.BeginScrollView(_coopLogScroll);
            for (int i = coop.BattleEnded ? 0 : Mathf.Max(0, coop.BattleLog.Count - 6); i < coop.BattleLog.Count; i++)
                GUILayout.Label(coop.BattleLog[i], _invSmall);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // ---- actions (bottom right) ----
            float pw = 280f, ph = 250f, px = SW - pw - 24f, py = SH - ph - 24f;
            DrawPanel(new Rect(px, py, pw, ph), bg, trim);
            GUILayout.BeginArea(new Rect(px + 12f, py + 10f, pw - 24f, ph - 20f));
            if (coop.BattleEnded)
            {
                GUILayout.Label(coop.BattleWon ? "V I C T O R Y" : "D E F E A T E D", coop.BattleWon ? _invGold : Styled(new Color(0.95f, 0.4f, 0.4f)));
                var r = coop.MyReward;
                GUILayout.Label(r != null ? "Your share:  +" + r.xp + " XP   +" + r.gold + "g" : "No spoils this time.", _invText);
                GUILayout.FlexibleSpace();
                // Leaving clears the battle on the session, then releases the field and its music.
                if (GUILayout.Button("Leave the battle", _invBtn, GUILayout.Height(34f)))
                {
                    coop.ClearBattle();
                    ExitCoopBattle();
                }
            }
            else if (coop.MyTurn)
            {
                GUILayout.Label("YOUR TURN", _invHead);
                foreach (var (label, action) in CoopActions)
                {
                    GUI.enabled = action != "item" || _party.Potions > 0;   // a potion comes out of this hero's bag
                    if (GUILayout.Button(label, _invBtn, GUILayout.Height(32f)))
                    {
                        // The potion leaves the local bag on the press, before the action goes to
                        // the server.
                        if (action == "item") _party.Potions--;
                        coop.BattleAction(action);
                        AudioManager.Instance.PlaySfx("menu");
                    }
                    // Re-enabled after each button so later controls aren't drawn greyed out.
                    GUI.enabled = true;
                }
            }
            else
            {
                var mine = coop.MeInBattle();
                // A fallen hero is told so; otherwise the label names whose turn it is.
                GUILayout.Label(mine != null && mine.dead ? "You have fallen — your party fights on." : "Waiting for " + turnName + "…", _invText);
            }
            GUILayout.EndArea();
        }

        static string Ails(int burn, int poison)
        {
            // Burn 2 and poison 0 give "   BRN 2"; both zero give an empty string.
            return (burn > 0 ? "   BRN " + burn : "") + (poison > 0 ? "   PSN " + poison : "");
        }

        /// <summary>Rising numbers over whoever was just hit (red) or healed (green).</summary>
        private void DrawCoopHits(CoopSession coop, string key, Vector2 at)
        {
            // Every recent hit is scanned; only those under the given key are drawn.
            foreach (var h in coop.RecentHits)
            {
                if (h.key != key) continue;
                // Alpha falls from 1 to 0 over 1.6 s while the number rises 30 px a second: at age
                // 0.8 it is half faded and 24 px up.
                float age = Time.unscaledTime - h.time, a = Mathf.Clamp01(1f - age / 1.6f);
                // The shared style's colour is set before each label, since one style serves all
                // numbers.
                _floatStyleCoop.normal.textColor = h.heal ? new Color(0.45f, 0.95f, 0.5f, a) : new Color(1f, 0.4f, 0.3f, a);
                GUI.Label(new Rect(at.x - 50f, at.y - age * 30f, 100f, 26f), (h.heal ? "+" : "-") + h.amount, _floatStyleCoop);
            }
        }

        /// <summary>The art of the creature the server names, looked up once among the kinds and kept.</summary>
        private static Sprite[] CoopFoeArt(string name)
        {
            // Misses are cached as null too, so the kinds are searched once per name.
            if (_coopFoeArt.TryGetValue(name, out var art)) return art;
            Combatant best = null;
            // Every kind's factory builds a throwaway combatant until an exact name match stops
            // the loop.
            foreach (EnemyKind k in Enum.GetValues(typeof(EnemyKind)))
            {
                var c = FactoryFor(k)();
                if (c.Name == name) { best = c; break; }
                // The first kind whose name appears inside the server's name, such as a prefixed
                // name, is kept as a fallback; a later exact match still replaces it.
                if (best == null && name.Contains(c.Name)) best = c;
            }
            // Animated frames win, else the single portrait in a one-element array, else null.
            art = best == null ? null : best.PortraitFrames ?? (best.Portrait != null ? new[] { best.Portrait } : null);
            _coopFoeArt[name] = art;
            return art;
        }
    }
}

/*
 * Runs the exploration layer around the player. It draws edge-pinned labels for scene portals and
 * the tracked quest and pulsing beacons over nearby door warps. It handles E-prompted door warps,
 * shrines and containers, walk-over gold piles, and scene changes through a fade when the player
 * steps into a portal. It also places the overworld enemies and the Dragon from fixed seeds, and
 * it moves dungeon spawns, shrines and containers on each visit. The Check methods set
 * _promptLabel and return true when they take the player's attention for the frame. FadeIn and
 * FadeOutAndLoad share _fadeAlpha and _loadingScene.
 */
using System;
using System.Collections.Generic;
using QuataZo.Combat;
using QuataZo.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace QuataZo
{
    public partial class GameManager : MonoBehaviour
    {
        // ===== PORTAL COMPASS — where an off-screen doorway / quest waypoint lies ========
        //
        // A ScenePortal's label sits over the portal while it is on screen; when it's not,
        // the label rides the screen EDGE on the side of the real direction.
        //
        // Quests get the same edge-pin for their objective's scene (or the portal that
        // leads towards it).
        //
        // The EmberdeepMine label rides its "Enter" door rather than the portal itself.
        // ===============================================================================

        private void DrawPortalCompass()
        {
            // Without portals or a main camera there is nothing to project, so nothing is drawn.
            if (_portals == null || Camera.main == null) return;
            // The styles are built once, from _invHead, which EnsureInvStyles prepares. The shadow
            // style copies the gold style and gives it a translucent black text colour.
            EnsureInvStyles();
            if (_pcStyle == null)
            {
                _pcStyle = new GUIStyle(_invHead) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
                _pcStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
                _pcShadow = new GUIStyle(_pcStyle);
                _pcShadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }

            // Collect every on-screen call-out first, then SPACE them — two markers pinned
            // to the same point would draw on top of each other unreadably.
            _pcQueue.Clear();

            // --- portal landmarks ---
            foreach (var p in _portals)
            {
                if (p == null || string.IsNullOrEmpty(p.TargetScene)) continue;
                // Labels are cached in _pcNames by target scene, so the upper-casing and
                // concatenation run once per scene, not every frame. Each entry holds the
                // on-screen text and one arrowed text for each screen edge.
                if (!_pcNames.TryGetValue(p.TargetScene, out var nm))
                {
                    // When RegionDisplayName returns null, the raw scene name is used.
                    var n = (RegionDisplayName(p.TargetScene) ?? p.TargetScene).ToUpperInvariant();
                    _pcNames[p.TargetScene] = nm = new PcLabel { on = "◆ " + n, l = "← " + n, r = "→ " + n, u = "↑ " + n, d = "↓ " + n };
                }
                Vector3 worldPos = p.transform.position;
                // For EmberdeepMine the label anchors to the first door warp whose object name
                // starts with "Enter". If there is none, it stays on the portal.
                if (p.TargetScene == "EmberdeepMine" && _doorWarps != null)
                    foreach (var dw in _doorWarps)
                        if (dw != null && dw.gameObject.name.StartsWith("Enter"))
                        {
                            worldPos = dw.transform.position;
                            break;
                        }
                // The anchor sits 1.4 units above the portal. WorldToScreenPoint counts y from the
                // bottom and GUI counts from the top, so y is flipped. Both axes are divided by
                // UiScale.
                var s = Camera.main.WorldToScreenPoint(worldPos + new Vector3(0f, 1.4f, 0f));
                float x = s.x / UiScale, y = (Screen.height - s.y) / UiScale;
                // A label counts as on screen when x is between 20 and SW−20 and y is between 50
                // and SH−60.
                bool onScreen = x >= 20f && x <= SW - 20f && y >= 50f && y <= SH - 60f;
                string label;
                if (onScreen) label = nm.on;
                else
                {
                    // Off-screen: clamp to the screen edge, point back along the bearing.
                    float ex = Mathf.Clamp(x, 70f, SW - 70f), ey = Mathf.Clamp(y, 70f, SH - 90f);
                    // The arrow follows the axis the clamp moved further. For example, x = −300
                    // and y = 100 clamp to ex = 70 and ey = 100. Then |x−ex| = 370 is larger than
                    // 0, so the left label is chosen. A tie goes to up or down.
                    label = Mathf.Abs(x - ex) > Mathf.Abs(y - ey) ? (x > ex ? nm.r : nm.l) : (y > ey ? nm.d : nm.u);
                    x = ex; y = ey;
                }
                // Both panel tests use this rect at the original y. If both hit, the top-left move
                // runs second and wins. The minimap test rebuilds the rect at the updated y.
                var rect = new Rect(x - 100, y, 200, 20);
                // Dodge the panels: the wide card at the top right (SW−264..SW, top 200)
                // and the region banner at the top left.
                if (rect.Overlaps(new Rect(SW - 264f, 0f, 264f, 200f))) y = 204f;
                if (rect.Overlaps(new Rect(0f, 0f, 360f, 120f))) y = 124f;
                // SH−200 puts the 20-tall label just above the minimap box, which starts at
                // SH−178.
                if (_mmOn) { var minimap = new Rect(SW - 240f, SH - 178f, 240f, 178f); if (new Rect(x - 100, y, 200, 20).Overlaps(minimap)) y = SH - 200f; }
                // Each queue entry holds x as the label's horizontal centre and y as its top edge.
                _pcQueue.Add((x, y, label));
            }

            // --- quest waypoint: the tracked objective's place, when it isn't on this screen ---
            var tracked = Quests.Get(_party != null ? _party.TrackedQuest : "");
            // A marker appears only when a quest is tracked, it is still active and TargetFor
            // yields a target. coordsOk says whether targetPos can be used.
            if (!string.IsNullOrEmpty(tracked.Id) && Quests.IsActive(_party, tracked.Id) && Quests.TargetFor(_party, tracked, out string targetScene, out Vector2 targetPos, out bool coordsOk))
            {
                string curS = SceneManager.GetActiveScene().name;
                Vector3 wt = default;
                bool have = false;
                string qlabel = null;
                // In the current scene with coordinates, the marker sits on the objective itself.
                // In the current scene without coordinates, no quest marker is drawn.
                if (targetScene == curS && coordsOk)
                {
                    wt = new Vector3(targetPos.x, targetPos.y, 0f); qlabel = "◆ QUEST"; have = true;
                }
                else if (targetScene != curS)
                {
                    // Regions reached through a neighbour: point at the neighbour's portal
                    // when no portal leads straight there.
                    string[] via = targetScene == "Rivermoot" ? new[] { "Greenwood" }
                                 : targetScene == "Duskmoor" ? new[] { "Rivermoot", "Greenwood" }
                                 : targetScene == "Mirefen" ? new[] { "Sunmeadow" }
                                 : targetScene == "Ashfall" ? new[] { "Ironpeak" }
                                 : new string[0];
                    // A portal that leads straight to the target wins and stops the scan.
                    // Otherwise the first via region, in list order, that has a portal here is
                    // used, and a NewWorld portal comes last. For example, Duskmoor with only a
                    // Greenwood portal present points at Greenwood.
                    ScenePortal towards = null, fallback = null;
                    var viaPortals = new ScenePortal[via.Length];
                    foreach (var p in _portals)
                    {
                        if (p == null) continue;
                        if (p.TargetScene == targetScene) { towards = p; break; }
                        for (int v = 0; v < via.Length; v++)
                            if (p.TargetScene == via[v]) viaPortals[v] = p;
                        // When several portals lead to NewWorld, the last one seen is kept.
                        if (p.TargetScene == "NewWorld") fallback = p;
                    }
                    if (towards == null)
                        foreach (var vp in viaPortals)
                            if (vp != null) { towards = vp; break; }
                    if (towards == null) towards = fallback;
                    // The label always names the final target region, even when the marker points
                    // at a neighbour's portal.
                    if (towards != null) { wt = towards.transform.position; qlabel = "◆ QUEST → " + (RegionDisplayName(targetScene) ?? targetScene).ToUpperInvariant(); have = true; }
                }
                if (have)
                {
                    // The quest anchor is 2.2 units up, higher than the 1.4 used for portal
                    // labels.
                    var s = Camera.main.WorldToScreenPoint(wt + new Vector3(0f, 2.2f, 0f));
                    float x = s.x / UiScale, y = (Screen.height - s.y) / UiScale;
                    if (x < 20f || x > SW - 20f || y < 50f || y > SH - 60f)
                    {
                        float ex = Mathf.Clamp(x, 70f, SW - 70f), ey = Mathf.Clamp(y, 70f, SH - 90f);
                        // Off screen, the arrow is put in front of the existing text, for example
                        // "← ◆ QUEST". The same edge clamp and panel moves then apply as for
                        // portals.
                        qlabel = (Mathf.Abs(x - ex) > Mathf.Abs(y - ey) ? (x > ex ? "→ " : "← ") : (y > ey ? "↓ " : "↑ ")) + qlabel;
                        x = ex; y = ey;
                    }
                    var qr = new Rect(x - 100, y, 200, 20);
                    // These are the same panel moves as for portal labels, so a quest marker and a
                    // portal label can land on the same row. The spacing pass below separates
                    // them.
                    if (qr.Overlaps(new Rect(SW - 264f, 0f, 264f, 200f))) y = 204f;
                    if (qr.Overlaps(new Rect(0f, 0f, 360f, 120f))) y = 124f;
                    if (_mmOn) { var minimap = new Rect(SW - 240f, SH - 178f, 240f, 178f); if (new Rect(x - 100, y, 200, 20).Overlaps(minimap)) y = SH - 200f; }
                    _pcQueue.Add((x, y, qlabel));
                }
            }

            // Top-down, left-to-right, then nudge anything that landed within the label's
            // width AND close above its neighbour — height-direction only, so markers
            // spread SIDEWAYS in a corner stay exactly where their doorway is.
            _pcQueue.Sort((a, b) => a.Item2 != b.Item2 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));
            // After the sort by y and then x, each item is compared only with the item before it,
            // which may already have been moved. If their centres are less than 190 apart
            // horizontally and this item's top is less than 22 below, including above, it moves to
            // exactly 22 below. For example, (400, 100) followed by (450, 110) becomes (450, 122).
            // Later comparisons use the moved position.
            for (int i = 1; i < _pcQueue.Count; i++)
            {
                var prev = _pcQueue[i - 1]; var cur = _pcQueue[i];
                if (Mathf.Abs(cur.Item1 - prev.Item1) < 190f && cur.Item2 - prev.Item2 < 22f)
                    _pcQueue[i] = (cur.Item1, prev.Item2 + 22f, cur.Item3);
            }
            foreach (var item in _pcQueue)
            {
                float x = item.Item1, y = item.Item2;
                string label = item.Item3;

                // The pill is the text width plus 16 of padding and 18 tall. It has a dark
                // translucent fill and a one-pixel gold line along its bottom, and the centred
                // label is drawn over it.
                float lw = _pcStyle.CalcSize(new GUIContent(label)).x + 16f;
                var pill = new Rect(x - lw / 2f, y, lw, 18f);
                DrawRect(pill, new Color(0.06f, 0.05f, 0.04f, 0.72f));
                DrawRect(new Rect(pill.x, pill.yMax - 1f, pill.width, 1f), new Color(0.78f, 0.6f, 0.26f, 0.8f));
                // GUI.Label directly (GUI.* normal state) so alignment + padding behave.
                GUI.Label(new Rect(pill.x, pill.y - 1f, pill.width, 20), label, _pcStyle);
            }
        }

        // ===== DOOR BEACONS — a gentle gold pulse over in-scene doorways ===================
        //
        // Every DoorWarp within reach wears a small shimmering gold lozenge over its
        // threshold, and, once the player is close, the name of where it leads.
        // ==================================================================================

        private void DrawDoorBeacons()
        {
            // Beacons need the door list, the player and a camera. Any missing means nothing is
            // drawn.
            if (_doorWarps == null || _player == null || Camera.main == null) return;
            EnsureInvStyles();
            foreach (var d in _doorWarps)
            {
                // Door warps with no targetSpawnId get no beacon, the same rule CheckDoorWarps
                // uses to skip them.
                if (d == null || string.IsNullOrEmpty(d.targetSpawnId)) continue;
                float dist = Vector2.Distance(d.transform.position, _player.position);
                // Beacons show within 34 world units of the player. The destination name is added
                // under 18.
                if (dist > 34f) continue;
                var s = Camera.main.WorldToScreenPoint(d.transform.position + new Vector3(0f, 0.9f, 0f));
                // A negative z means the point is behind the camera.
                if (s.z < 0f) continue;
                float x = s.x / UiScale, y = (Screen.height - s.y) / UiScale;
                // Unlike portal labels, a beacon that falls off screen or under a panel is not
                // drawn at all rather than pinned to an edge.
                if (x < 20f || x > SW - 20f || y < 30f || y > SH - 30f) continue;
                var r = new Rect(x - 60, y - 24, 120, 46);
                if (r.Overlaps(new Rect(0f, 0f, 360f, 120f)) || r.Overlaps(new Rect(SW - 264f, 0f, 264f, 200f))) continue;
                if (_mmOn && r.Overlaps(new Rect(SW - 240f, SH - 178f, 240f, 178f))) continue;
                // Alpha swings between 0.2 and 0.9, about once every two seconds (3.2 radians a
                // second). The x term shifts the phase, so beacons at different screen positions
                // don't pulse in step.
                float pulse = 0.55f + 0.35f * Mathf.Sin(Time.unscaledTime * 3.2f + x * 0.01f);
                var gold = new Color(1f, 0.82f, 0.30f, pulse);
                // The style is created once. Its text colour is reset for every beacon because
                // each beacon's alpha differs.
                if (_doorBeaconStyle == null)
                    _doorBeaconStyle = new GUIStyle(_invHead) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
                _doorBeaconStyle.normal.textColor = gold;
                GUI.Label(new Rect(x - 12, y - 22, 24, 20), "◆", _doorBeaconStyle);
                // The destination, once you're close enough that the gate matters.
                if (dist < 18f)
                {
                    // The name comes from the object's name. For example, "Door_->_In_Great_Hall"
                    // becomes "Door -> In Great Hall", then "In Great Hall", then "Great Hall".
                    string what = d.gameObject.name.Replace('_', ' ');
                    int arrow = what.IndexOf("->", StringComparison.Ordinal);
                    if (arrow >= 0) what = what.Substring(arrow + 2).Trim();
                    if (what.StartsWith("In ")) what = what.Substring(3);
                    // _pcStyle is set up in DrawPortalCompass. Until that has run, the width falls
                    // back to 120 and the dark box is drawn without text.
                    float lw = _pcStyle != null ? _pcStyle.CalcSize(new GUIContent(what)).x + 14f : 120f;
                    var lr = new Rect(x - lw / 2f, y - 2, lw, 17);
                    DrawRect(lr, new Color(0.06f, 0.05f, 0.04f, 0.7f));
                    if (_pcStyle != null) GUI.Label(new Rect(lr.x, lr.y - 1, lr.width, 18), what, _pcStyle);
                }
            }
        }

        /// Camera framing per area (Diablo reads wider than a world; castle interiors
        /// want it tighter). Pixel-perfect authored rooms keep their own framing — a
        /// hand-composed interior must not silently widen any more than a castle does.
        private void SetCameraForArea(float size)
        {
            var cam = Camera.main;
            if (cam == null) return;
            Behaviour pp = null;
            // The PixelPerfectCamera is matched by its type name as a string, and only the first
            // match is used.
            foreach (var c in cam.GetComponents<Behaviour>())
                if (c.GetType().Name == "PixelPerfectCamera") { pp = c; break; }
            // A positive size turns pixel-perfect off and sets the orthographic size. Zero or a
            // negative size turns pixel-perfect back on if it is present, and leaves
            // orthographicSize as it was.
            if (size > 0f)
            {
                // OFF — an explicit size for this area wins over pixel-perfect framing.
                if (pp != null) pp.enabled = false;
                cam.orthographicSize = size;
            }
            else if (pp != null) pp.enabled = true;
        }

        // ===== DOOR WARPS (interior transitions without loading a new scene) ===============

        private bool CheckDoorWarps(Keyboard kb)
        {
            if (_doorWarps == null || _player == null) return false;
            // For 0.4 seconds after a warp, no warp fires. A spawn point that lies inside another
            // warp's radius therefore can't move the player on again at once.
            if (Time.time < _warpGraceUntil) return false;

            Vector2 pp = _player.position;
            foreach (var d in _doorWarps)
            {
                if (d == null || string.IsNullOrEmpty(d.targetSpawnId)) continue;
                // Only the first warp in range is handled. Reaching it returns true even when no
                // key is pressed.
                if ((((Vector2)d.transform.position) - pp).sqrMagnitude > d.radius * d.radius) continue;

                // A closed gate shows the sealed message and still returns true, as if the warp
                // had been handled.
                if (!string.IsNullOrEmpty(d.requiresGate) && !GameSession.Instance.DefeatedGates.Contains(d.requiresGate))
                {
                    _promptLabel = "◆ Sealed — the way opens once its warden below has fallen.";
                    return true;
                }

                _promptLabel = "Press E — " + d.prompt;
                if (kb != null && kb.eKey.wasPressedThisFrame)
                {
                    // At the moment of the press, the destination is found by matching
                    // SpawnPoint.Id in the loaded scene. The camera snaps there and keeps its z.
                    var spawns = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
                    foreach (var sp in spawns)
                        if (sp.Id == d.targetSpawnId)
                        {
                            _player.position = sp.transform.position;
                            _warpGraceUntil = Time.time + 0.4f;
                            SetCameraForArea(d.cameraSize);
                            if (Camera.main != null)
                            {
                                var cp = Camera.main.transform.position;
                                Camera.main.transform.position = new Vector3(sp.transform.position.x, sp.transform.position.y, cp.z);
                            }
                            _promptLabel = null;
                            return true;
                        }
                    // With no matching SpawnPoint, a warning is logged, the prompt stays and the
                    // method still returns true.
                    Debug.LogWarning("DoorWarp: no SpawnPoint '" + d.targetSpawnId + "' in this scene.");
                }
                return true;
            }
            return false;
        }

        // ===== LOOT LAYER: shrines + gold piles + crates + barrels + sarcophagi =====================

        // Keyboard, by parameter — never re-read Keyboard.current inside the check.
        private bool CheckLootables(Keyboard kb)
        {
            if (_player == null) return false;
            Vector2 pp = _player.position;

            // Shrines first (E to touch).
            if (_shrines != null)
                foreach (var s in _shrines)
                {
                    // A used shrine is skipped. The reach is a squared distance of 1.6, about 1.26
                    // units, and the first shrine in reach takes the frame.
                    if (s == null || s.used) continue;
                    if ((((Vector2)s.transform.position) - pp).sqrMagnitude > 1.6f) continue;
                    _promptLabel = "Press E — Touch the shrine";
                    if (kb != null && kb.eKey.wasPressedThisFrame) TouchShrine(s);
                    return true;
                }

            // Containers (walk into a pile to take it, or break / pry them with E).
            if (_containers != null)
            {
                // Walk-overs first: these are passive.
                for (int i = _containers.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards because piles are removed during it. Several piles
                    // can be collected in one frame.
                    var c = _containers[i];
                    if (c == null || c.kind != Container.Kind.GoldPile) continue;
                    // Pickup reach is a squared distance of 0.8, about 0.89 units.
                    if ((((Vector2)c.transform.position) - pp).sqrMagnitude > 0.8f) continue;
                    // Random.Range over ints excludes its upper bound. At depth 2 a pile pays 8
                    // plus 2 to 13, so 10 to 21 gold.
                    int g = 4 * c.depth + UnityEngine.Random.Range(2, 7 * c.depth);
                    _party.Gold += g;
                    AudioManager.Instance.PlaySfx("gold");
                    Toast($"+{g}g", 1.6f);
                    _containers.RemoveAt(i);
                    Destroy(c.gameObject);
                }
                foreach (var c in _containers)
                {
                    if (c == null || c.kind == Container.Kind.GoldPile) continue;
                    // Crates, barrels and sarcophagi need the player within 1.2 units. The first
                    // one in list order gets the prompt.
                    if ((((Vector2)c.transform.position) - pp).sqrMagnitude > 1.2f * 1.2f) continue;
                    _promptLabel = c.kind == Container.Kind.Sarcophagus ? "Press E — Pry open the sarcophagus"
                               : c.kind == Container.Kind.Crate        ? "Press E — Break open the crate"
                               : "Press E — Smash the barrel";
                    // CheckLootables returns right after this call, so OpenContainer removing the
                    // container from _containers doesn't disturb this foreach.
                    if (kb != null && kb.eKey.wasPressedThisFrame) OpenContainer(c);
                    return true;
                }
            }
            return false;
        }

        private void TouchShrine(Shrine s)
        {
            // The shrine is consumed before the roll, so it is used up whatever the outcome,
            // including the cracked one.
            s.Consume();
            var h = _party.Hero;
            int depth = Mathf.Max(1, s.depth);
            // The odds are: full HP 20%, full MP 14%, gold 15%, XP 14%, potion 10%, +2 max HP 8%,
            // +1 magic 6%, tainted 7% and nothing 6%.
            float r = UnityEngine.Random.value;
            if (r < 0.20f)
            {
                h.Heal(h.Stats.maxHP);
                Toast("✦ FADED SHRINE — warmth knits your wounds closed.  (full HP)", 4.5f);
            }
            else if (r < 0.34f)
            {
                h.MP = h.Stats.maxMP;
                Toast("✦ AZURE SHRINE — cold light floods your veins.  (full MP)", 4.5f);
            }
            else if (r < 0.49f)
            {
                // At depth 3 this pays 90 + Range(10, 90), which is 100 to 179 gold.
                int gold = 30 * depth + UnityEngine.Random.Range(10, 30 * depth);
                _party.Gold += gold;
                AudioManager.Instance.PlaySfx("gold");
                Toast($"✦ GILDED SHRINE — it pays its debts in old coin.  (+{gold}g)", 4.5f);
            }
            else if (r < 0.63f)
            {
                // The XP grows with both shrine depth and hero level. For example, depth 2 at
                // level 5 gives 30 + 30 = 60. A positive GainXP result adds the level-up note.
                int xp = 15 * depth + h.Level * 6;
                int lv = h.GainXP(xp);
                Toast($"✦ FASCINATING SHRINE — knowledge floods in like cold water.  (+{xp} XP){(lv > 0 ? "  LEVEL UP!" : "")}", 4.5f);
            }
            else if (r < 0.73f)
            {
                // Range(0, 3) yields 0, 1 or 2, so each potion kind has an equal chance.
                int which = UnityEngine.Random.Range(0, 3);
                if (which == 0) _party.Potions++;
                else if (which == 1) _party.GreaterPotions++;
                else _party.ManaPotions++;
                Toast("✦ ORNATE SHRINE — a gift, left for whoever dared.  (+1 potion)", 4.5f);
            }
            else if (r < 0.81f)
            {
                // Current HP rises with the cap, so the new 2 points arrive already filled.
                h.Stats.maxHP += 2; h.HP += 2;
                GameSession.Instance.SaveGame();        // permanent growth never lives by idle RAM
                Toast("✦ ENCHANTED SHRINE — something in you is permanently MORE.  (+2 max HP)", 5f);
            }
            else if (r < 0.87f)
            {
                h.Stats.magic += 1;
                GameSession.Instance.SaveGame();
                Toast("✦ ARCANE SHRINE — the Word whispers one syllable you may keep.  (+1 magic)", 5f);
            }
            else if (r < 0.94f)
            {
                // The hero loses half of current HP but never drops below 1. For example, 41 HP
                // loses 20 and leaves 21. At depth 1 the gold is 90 plus 0 to 59.
                int bleed = h.HP / 2;
                int gold = 90 * depth + UnityEngine.Random.Range(0, 60 * depth);
                h.HP = Mathf.Max(1, h.HP - bleed);
                _party.Gold += gold;
                AudioManager.Instance.PlaySfx("gold");
                Toast($"✦ TAINTED SHRINE — it takes its price in red.  (-{bleed} HP, +{gold}g)", 5f);
            }
            else
            {
                Toast("✦ CRACKED SHRINE — silence. Perhaps it already gave everything it had.", 4.5f);
            }
            // The level-up sound plays after every outcome, including the cracked shrine.
            AudioManager.Instance.PlaySfx("levelup");
        }

        private void OpenContainer(Container c)
        {
            // Depth is clamped to at least 1 so the gold ranges below stay positive.
            int depth = Mathf.Max(1, c.depth);
            bool sarc = c.kind == Container.Kind.Sarcophagus;
            float r = UnityEngine.Random.value;
            string what;
            // A sarcophagus gives gold with 50% odds and other containers with 55%. Then come
            // potions up to 0.70, a scroll up to 0.78 and a material up to 0.88, and the rest is
            // empty. At depth 2 a sarcophagus pays 28 + Range(2, 24), so 30 to 51 gold.
            if (r < (sarc ? 0.50f : 0.55f))
            {
                int g = (sarc ? 14 : 7) * depth + UnityEngine.Random.Range(2, (sarc ? 12 : 7) * depth);
                _party.Gold += g;
                AudioManager.Instance.PlaySfx("gold");
                what = $"+{g}g";
            }
            else if (r < 0.70f)
            {
                // Healing is 70% of potion results and mana 30%. Containers never give Greater
                // Potions.
                if (UnityEngine.Random.value < 0.7f) { _party.Potions++; what = "a Healing Potion"; }
                else { _party.ManaPotions++; what = "a Mana Potion"; }
            }
            else if (r < 0.78f)
            {
                _party.PassageScrolls++;
                what = "a Scroll of Passage  (T = warp to Town)";
            }
            else if (r < 0.88f)
            {
                string mat = sarc ? "Bone Dust" : "Iron Ore";
                _party.AddMaterial(mat, 1);
                what = "1 × " + mat;
            }
            else
            {
                what = sarc ? "stale air and old regrets — empty" : "splinters — empty";
            }
            // The container is then removed from the list and destroyed, so it can't be opened
            // twice.
            Toast((sarc ? "◆ The sarcophagus grinds open:  " : c.kind == Container.Kind.Crate ? "◆ The crate cracks apart:  " : "◆ The barrel bursts:  ") + what, 4f);
            _containers.Remove(c);
            Destroy(c.gameObject);
        }

        private void CheckPortals()
        {
            // The first portal in range sets _loadingScene, which blocks any further triggers
            // while the fade and load run.
            if (_loadingScene || _portals == null || _player == null) return;
            Vector2 pp = _player.position;
            foreach (var p in _portals)
            {
                if (p == null || string.IsNullOrEmpty(p.TargetScene)) continue;
                var center = (Vector2)p.transform.position;
                if ((pp - center).sqrMagnitude > p.Radius * p.Radius) continue;

                _loadingScene = true;
                StartCoroutine(FadeOutAndLoad(p.TargetScene, p.TargetSpawnId));
                break;
            }
        }

        private System.Collections.IEnumerator FadeIn()
        {
            // The fade runs from opaque to clear over FadeSeconds. It uses unscaled time, so a
            // zero time scale doesn't stall it.
            _fadeAlpha = 1f;
            while (_fadeAlpha > 0f)
            {
                // When a fade-out starts, this fade stops where it is and leaves _fadeAlpha for
                // FadeOutAndLoad to continue from.
                if (_loadingScene) yield break;   // a fade-out has taken over
                _fadeAlpha -= Time.unscaledDeltaTime / FadeSeconds;
                yield return null;
            }
            _fadeAlpha = 0f;
        }

        private System.Collections.IEnumerator FadeOutAndLoad(string scene, string spawnId)
        {
            // The fade starts from the current alpha, so a screen that is still partly dark
            // reaches black sooner.
            while (_fadeAlpha < 1f)
            {
                _fadeAlpha += Time.unscaledDeltaTime / FadeSeconds;
                yield return null;
            }
            _fadeAlpha = 1f;
            // The spawn id is stored on the session before the load, so the new scene can read
            // where to place the player.
            GameSession.Instance.NextSpawnId = spawnId;
            SceneManager.LoadScene(scene);
        }

        private void BuildEnemies()
        {
            _enemies = new List<OverworldEnemy>();
            // The fixed seed gives the same layout every time. It places up to 9 enemies in at
            // most 800 tries.
            int count = 9, attempts = 0;
            var rng = new System.Random(777);
            // Duplicate entries act as weights: Goblin and Skeleton each have a 2/6 chance, and
            // Orc and Troll 1/6.
            var kinds = new (Func<Combatant> Make, EnemyKind Kind)[]
            {
                (EnemyFactory.Goblin, EnemyKind.Goblin), (EnemyFactory.Goblin, EnemyKind.Goblin),
                (EnemyFactory.Skeleton, EnemyKind.Skeleton), (EnemyFactory.Skeleton, EnemyKind.Skeleton),
                (EnemyFactory.Orc, EnemyKind.Orc), (EnemyFactory.Troll, EnemyKind.Troll)
            };

            var taken = new List<Vector2>();
            while (_enemies.Count < count && attempts < 800)
            {
                attempts++;
                // The candidate is a point in a 48 by 48 square centred on the origin.
                Vector2 pos = new Vector2((float)(rng.NextDouble() * 2 - 1) * 24f, (float)(rng.NextDouble() * 2 - 1) * 24f);
                if (pos.magnitude < 12f) continue;
                // A candidate is rejected inside radius 12, when TooClose holds at 2, or within 8
                // units of an enemy already placed.
                if (TooClose(pos, 2f) || !FarEnough(pos, taken, 8f)) continue;   // walkable ring + spread out

                var (factory, kind) = kinds[rng.Next(kinds.Length)];
                // A sample combatant is built only to get a sprite: its Portrait, or else its
                // first portrait frame. A candidate with no sprite is dropped and still counts as
                // a try.
                var sample = factory();
                var sprite = sample.Portrait != null ? sample.Portrait : (sample.PortraitFrames != null && sample.PortraitFrames.Length > 0 ? sample.PortraitFrames[0] : null);
                if (sprite == null) continue;

                var go = new GameObject("Enemy");
                go.AddComponent<SpriteRenderer>();
                go.transform.localScale = Vector3.one * 1.1f;
                var e = go.AddComponent<OverworldEnemy>();
                e.CreateCombatant = factory;
                e.Kind = kind;
                e.Init(pos, sprite, _player, OnEnemyContact);
                e.wanderRadius = 3f;
                _enemies.Add(e);
                taken.Add(pos);
            }

            // The Dragon is placed after the others, so it can avoid every spot in taken.
            SpawnDragonBoss(taken);
        }

        /// <summary>One Dragon on the plains, drawn from its animated portrait frames,
        /// kept clear of the other enemies' spots.</summary>
        private void SpawnDragonBoss(List<Vector2> taken)
        {
            var sample = EnemyFactory.Dragon();
            var frames = sample.PortraitFrames;
            if (frames == null || frames.Length == 0) return;
            // A separate fixed seed gives 250 tries in a 52 by 52 square, at least 15 from the
            // origin. If every try fails, the Dragon spawns at (18, 14) without these checks.
            var rng = new System.Random(4242);
            Vector2 pos = new Vector2(18f, 14f);
            for (int attempt = 0; attempt < 250; attempt++)
            {
                Vector2 tryPos = new Vector2((float)(rng.NextDouble() * 2 - 1) * 26f,
                                             (float)(rng.NextDouble() * 2 - 1) * 26f);
                if (tryPos.magnitude < 15f) continue;
                if (TooClose(tryPos, 2.5f) || !FarEnough(tryPos, taken, 8f)) continue;
                pos = tryPos;
                break;
            }
            var go = new GameObject("Dragon");
            go.AddComponent<SpriteRenderer>();
            go.transform.localScale = Vector3.one * 2.2f;
            var e = go.AddComponent<OverworldEnemy>();
            e.CreateCombatant = EnemyFactory.Dragon;
            e.Kind = EnemyKind.Dragon;
            e.wanderRadius = 2.5f;
            e.speed = 1f;              // it can land on you, but it can't outrun you
            e.triggerDistance = 1.2f;
            e.Init(pos, frames[0], _player, OnEnemyContact);
            e.SetAnimation(frames, 6.7f);
            _enemies.Add(e);
        }

        /// <summary>
        /// The check compares squared distances. A distance below minDist fails, exactly minDist
        /// passes, and an empty list always passes.
        /// </summary>
        private static bool FarEnough(Vector2 pos, List<Vector2> others, float minDist)
        {
            float min2 = minDist * minDist;
            for (int i = 0; i < others.Count; i++)
                if ((pos - others[i]).sqrMagnitude < min2) return false;
            return true;
        }

        /// <summary>Is the active scene one of the dungeons whose contents get shuffled?</summary>
        private static bool IsDungeonScene()
        {
            string sc = SceneManager.GetActiveScene().name;
            return sc == "CryptDepths" || sc == "EmberdeepMine" || sc == "BogBarrow"
                || sc == "HollowHalls" || sc == "CinderDepths";
        }

        private void ShuffleDungeonContents()
        {
            // Only dungeons with a painted floor get shuffled, so no two visits look identical.
            if (!IsDungeonScene() || _ground == null) return;

            // An unseeded generator makes each visit differ, unlike the fixed seeds used for the
            // overworld.
            var rng = new System.Random();

            // The helper tries up to 18 points within ±rx and ±ry of home. A point must be on
            // walkable painted floor and at least 2 units from every DoorWarp, which are looked up
            // again for each candidate. It returns the cell's integer coordinates plus 0.5, or
            // home if all tries fail.
            Func<Vector3, float, float, Vector3> near = (home, rx, ry) =>
            {
                for (int i = 0; i < 18; i++)
                {
                    Vector2 spot = new Vector2(home.x + (float)(rng.NextDouble() * 2 - 1) * rx,
                                               home.y + (float)(rng.NextDouble() * 2 - 1) * ry);
                    if (!IsWalkablePainted(spot)) continue;
                    bool nearWarp = false;
                    foreach (var d in FindObjectsByType<DoorWarp>(FindObjectsSortMode.None))
                        if (((Vector2)d.transform.position - spot).sqrMagnitude < 4f) { nearWarp = true; break; }
                    if (nearWarp) continue;
                    var c = _ground.WorldToCell(spot);
                    return new Vector3(c.x + 0.5f, c.y + 0.5f, 0f);
                }
                return home;
            };

            // Bosses and gated waves are excluded from the shuffle — they must stay at the
            // spot their gate placed them.
            foreach (var spawn in FindObjectsByType<EnemySpawn>(FindObjectsSortMode.None))
                if (!spawn.boss && string.IsNullOrEmpty(spawn.gateId))
                    spawn.transform.position = near(spawn.transform.position, 8f, 5f);

            // Shrines move within ±6 by ±4 and containers within ±7 by ±4. Ordinary enemy spawns
            // above move within ±8 by ±5.
            foreach (var item in FindObjectsByType<Shrine>(FindObjectsSortMode.None))
                item.transform.position = near(item.transform.position, 6f, 4f);

            foreach (var item in FindObjectsByType<Container>(FindObjectsSortMode.None))
                item.transform.position = near(item.transform.position, 7f, 4f);
        }
    }
}

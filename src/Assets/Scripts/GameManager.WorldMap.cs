/*
 * Draws the GameManager's immediate-mode GUI screens: a world map used for fast travel, a feedback
 * form, and a full-screen encounter flash. The map draws in layers. A parchment grid goes first,
 * then dotted paths between region centres, then eleven region cards whose look depends on the
 * active scene and `GameSession.Instance.VisitedScenes`. Last come online and realm-boss status
 * and two legend lines. A click on a visited card is only recorded during the card loop. The scene
 * load starts after the loop, guarded by `_loadingScene`. `DrawMapVignette` paints a small pixel
 * scene on each known card, chosen by the card's kind. `DrawFeedback` shares `_feedbackText`,
 * `_feedbackStatus` and `_menu` with the rest of the class.
 */
using System;
using System.Linq;
using UnityEngine;
using QuataZo.Combat;
using QuataZo.World;

namespace QuataZo
{
    public partial class GameManager : MonoBehaviour
    {
        // ---- World map ----
        void DrawWorldMap()
        {
            // Called before any label below uses the `_invHead` or `_invSmall` styles.
            EnsureInvStyles();
            // The map canvas leaves the bottom 110 px of the panel free for the status box and the
            // two legend lines. The status box starts 96 px above the panel bottom and the legend
            // lines start 46 and 24 px above it.
            Rect panel = BeginGuildPanel("◈   W O R L D   M A P   ◈", 720, 620);

            // Region ids are compared with this scene name to mark "you are here". A clicked id is
            // also passed on as the scene to load, so each id must equal a scene name.
            string current = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

            // Parchment canvas
            Rect map = new Rect(panel.x + 12, panel.y + 4, panel.width - 24, panel.height - 110);
            // The dark fill is drawn first so the grid lines and border land on top of it.
            DrawRect(map, new Color(0.095f, 0.080f, 0.055f, 0.95f));
            // Five faint vertical lines split the canvas into sixths, and the next loop's four
            // horizontal lines split it into fifths. At alpha 0.04 they read as texture, not as
            // layout.
            for (int i = 1; i < 6; i++)
                DrawRect(new Rect(map.x + map.width / 6 * i, map.y, 1, map.height), new Color(1f, 0.9f, 0.6f, 0.04f));
            for (int i = 1; i < 5; i++)
                DrawRect(new Rect(map.x, map.y + map.height / 5 * i, map.width, 1), new Color(1f, 0.9f, 0.6f, 0.04f));
            // A 1 px frame is drawn as four separate rects: top, bottom, left and right.
            Color border = new Color(0.50f, 0.40f, 0.22f, 0.9f);
            DrawRect(new Rect(map.x, map.y, map.width, 1), border);
            DrawRect(new Rect(map.x, map.yMax - 1, map.width, 1), border);
            DrawRect(new Rect(map.x, map.y, 1, map.height), border);
            DrawRect(new Rect(map.xMax - 1, map.y, 1, map.height), border);
            // A compass mark: an "N" near the top-right corner, with a brighter vertical stroke
            // and a fainter horizontal stroke crossing beneath it.
            GUI.Label(new Rect(map.xMax - 36, map.y + 2, 24, 18), "N", Styled(new Color(1, 0.85f, 0.4f)));
            DrawRect(new Rect(map.xMax - 29, map.y + 20, 2, 12), new Color(1, 0.85f, 0.4f, 0.7f));
            DrawRect(new Rect(map.xMax - 34, map.y + 25, 12, 2), new Color(1, 0.85f, 0.4f, 0.35f));

            // Regions laid out in three columns and four rows.
            float colL = map.x + 18;
            // Subtracting 92 centres the 184-wide middle cards. The right column at xMax−198
            // leaves an 18 px margin for its 180-wide cards, matching the left column.
            float colC = map.center.x - 92;
            float colR = map.xMax - 198;
            // Rows are spaced so the fourth row ends 16 px above the canvas bottom whatever the
            // height. For a 500 px canvas, rowH is 128 and the bottom card ends at 12+384+88 =
            // 484.
            float rowH = (map.height - 116) / 3;
            float r1 = map.y + 12, r2 = r1 + rowH, r3 = r1 + rowH * 2, r4 = r1 + rowH * 3;

            // Array order matters: the path pairs below refer to cards by index, from 0 = Ashfall
            // to 10 = Sunscour, with index 4 as the valley. The id is both the scene name and the
            // visited key. The kind selects the vignette, and the bottom row leaves its centre
            // slot empty.
            var regions = new[]
            {
                (id: "Ashfall",   label: "THE ASHFALL",    sub: "cinders · Lv 14+",     kind: "ash",    r: new Rect(colL, r1, 180, 88),
                    bg: new Color(0.16f, 0.10f, 0.08f, 0.97f), bd: new Color(0.80f, 0.42f, 0.25f), ac: new Color(1.00f, 0.55f, 0.35f)),
                (id: "Frostreach", label: "THE FROSTREACH", sub: "ice · ruins · Lv 12+", kind: "snow",   r: new Rect(colC, r1, 184, 88),
                    bg: new Color(0.10f, 0.13f, 0.18f, 0.97f), bd: new Color(0.45f, 0.62f, 0.80f), ac: new Color(0.75f, 0.88f, 1.00f)),
                (id: "Rivermoot",  label: "RIVERMOOT",      sub: "trade town · Lv 5+",   kind: "town",   r: new Rect(colR, r1, 180, 88),
                    bg: new Color(0.12f, 0.13f, 0.10f, 0.97f), bd: new Color(0.60f, 0.62f, 0.40f), ac: new Color(0.85f, 0.88f, 0.55f)),

                (id: "Ironpeak",   label: "IRONPEAK",       sub: "ore · mine · Lv 8+",   kind: "iron",   r: new Rect(colL, r2, 180, 88),
                    bg: new Color(0.13f, 0.13f, 0.15f, 0.97f), bd: new Color(0.52f, 0.54f, 0.60f), ac: new Color(0.78f, 0.80f, 0.86f)),
                (id: "NewWorld",   label: "CENTRAL VALLEY", sub: "crossroads · gates",   kind: "valley", r: new Rect(colC, r2, 184, 88),
                    bg: new Color(0.12f, 0.12f, 0.07f, 0.97f), bd: new Color(0.72f, 0.62f, 0.30f), ac: new Color(1.00f, 0.85f, 0.40f)),
                (id: "Greenwood",  label: "GREENWOOD",      sub: "forest · wood · Lv 4+", kind: "forest", r: new Rect(colR, r2, 180, 88),
                    bg: new Color(0.08f, 0.13f, 0.08f, 0.97f), bd: new Color(0.35f, 0.60f, 0.35f), ac: new Color(0.55f, 0.90f, 0.55f)),

                (id: "Sunmeadow",  label: "SUNMEADOW",      sub: "herbs · farm · Lv 2+", kind: "meadow", r: new Rect(colL, r3, 180, 88),
                    bg: new Color(0.11f, 0.13f, 0.05f, 0.97f), bd: new Color(0.60f, 0.65f, 0.28f), ac: new Color(0.85f, 0.90f, 0.45f)),
                (id: "Town",       label: "TOWN",           sub: "shops · guild · cave", kind: "town",   r: new Rect(colC, r3, 184, 88),
                    bg: new Color(0.14f, 0.10f, 0.06f, 0.97f), bd: new Color(0.78f, 0.52f, 0.26f), ac: new Color(1.00f, 0.70f, 0.40f)),
                (id: "Duskmoor",   label: "THE DUSKMOOR",   sub: "twilight · Lv 11+",   kind: "moor",   r: new Rect(colR, r3, 180, 88),
                    bg: new Color(0.12f, 0.10f, 0.16f, 0.97f), bd: new Color(0.55f, 0.45f, 0.80f), ac: new Color(0.75f, 0.62f, 1.00f)),

                (id: "Mirefen",    label: "THE MIREFEN",    sub: "swamp · Lv 8+",       kind: "swamp",  r: new Rect(colL, r4, 180, 88),
                    bg: new Color(0.08f, 0.12f, 0.09f, 0.97f), bd: new Color(0.40f, 0.62f, 0.42f), ac: new Color(0.55f, 0.88f, 0.60f)),
                (id: "Sunscour",   label: "SUNSCOUR WASTES", sub: "sand · tombs · Lv 9+", kind: "sand",   r: new Rect(colR, r4, 180, 88),
                    bg: new Color(0.17f, 0.13f, 0.07f, 0.97f), bd: new Color(0.75f, 0.60f, 0.32f), ac: new Color(0.95f, 0.80f, 0.50f)),
            };

            // Path lines — very faint gold dots between key junctions
            Color path = new Color(0.75f, 0.62f, 0.35f, 0.55f);
            // Each pair joins two card centres. Index 4 is the hub, linked to six regions, and the
            // other pairs chain outer regions together.
            foreach (var pr in new[] { new[] { 4, 1 }, new[] { 4, 3 }, new[] { 4, 5 }, new[] { 4, 6 }, new[] { 4, 7 }, new[] { 4, 10 }, new[] { 5, 2 }, new[] { 3, 0 }, new[] { 6, 9 }, new[] { 2, 8 } })
            {
                // Paths run from centre to centre, so each line starts and ends inside a card.
                Vector2 p = regions[pr[0]].r.center, q = regions[pr[1]].r.center;
                // Dots are placed about every 9 px, with at least 8 segments. A 180 px span gives
                // 20 segments, or 21 dots.
                int n = Mathf.Max(8, Mathf.RoundToInt(Vector2.Distance(p, q) / 9f));
                for (int t = 0; t <= n; t++)
                {
                    // t runs from 0 to n inclusive, so both endpoints are sampled. Those endpoints
                    // always fall inside a card and are skipped.
                    Vector2 v = Vector2.Lerp(p, q, t / (float)n);
                    bool onCard = false;
                    // Card fills are drawn later at alpha 0.97, so any dot under a card would
                    // still faintly show through. Checking every card, not just the two endpoints,
                    // also hides dots where a line crosses a third card, such as Rivermoot to
                    // Duskmoor passing Greenwood.
                    foreach (var w in regions) if (w.r.Contains(v)) { onCard = true; break; }
                    if (onCard) continue;  // hide dots hidden behind card fills
                    // A dark square offset down and right is drawn first as a shadow, then the
                    // gold dot on top.
                    DrawRect(new Rect(v.x - 1, v.y, 3, 3), new Color(0, 0, 0, 0.35f));
                    DrawRect(new Rect(v.x - 1.5f, v.y - 1.5f, 3, 3), path);
                }
            }

            // Region cards
            string clicked = null;
            // Membership decides whether a card shows its colours, subtitle and vignette and
            // whether it can be clicked.
            var visited = GameSession.Instance.VisitedScenes;
            // The pulse swings between 0 and 1 about every 2.1 s. It uses unscaled time, so it
            // keeps animating while the game's time scale is changed, for example when paused.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
            foreach (var w in regions)
            {
                bool here = w.id == current;
                bool known = visited.Contains(w.id);
                // Only cards already visited and not the current scene react to the mouse.
                bool hover = known && !here && w.r.Contains(Event.current.mousePosition);
                // Border colour precedence: the current region pulses gold, a hovered card
                // brightens toward white, a known card keeps its own border, and an unexplored
                // card gets dull grey.
                Color bdc = here ? Color.Lerp(new Color(1f, 0.85f, 0.4f), Color.white, pulse * 0.45f)
                          : hover ? Color.Lerp(w.bd, Color.white, 0.35f)
                          : known ? w.bd : new Color(0.28f, 0.26f, 0.22f);
                // Unexplored cards get a near-black fill instead of the region colour.
                DrawPanel(w.r, known ? w.bg : new Color(0.06f, 0.06f, 0.06f, 0.97f), bdc);
                if (hover) DrawRect(w.r, new Color(1, 1, 1, 0.05f));

                // A fresh style is built for each card on each pass, copying `_invHead` but
                // overriding only the text colour.
                var nameStyle = new GUIStyle(_invHead) { normal = { textColor = known ? w.ac : new Color(0.45f, 0.43f, 0.38f) } };
                GUI.Label(new Rect(w.r.x + 10, w.r.y + 7, w.r.width - 20, 20), "◆ " + w.label, nameStyle);
                // The subtitle, which holds the level hint, stays hidden until the region is
                // visited.
                GUI.Label(new Rect(w.r.x + 10, w.r.y + 27, w.r.width - 20, 18), known ? w.sub : "unexplored", _invSmall);

                if (known)
                    DrawMapVignette(new Rect(w.r.x + 10, w.r.y + 46, w.r.width - 20, 15), w.kind);
                // The current region shows a marker and gets no button, so a player cannot travel
                // to the scene they are in.
                if (here)
                    GUI.Label(new Rect(w.r.x + 10, w.r.y + w.r.height - 23, w.r.width - 20, 20),
                        "◈ you are here", Styled(new Color(1, 0.85f, 0.4f)));
                else if (known)
                {
                    // Known cards show a green "travel" hint on hover and a dim one otherwise.
                    GUI.Label(new Rect(w.r.x + 10, w.r.y + w.r.height - 23, w.r.width - 20, 20),
                        hover ? "▶ travel here" : "· click to travel",
                        Styled(hover ? new Color(0.5f, 0.95f, 0.55f) : new Color(0.55f, 0.5f, 0.42f)));
                    // An invisible button covers the whole card. It only records the id here; the
                    // load waits until all cards have been drawn this pass.
                    if (GUI.Button(w.r, GUIContent.none, GUIStyle.none)) clicked = w.id;
                }
            }

            // `_loadingScene` stays set once a load begins, so further clicks during the fade
            // start no second load.
            if (clicked != null && !_loadingScene)
            {
                // The menu is closed and the flag is set before the coroutine starts.
                CloseMenu();
                _loadingScene = true;
                AudioManager.Instance.PlaySfx("menu");
                // Any pending spawn id is cleared before the load.
                GameSession.Instance.NextSpawnId = null;
                StartCoroutine(FadeOutAndLoad(clicked, null));
            }

            // Online presence + legend
            string online;
            // The list shows at most four names and then a count of the rest. With six names the
            // line reads "◉ 6 heroes online: a, b, c, d +2". With exactly one name the word is
            // "hero".
            var names = CoopSession.Instance.OnlineNames();
            online = names.Count > 0
                ? "◉ " + names.Count + " hero" + (names.Count == 1 ? "" : "es") + " online: " +
                  string.Join(", ", names.GetRange(0, Mathf.Min(4, names.Count))) +
                  (names.Count > 4 ? " +" + (names.Count - 4) : "")
                : "◉ you are alone in the realm";
            Rect onlinePanel = new Rect(panel.x + 20, panel.yMax - 96, panel.width - 40, 44);
            DrawPanel(onlinePanel, new Color(0.08f, 0.07f, 0.06f, 0.95f), new Color(0.45f, 0.36f, 0.2f));
            // The line is green when anyone is online, otherwise muted.
            GUI.Label(new Rect(onlinePanel.x + 10, onlinePanel.y + 4, onlinePanel.width - 20, 17), online,
                Styled(names.Count > 0 ? new Color(0.5f, 0.95f, 0.55f) : new Color(0.75f, 0.7f, 0.6f)));
            // A null boss, or one with an empty name, falls through to the "connecting…" line.
            var boss = CoopClient.Instance.Boss;
            if (boss != null && !string.IsNullOrEmpty(boss.name))
            {
                if (boss.defeated)
                    GUI.Label(new Rect(onlinePanel.x + 10, onlinePanel.y + 22, onlinePanel.width - 20, 17),
                        "☠ " + boss.name + " lies slain — the next terror stirs in " + Mathf.Max(1, Mathf.RoundToInt(boss.nextInHours)) + "h", _invSmall);
                else
                {
                    // A `maxHP` of 0 gives an empty bar instead of a division by zero. With `hp`
                    // 750 and `maxHP` 1000 the fraction is 0.75 and the label reads "75%".
                    float bf = boss.maxHP > 0 ? boss.hp / (float)boss.maxHP : 0f;
                    GUI.Label(new Rect(onlinePanel.x + 10, onlinePanel.y + 22, 240, 17), "♦ " + boss.name + "  (rift in Town)", _invSmall);
                    // The bar starts just after the 240-wide name label and stops 14 px short of
                    // the box's right edge.
                    DrawBar(new Rect(onlinePanel.x + 254, onlinePanel.y + 24, onlinePanel.width - 268, 13), bf,
                        new Color(0.62f, 0.20f, 0.62f), Mathf.RoundToInt(bf * 100) + "%  realm boss");
                }
            }
            else
                GUI.Label(new Rect(onlinePanel.x + 10, onlinePanel.y + 22, onlinePanel.width - 20, 17),
                    "♦ realm boss: connecting…", _invSmall);

            // Two legend lines sit below the status box at the bottom of the panel.
            GUI.Label(new Rect(panel.x + 20, panel.yMax - 46, panel.width - 40, 20),
                "FAST TRAVEL: click any region you've explored. On foot, follow the gold ◆ waymarkers.", Styled(new Color(1, 0.85f, 0.4f)));
            GUI.Label(new Rect(panel.x, panel.yMax - 24, panel.width, 20),
                "Unexplored regions unlock by walking there once.   M or Esc to close.", _invSmall);

            GUILayout.BeginArea(panel);
            GUILayout.FlexibleSpace();
            GUILayout.EndArea();
        }


        /// <summary>
        /// `Px` measures y upward from the bottom of `r`. A block at height y with h ≤ y fills from
        /// `yMax−y` to `yMax−y+h`, so `Px(0, 3, width, 3)` is a 3 px ground strip on the bottom
        /// edge. Shapes are placed by left offset, and `width−16` or `width*0.45f` positions keep
        /// them within the 15 px-tall strip.
        /// </summary>
        void DrawMapVignette(Rect r, string kind)
        {
            // Pixel blocks hint at the destination.
            void Px(float x, float y, float w, float h, Color c) => DrawRect(new Rect(r.x + x, r.yMax - y, w, h), c);
            // A tree is 6 px wide: a trunk just above the ground strip, two widening leaf tiers,
            // and an optional 1 px white cap across its top.
            void Tree(float x, Color leaf, Color wood, bool snowCap)
            {
                Px(x + 2, 6, 2, 3, wood); Px(x + 1, 9, 4, 3, leaf); Px(x, 12, 6, 3, leaf);
                if (snowCap) Px(x + 1, 13, 4, 1, new Color(0.92f, 0.96f, 1f, 0.9f));
            }
            // A peak is three stacked tiers, 12, 8 and 4 px wide, reaching 13 px up, with a 2 px
            // white tip.
            void Peak(float x, Color rock)
            {
                Px(x, 7, 12, 4, rock); Px(x + 2, 10, 8, 3, rock); Px(x + 4, 13, 4, 3, rock);
                Px(x + 5, 13, 2, 1, new Color(0.95f, 0.95f, 1f, 0.9f));
            }
            // A house has 10×6 walls, a roof overhanging by 1 px on each side, and a dark 2×4
            // door.
            void House(float x)
            {
                Px(x, 9, 10, 6, new Color(0.55f, 0.42f, 0.30f));
                Px(x - 1, 12, 12, 3, new Color(0.50f, 0.24f, 0.16f));
                Px(x + 4, 7, 2, 4, new Color(0.25f, 0.17f, 0.10f));
            }
            float width = r.width;
            // Kinds with no matching case draw nothing. The "town" case serves both Rivermoot and
            // Town.
            switch (kind)
            {
                case "snow":
                    Px(0, 3, width, 3, new Color(0.82f, 0.88f, 0.95f, 0.45f));
                    Tree(8, new Color(0.40f, 0.60f, 0.48f), new Color(0.35f, 0.26f, 0.18f), true);
                    Tree(width * 0.45f, new Color(0.40f, 0.60f, 0.48f), new Color(0.35f, 0.26f, 0.18f), true);
                    Tree(width - 16, new Color(0.40f, 0.60f, 0.48f), new Color(0.35f, 0.26f, 0.18f), true);
                    break;
                case "sand":
                    Px(0, 3, width, 3, new Color(0.80f, 0.65f, 0.38f, 0.45f));
                    Px(8, 5, 18, 2, new Color(0.85f, 0.72f, 0.45f, 0.5f));
                    Px(13, 7, 8, 2, new Color(0.85f, 0.72f, 0.45f, 0.5f));
                    // The cactus trunk is followed by two 1 px arms, one on the left lower down
                    // and one on the right higher up.
                    Px(width - 16, 11, 2, 8, new Color(0.45f, 0.32f, 0.20f));   // cactus
                    Px(width - 19, 10, 3, 1, new Color(0.45f, 0.32f, 0.20f));
                    Px(width - 14, 12, 3, 1, new Color(0.45f, 0.32f, 0.20f));
                    break;
                case "iron":
                    Px(0, 3, width, 3, new Color(0.50f, 0.50f, 0.55f, 0.35f));
                    Peak(6, new Color(0.42f, 0.44f, 0.50f));
                    Peak(width * 0.42f, new Color(0.48f, 0.50f, 0.56f));
                    Peak(width - 20, new Color(0.42f, 0.44f, 0.50f));
                    break;
                case "valley":
                    Px(0, 3, width, 3, new Color(0.35f, 0.50f, 0.25f, 0.5f));
                    Px(0, 5, width, 2, new Color(0.62f, 0.52f, 0.32f, 0.6f));       // road
                    Px(width * 0.5f, 11, 2, 6, new Color(0.45f, 0.34f, 0.22f));      // signpost
                    Px(width * 0.5f - 3, 10, 8, 2, new Color(0.55f, 0.42f, 0.28f));
                    Tree(10, new Color(0.32f, 0.55f, 0.30f), new Color(0.35f, 0.26f, 0.18f), false);
                    break;
                case "forest":
                    Px(0, 3, width, 3, new Color(0.25f, 0.42f, 0.22f, 0.5f));
                    Tree(6, new Color(0.24f, 0.48f, 0.26f), new Color(0.30f, 0.22f, 0.15f), false);
                    Tree(width * 0.30f, new Color(0.30f, 0.55f, 0.30f), new Color(0.30f, 0.22f, 0.15f), false);
                    Tree(width * 0.58f, new Color(0.24f, 0.48f, 0.26f), new Color(0.30f, 0.22f, 0.15f), false);
                    Tree(width - 14, new Color(0.30f, 0.55f, 0.30f), new Color(0.30f, 0.22f, 0.15f), false);
                    break;
                case "meadow":
                    Px(0, 3, width, 3, new Color(0.45f, 0.55f, 0.25f, 0.5f));
                    Px(10, 6, 2, 2, new Color(0.95f, 0.85f, 0.35f));   // flowers
                    Px(22, 7, 2, 2, new Color(0.95f, 0.60f, 0.65f));
                    Px(width * 0.45f, 6, 2, 2, new Color(0.92f, 0.92f, 0.95f));
                    Px(width * 0.60f, 7, 2, 2, new Color(0.95f, 0.85f, 0.35f));
                    Px(width - 24, 6, 2, 2, new Color(0.75f, 0.60f, 0.95f));
                    Tree(width - 14, new Color(0.40f, 0.62f, 0.32f), new Color(0.35f, 0.26f, 0.18f), false);
                    break;
                case "town":
                    Px(0, 3, width, 3, new Color(0.40f, 0.45f, 0.30f, 0.45f));      // road
                    House(8);
                    House(width * 0.45f);
                    Tree(width - 14, new Color(0.32f, 0.55f, 0.30f), new Color(0.35f, 0.26f, 0.18f), false);
                    break;
                case "swamp":
                    Px(0, 3, width, 3, new Color(0.20f, 0.32f, 0.24f, 0.6f));
                    Px(6, 4, 20, 2, new Color(0.25f, 0.42f, 0.40f, 0.6f));          // murky water
                    Px(width * 0.5f, 5, 14, 2, new Color(0.25f, 0.42f, 0.40f, 0.6f));
                    Px(width - 16, 11, 2, 7, new Color(0.35f, 0.32f, 0.24f));       // dead tree
                    Px(width - 19, 10, 3, 1, new Color(0.35f, 0.32f, 0.24f));
                    Tree(10, new Color(0.30f, 0.45f, 0.30f), new Color(0.30f, 0.28f, 0.20f), false); // gnarled
                    break;
                case "ash":
                    Px(0, 3, width, 3, new Color(0.30f, 0.24f, 0.22f, 0.6f));
                    Peak(6, new Color(0.35f, 0.28f, 0.26f));
                    Px(9, 14, 2, 2, new Color(1, 0.55f, 0.25f));   // embers
                    Px(width * 0.5f, 6, 2, 2, new Color(1, 0.45f, 0.20f));
                    Px(width * 0.62f, 9, 2, 2, new Color(1, 0.60f, 0.25f));
                    // Unlike the other trees, the burnt tree is a single dark 2×8 trunk.
                    Px(width - 20, 11, 2, 8, new Color(0.28f, 0.24f, 0.22f));       // burnt tree
                    break;
                case "moor":
                    Px(0, 3, width, 3, new Color(0.32f, 0.28f, 0.40f, 0.55f));
                    Px(0, 6, width, 2, new Color(0.55f, 0.45f, 0.75f, 0.25f));      // moonlight
                    Tree(8, new Color(0.35f, 0.30f, 0.50f), new Color(0.28f, 0.24f, 0.32f), false);
                    Tree(width - 16, new Color(0.35f, 0.30f, 0.50f), new Color(0.28f, 0.24f, 0.32f), false);
                    Px(width * 0.5f, 8, 2, 2, new Color(0.85f, 0.75f, 1.00f));      // star
                    break;
            }
        }

        // ---- Feedback ----
        void DrawFeedback()
        {
            // The whole form is laid out with `GUILayout` inside the panel rect that
            // `BeginGuildPanel` returns.
            GUILayout.BeginArea(BeginGuildPanel("◈   S E N D   F E E D B A C K   ◈", 480, 380));
            GUILayout.Space(6);
            GUILayout.Label("Found a bug? Something confusing or unfun? Tell us — it goes straight to the dev.", _invText);
            GUILayout.Space(6);
            // The text area caps input at 600 characters.
            _feedbackText = GUILayout.TextArea(_feedbackText, 600, GUILayout.MinHeight(120));
            GUILayout.Space(4);
            // The status line appears only after a send has set it.
            if (!string.IsNullOrEmpty(_feedbackStatus)) GUILayout.Label(_feedbackStatus, _invSmall);
            GUILayout.FlexibleSpace();
            // Send stays disabled until the trimmed text is longer than 2 characters.
            // `GUI.enabled` is reset afterwards so the Back button and later GUI are not greyed
            // out.
            GUI.enabled = _feedbackText.Trim().Length > 2;
            if (GUILayout.Button("Send", _invBtn, GUILayout.Height(30)))
            {
                // The current text is sent before it is cleared. The callback later replaces the
                // "sending…" status with whatever string it receives.
                CoopClient.Instance.SendFeedback(_feedbackText, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                    _party.Hero.Level, s => _feedbackStatus = s);
                _feedbackText = ""; _feedbackStatus = "sending…";
            }
            GUI.enabled = true;
            // Back returns to the pause menu, not to gameplay.
            if (GUILayout.Button("Back   (Esc)", _invBtn, GUILayout.Height(28))) _menu = Menu.Pause;
            GUILayout.EndArea();
        }

        void DrawEncounterFlash()
        {
            // Nothing is drawn once the unscaled clock passes `_encounterFlashUntil`.
            if (Time.unscaledTime > _encounterFlashUntil) return;
            // Alpha stays at its 0.55 maximum until the last 0.25 s, then fades linearly. With 0.1
            // s left it is 0.4 × 0.55 = 0.22.
            float a = Mathf.Clamp01((_encounterFlashUntil - Time.unscaledTime) / 0.25f) * 0.55f;
            // The white overlay covers the whole screen.
            DrawRect(new Rect(0, 0, SW, SH), new Color(1, 1, 1, a));
        }
    }
}

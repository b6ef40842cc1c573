using System.Collections.Generic;
using UnityEngine;
using QuataZo.Combat;
using QuataZo.Professions;

namespace QuataZo.World
{
    // You're a business OWNER, not the sole worker — your shop has WORKERS, so passersby see
    // staff, and the realm gets busier as your businesses grow. Those staff are Villager
    // instances. Builds each owned business its own stall plot with props, staff and patrons,
    // plus stalls for visiting players' shops and rivals' shops, and returns the sign for each.
    public static class BusinessPlots
    {
        // Decorative stall/prop sprites from the LPC medieval SHOP tileset.
        // Source sheet: LPC/decoration_medieval/decorations-medieval.png (32px tiles).
        // Sprite Y is bottom-up, so each rect is computed from its asset pixel coordinates via topY.
        private const string SheetPath = "LPC/decoration_medieval/decorations-medieval";
        /// <summary>
        /// Cached after the first successful load; while the load keeps failing it is retried on
        /// every Prop call.
        /// </summary>
        private static Texture2D _sheet;
        private static GameObject _root;
        /// <summary>
        /// Converts a top-down pixel rect to Unity's bottom-up rect. For example, StallGrey (topY
        /// 800, h 128) starts at y = sheet height − 928. The pivot is bottom-centre, so props stand
        /// on their position, and 32 px per unit makes a 96×128 stall 3×4 world units. Each call
        /// creates a new Sprite, and it returns null if the sheet is missing.
        /// </summary>
        private static Sprite Prop(int x, int topY, int w, int h)
        {
            if (_sheet == null) _sheet = Resources.Load<Texture2D>(SheetPath);
            if (_sheet == null) return null;
            return Sprite.Create(_sheet, new Rect(x, _sheet.height - topY - h, w, h),
                new Vector2(0.5f, 0f), 32f);
        }
        static Sprite StallGrey()   => Prop(0,   800, 96, 128);
        static Sprite StallBrown()  => Prop(128, 800, 96, 128);
        static Sprite StallOrange() => Prop(256, 800, 96, 128);
        static Sprite StallGreen()  => Prop(336, 800, 88, 128);
        static Sprite Anvil()       => Prop(416, 768, 64, 32);
        static Sprite Cart()        => Prop(192, 512, 128, 64);
        static Sprite Hay()         => Prop(0,   640, 64, 80);
        static Sprite Crates()      => Prop(224, 960, 48, 80);
        static Sprite Campfire()    => Prop(256, 1504, 80, 64);
        static Sprite Well()        => Prop(0,   416, 64, 96);
        static Sprite Woodpile()    => Prop(352, 640, 80, 64);

        // Stall plot origins clear the parkland, main road and village buildings. Owned
        // businesses beyond these get no stall here.
        static readonly Vector3Int[] Plots = {
            new Vector3Int(0, -8, 0),   // south of pond
            new Vector3Int(-8, 0, 0),   // beside Tip Tavern
            new Vector3Int(12, -4, 0),  // ne of temple
            new Vector3Int(-18, -6, 0), // W of tavern
            new Vector3Int(-6, -18, 0), // far SW
            new Vector3Int(22, -6, 0),  // far E
            new Vector3Int(-20, 4, 0),  // far W mid
            new Vector3Int(-8, 8, 0),   // N of tavern
            new Vector3Int(16, 10, 0),  // NE
        };

        /// <summary>
        /// One interactable sign per stall. bizIndex is −1 for every stall that is not yours,
        /// rivalIndex is −1 except on rival stalls, and dialog is left null on your stalls and
        /// rival stalls.
        /// </summary>
        public struct PlotInfo
        {
            public Vector2 signPos;
            public string label;   // sign panel title
            public int bizIndex;   // index into party.Businesses
            public int rivalIndex; // >=0 if this is a rival's plant (interact → rival dialog)
            public string dialog;  // fixed face-interaction line (NPC/visitor shops); else composed
        }

        public static List<PlotInfo> Build(PlayerParty party, UnityEngine.Tilemaps.Tilemap solid,
            UnityEngine.Tilemaps.TileBase marker, Dictionary<string, CoopSession.WorldShop> worldShops = null)
        {
            // Destroy any existing BusinessPlots from a prior build, renamed first so one that
            // lingers until the end of the frame is recognisable in the hierarchy.
            if (_root != null) { _root.name = "BusinessPlots_old"; Object.Destroy(_root); }
            // Also catches a root this class no longer references. The rename means a second Build
            // in the same frame won't Find the one already being destroyed.
            var stale = GameObject.Find("BusinessPlots");
            if (stale != null) { stale.name = "BusinessPlots_old"; Object.Destroy(stale); }

            var root = _root = new GameObject("BusinessPlots");
            var infos = new List<PlotInfo>();
            // Capped at Plots.Length (9). bizIndex = i therefore always lines up with
            // party.Businesses for the plots that are built.
            int plotsUsed = Mathf.Min(party.Businesses.Count, Plots.Length);

            // Your own businesses first.
            for (int i = 0; i < plotsUsed; i++)
            {
                var biz = party.Businesses[i];
                var origin = Plots[i];
                // The stall is centred 3 cells right and 1 up from the plot origin. For example,
                // origin (0,−8) gives centre (3,−7).
                Vector3 center = new Vector3(origin.x + 3, origin.y + 1, 0);
                Sprite stall;
                // Decorative LPC props placed around the shop origin, with small offsets.
                var decos = new List<(Sprite sp, Vector3 off)>();
                // Kinds not listed fall to the default grey stall with cart and woodpile.
                switch (biz.Kind)
                {
                    case BusinessKind.HerbGarden:
                        stall = StallGreen();
                        decos.Add((Hay(),  new Vector3(-2.2f, -0.6f, 0)));
                        break;
                    case BusinessKind.TradingPost:
                        stall = StallBrown();
                        decos.Add((Cart(),    new Vector3( 2.6f, -0.4f, 0)));
                        decos.Add((Crates(),  new Vector3(-2.3f, -0.5f, 0)));
                        break;
                    case BusinessKind.Smeltery:
                        stall = StallOrange();
                        decos.Add((Anvil(),   new Vector3(-2.1f, -0.5f, 0)));
                        decos.Add((Campfire(),new Vector3( 2.4f, -0.5f, 0)));
                        break;
                    case BusinessKind.Silversmith:
                        stall = StallGrey();
                        decos.Add((Anvil(),   new Vector3( 2.2f, -0.5f, 0)));
                        break;
                    case BusinessKind.Toolworks:
                        stall = StallBrown();
                        decos.Add((Anvil(),   new Vector3(-2.1f, -0.5f, 0)));
                        decos.Add((Crates(),  new Vector3( 2.4f, -0.5f, 0)));
                        break;
                    case BusinessKind.Jeweller:
                        stall = StallGrey();
                        decos.Add((Crates(),  new Vector3( 2.3f, -0.5f, 0)));
                        break;
                    default:
                        stall = StallGrey();
                        decos.Add((Cart(),    new Vector3( 2.6f, -0.4f, 0)));
                        decos.Add((Woodpile(),new Vector3(-2.4f, -0.5f, 0)));
                        break;
                }
                if (stall != null) MakeProp(root.transform, stall, center, "Stall_" + biz.Def.Name);
                foreach (var d in decos)
                    if (d.sp != null) MakeProp(root.transform, d.sp, center + d.off, "Prop");
                // Impassable shop frontage on the SOLID tilemap (visible boundary), rendered with
                // the given marker tile.
                if (solid != null && marker != null)
                {
                    // Blocks 4 cells in the row above the origin, x = origin.x+1 … origin.x+4, as
                    // the stall's frontage.
                    for (int d = 1; d <= 4; d++)
                        solid.SetTile(new Vector3Int(origin.x + d, origin.y + 1, 0), marker);
                }
                // your workers — staff in your shop, the count showing how busy it is (up to 3)
                int n = Mathf.Min(biz.Workers, 3);
                // Up to 3 workers spaced 1.5 apart at x offsets −1.5, 0 and 1.5. Their variants
                // run 10+3i … 12+3i, e.g. 10–12 for the first plot and 34–36 for the ninth.
                for (int w = 0; w < n; w++)
                    MakeVillager(root.transform, center + new Vector3(-1.5f + w * 1.5f, -1.2f, 0),
                                 10 + i * 3 + w, 1.6f);
                // shop PATRONS — your customers, visibly more of them as the business levels
                // up (none at Lv1, one at Lv2-3, two at Lv4+); a shop with no visible
                // patronage reads as dead. They idle on the shop front.
                int patrons = biz.Level >= 4 ? 2 : (biz.Level >= 2 ? 1 : 0);
                // Patrons stand at x offsets +1.2 and −1.2. Their variants are 40+2i+p, which
                // gives 40–57 across nine plots.
                for (int p = 0; p < patrons; p++)
                    MakeVillager(root.transform, center + new Vector3(1.2f - p * 2.4f, -2.0f, 0),
                                 40 + i * 2 + p, 2.4f);
                // The sign sits 0.8 below the stall centre. The same offset is used for visitor
                // and rival signs.
                infos.Add(new PlotInfo
                {
                    signPos = new Vector2(center.x, center.y - 0.8f),
                    label = "★ " + biz.Def.Name + " (yours) — E to manage",
                    bizIndex = i,
                    rivalIndex = -1,
                });
            }

            // Player-run shops visiting this scene (MMO presence): spare plots beyond YOUR
            // businesses get a stall + a resident (up to 3 shops).
            int plotIdx = plotsUsed;
            // Plots fill in a fixed order: yours, then visitors, then rivals. Visitors can push
            // rivals out of the remaining plots.
            if (worldShops != null)
            {
                var visitorTint = new Color(0.78f, 0.85f, 1f);
                int shown = 0;
                // Dictionary order decides which visitors get the at most 3 spots when more are
                // present.
                foreach (var ws in worldShops.Values)
                {
                    if (plotIdx >= Plots.Length) break;
                    if (shown >= 3) break;
                    // A shop with no kinds is skipped without using a plot or counting toward the
                    // 3. Only the first kind is shown.
                    if (ws.kinds == null || ws.kinds.Length == 0) continue;
                    var kind = (BusinessKind)ws.kinds[0];
                    // shown is incremented before it is used for the variant, so residents get
                    // variants 25, 30 and 35.
                    var origin = Plots[plotIdx++]; shown++;
                    Vector3 center = new Vector3(origin.x + 3, origin.y + 1, 0);
                    // HerbGarden is green here but brown on rival stalls. Every kind not listed
                    // uses grey.
                    Sprite sp = (kind == BusinessKind.Smeltery) ? StallOrange()
                              : (kind == BusinessKind.HerbGarden) ? StallGreen()
                              : (kind == BusinessKind.TradingPost) ? StallBrown() : StallGrey();
                    if (sp != null)
                    {
                        var go = new GameObject("VisitorStall_" + ws.owner);
                        go.transform.SetParent(root.transform);
                        go.transform.position = center;
                        var s = go.AddComponent<SpriteRenderer>();
                        // The colour multiplies the sprite, so the tint only darkens or shifts it.
                        s.sprite = sp; s.sortingOrder = 0; s.color = visitorTint; // tinted = not yours
                    }
                    if (solid != null && marker != null)
                        for (int d = 1; d <= 4; d++)
                            solid.SetTile(new Vector3Int(origin.x + d, origin.y + 1, 0), marker);
                    MakeVillager(root.transform, center + new Vector3(-1.2f, -1.2f, 0),
                                 20 + shown * 5, 1.5f);
                    var bd = BusinessCatalog.Get(kind);
                    infos.Add(new PlotInfo
                    {
                        signPos = new Vector2(center.x, center.y - 0.8f),
                        label = "✦ " + bd.Name + " — " + ws.owner + "'s shop",
                        bizIndex = -1, rivalIndex = -1,
                        dialog = ws.owner + "'s " + bd.Name + " is doing brisk trade. The realm's merchants nod at a fellow trader.",
                    });
                }
            }

            // Rivals' shops — there is no realm without competition. Each rival still in
            // business takes the remaining plots, one stall per kind it runs, with a merchant
            // and a patron; its sign opens the rival dialog.
            var rivalTint = new Color(0.8f, 0.72f, 0.78f); // mauve — not your stall
            // Stops as soon as plots run out, so rivals later in Rivals.All may get no stall.
            for (int r = 0; r < Rivals.All.Length && plotIdx < Plots.Length; r++)
            {
                if (Rivals.IsGone(party, Rivals.All[r].Id)) continue; // acquired — plot empty
                var def = Rivals.All[r];
                // One plot per kind. A rival can be cut off partway through its kinds, and all of
                // its stalls reuse the same two villager variants.
                foreach (var kind in def.Kinds)
                {
                    if (plotIdx >= Plots.Length) break;
                    var origin = Plots[plotIdx++];
                    Vector3 center = new Vector3(origin.x + 3, origin.y + 1, 0);
                    Sprite sp = (kind == BusinessKind.Smeltery) ? StallOrange()
                              : (kind == BusinessKind.HerbGarden || kind == BusinessKind.TradingPost) ? StallBrown()
                              : StallGrey();
                    if (sp != null)
                    {
                        var go = new GameObject("RivalStall_" + def.Id);
                        go.transform.SetParent(root.transform);
                        go.transform.position = center;
                        var s = go.AddComponent<SpriteRenderer>();
                        s.sprite = sp; s.sortingOrder = 0; s.color = rivalTint; // the tint tells "theirs"
                    }
                    if (solid != null && marker != null)
                        for (int d = 1; d <= 4; d++)
                            solid.SetTile(new Vector3Int(origin.x + d, origin.y + 1, 0), marker);
                    // merchant + one patron
                    MakeVillager(root.transform, center + new Vector3(-1.2f, -1.2f, 0),
                                 60 + r * 4, 1.4f); // merchant behind the counter
                    MakeVillager(root.transform, center + new Vector3(1.2f, -1.4f, 0),
                                 61 + r * 4, 1.8f); // shop patron wandering out front
                    var bd = BusinessCatalog.Get(kind);
                    // rivalIndex is r, the position in Rivals.All, not a count of the stalls
                    // shown.
                    infos.Add(new PlotInfo
                    {
                        signPos = new Vector2(center.x, center.y - 0.8f),
                        label = "◆ " + bd.Name + " — run by " + def.Name + "  (E)",
                        bizIndex = -1, rivalIndex = r,
                    });
                }
            }

            return infos;
        }

        /// <summary>
        /// Every prop shares sortingOrder 0 with the stalls and villagers.
        /// </summary>
        static void MakeProp(Transform parent, Sprite sp, Vector3 pos, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            go.transform.position = pos;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sp; sr.sortingOrder = 0;
        }

        static void MakeVillager(Transform parent, Vector3 pos, int variant, float radius)
        {
            // Workers, patrons, merchants and visitors are all named "Staff" and all move at the
            // same 0.8 speed.
            var go = new GameObject("Staff");
            go.transform.SetParent(parent);
            go.transform.position = pos;
            var villager = go.AddComponent<Villager>();
            villager.variant = variant;
            villager.wanderRadius = radius;
            villager.moveSpeed = 0.8f;
        }
    }
}

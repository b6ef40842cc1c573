using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace QuataZo.World
{
    /// <summary>
    /// Editor-time overworld painter. Call Generate to paint a whole varied map:
    /// textured ground, scattered ponds, dirt patches, a winding path, an optional
    /// border or cliff plateau, multi-tile stamps and scattered trees/rocks/flowers
    /// — then hand-tweak the rest.
    ///
    /// In the inspector, fill at least the Ground tilemap and a grass tile; the other
    /// tiles are optional and any left blank is simply skipped.
    /// </summary>
    public class OverworldGenerator : MonoBehaviour
    {
        const string MountainSetsTooltip = "Cliff role tile SETS (auto-filled by Generate from mountains-v6). Each role has several variants picked per-cell so the border never visibly repeats one tile. Side walls are the cliff face rotated 90 degrees, so all exposed sides match.";

        [Header("Target tilemaps")]
        public Tilemap ground;
        public Tilemap objects;
        public Tilemap solid;

        [Header("Biome")]
        [Tooltip("Theme preset. Grassland/Forest are lush (grass + water). Desert/Snow swap the ground base, run dry (no water/paths, which would show grassy edges on sand/snow), and thin out props. Pick a biome, then Generate.")]
        public Biome biome = Biome.Grassland;
        [Tooltip("Ground base tiles for Desert / Snow (auto-built from the terrain atlas).")]
        public TileBase sandTile;
        [Tooltip("Ground base tiles for Desert / Snow (auto-built from the terrain atlas).")]
        public TileBase snowTile;
        [Tooltip("Biome props (auto-built): dead trees scatter in Desert, pale/winter trees in Snow, instead of the green tree stamps.")]
        public TileBase[] desertTrees;
        [Tooltip("Biome props (auto-built): dead trees scatter in Desert, pale/winter trees in Snow, instead of the green tree stamps.")]
        public TileBase[] snowTrees;

        [Header("Terrain tiles")]
        public TileBase grassTile;
        [Tooltip("Occasional grass variants (flowers, blades) mixed in for variety.")]
        public TileBase[] grassDetailTiles;
        public TileBase dirtTile;
        [Tooltip("Occasional dirt/gravel variants for variety.")]
        public TileBase[] dirtDetailTiles;
        public TileBase waterTile;
        [Tooltip("Occasional water variants (ripples, lilies) for variety.")]
        public TileBase[] waterDetailTiles;

        [Header("Water shoreline (auto-filled by the Generate button)")]
        [Tooltip("Overlay tilemap the water RuleTile draws on, above the grass base, so its shoreline blends into grass. Auto-created if left empty.")]
        public Tilemap overlay;
        [Tooltip("Autotiling water RuleTile (built by Tools > QuataZo > Build Terrain RuleTiles). When set, lakes get blended shorelines instead of hard edges.")]
        public TileBase waterRuleTile;
        [Tooltip("Autotiling dirt/gravel RuleTile for paths and dirt patches. When set, they get blended grass edges instead of hard ones.")]
        public TileBase dirtRuleTile;
        [Tooltip("Layer above the water for inner-corner shore patches (auto-created). Sits between the water overlay and the actors so it never hides the player.")]
        public Tilemap waterDetail;
        [Tooltip("Inner-corner shore tiles (auto-built) that patch concave water corners a minimal autotiler can't draw. Named by which diagonal is land.")]
        public TileBase waterInnerNW, waterInnerNE, waterInnerSW, waterInnerSE;

        [Tooltip("Optional: any tile to mark Solid (collision) cells. If empty, the blocking tile itself is used. Solid is invisible at play anyway.")]
        public TileBase solidMarkerTile;

        [Header("Scattered objects (pick a few of each)")]
        public TileBase[] treeTiles;
        public TileBase[] rockTiles;
        public TileBase[] flowerTiles;

        [Header("Scattered stamps (multi-tile, e.g. big trees) — choose per map")]
        [Tooltip("Add only the stamps you want on THIS map, each with its own density.")]
        public StampScatter[] scatterStamps;

        [Serializable]
        public struct StampScatter
        {
            public Stamp stamp;
            [Range(0f, 0.3f), Tooltip("How densely this stamp scatters (0 = none). ~fraction of the map it covers.")]
            public float density;
        }

        [Header("Scattered enemies (per map) — creates editable EnemySpawn markers")]
        [Tooltip("Pick which enemies populate THIS map and how many. They become real markers under a 'GeneratedEnemies' child you can still move/delete.")]
        public EnemyScatter[] scatterEnemies;

        [Serializable]
        public struct EnemyScatter
        {
            public EnemyKind kind;
            [Min(0)] public int count;
            [Tooltip("How far each scattered enemy wanders (0 = use 2.5).")]
            public float wanderRadius;
        }

        [Tooltip("If true, every scattered tree blocks movement. Left off, trees are decorative (you walk among them) and only terrain — mountains and water — walls the map, which keeps the open areas from choking with single-cell obstacles.")]
        public bool treesBlock = false;

        [Header("Map size & seed")]
        [Min(8)] public int width = 60;
        [Min(8)] public int height = 40;
        public int seed = 12345;

        [Header("Tuning (0..1)")]
        [Range(0f, 0.9f)] public float waterLevel = 0.30f;     // bigger = more water
        [Range(0f, 1f)] public float dirtPatches = 0.18f;
        [Range(0f, 0.5f)] public float treeDensity = 0.10f;
        [Range(0f, 0.3f)] public float rockDensity = 0.03f;
        [Range(0f, 0.3f)] public float flowerDensity = 0.05f;

        [Header("Options")]
        public bool carvePath = true;

        [Tooltip("Impassable tile for the border — any RuleTile from Assets/Tiles/Generated/ (Water, Lava, Ice, Water_DeepBlue...). Auto-set to water if left empty.")]
        public TileBase borderTile;
        [Header("Map edge")]
        [Tooltip("Wall the map off so the black void past the edge never shows.")]
        public bool borderEdges = true;
        [Min(1)] public int borderThickness = 3;
        [Tooltip("Open a road gap in the bottom (south) border for a town gate — the GameManager drops a SpawnPoint there and a Portal back to town. Generate to (re)carve it.")]
        public bool borderGate = false;
        [Min(2)] public int gateWidth = 6;
        [Tooltip("Frame the map with a real cliff plateau from the mountains tileset instead of a flat Border Tile: a south-facing cliff wall on top, side walls, and a grassy back rim. Needs a thickness of 3+. Overrides Border Tile when on.")]
        public bool mountainBorder = false;
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnFill;       // generic rock infill
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnFaceTop;    // south-face cliff, top row
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnFaceBot;    // south-face cliff, bottom row
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnRimBack;    // grassy back rim
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnEastInner;  // east-facing cliff on the west flank, inner column (adjoins map)
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnEastOuter;  // east-facing cliff on the west flank, outer column
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnWestInner;  // west-facing cliff on the east flank, inner column
        [Tooltip(MountainSetsTooltip)]
        public TileBase[] mtnWestOuter;  // west-facing cliff on the east flank, outer column

        /// <summary>The map area, centred on this object's position.</summary>
        RectInt Area => new RectInt(-width / 2, -height / 2, width, height);

        public void ClearArea()
        {
            // Area is centred by integer halving: width 60 covers x -30..29, and an odd width 61
            // covers -30..30. Grid column x is always cell a.xMin + x.
            RectInt a = Area;
            Tilemap overhead = OverheadMap();
            for (int y = a.yMin; y < a.yMax; y++)
            for (int x = a.xMin; x < a.xMax; x++)
            {
                var c = new Vector3Int(x, y, 0);
                if (ground != null) ground.SetTile(c, null);
                if (objects != null) objects.SetTile(c, null);
                if (overlay != null) overlay.SetTile(c, null);
                if (waterDetail != null) waterDetail.SetTile(c, null);
                if (solid != null) solid.SetTile(c, null);
                if (overhead != null) overhead.SetTile(c, null);
            }
            // The null check is needed because DestroyImmediate on a "GeneratedEnemies" object
            // also destroys its children, and later entries of the already-fetched array then
            // compare equal to null. The name must match the one Generate gives its enemy pack.
            foreach (Transform t in GetComponentsInChildren<Transform>())
                if (t != null && t.name == "GeneratedEnemies")
                {
                    if (Application.isPlaying) Destroy(t.gameObject);
                    else DestroyImmediate(t.gameObject);   // the painter runs in the editor, where Destroy is refused
                }
        }

        /// The "Overhead" layer (raised tree foliage), found by name on the grid.
        Tilemap OverheadMap()
        {
            // With no parent grid, or no tilemap named "Overhead" under it, clearing simply skips
            // that layer.
            Transform grid = ground != null ? ground.transform.parent : null;
            if (grid == null) return null;
            foreach (var tm in grid.GetComponentsInChildren<Tilemap>())
                if (tm.gameObject.name == "Overhead") return tm;
            return null;
        }

        /// <summary>Paint a fresh map (also clears first).</summary>
        public void Generate()
        {
            if (ground == null || grassTile == null)
            {
                Debug.LogWarning("OverworldGenerator: assign at least the Ground tilemap and a Grass tile.");
                return;
            }
            // Clearing uses the current width and height, so it covers exactly the area about to
            // be painted.
            ClearArea();

            // All randomness comes from this one generator in a fixed order of draws, so the same
            // seed and settings reproduce the same map. Adding, removing or reordering a draw
            // anywhere below changes everything drawn after it.
            var rng = new System.Random(seed);
            float nx = (float)(rng.NextDouble() * 1000d);   // noise offsets
            float ny = (float)(rng.NextDouble() * 1000d);
            float nx2 = (float)(rng.NextDouble() * 1000d);
            float ny2 = (float)(rng.NextDouble() * 1000d);

            RectInt a = Area;
            int W = width, H = height;

            // ---- 0. Biome: pick the ground base and how lush the props are ----
            // Water and winding paths make sense on grass; on desert/snow they'd read
            // as a grassy patch, so those biomes get none and a sparser (stone-only) pick.
            bool hadWater = waterTile != null || (waterRuleTile != null && overlay != null);
            bool hadDirt = dirtTile != null || (dirtRuleTile != null && overlay != null);
            bool dry = biome == Biome.Desert || biome == Biome.Snow;
            // A dry biome whose sand or snow tile is missing falls back to grass but still runs
            // dry.
            TileBase baseTile = biome == Biome.Desert && sandTile != null ? sandTile
                              : biome == Biome.Snow   && snowTile != null ? snowTile
                              : grassTile;
            TileBase[] baseDetail = dry ? null : grassDetailTiles;   // detail avoids the grass sprite on sand/snow
            if (dry) { hadWater = false; hadDirt = false; }
            // Forest doubles the tree density; deserts and snow thin out to bare ground.
            float densityMul = biome == Biome.Forest ? 2.0f : dry ? 0.4f : 1f;
            float floraKeep  = dry ? 0f : 1f;    // no flowers carried into the desert/snow base

            // ---- 1. base layout ----
            var t = new Terr[W, H];
            // Water wins over dirt. A cell is water where the first noise field is below
            // waterLevel (0.30 by default). Otherwise it is dirt where the second, independent
            // field exceeds 1 - dirtPatches (0.82 for 0.18), and grass elsewhere.
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                if (hadWater && Mathf.PerlinNoise((x + nx) * 0.09f, (y + ny) * 0.09f) < waterLevel)
                    t[x, y] = Terr.Water;
                else
                    t[x, y] = (hadDirt && Mathf.PerlinNoise((x + nx2) * 0.07f, (y + ny2) * 0.07f) > 1f - dirtPatches)
                        ? Terr.Dirt : Terr.Grass;
            }

            // ---- 1b. organic shaping ----
            Smooth(t, W, H, Terr.Water);          // round lake shapes
            // Lakes are shaped before the path is carved, and the path skips water, so a lake is
            // never overwritten by it.
            Smooth(t, W, H, Terr.Dirt);           // round dirt patches
            if (carvePath && hadDirt)
            {
                CarvePathGrid(t, W, H, rng);      // path + meander
                Smooth(t, W, H, Terr.Dirt);       // round the meander too, so a wiggle can't leave a 1-cell nub
            }

            // ---- 1c. map edge wall ----
            bool cliffs = mountainBorder && mtnFill != null && mtnFill.Length > 0;   // real cliff plateau
            // Border cells are painted on the Overlay with no null check, so the wall is only
            // built when an Overlay exists.
            bool useBorder = borderEdges && overlay != null && (borderTile != null || cliffs);
            // The cliff layout uses two face rows past the top edge and two flank columns on each
            // side, hence the minimum of 3. The upper bound is half the shorter side: 60x40 allows
            // at most 20.
            int thickness = Mathf.Clamp(borderThickness, cliffs ? 3 : 1, Mathf.Min(W, H) / 2);
            if (useBorder)
            {
                for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (x < thickness || y < thickness || x >= W - thickness || y >= H - thickness)
                        t[x, y] = Terr.Border;

                if (borderGate)   // carve a road through the bottom (south) wall for a town gate
                {
                    // For example, width 60, thickness 3 and gateWidth 6 give columns 27..32
                    // (exactly gw columns around centre 30). The rows are 0..5: the three wall
                    // rows plus three map rows, which are paved even if they were water.
                    int gw = Mathf.Clamp(gateWidth, 2, Mathf.Max(2, W - 2 * thickness - 2));
                    int gCenter = W / 2;
                    // The road is dirt only when dirt can be drawn; otherwise it is plain ground.
                    Terr pave = hadDirt ? Terr.Dirt : Terr.Grass;   // open road (dirt path pavement)
                    for (int x = gCenter - gw / 2; x <= gCenter + (gw - 1) / 2; x++)
                        for (int y = 0; y <= thickness + 2; y++)   // punch a couple of rows past the wall
                            if (x >= 0 && x < W && y >= 0 && y < H) t[x, y] = pave;
                }
            }

            // ---- 2. paint ----
            // With a water RuleTile and an Overlay, water cells get the base ground tile
            // and the RuleTile draws the blended shorelines on the Overlay above it;
            // otherwise plain water tiles are painted on the ground.
            bool useRule = waterRuleTile != null && overlay != null;

            // Only cells left as grass are collected, so props and enemies never land on water,
            // dirt, path or wall.
            var openCells = new List<Vector3Int>();
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Vector3Int c = new Vector3Int(a.xMin + x, a.yMin + y, 0);
                switch (t[x, y])
                {
                    case Terr.Water:
                        if (useRule)
                        {
                            // Overlay mode: base ground below, RuleTile shoreline above it.
                            ground.SetTile(c, PickVariant(baseTile, baseDetail, rng));
                            overlay.SetTile(c, waterRuleTile);
                        }
                        else
                            ground.SetTile(c, PickVariant(waterTile, waterDetailTiles, rng));
                        // The Solid layer only needs some tile present. With a RuleTile and no
                        // plain water tile, the grass tile serves as the marker.
                        MarkSolid(c, waterTile != null ? waterTile : grassTile);
                        break;
                    case Terr.Dirt:
                        if (dirtRuleTile != null && overlay != null)
                        {   // autotiling pavement: grass base, dirt RuleTile blends the edges
                            ground.SetTile(c, PickVariant(baseTile, baseDetail, rng));
                            overlay.SetTile(c, dirtRuleTile);
                        }
                        else
                            ground.SetTile(c, PickVariant(dirtTile, dirtDetailTiles, rng));
                        break;
                    case Terr.Border:
                        ground.SetTile(c, PickVariant(baseTile, baseDetail, rng));
                        // Cliff plateau when enabled; otherwise the flat blend border.
                        overlay.SetTile(c, cliffs ? MountainTileFor(x, y, W, H, thickness) : borderTile);
                        MarkSolid(c, grassTile);
                        break;
                    default:
                        ground.SetTile(c, PickVariant(baseTile, baseDetail, rng));
                        openCells.Add(c);
                        break;
                }
            }

            // ---- 2b. lake inner corners ----
            // A water cell whose four orthogonal neighbours are water but whose diagonal
            // neighbour is land sits at a concave corner the autotiler can't draw, so a
            // bespoke inner-corner tile is put on the detail layer above it. A cell can
            // qualify more than once; the order below picks a single tile.
            if (useRule && waterDetail != null)
            {
                // Edge rows and columns are skipped so all eight neighbour reads stay in bounds.
                for (int y = 1; y < H - 1; y++)
                for (int x = 1; x < W - 1; x++)
                {
                    if (t[x, y] != Terr.Water) continue;
                    if (t[x - 1, y] != Terr.Water || t[x + 1, y] != Terr.Water
                        || t[x, y - 1] != Terr.Water || t[x, y + 1] != Terr.Water) continue;
                    // If the matching inner-corner tile is unassigned, the next diagonal is tried.
                    // A cell with no usable match gets no detail tile.
                    var cell = new Vector3Int(a.xMin + x, a.yMin + y, 0);

                    // NW = the land lies up-left, and so on for the other three.
                    if (t[x - 1, y + 1] != Terr.Water && waterInnerNW != null) waterDetail.SetTile(cell, waterInnerNW);
                    else if (t[x + 1, y + 1] != Terr.Water && waterInnerNE != null) waterDetail.SetTile(cell, waterInnerNE);
                    else if (t[x - 1, y - 1] != Terr.Water && waterInnerSW != null) waterDetail.SetTile(cell, waterInnerSW);
                    else if (t[x + 1, y - 1] != Terr.Water && waterInnerSE != null) waterDetail.SetTile(cell, waterInnerSE);
                }
            }

            // ---- 3. footprint mask ----
            var occupied = new bool[W, H];

            // ---- 3b. stamps — multi-tile features (big trees, bushes), on lush maps ----
            // Stamp BEFORE the 1x1 props so those fill the rest and can't sit on a stamp.
            if (biome != Biome.Desert && biome != Biome.Snow)
                ScatterStamps(t, W, H, rng, a, occupied, densityMul);

            // ---- 4. scatter single objects (skip stamped cells) ----
            TileBase[] bt = dry
                ? (biome == Biome.Desert ? desertTrees : snowTrees)   // dead / pale props on sand / snow
                : treeTiles;
            // Ground-level props (rock, flower) go on the overlay so they render
            // ABOVE the shared ground base. Same layer as the RuleTile shoreline.
            Tilemap above = overlay != null ? overlay : objects;
            // One draw per free cell falls into stacked bands. With 0.10, 0.03 and 0.05: r < 0.10
            // places a tree, 0.10–0.13 a rock, 0.13–0.18 a flower, and the rest stays bare. A band
            // with no tiles lets its range fall to the next band.
            foreach (var c in openCells)
            {
                int gx = c.x - a.xMin, gy = c.y - a.yMin;
                // Stamp footprints were marked here, so 1x1 props never sit on a stamp.
                if (occupied[gx, gy]) continue;
                double r = rng.NextDouble();
                double tD = treeDensity * densityMul,  rD = rockDensity, fD = flowerDensity * floraKeep;
                // Trees block only on lush maps, even with treesBlock on.
                if (HasArray(bt) && r < tD) { Place(objects, c, Pick(bt, rng)); if (treesBlock && !dry) MarkSolid(c, grassTile); }   // trees go on objects
                else if (HasArray(rockTiles) && r < tD + rD) { Place(above, c, Pick(rockTiles, rng)); }
                else if (HasArray(flowerTiles) && r < tD + rD + fD) { Place(above, c, Pick(flowerTiles, rng)); }
            }

            // ---- 5. enemy markers on open, unblocked ground ----
            if (scatterEnemies != null && scatterEnemies.Length > 0 && openCells.Count > 0)
            {
                // ClearArea finds and removes this pack by its exact name on the next run.
                Transform pack = new GameObject("GeneratedEnemies").transform;
                pack.SetParent(transform, false);
                foreach (EnemyScatter es in scatterEnemies)
                    for (int i = 0, tries = 0; i < es.count && tries < es.count * 20; tries++)
                    {
                        // Cells are drawn with replacement and may repeat. The occupied flag and
                        // the Solid check reject taken or blocked cells. After count × 20 tries a
                        // kind stops short of its count, and a count of 0 places nothing.
                        Vector3Int c = openCells[rng.Next(openCells.Count)];
                        if (occupied[c.x - a.xMin, c.y - a.yMin] || (solid != null && solid.HasTile(c))) continue;
                        // Marking the cell keeps later enemies of any kind off it.
                        occupied[c.x - a.xMin, c.y - a.yMin] = true;
                        var spawn = new GameObject(es.kind + "Spawn").AddComponent<EnemySpawn>();
                        spawn.transform.SetParent(pack, false);
                        spawn.transform.position = ground.GetCellCenterWorld(c);
                        spawn.kind = es.kind;
                        // A zero or negative radius means the 2.5 default.
                        spawn.wanderRadius = es.wanderRadius > 0f ? es.wanderRadius : 2.5f;
                        i++;
                    }
            }

            Debug.Log($"OverworldGenerator: painted a {W}x{H} map (seed {seed}). Refine by hand or change the seed.");
        }

        // ---------------------------------------------------------------

        /// <summary>Stamp authored multi-tile features (big trees, bushes) at random
        /// non-overlapping spots on open grass, up to the count each density asks for
        /// (attempts that don't fit are skipped).</summary>
        void ScatterStamps(Terr[,] t, int W, int H, System.Random rng, RectInt a, bool[,] occupied, float densityMul = 1f)
        {
            // Stamps run only on lush maps, so densityMul here is 1 or 2.
            if (scatterStamps == null || scatterStamps.Length == 0) return;
            StampLayers L = StampLayers.FromGrid(ground != null ? ground.transform.parent : null);
            foreach (StampScatter ss in scatterStamps)
            {
                if (ss.stamp == null || ss.density <= 0f) continue;
                int fw = Mathf.Max(1, ss.stamp.size.x), fh = Mathf.Max(1, ss.stamp.size.y);
                // For example, density 0.05 on a 60x40 map with a 3x3 stamp asks for round(0.05 ×
                // 2400 / 9) = 13 stamps. That allows up to 13 × 25 + 50 = 375 attempts, and a
                // crowded map can end with fewer.
                int target = Mathf.RoundToInt(ss.density * densityMul * (W * H) / (fw * fh));   // density = fraction of the map covered
                int placed = 0, attempts = 0, maxAttempts = target * 25 + 50;   // scale retries with how dense we ask for
                while (placed < target && attempts < maxAttempts)
                {
                    attempts++;
                    // The upper bound of Next is exclusive, so the origin leaves room for the
                    // whole footprint inside the grid.
                    int gx = rng.Next(0, W - fw + 1), gy = rng.Next(0, H - fh + 1);
                    if (!FootprintFree(t, occupied, gx, gy, fw, fh)) continue;
                    Vector3Int origin = new Vector3Int(a.xMin + gx, a.yMin + gy, 0);
                    ss.stamp.Paint(origin, L);
                    for (int j = 0; j < fh; j++)
                        for (int i = 0; i < fw; i++)
                            occupied[gx + i, gy + j] = true;
                    // Only the trunk row blocks; the canopy above stays walkable.
                    foreach (Vector3Int c in StampBaseCells(ss.stamp))
                        MarkSolid(origin + c, grassTile);
                    // This must follow Paint, since it moves cells that Paint just put on Objects.
                    MoveCanopyToOverhead(ss.stamp, origin, L);
                    placed++;
                }
            }
        }

        /// <summary>True if the fw×fh footprint fits: on land (Grass), not over water/dirt/border, and unused. No margin.</summary>
        static bool FootprintFree(Terr[,] t, bool[,] occupied, int gx, int gy, int fw, int fh)
        {
            // Border, water and dirt cells all fail this test. Stamps therefore stay on open grass
            // and never touch the edge wall, the path or the gate road.
            for (int j = 0; j < fh; j++)
                for (int i = 0; i < fw; i++)
                    if (t[gx + i, gy + j] != Terr.Grass || occupied[gx + i, gy + j]) return false;
            return true;
        }

        /// <summary>Move a stamp's TALL cells (the canopy above its lowest object-tile row)
        /// onto the Overhead layer so anything walked under it renders in front and the
        /// player fades. The lowest object-tile row is the trunk and stays on Objects, still
        /// behind the player; everything above it is moved up, cell by cell, only where the
        /// painted tile still matches — so a cell a later stamp overwrote stays put.</summary>
        public static void MoveCanopyToOverhead(Stamp stamp, Vector3Int origin, StampLayers layers)
        {
            // Without both layers nothing moves, and the canopy stays on Objects.
            if (stamp == null || layers.objects == null || layers.overhead == null) return;
            // Trunk = lowest y among Objects tiled cells.
            int trunkY = int.MaxValue;
            foreach (Stamp.Cell c in stamp.cells)
                if (c.layer == Stamp.Layer.Objects && c.tile != null && c.offset.y < trunkY)
                    trunkY = c.offset.y;
            if (trunkY == int.MaxValue) return;   // no tiled object cells → nothing to do

            foreach (Stamp.Cell c in stamp.cells)
            {
                if (c.layer != Stamp.Layer.Objects || c.tile == null) continue;
                if (c.offset.y <= trunkY) continue;   // trunk stays on Objects
                Vector3Int pos = origin + c.offset;
                if (layers.objects.GetTile(pos) == c.tile)   // only if still this stamp's tile
                {
                    layers.overhead.SetTile(pos, c.tile);
                    layers.objects.SetTile(pos, null);
                }
            }
        }

        /// <summary>The bottom-most object-layer row of a tiled stamp (its trunk base) — the cells that get marked solid. Local offset space; add the origin to place. Safe for an empty/null stamp.</summary>
        public static List<Vector3Int> StampBaseCells(Stamp stamp)
        {
            // An empty list comes back when the stamp has no tiled Objects cells, so nothing is
            // marked solid.
            var bottom = new List<Vector3Int>();
            if (stamp == null || stamp.cells == null) return bottom;
            int minY = int.MaxValue;
            foreach (Stamp.Cell cell in stamp.cells)
                if (cell.layer == Stamp.Layer.Objects && cell.tile != null && cell.offset.y < minY)
                    minY = cell.offset.y;
            if (minY == int.MaxValue) return bottom;   // no object-layer tiled cells
            foreach (Stamp.Cell cell in stamp.cells)
                if (cell.layer == Stamp.Layer.Objects && cell.tile != null && cell.offset.y == minY)
                    bottom.Add(cell.offset);
            return bottom;
        }

        // ---------------------------------------------------------------

        /// <summary>Organic shaping: fill single grass cells surrounded by the type and
        /// prune islands, so regions read as hand-painted blobs. One pass — a second
        /// pass would round the convex corners the first pass created into circles.</summary>
        static void Smooth(Terr[,] t, int W, int H, Terr type)
        {
            // Both passes read from a snapshot, so each decision sees the state before the pass
            // and the result does not depend on scan order.
            Terr[,] src = (Terr[,])t.Clone();
            // a single grass tile wedged between neighbours of the type takes that type
            for (int y = 1; y < H - 1; y++)
                for (int x = 1; x < W - 1; x++)
                {
                    if (src[x, y] != Terr.Grass) continue;            // only grass cells are filled
                    if (src[x - 1, y] == type && src[x + 1, y] == type &&
                        src[x, y - 1] == type && src[x, y + 1] == type)
                        t[x, y] = type;
                }
            // prune tiny islands (repeat until stable)
            bool again = true;
            // Any cell of the type that is not inside some 2x2 block of it reverts to grass.
            // Removing one cell can break a neighbour's block, so passes repeat, and they end
            // because each pass only removes cells. A lone cell or a one-cell-wide line
            // disappears, while a 2x2 pond survives.
            while (again)
            {
                again = false;
                src = (Terr[,])t.Clone();
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        if (src[x, y] == type && !InBlock(src, x, y, W, H, type))
                        {
                            t[x, y] = Terr.Grass;
                            again = true;
                        }
            }
        }

        /// <summary>Fill concave notches in one pass: a cell not of the type that has the
        /// type on two adjacent sides (up or down together with left or right) takes
        /// that type.</summary>
        static void RoundConcave(Terr[,] t, int W, int H, Terr type)
        {
            Terr[,] src = (Terr[,])t.Clone();
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    if (src[x, y] == type) continue;
                    bool up = y + 1 < H && src[x, y + 1] == type,
                         down = y - 1 >= 0 && src[x, y - 1] == type,
                         left = x - 1 >= 0 && src[x - 1, y] == type,
                         right = x + 1 < W && src[x + 1, y] == type;
                    if ((up && right) || (up && left) || (down && right) || (down && left))
                        t[x, y] = type;
                }
        }

        /// <summary>True if (x,y) is part of any 2x2 block of this type.</summary>
        static bool InBlock(Terr[,] s, int x, int y, int W, int H, Terr type)
        {
            // The four 2x2 blocks containing (x,y) have their lower-left corner at x-1..x, y-1..y.
            // Blocks reaching past the grid are skipped.
            for (int by = y - 1; by <= y; by++)
                for (int bx = x - 1; bx <= x; bx++)
                {
                    if (bx < 0 || by < 0 || bx + 1 >= W || by + 1 >= H) continue;
                    if (s[bx, by] == type && s[bx + 1, by] == type &&
                        s[bx, by + 1] == type && s[bx + 1, by + 1] == type) return true;
                }
            return false;
        }

        /// <summary>
        /// This carves a 3-row dirt band from the west edge to the east edge. It drifts one row up
        /// or down with a 40% chance per column and never replaces water, so a lake breaks the
        /// path.
        /// </summary>
        void CarvePathGrid(Terr[,] t, int W, int H, System.Random rng)
        {
            // With H = 40 the start row is 10..29, so the path begins outside the top and bottom
            // quarters.
            int yy = rng.Next(H / 4, H - H / 4);
            for (int x = 0; x < W; x++)
            {
                for (int o = -1; o <= 1; o++)             // 3 tiles wide
                {
                    int by = Mathf.Clamp(yy + o, 0, H - 1);
                    if (t[x, by] != Terr.Water) t[x, by] = Terr.Dirt;
                }
                // The clamp to 1..H-2 keeps the rows above and below the centre inside the grid.
                if (rng.NextDouble() < 0.4) yy = Mathf.Clamp(yy + (rng.Next(0, 2) == 0 ? -1 : 1), 1, H - 2);
            }
        }

        /// <summary>Which part of a cliff plateau goes at border cell (gx,gy). The two border
        /// rows just past the map's high-y edge get the south-facing cliff face (bottom row
        /// first), the row just past its low-y edge gets the grassy back rim, and the two
        /// columns beside each side get the flank walls. Everything else is solid rock
        /// ("Fill"). A role with no tiles falls through, ending at the plain border tile.</summary>
        TileBase MountainTileFor(int gx, int gy, int W, int H, int bt)
        {
            // For example, with W=60, H=40 and thickness 3 the map spans x 3..56 and y 3..36. The
            // face rows are y 37 and 38, the rim is y 2, and the flanks are x 2, 1 and 57, 58.
            // Remaining cells such as x 0 or y 39 get rock fill.
            int westX = bt, eastX = W - 1 - bt;           // first / last map column inside the border
            int southY = bt, northY = H - 1 - bt;         // first / last map row inside the border
            bool inSpanX = gx >= westX && gx <= eastX;
            // The flank rows reach northY + 2, so the side walls run up beside both face rows.
            bool inSpanRow = gy >= southY && gy <= northY + 2;   // flanks run up alongside the cliff face

            TileBase r;
            // Both face rows hash (gx, 0), so with sets of equal length a column picks the same
            // index in its top and bottom sets, and the choice varies only along the row.
            if (inSpanX && gy == northY + 1)   // cliff face, bottom row (adjoins the map)
                if ((r = PickVariant(mtnFaceBot, gx, 0)) != null) return r;
            if (inSpanX && gy == northY + 2)   // cliff face, top row
                if ((r = PickVariant(mtnFaceTop, gx, 0)) != null) return r;
            if (inSpanX && gy == southY - 1)   // plateau back edge: grassy rim
                if ((r = PickVariant(mtnRimBack, gx, 37)) != null) return r;

            if (inSpanRow && gx == westX - 1)   // west flank, inner column (hugs the map)
                if ((r = PickVariant(mtnEastInner, gy, 1)) != null) return r;
            if (inSpanRow && gx == westX - 2)   // west flank, outer column
                if ((r = PickVariant(mtnEastOuter, gy, 1)) != null) return r;
            if (inSpanRow && gx == eastX + 1)   // east flank, inner column (hugs the map)
                if ((r = PickVariant(mtnWestInner, gy, 2)) != null) return r;
            if (inSpanRow && gx == eastX + 2)   // east flank, outer column
                if ((r = PickVariant(mtnWestOuter, gy, 2)) != null) return r;

            return PickVariant(mtnFill, gx, gy) ?? borderTile;
        }

        /// <summary>Pick a variant for a border cell, hashed by map position so the choice
        /// is stable but scrambled, and neighbouring cells rarely repeat the same tile.</summary>
        static TileBase PickVariant(TileBase[] set, int gx, int gy)
        {
            if (set == null || set.Length == 0) return null;
            // The multiplications wrap in unchecked int arithmetic, and the cast to uint keeps the
            // value non-negative for the modulo. No random generator is used, so the border look
            // is independent of the seed and consumes none of its draws.
            uint h = (uint)(gx * 73856093) ^ (uint)(gy * 19349663);
            return set[(int)(h % set.Length)];
        }

        /// <summary>
        /// Without a Solid tilemap nothing is marked.
        /// </summary>
        void MarkSolid(Vector3Int c, TileBase fallback)
        {
            if (solid == null) return;
            solid.SetTile(c, solidMarkerTile != null ? solidMarkerTile : fallback);
        }

        static void Place(Tilemap map, Vector3Int c, TileBase tile) { if (map != null && tile != null) map.SetTile(c, tile); }
        static bool HasArray(TileBase[] arr) => arr != null && arr.Length > 0;
        /// <summary>
        /// This expects a non-empty array; callers test with HasArray first.
        /// </summary>
        static TileBase Pick(TileBase[] arr, System.Random rng) => arr[rng.Next(arr.Length)];

        /// <summary>Ground base: usually the primary tile; sometimes one of its detail
        /// variants so the open ground isn't one flat colour everywhere.</summary>
        TileBase PickVariant(TileBase primary, TileBase[] details, System.Random rng)
        {
            if (primary == null) return null;    // clears the cell if its tile is missing
            // The generator is only drawn from when detail tiles exist, so assigning or clearing
            // detail tiles shifts every later random choice for the same seed. With 0.15, about
            // one cell in seven uses a detail tile.
            if (HasArray(details) && rng.NextDouble() < groundVariation)
                return details[rng.Next(details.Length)];
            return primary;
        }
        [Tooltip("Chance a ground cell uses one of its detail variants instead of the plain tile.")]
        [Range(0f, 0.5f)] public float groundVariation = 0.15f;

        /// <summary>
        /// The byte underlying type keeps the layout grid at one byte per cell.
        /// </summary>
        private enum Terr : byte { Grass, Water, Dirt, Border }
    }
}

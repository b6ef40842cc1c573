using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace QuataZo.World
{
    /// <summary>
    /// A reusable map prefab: tiles captured from hand-built tilemaps by <see cref="StampCapture"/>,
    /// placed on a grid with <see cref="StampPlacer"/>.
    /// </summary>
    [CreateAssetMenu(menuName = "QuataZo/Stamp", fileName = "Stamp")]
    public class Stamp : ScriptableObject
    {
        /// <summary>
        /// Cells store this enum by number. Reordering it repaints captured tiles onto different
        /// layers.
        /// </summary>
        public enum Layer { Ground, Overlay, Objects, Overhead, Solid }

        [System.Serializable]
        public struct Cell                   // one captured tile
        {
            public Vector3Int offset;        // cell offset from the stamp origin
            public Layer layer;              // which grid layer it lives on
            public TileBase tile;            // the captured TileBase (RuleTile / Tile / etc.)
        }

        /// <summary>
        /// Paint ignores size. Only the placer gizmo reads it.
        /// </summary>
        public Vector2Int size = Vector2Int.one;     // footprint in cells (informational)
        public List<Cell> cells = new List<Cell>();  // captured cells, offset-relative

        /// <summary>Paint this stamp's tiles onto the matching layers at <paramref name="origin"/>.</summary>
        public void Paint(Vector3Int origin, StampLayers layers)
        {
            foreach (Cell c in cells)
            {
                Tilemap t = layers.Get(c.layer);
                // A missing layer tilemap or an empty tile is skipped. Painting overwrites tiles
                // but never clears cells the stamp lacks.
                if (t != null && c.tile != null) t.SetTile(origin + c.offset, c.tile);
            }
        }
    }

    /// <summary>Which grid a Stamp layer maps onto.</summary>
    public struct StampLayers
    {
        public Tilemap ground, overlay, objects, overhead, solid;
        public Tilemap Get(Stamp.Layer l)
        {
            // Any value not listed falls through to solid.
            switch (l) { case Stamp.Layer.Ground: return ground; case Stamp.Layer.Overlay: return overlay; case Stamp.Layer.Objects: return objects; case Stamp.Layer.Overhead: return overhead; default: return solid; }
        }
        /// <summary>Find the tilemap named after each stamp layer under a Grid parent.</summary>
        public static StampLayers FromGrid(Transform grid)
        {
            StampLayers s = new StampLayers();
            // A null grid leaves every layer null, so Paint draws nothing.
            if (grid == null) return s;
            foreach (Tilemap t in grid.GetComponentsInChildren<Tilemap>())
                switch (t.gameObject.name) { case "Ground": s.ground = t; break; case "Overlay": s.overlay = t; break; case "Objects": s.objects = t; break; case "Overhead": s.overhead = t; break; case "Solid": s.solid = t; break; }
            return s;
        }
    }
}

// A plain stand-in for Unity: grids and tilemaps on cells of size 1, counted from the object's position.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        /// <summary>
        /// Ignores the object's rotation and scale, unlike Unity, which converts through the full
        /// transform.
        /// </summary>
        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 o = transform.position;
            return new Vector3Int(Mathf.FloorToInt(worldPosition.x - o.x), Mathf.FloorToInt(worldPosition.y - o.y), 0);
        }

        public Vector3 CellToWorld(Vector3Int cellPosition) => transform.position + new Vector3(cellPosition.x, cellPosition.y, 0f);
    }

    public sealed class Grid : GridLayout { }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase { }

    public sealed class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> _cells = new Dictionary<Vector3Int, TileBase>();
        BoundsInt _bounds;

        /// <summary>Used cells; it grows as tiles are set and shrinks only on CompressBounds.</summary>
        public BoundsInt cellBounds => _bounds;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) { _cells.Remove(position); return; }
            _cells[position] = tile;
            Grow(position);
        }

        void Grow(Vector3Int p)
        {
            if (_bounds.size.x == 0) { _bounds = new BoundsInt(p, new Vector3Int(1, 1, 1)); return; }
            Vector3Int lo = _bounds.min, hi = _bounds.max;
            lo = new Vector3Int(System.Math.Min(lo.x, p.x), System.Math.Min(lo.y, p.y), System.Math.Min(lo.z, p.z));
            hi = new Vector3Int(System.Math.Max(hi.x, p.x + 1), System.Math.Max(hi.y, p.y + 1), System.Math.Max(hi.z, p.z + 1));
            _bounds = new BoundsInt(lo, new Vector3Int(hi.x - lo.x, hi.y - lo.y, hi.z - lo.z));
        }

        public TileBase GetTile(Vector3Int position) => _cells.TryGetValue(position, out var t) ? t : null;
        public bool HasTile(Vector3Int position) => _cells.ContainsKey(position);

        public void CompressBounds()
        {
            _bounds = default;
            foreach (var p in _cells.Keys) Grow(p);
        }

        /// <summary>How many different tile assets are in use.</summary>
        public int GetUsedTilesCount() => _cells.Values.Distinct().Count();

        /// <summary>
        /// Adds a fixed half-cell offset, where Unity adds the tilemap's tileAnchor, which defaults
        /// to the same 0.5, 0.5, 0.
        /// </summary>
        public Vector3 GetCellCenterWorld(Vector3Int position) => CellToWorld(position) + new Vector3(0.5f, 0.5f, 0f);
    }

    public sealed class TilemapRenderer : Renderer
    {
        public enum Mode { Chunk, Individual }
        public Mode mode { get; set; }
    }
}

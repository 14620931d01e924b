// Stand-in for Unity's Vector2Int (only what PanelSettings needs), not the real engine.
namespace UnityEngine
{
    public partial struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }
}

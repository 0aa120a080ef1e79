// Stand-in for Unity's LineRenderer (UnityEngine): reading a point back, as the game's screen shows the rope.
namespace UnityEngine
{
    public partial class LineRenderer
    {
        public Vector3 GetPosition(int index) => points[index];
    }
}

// A stand-in for Unity's engine (UnityEngine.Transform): it holds a position only, no rotation or scale,
// so a point relative to the transform is the point less the position.
namespace UnityEngine
{
    public class Transform : Component
    {
        public Vector3 position { get; set; }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return new Vector3(point.x - position.x, point.y - position.y, point.z - position.z);
        }
    }
}

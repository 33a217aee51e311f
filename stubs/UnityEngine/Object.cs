// A stand-in for Unity's engine (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour):
// no editor and no scene graph, only what the sound script and a host script need.
namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null))
            {
                // Unlike Unity, which destroys the object after the current Update loop, this
                // makes it count as null at once.
                obj.destroyed = true;
            }
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x) || IsNull(y))
            {
                return IsNull(x) && IsNull(y);
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unlike Unity, no Awake or OnEnable runs on the new component, and the GameObject
            // keeps no record of it.
            return new T { gameObject = this, name = name };
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}

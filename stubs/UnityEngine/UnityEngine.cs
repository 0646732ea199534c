// Stand-in of the engine API (UnityEngine.dll): only the names the example and tests use, with no behaviour.
// What the example's configuration updates is obsolete as an error, with "(UnityUpgradable)" in its message.
using System;
using UnityEngine.Scripting.APIUpdating;

namespace UnityEngine
{
    /// <summary>
    /// Declares only the engine types, members and attributes that the updater tests compile and
    /// resolve against; each body is empty or returns null, where the engine would give real
    /// objects.
    /// </summary>
    public class Object { }
    public class Component : Object
    {
        public GameObject gameObject => null;
        public Transform transform => null;
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public Rigidbody rigidbody => null;
        public T GetComponent<T>() where T : Component => null;
    }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component
    {
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public Transform FindChild(string name) => null;
        public Transform Find(string name) => null;
    }
    public class Rigidbody : Component
    {
        public float mass { get; set; }
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public float sleepVelocity { get; set; }
    }
    public class GameObject : Object
    {
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public Component AddComponent(string className) => null;
        public T AddComponent<T>() where T : Component => null;
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public void SampleAnimation(AnimationClip clip, float time) { }
    }
    public class AnimationClip : Object { public void SampleAnimation(GameObject go, float time) { } }
    public class Application
    {
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public static void LoadLevel(int index) { }
    }
    [Obsolete("Replaced (UnityUpgradable)", true)]
    public class ParticleEmitter : Component { }
    public class ParticleSystem : Component { }
    public class Screen
    {
        [Obsolete("Replaced (UnityUpgradable)", true)]
        public static void SetResolution(int width, int height, int preferredRefreshRate) { }
        public static void SetResolution(int width, int height) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public class SceneManager { public static void LoadScene(int sceneBuildIndex) { } }
}

namespace UnityEngine.Experimental.Director
{
    public class DirectorPlayer : Behaviour { }
}

namespace UnityEngine.Playables
{
    [MovedFrom("UnityEngine.Experimental.Director")]
    public class Playable { public static Playable Create() => null; }
}

namespace UnityEngine.Scripting.APIUpdating
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MovedFromAttribute : Attribute { public MovedFromAttribute(string sourceNamespace) { } }
}

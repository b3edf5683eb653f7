// Stand-in for Unity's core module (UnityEngine.CoreModule), which only the engine itself ships: the members the
// plug-in and the stand-in game call, with no engine behind them. Components sit flat on their GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static void Destroy(Object obj) => obj.destroyed = true;

        // Unity's fake null: a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right)
        {
            var leftGone = left is null || left.destroyed;
            var rightGone = right is null || right.destroyed;
            return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = [];

        public GameObject(string name)
        {
            this.name = name;
        }

        // Like Unity, a new component gets its Awake message as it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.components.OfType<T>().ToArray();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

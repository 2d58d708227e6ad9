// Stand-in for UnityEngine, the engine Valheim runs on: objects, components that wake and are destroyed
// as Unity does it (Awake and OnDestroy, public or private), and asset bundles read from a text placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";

        /// <summary>
        /// Runs OnDestroy at once and accepts only components; a GameObject throws
        /// InvalidCastException here. Unity defers destruction to the end of the frame and also
        /// destroys GameObjects.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var component = (Component)obj;
            component.gameObject.components.Remove(component);
            component.Send("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            foreach (var type in components) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            components.Add(component);
            if (active) component.Wake();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            active = value;
            if (active) components.ToList().ForEach(component => component.Wake());
        }
    }

    public class Component : Object
    {
        private bool awake;

        public GameObject gameObject { get; internal set; } = null!;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T? GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Send("Awake");
        }

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> assets = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream);
            foreach (var line in reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bundle.assets[words[0]] = new GameObject(words[0], words.Skip(1).Select(component => Type.GetType(component, true)!).ToArray());
            }
            return bundle;
        }

        public T? LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;
    }
}

// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and Transform,
// with Unity's "== null" for destroyed objects, Instantiate's hierarchy clone and deferred Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public class Object
{
    internal bool destroyed;
    private string _name = "";

    public virtual string name
    {
        get => _name;
        set => _name = value;
    }

    public static bool operator ==(Object a, Object b) =>
        a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, true, position, rotation);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        Clone(original, parent, true, position, rotation);

    public static void Destroy(Object obj)
    {
        if (obj is not null && !EngineLoop.PendingDestroy.Contains(obj))
        {
            EngineLoop.PendingDestroy.Add(obj);
        }
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj.destroyed)
        {
            return;
        }
        if (obj is GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyImmediate(child.gameObject);
            }
            foreach (Component component in go.components.ToArray())
            {
                DestroyImmediate(component);
            }
            go.transform.SetParent(null, true);
            GameObject.All.Remove(go);
        }
        else if (obj is Component component)
        {
            if (component is MonoBehaviour { awoken: true } behaviour)
            {
                EngineLoop.Call(behaviour, "OnDestroy");
            }
            if (component is not Transform || component.gameObject.destroyed)
            {
                component.gameObject.components.Remove(component);
            }
        }
        obj.destroyed = true;
    }

    /// <summary>There are no scene loads in the stand-in, so every object already survives them.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    /// <summary>Clones the whole hierarchy: components first, then their serialized fields, with every reference into
    /// the original hierarchy pointed at the clone; the clone wakes once it is complete.</summary>
    private static T Clone<T>(T original, Transform parent, bool world, Vector3? position, Quaternion? rotation) where T : Object
    {
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        Dictionary<Object, Object> map = new();
        GameObject root = CreateClone(source, map);
        root.name = source.name + "(Clone)";
        foreach (KeyValuePair<Object, Object> pair in map.ToArray())
        {
            if (pair.Key is Component from)
            {
                for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized
                            && !field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                        {
                            field.SetValue(pair.Value, Copy(field.GetValue(from), map));
                        }
                    }
                }
            }
        }
        // Placed while inactive, so that Awake sees the clone where it ends up.
        bool active = root.activeSelf;
        root.activeSelf = false;
        root.transform._parent = null;
        root.transform.SetParent(parent, world && position == null);
        if (position.HasValue)
        {
            root.transform.SetPositionAndRotation(position.Value, rotation.Value);
        }
        root.SetActive(active);
        return (T)map[original];
    }

    private static GameObject CreateClone(GameObject source, Dictionary<Object, Object> map)
    {
        GameObject clone = new(source.name) { layer = source.layer, activeSelf = source.activeSelf };
        map[source] = clone;
        map[source.transform] = clone.transform;
        foreach (Component component in source.components.Where(c => c is not Transform))
        {
            Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
            copy.gameObject = clone;
            clone.components.Add(copy);
            map[component] = copy;
        }
        foreach (Transform child in source.transform.children)
        {
            CreateClone(child.gameObject, map);
        }
        return clone;
    }

    private static object Copy(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case null:
                return null;
            case Object o:
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            case string or Delegate:
                return value is string ? value : null;
            case Array array:
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(Copy(array.GetValue(i), map), i);
                }
                return copy;
        }
        Type type = value.GetType();
        if (type.IsPrimitive || type.IsEnum)
        {
            return value;
        }
        if (value is IList list && type.IsGenericType)
        {
            IList result = (IList)Activator.CreateInstance(type);
            foreach (object item in list)
            {
                result.Add(Copy(item, map));
            }
            return result;
        }
        // Inside a nested object every instance field is copied, private or not, and whether or
        // not its class is marked Serializable; Unity's clone copies only the fields its
        // serializer keeps.
        object clone = FormatterServices.GetUninitializedObject(type);
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(clone, Copy(field.GetValue(value), map));
            }
        }
        return clone;
    }
}

public sealed class GameObject : Object
{
    /// <summary>Every live GameObject, in creation order: the frame loop runs their components in that order.</summary>
    internal static readonly List<GameObject> All = [];
    internal readonly List<Component> components = [];

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        All.Add(this);
    }

    public Transform transform { get; }

    public int layer { get; set; }

    public bool activeSelf { get; internal set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        // Activation only sends Awake here: neither SetActive nor the enabled setter sends
        // OnEnable or OnDisable, while Unity sends them whenever a behaviour becomes active and
        // enabled or stops being so.
        activeSelf = value;
        EngineLoop.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        EngineLoop.Wake(this);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    internal IEnumerable<GameObject> Subtree() => transform.children.SelectMany(c => c.gameObject.Subtree()).Prepend(this);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t is not null; t = t.parent)
        {
            if (t.TryGetComponent(out T found))
            {
                return found;
            }
        }
        return default;
    }
}

public class Behaviour : Component
{
    [SerializeField] private bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken;
    internal bool started;

    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
}

public sealed class Transform : Component
{
    [SerializeField] internal Transform _parent;
    [SerializeField] internal List<Transform> children = [];
    [SerializeField] private Vector3 _localPosition;
    [SerializeField] private Quaternion _localRotation = Quaternion.identity;

    public Transform parent => _parent;

    /// <summary>
    /// Write-only in this stub; Unity's localPosition can also be read.
    /// </summary>
    public Vector3 localPosition
    {
        set => _localPosition = value;
    }

    public Vector3 position
    {
        // There is no scale in this stub: the world position is the parent's position plus the
        // parent's rotation applied to the local position, whereas Unity also multiplies the local
        // position by the parent's scale.
        get => _parent is null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
        set => _localPosition = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
    }

    public Quaternion rotation
    {
        get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        _parent?.children.Remove(this);
        _parent = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            SetPositionAndRotation(worldPosition, worldRotation);
        }
        EngineLoop.Wake(gameObject);
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t is not null; t = t._parent)
        {
            if (t == parent)
            {
                return true;
            }
        }
        return false;
    }
}

// Stand-in for the Unity engine: game objects, components, frames, input and the math that src/ uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum KeyCode { None, Keypad1, Keypad2, Keypad3, Keypad4 }

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public float sqrMagnitude => x * x + y * y + z * z;

    public void Normalize()
    {
        var length = MathF.Sqrt(sqrMagnitude);
        // Unity sets a vector shorter than about 1e-5 to zero. This stub leaves a zero vector
        // unchanged and scales even a tiny non-zero vector to unit length.
        if (length > 0f) this = this * (1f / length);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    /// <summary>
    /// This compares exactly, whereas Unity's operator treats vectors with a very small difference
    /// as equal.
    /// </summary>
    public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object? other) => other is Vector3 v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public static Quaternion identity => new();
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Abs(float value) => Math.Abs(value);
}

public static class Input
{
    private static HashSet<KeyCode> _pressed = [], _down = [];

    public static void Press(KeyCode key) => _pressed.Add(key);
    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

    internal static void NextFrame()
    {
        _down = _pressed;
        _pressed = [];
    }
}

public static class Application
{
    /// <summary>
    /// This is settable so tests can switch it, whereas in Unity it is read-only.
    /// </summary>
    public static bool isFocused { get; set; } = true;

    public static void RunFrame()
    {
        Input.NextFrame();
        var behaviours = GameObject.Scene.SelectMany(o => o.Components).OfType<MonoBehaviour>().ToList();
        foreach (var message in new[] { "Update", "LateUpdate" })
            foreach (var behaviour in behaviours.Where(b => b.enabled))
                behaviour.Send(message);
    }
}

public class Object
{
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = new GameObject();
        copy.transform.position = position;
        copy.transform.localScale = original.transform.localScale;
        foreach (var component in original.Components)
            copy.Add(component.CopyTo(copy));
        return copy;
    }
}

public sealed class Transform
{
    public Vector3 position;
    /// <summary>
    /// This is a stored field here, whereas Unity derives Transform.forward from the rotation.
    /// </summary>
    public Vector3 forward = Vector3.forward;
    public Vector3 localScale = new(1f, 1f, 1f);
}

public sealed class GameObject : Object
{
    public static readonly List<GameObject> Scene = [];
    internal readonly List<Component> Components = [];

    public GameObject() => Scene.Add(this);

    public Transform transform { get; } = new();

    public T AddComponent<T>() where T : Component, new() => (T)Add(new T { gameObject = this });
    public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    internal Component Add(Component component)
    {
        Components.Add(component);
        component.Send("Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;

    internal Component CopyTo(GameObject owner)
    {
        var copy = (Component)MemberwiseClone();
        copy.gameObject = owner;
        return copy;
    }

    internal void Send(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
}

public class MonoBehaviour : Component
{
    public bool enabled { get; set; } = true;
}

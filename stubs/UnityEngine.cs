// Stand-in for the Unity engine, which can't be had here: plain types with just the members that src/ and
// the start call. GameObject.SendMessage is how the host calls Awake and Update by name, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
	public string name = "";
}

public class Component : Object
{
}

public class MonoBehaviour : Component
{
}

public class GameObject : Object
{
	private readonly List<Component> _components = new();

	public GameObject(string name)
	{
		this.name = name;
	}

	public T GetComponent<T>() where T : class
	{
		foreach (Component component in _components)
		{
			if (component is T found)
			{
				return found;
			}
		}
		return null;
	}

	public T AddComponent<T>() where T : Component, new()
	{
		T component = new();
		_components.Add(component);
		return component;
	}

	public void SendMessage(string methodName)
	{
		foreach (Component component in _components.ToArray())
		{
			component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
		}
	}
}

public struct Vector3
{
	public float x;
	public float y;
	public float z;

	public Vector3(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public float sqrMagnitude => x * x + y * y + z * z;

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

// Only carried from one pile to another.
public struct Quaternion
{
}

public static class Mathf
{
	public static float Abs(float value) => Math.Abs(value);

	public static int Min(int a, int b) => Math.Min(a, b);

	public static int Max(int a, int b) => Math.Max(a, b);

	public static float Max(float a, float b) => Math.Max(a, b);

	public static int FloorToInt(float value) => (int)Math.Floor(value);
}

public static class Time
{
	// Game time in seconds; the host moves it on.
	public static float time;
}

public static class Random
{
	private static readonly System.Random s_random = new();

	public static float value => (float)s_random.NextDouble();

	public static float Range(float min, float max) => min + value * (max - min);
}

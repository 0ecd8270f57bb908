// Plain stand-in for the game engine's scripting API, which no registry serves: only the members the
// controller calls. Nothing is drawn or simulated; the example host and the tests play the engine's part.

using System;
using System.Reflection;


namespace UnityEngine
{

public class MonoBehaviour
{
	public bool enabled = true;

	// Calls the script's method of that name, private ones and those of base classes included, as the
	// engine calls OnEnable, FixedUpdate, OnGUI and OnValidate.
	public void SendMessage (string methodName)
	{
		const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		for (var type = GetType(); type != null; type = type.BaseType)
		{
			var method = type.GetMethod (methodName, flags, null, Type.EmptyTypes, null);
			if (method != null)
			{
				method.Invoke (this, null);
				return;
			}
		}
	}
}

//-------------------------------------------------------------------------
// Inspector attributes: they only mark the fields.

public class HeaderAttribute : Attribute
{
	public HeaderAttribute (string header)
	{
	}
}

public class SpaceAttribute : Attribute
{
	public SpaceAttribute (float height)
	{
	}
}

public class RangeAttribute : Attribute
{
	public RangeAttribute (float min, float max)
	{
	}
}

public class HideInInspector : Attribute
{
}

//-------------------------------------------------------------------------

public class Font
{
}

public struct Vector3
{
	public float x;
	public float y;
	public float z;

	public Vector3 (float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}
}

public static class Debug
{
	public static void LogError (object message)
	{
		Console.Error.WriteLine (message);
	}
}

public static class Time
{
	// The fixed step in seconds. The host may set it.
	public static float deltaTime = 0.02f;
}

//-------------------------------------------------------------------------

public static class Mathf
{
	public static float Abs (float f) => Math.Abs (f);
	public static float Min (float a, float b) => Math.Min (a, b);
	public static float Max (float a, float b) => Math.Max (a, b);
	public static float Round (float f) => (float)Math.Round (f);
	public static int Clamp (int value, int min, int max) => Math.Max (min, Math.Min (max, value));
	public static float Clamp (float value, float min, float max) => Math.Max (min, Math.Min (max, value));
	public static float Clamp01 (float value) => Clamp (value, 0.0f, 1.0f);

	public static float InverseLerp (float a, float b, float value)
	{
		return a != b ? Clamp01 ((value - a) / (b - a)) : 0.0f;
	}

	public static float MoveTowards (float current, float target, float maxDelta)
	{
		if (Math.Abs (target - current) <= maxDelta) return target;
		return current + Math.Sign (target - current) * maxDelta;
	}
}

}


namespace UnityEngine.Serialization
{

public class FormerlySerializedAsAttribute : System.Attribute
{
	public FormerlySerializedAsAttribute (string oldName)
	{
	}
}

}

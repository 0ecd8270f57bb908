// Plain stand-in for the vehicle physics host, which no registry serves: only the members the controller
// calls. No physics is simulated: the blocks keep their inputs and links, and the readings the physics
// would report (speed, engine and motor sensors) are fields the host sets.

using System;
using System.Collections.Generic;
using UnityEngine;


namespace VehiclePhysics
{

public abstract class VehicleBase : MonoBehaviour
{
	public enum WheelPos { Default }

	public float speed;                      // m/s, as the physics would report it
	public DataBus data = new DataBus();
	public WheelState[] wheelState = new WheelState[0];
	public Wheel[] wheels = new Wheel[0];

	protected abstract void OnInitialize ();
	protected abstract void DoUpdateBlocks ();
	protected abstract void DoUpdateData ();

	public virtual int GetWheelIndex (int axle, WheelPos position = WheelPos.Default) => -1;
	public virtual int GetAxleCount () => 0;
	public virtual int GetWheelsInAxle (int axle) => 0;
	public virtual object GetInternalObject (Type type) => null;

	protected void SetNumberOfWheels (int count)
	{
		wheelState = new WheelState[count];
		wheels = new Wheel[count];

		for (var i = 0; i < count; i++)
		{
			wheelState[i] = new WheelState();
			wheels[i] = new Wheel();
		}
	}

	protected Vector3 GetWheelLocalPosition (VPWheelCollider wheelCol)
	{
		return wheelCol.localPosition;
	}

	void OnEnable ()
	{
		OnInitialize();
	}

	void FixedUpdate ()
	{
		foreach (var wheel in wheels) wheel.brakeTorque = 0.0f;

		DoUpdateBlocks();
		DoUpdateData();
	}
}

// The data bus: integer channels on bus 0 (inputs) and bus 1 (outputs).
public class DataBus
{
	const int channelCount = 23;

	int[][] m_buses = { new int[channelCount], new int[channelCount] };

	public int[] Get (int bus) => m_buses[bus];

	public void Set (int bus, int channel, int value)
	{
		m_buses[bus][channel] = value;
	}
}

//-------------------------------------------------------------------------

public class VPWheelCollider : MonoBehaviour
{
	public float radius;
	public float mass;
	public bool hidden;
	public Vector3 localPosition;
}

public class WheelState
{
	public VPWheelCollider wheelCol;
	public bool steerable;
	public float steerInput;                 // Handed by Steering
}

public class TireFriction
{
}

//-------------------------------------------------------------------------
// Blocks. Each link is kept on the driven block, so a wheel can be followed to its motor or engine.

public class Block
{
	public Block source;
	public int sourceSlot;

	// The first block driven by the second, the second by the third.
	public static void Connect (Block driven, Block middle, Block source)
	{
		Connect (driven, middle, 0);
		Connect (middle, source, 0);
	}

	// The block driven by that output slot of the source.
	public static void Connect (Block driven, Block source, int slot)
	{
		driven.source = source;
		driven.sourceSlot = slot;
	}
}

public class Wheel : Block
{
	public class ExtendedData
	{
		public float radius;
	}

	public TireFriction tireFriction;
	public ExtendedData ext = new ExtendedData();
	public float mass;
	public float brakeTorque;                // This step's, cleared by VehicleBase every fixed step

	public void AddBrakeTorque (float torque)
	{
		brakeTorque += torque;
	}
}

public class Engine : Block
{
	public class Settings
	{
	}

	public enum ClutchType { LockRatio }

	public class ClutchSettings
	{
		public ClutchType type;
	}

	public Settings settings = new Settings();
	public ClutchSettings clutchSettings = new ClutchSettings();
	public int ignitionInput;
	public float throttleInput;

	public float sensorRpm;
	public bool sensorWorking;
	public bool sensorStalled;
	public bool sensorStarting;
	public bool sensorRpmLimiter;
	public float sensorFlywheelTorque;
	public float sensorPower;
	public float sensorLoad;
	public float sensorFuelRate;             // Litres per hour

	// Litres per 100 km at the given speed in m/s; none while nearly stopped.
	public float CalculateInstantFuelConsumption (float speed)
	{
		var kph = Math.Abs (speed) * 3.6f;
		return kph > 0.5f ? sensorFuelRate / kph * 100.0f : 0.0f;
	}
}

public class ElectricMotor : Block
{
	public class Settings
	{
	}

	public Settings settings = new Settings();
	public int gearInput;
	public float throttleInput;
	public float brakePressure;

	public float sensorRpm;
	public float sensorLoad;
	public float sensorMechanicalTorque;
	public float sensorElectricalPower;
}

public class Brake : Block
{
	public float brakeRatio;
	public float maxTorque;
}

public class Gear : Block
{
	public float ratio = 1.0f;
}

public class Differential : Block
{
	public enum Type { Viscous }

	public class Settings
	{
		public Type type;
		public float powerStiffness;
		public float coastStiffness;
		public float gearRatio = 1.0f;
	}

	public Settings settings = new Settings();
}

//-------------------------------------------------------------------------

public class Steering
{
	public class Settings
	{
	}

	public enum SteeringMode { Steerable }

	public Settings settings = new Settings();
	public float steerInput;

	List<(WheelState wheel, float ratio)> m_wheels = new List<(WheelState, float)>();

	public void AddWheel (WheelState wheelState, Vector3 position, SteeringMode mode, float ratio)
	{
		m_wheels.Add ((wheelState, ratio));
	}

	public void DoUpdate ()
	{
		foreach (var (wheel, ratio) in m_wheels) wheel.steerInput = steerInput * ratio;
	}
}

public static class VPTelemetry
{
	public static string customData = "";
}

}

using System.Linq;
using VehiclePhysics;
using VehiclePhysics.Specialized;

// The tests share static state (the telemetry text, the fixed step, the console): they run one at a time.
[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]


// Builds the truck as the engine loads it, and drives it as the engine and the physics do.
static class Truck
{
	public static VPDieselElectricController2 Build (string missingWheel = null)
	{
		var truck = new VPDieselElectricController2();

		foreach (var field in typeof (VPDieselElectricController2).GetFields().Where (f => f.FieldType == typeof (VPWheelCollider)))
		{
			if (field.Name != missingWheel) field.SetValue (truck, new VPWheelCollider());
		}

		truck.SendMessage ("OnEnable");
		return truck;
	}

	public static VPDieselElectricController2 Running ()
	{
		var truck = Build();
		truck.Engine().sensorWorking = true;
		return truck;
	}

	public static void Step (this VehicleBase truck, int steps = 1)
	{
		for (var i = 0; i < steps; i++) truck.SendMessage ("FixedUpdate");
	}

	public static void Input (this VehicleBase truck, int channel, float value)
	{
		truck.data.Set (0, channel, (int)(value * 10000.0f));
	}

	public static void Kph (this VehicleBase truck, float kph)
	{
		truck.speed = kph / 3.6f;
	}

	public static Engine Engine (this VehicleBase truck) => (Engine)truck.GetInternalObject (typeof (Engine));

	public static ElectricMotor[] Motors (this VehicleBase truck) => new[] { Source<ElectricMotor> (truck.wheels[2]), Source<ElectricMotor> (truck.wheels[4]) };

	// Follows the drivetrain from a wheel to the motor or engine at its end.
	public static T Source<T> (Block block) where T : Block
	{
		while (!(block is T)) block = block.source;
		return (T)block;
	}
}

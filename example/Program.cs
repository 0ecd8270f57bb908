// Example host: plays the game engine's part for the diesel-electric controller. It loads the component
// with its seven wheel colliders, then reads commands from standard input, one a line (see README.md).

using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VehiclePhysics;
using VehiclePhysics.Specialized;


/// <summary>
/// Keeps one controller and its two motors in static fields shared by Main, Run and PrintStatus, so
/// state carries from one command line to the next.
/// </summary>
static class Program
{
	static VPDieselElectricController2 s_truck = new VPDieselElectricController2();
	/// <summary>
	/// Left then right motor, found from wheels[2] and wheels[4] once OnEnable has built the wheels
	/// and their block links.
	/// </summary>
	static ElectricMotor[] s_motors;

	/// <summary>
	/// Colliders and font must be set before OnValidate and OnEnable; OnEnable runs OnInitialize,
	/// which builds the wheels the motor lookup follows.
	/// </summary>
	static void Main ()
	{
		s_truck.wheelFL    = WheelAt (-2.5f, 4.5f);
		s_truck.wheelFR    = WheelAt (2.5f, 4.5f);
		s_truck.wheelRL0   = WheelAt (-1.6f, -1.0f);
		s_truck.wheelRR0   = WheelAt (1.6f, -1.0f);
		s_truck.wheelRL1   = WheelAt (-2.8f, -1.0f);
		s_truck.wheelRR1   = WheelAt (2.8f, -1.0f);
		s_truck.dummyWheel = WheelAt (0.0f, 0.0f);
		s_truck.defaultFont = new Font();

		// Engine start-up order: OnValidate passes defaultFont to the telemetry widget, then
		// OnEnable runs.
		s_truck.SendMessage ("OnValidate");
		s_truck.SendMessage ("OnEnable");

		// The motors are found by following the drivetrain from the rear wheels.
		s_motors = new[] { s_truck.wheels[2], s_truck.wheels[4] }.Select (w => (ElectricMotor)w.source.source.source).ToArray();

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			// Runs of spaces give no empty words, and blank lines are skipped without a message.
			var words = line.Split (' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0) continue;
			if (!Run (words)) Console.WriteLine ("Not understood: " + line);
		}
	}

	static VPWheelCollider WheelAt (float x, float z)
	{
		return new VPWheelCollider { radius = 1.8f, mass = 1500.0f, localPosition = new Vector3 (x, 0.0f, z) };
	}

	/// <summary>
	/// Tries input, step, engine.*, motors.*, a controller field and last a method call, in that
	/// order; false means no form fitted.
	/// </summary>
	static bool Run (string[] words)
	{
		var name = words[0];

		// The channel is checked against bus 0's length before Set, so a bad channel falls through
		// instead of throwing; e.g. "input 6 4" puts 4 on the gear-mode channel.
		if (words.Length == 3 && name == "input" && int.TryParse (words[1], out var channel) && channel >= 0
			&& channel < s_truck.data.Get (0).Length && int.TryParse (words[2], out var value))
		{
			s_truck.data.Set (0, channel, value);
			return true;
		}

		if (words.Length == 2 && name == "step")
		{
			if (!int.TryParse (words[1], out var steps) || steps < 0) return false;

			// OnGUI runs once after all the steps, so the telemetry text appears once a command.
			for (var i = 0; i < steps; i++) s_truck.SendMessage ("FixedUpdate");
			s_truck.SendMessage ("OnGUI");
			PrintStatus();
			return true;
		}

		// Substring (7) drops "engine." (and "motors." below), both seven characters long.
		if (words.Length == 2 && name.StartsWith ("engine.")) return SetField (s_truck.Engine(), name.Substring (7), words[1]);
		// All stops at the first failure, so the left motor may keep a value the right one didn't
		// take.
		if (words.Length == 2 && name.StartsWith ("motors.")) return s_motors.All (m => SetField (m, name.Substring (7), words[1]));
		if (words.Length == 2 && typeof (VPDieselElectricController2).GetField (name) != null) return SetField (s_truck, name, words[1]);
		return Call (name, words.Skip (1).ToArray());
	}

	/// <summary>
	/// Read-only fields and unparsable text give false and leave the field unchanged.
	/// </summary>
	static bool SetField (object target, string name, string text)
	{
		var field = target.GetType().GetField (name);
		if (field == null || field.IsInitOnly || !TryParse (text, field.FieldType, out var value)) return false;

		field.SetValue (target, value);
		return true;
	}

	// Calls the controller's public method of that name, and prints what it answers.
	static bool Call (string name, string[] texts)
	{
		// Takes the first public method with that name and argument count; overloads of equal
		// count aren't told apart.
		var method = typeof (VPDieselElectricController2).GetMethods().FirstOrDefault (m => m.Name == name && m.GetParameters().Length == texts.Length);
		if (method == null) return false;

		var parameters = method.GetParameters();
		var values = new object[texts.Length];
		for (var i = 0; i < texts.Length; i++)
		{
			if (!TryParse (texts[i], parameters[i].ParameterType, out values[i])) return false;
		}

		var result = method.Invoke (s_truck, values);
		if (method.ReturnType != typeof (void)) Console.WriteLine (result ?? "null");
		return true;
	}

	// Numbers, booleans, enums by number, and types by name (Engine, Engine+Settings, Steering+Settings, ...).
	static bool TryParse (string text, Type type, out object value)
	{
		value = null;
		try
		{
			// Nested types carry '+' in their full names, so "Engine+Settings" matches
			// VehiclePhysics.Engine+Settings; the first match wins, and none leaves null and so
			// false.
			if (type == typeof (Type)) value = typeof (VehicleBase).Assembly.GetTypes().FirstOrDefault (t => t.FullName.EndsWith ("." + text));
			else if (type.IsEnum) value = Enum.ToObject (type, int.Parse (text));
			else value = Convert.ChangeType (text, type, CultureInfo.InvariantCulture);
			return value != null;
		}
		catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
		{
			return false;
		}
	}

	static Engine Engine (this VehicleBase truck) => (Engine)truck.GetInternalObject (typeof (Engine));

	static void PrintStatus ()
	{
		var output = s_truck.data.Get (1);
		var motors = s_motors.Select (m => string.Format (CultureInfo.InvariantCulture, "gear {0} throttle {1:F3} brake pressure {2:F1}", m.gearInput, m.throttleInput, m.brakePressure));

		Console.WriteLine (string.Format (CultureInfo.InvariantCulture, "gear mode {0}, engine throttle {1:F3}", s_truck.data.Get (0)[6], s_truck.Engine().throttleInput));
		Console.WriteLine ("motors L/R: " + string.Join (" | ", motors));
		Console.WriteLine ("wheel brake torque: " + string.Join (" ", s_truck.wheels.Select (w => w.brakeTorque.ToString ("F0", CultureInfo.InvariantCulture))));
		// Only nonzero channels appear, as index=value, e.g. "13=4".
		Console.WriteLine ("outputs: " + string.Join (" ", Enumerable.Range (0, output.Length).Where (i => output[i] != 0).Select (i => i + "=" + output[i])));
		Console.WriteLine (string.Format (CultureInfo.InvariantCulture, "load brake {0}, parking brake {1}, throttle lock {2}, ARC {3} at {4:F1} kph, hydraulic brake ratio {5:F3}",
			s_truck.loadBrakeEnabled, s_truck.parkingBrakeEnabled, s_truck.throttleLockEnabled, s_truck.autoRetarderControlEnabled, s_truck.autoRetarderSpeedKph, s_truck.totalHydraulicBrakeRatio));
		Console.WriteLine (VPTelemetry.customData);
		Console.WriteLine();
	}
}

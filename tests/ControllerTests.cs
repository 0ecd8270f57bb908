/*
 * Exercises VPDieselElectricController2 the way the example host does. Each test builds its own
 * truck with Truck.Build or Truck.Running, writes bus 0 channels and fields, and runs fixed steps.
 * It then reads bus 1, wheel brake torques, motor and engine inputs, telemetry and console text.
 * No physics runs, so speed and sensor fields are set by hand to stage each case. Wheels 0 and 1
 * are the front pair, 2 and 3 the left rear, 4 and 5 the right rear, and 6 the dummy wheel; bus 0
 * channel 6 is the gear mode, 1 to 5.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using UnityEngine;
using VehiclePhysics;
using VehiclePhysics.Specialized;


public class ControllerTests
{
	//-------------------------------------------------------------------------
	// Set up the truck

	[Fact]
	public void SetUpJoinsEachRearPairToItsOwnMotorAndTheDummyWheelToTheEngine ()
	{
		var truck = Truck.Build();

		// Only the front wheels steer; the rear colliders are ordered RL0, RL1, RR1, RR0, so
		// indices 2 and 3 are the left pair and 4 and 5 the right.
		Assert.Equal (new[] { true, true, false, false, false, false, false }, truck.wheelState.Select (ws => ws.steerable));
		Assert.Equal (new[] { truck.wheelRL0, truck.wheelRL1, truck.wheelRR1, truck.wheelRR0 }, truck.wheelState.Skip (2).Take (4).Select (ws => ws.wheelCol));
		Assert.True (truck.dummyWheel.hidden);
		Assert.False (truck.dummyWheel.enabled);

		// Each rear pair hangs off its own differential on slots 0 and 1, behind a gear and then
		// its own electric motor.
		var left = truck.wheels[2].source;
		var right = truck.wheels[4].source;
		Assert.IsType<Differential> (left);
		Assert.Same (left, truck.wheels[3].source);
		Assert.Same (right, truck.wheels[5].source);
		Assert.Equal (new[] { 0, 1, 0, 1 }, truck.wheels.Skip (2).Take (4).Select (w => w.sourceSlot));
		Assert.IsType<Gear> (left.source);
		Assert.IsType<ElectricMotor> (left.source.source);
		Assert.NotSame (left.source.source, right.source.source);

		Assert.IsType<Brake> (truck.wheels[6].source);
		Assert.Same (truck.Engine(), truck.wheels[6].source.source);

		// Set-up starts in neutral (3), with the auto retarder speed at topSpeedKph.
		Assert.Equal (3, truck.data.Get (0)[6]);
		Assert.Equal (truck.topSpeedKph, truck.autoRetarderSpeedKph);
	}

	[Fact]
	public void SetUpWithAMissingWheelColliderLogsAndBuildsNothing ()
	{
		var error = new StringWriter();
		// Debug.LogError writes to Console.Error, so the stream is captured and restored in
		// finally even when an assert fails.
		var standardError = Console.Error;
		Console.SetError (error);
		try
		{
			var truck = Truck.Build (nameof (VPDieselElectricController2.wheelRR1));

			Assert.Contains ("Missing Wheel Collider(s)", error.ToString());
			Assert.Null (truck.Engine());
			Assert.All (truck.wheels, w => Assert.Null (w.source));
		}
		finally
		{
			Console.SetError (standardError);
		}
	}

	//-------------------------------------------------------------------------
	// Gear mode, with the guard against changing direction while rolling

	[Theory]
	[InlineData (5, 0.0f, 5)]
	[InlineData (5, -1.5f, 3)]
	[InlineData (4, -0.5f, 4)]
	[InlineData (2, 1.5f, 3)]
	[InlineData (2, 0.5f, 2)]
	[InlineData (9, 0.0f, 5)]
	[InlineData (-1, 0.0f, 1)]
	public void GearModeIsGuardedClampedAndKept (int requested, float speedFactor, int kept)
	{
		var truck = Truck.Build();
		// Speeds are signed multiples of gearChangeMaxSpeedKph. Mode 5 while rolling back at 1.5
		// times leaves neutral (3), as does mode 2 rolling forward at 1.5 times. At half that
		// speed the request stands; out-of-range requests clamp, 9 to 5 and -1 to 1.
		truck.Kph (speedFactor * truck.gearChangeMaxSpeedKph);
		truck.data.Set (0, 6, requested);
		truck.Step();

		Assert.Equal (kept, truck.data.Get (0)[6]);
		Assert.Equal (kept, truck.data.Get (1)[13]);
	}

	//-------------------------------------------------------------------------
	// Diesel generator

	[Fact]
	public void GeneratorPassesTheThrottleInNeutralAtRestAndAddsItOnlyWhileBodyMoving ()
	{
		var truck = Truck.Running();
		truck.data.Set (0, 9, 1);
		truck.Input (1, 0.6f);
		truck.Step();
		Assert.Equal (1, truck.Engine().ignitionInput);
		Assert.Equal (0.6f, truck.Engine().throttleInput, 0.001f);

		// In high forward at its operation rpm the holding term adds nothing
		truck.engineRpmChangeRate = 1.0e6f;
		// The asserts here and below fit a holding throttle of (1.004 × target rpm − sensor rpm) ×
		// 0.02, which is zero here; the huge change rate lets the target reach the operation rpm
		// in one step.
		truck.Engine().sensorRpm = truck.engineOperationRpm * 1.004f;
		truck.data.Set (0, 6, 4);
		truck.Step();
		Assert.Equal (0.0f, truck.Engine().throttleInput, 0.001f);

		truck.bodyMoving = true;
		truck.Step();
		Assert.Equal (0.6f, truck.Engine().throttleInput, 0.001f);
	}

	[Theory]
	[InlineData (3, 1.0f, false, nameof (VPDieselElectricController2.engineBrakeRpm))]
	[InlineData (2, 0.0f, false, nameof (VPDieselElectricController2.engineLowOperationRpm))]
	[InlineData (5, 0.0f, false, nameof (VPDieselElectricController2.engineLowOperationRpm))]
	[InlineData (4, 0.0f, false, nameof (VPDieselElectricController2.engineOperationRpm))]
	[InlineData (3, 0.0f, true, nameof (VPDieselElectricController2.engineBodyMotionRpm))]
	public void GeneratorHoldsTheTargetRpmOfTheMode (int gearMode, float brakePedal, bool bodyMoving, string targetSetting)
	{
		var truck = Truck.Running();
		truck.engineBrakeRpm = 1400.0f;
		truck.engineBodyMotionRpm = 1700.0f;
		truck.engineRpmChangeRate = 1.0e6f;
		truck.bodyMoving = bodyMoving;
		// The expected target is read by field name, so each row names the setting its mode should
		// hold.
		var target = (float)typeof (VPDieselElectricController2).GetField (targetSetting).GetValue (truck);

		truck.Engine().sensorRpm = target;
		truck.data.Set (0, 6, gearMode);
		truck.Input (2, brakePedal);
		truck.Step();

		// With rpm already at the target, the holding throttle is target × 0.004 × 0.02, e.g. 1400
		// rpm gives 0.112.
		Assert.Equal (target * 0.004f * 0.02f, truck.Engine().throttleInput, 0.0001f);
	}

	[Fact]
	public void GeneratorRampsTheTargetRpmAndIgnoresTheThrottleWhileTheBodyIsStill ()
	{
		var truck = Truck.Running();
		var rpm = truck.Engine().sensorRpm = 1000.0f;
		// One step at 1000 rpm, then full pedal in high forward with the body still, so the pedal
		// must be ignored.
		truck.Step();

		truck.data.Set (0, 6, 4);
		truck.Input (1, 1.0f);
		truck.Step();

		// The target moves only one step's ramp from 1000; e.g. were the rate 500 rpm/s at 0.02 s,
		// it would be 1010, giving (1010 × 1.004 − 1000) × 0.02 ≈ 0.281.
		var target = rpm + truck.engineRpmChangeRate * Time.deltaTime;
		Assert.Equal ((target * 1.004f - rpm) * 0.02f, truck.Engine().throttleInput, 0.001f);
	}

	//-------------------------------------------------------------------------
	// AC motors

	[Fact]
	public void MotorsTakeTheDirectionAndTheThrottle ()
	{
		var truck = Truck.Running();
		truck.Input (1, 0.5f);
		truck.data.Set (0, 6, 5);
		truck.Step (50);
		Assert.All (truck.Motors(), m => Assert.Equal ((1, 0.5f), (m.gearInput, m.throttleInput)));

		truck.data.Set (0, 6, 2);
		truck.Step();
		Assert.All (truck.Motors(), m => Assert.Equal ((-1, 0.5f), (m.gearInput, m.throttleInput)));
	}

	[Theory]
	[InlineData (5, 0.5f, false)]
	[InlineData (5, 1.5f, true)]
	[InlineData (2, -1.5f, true)]
	public void SpeedLimitCapsTheThrottleInSlowForwardAndReverse (int gearMode, float speedFactor, bool capped)
	{
		var truck = Truck.Running();
		// A reverse limit below the slow one shows that mode 2 is checked against its own limit.
		truck.maxReverseSpeedKph = 0.6f * truck.maxSlowSpeedKph;
		// Reverse speeds are negative, so row (2, -1.5) rolls backward at 1.5 times
		// maxReverseSpeedKph.
		truck.Kph (speedFactor * (gearMode == 2 ? truck.maxReverseSpeedKph : truck.maxSlowSpeedKph));
		truck.data.Set (0, 6, gearMode);
		truck.Input (1, 1.0f);
		truck.Step (100);

		Assert.Equal (capped ? 0.0f : 1.0f, truck.Motors()[0].throttleInput, 0.001f);
	}

	[Theory]
	[InlineData (3, true)]
	[InlineData (4, false)]
	public void NoTractionInNeutralOrWithTheEngineStopped (int gearMode, bool engineWorking)
	{
		var truck = Truck.Build();
		// Neutral with the engine working and high forward with it stopped both leave the motors
		// at gear 0 and no throttle.
		truck.Engine().sensorWorking = engineWorking;
		truck.data.Set (0, 6, gearMode);
		truck.Input (1, 1.0f);
		truck.Step();

		Assert.All (truck.Motors(), m => Assert.Equal ((0, 0.0f), (m.gearInput, m.throttleInput)));
	}

	//-------------------------------------------------------------------------
	// Throttle lock

	static VPDieselElectricController2 LockedAt (int gearMode, float kph)
	{
		// Shared by the lock tests: a running truck at kph in the given mode, with full pedal and
		// a lock request, after one step.
		var truck = Truck.Running();
		truck.Kph (kph);
		truck.data.Set (0, 6, gearMode);
		truck.Input (1, 1.0f);
		truck.throttleLockInput = true;
		truck.Step();
		return truck;
	}

	[Fact]
	public void ThrottleLockHoldsTheSpeedUntilABrake ()
	{
		var truck = LockedAt (4, 30.0f);
		Assert.True (truck.throttleLockEnabled);

		truck.Input (1, 0.0f);
		// With the pedal released and the speed 2 kph under the held 30, the lock stays and drives
		// the motors back up.
		truck.Kph (28.0f);
		truck.Step (10);
		Assert.True (truck.throttleLockEnabled);
		Assert.True (truck.Motors()[0].throttleInput > 0.5f);

		// The service brake input (Input 4) drops the lock, its request and the motor throttle in
		// one step.
		truck.Input (4, 1.0f);
		truck.Step();
		Assert.False (truck.throttleLockEnabled);
		Assert.False (truck.throttleLockInput);
		Assert.Equal (0.0f, truck.Motors()[0].throttleInput);
	}

	[Theory]
	[InlineData (5, 1.0f, 4.0f, 0.0f, true)]
	[InlineData (4, 0.9f, 2.0f, 0.0f, false)]
	[InlineData (4, 1.0f, 0.5f, 0.0f, false)]
	[InlineData (3, 1.0f, 2.0f, 0.0f, false)]
	[InlineData (4, 1.0f, 2.0f, 1.0f, false)]
	public void ThrottleLockEngagesOnlyFromFullThrottleAboveItsSpeedInForwardWithoutBrakes (int gearMode, float throttle, float speedFactor, float brakePedal, bool engaged)
	{
		var truck = Truck.Running();
		// Only the first row engages: slow forward, full pedal, four times throttleLockMinSpeedKph
		// and no brake. Each other row breaks one condition: throttle 0.9, half the speed,
		// neutral, or the brake pedal.
		var kph = speedFactor * truck.throttleLockMinSpeedKph;
		truck.Kph (kph);
		truck.data.Set (0, 6, gearMode);
		truck.Input (1, throttle);
		truck.Input (2, brakePedal);
		truck.throttleLockInput = true;
		truck.Step (2);

		Assert.Equal (engaged, truck.throttleLockEnabled);
		Assert.Equal (engaged, truck.throttleLockInput);
		if (engaged) Assert.Contains (string.Format ("TL: True {0:F1}, {1:F1}", kph, truck.maxSlowSpeedKph), VPTelemetry.customData);
	}

	[Theory]
	[InlineData ("gear change")]
	[InlineData ("speed off")]
	public void ThrottleLockIsReleasedByAGearChangeOrASpeedOff (string release)
	{
		var truck = LockedAt (4, 30.0f);
		if (release == "gear change") truck.data.Set (0, 6, 5);
		else truck.Kph (30.0f - truck.throttleLockMaxSpeedDiffKph - 0.5f);
		truck.Step();

		Assert.False (truck.throttleLockEnabled);
		Assert.False (truck.throttleLockInput);
	}

	//-------------------------------------------------------------------------
	// Dynamic retarder from the brake pedal

	[Theory]
	[InlineData (0.0f)]
	[InlineData (0.5f)]
	[InlineData (1.0f)]
	public void RetarderBlendsTheMotorsAndTheServiceBrakesBySpeed (float electricShare)
	{
		var truck = Truck.Running();
		// The speed sits electricShare of the way from serviceBrakeSpeedKph to
		// combinedBrakeSpeedKph. E.g. 0.5 gives motor brake pressure 50 and each front wheel 0.25
		// × maxFrontServiceBrakeTorque.
		truck.Kph (truck.serviceBrakeSpeedKph + electricShare * (truck.combinedBrakeSpeedKph - truck.serviceBrakeSpeedKph));
		truck.Input (2, 1.0f);
		truck.Step();

		Assert.All (truck.Motors(), m => Assert.Equal (electricShare * 100.0f, m.brakePressure, 0.01f));
		Assert.Equal ((1.0f - electricShare) * truck.maxFrontServiceBrakeTorque * 0.5f, truck.wheels[0].brakeTorque, 1.0f);
		Assert.Equal ((1.0f - electricShare) * truck.maxRearServiceBrakeTorque * 0.25f, truck.wheels[2].brakeTorque, 1.0f);
	}

	//-------------------------------------------------------------------------
	// Auto retarder control

	[Fact]
	public void AutoRetarderHoldsItsSpeedWithTheMotorsAndAFrontServiceBrakeShare ()
	{
		var truck = Truck.Running();
		truck.autoRetarderInput = true;
		truck.data.Set (0, 6, 4);
		truck.Kph (30.0f);
		// The held speed is taken at 30 kph, then the truck runs 3 kph over it for 50 steps.
		truck.SetCurrentAutoRetarderSpeed();
		truck.Kph (33.0f);
		truck.Step (50);

		Assert.True (truck.autoRetarderControlEnabled);
		var retarder = truck.Motors()[0].brakePressure / 100.0f;
		Assert.True (retarder > 0.0f);
		// The front service brakes add arcFrontServiceBrakeRatio of the retarder share, half to
		// each wheel; the rear wheels get none.
		Assert.Equal (retarder * truck.arcFrontServiceBrakeRatio * truck.maxFrontServiceBrakeTorque * 0.5f, truck.wheels[0].brakeTorque, 1.0f);
		Assert.Equal (0.0f, truck.wheels[2].brakeTorque);

		// Never less than the pedal
		truck.Input (2, 1.0f);
		truck.Step();
		Assert.Equal (100.0f, truck.Motors()[0].brakePressure);
	}

	[Theory]
	[InlineData (3, 0.0f, 0.5f, true)]
	[InlineData (4, 0.1f, 0.5f, false)]
	[InlineData (2, 0.0f, -0.5f, false)]
	[InlineData (5, 0.0f, 0.5f, false)]
	[InlineData (4, 0.0f, 1.2f, false)]
	public void AutoRetarderActsOnlyWithoutThrottleInNeutralOrHighForwardUnderItsLimit (int gearMode, float throttle, float diffFactor, bool engaged)
	{
		var truck = Truck.Running();
		truck.autoRetarderInput = true;
		// The speed is the auto retarder speed plus diffFactor × arcMaxSpeedDiffKph, negated for
		// the reverse row. Only neutral at half the allowed excess engages; throttle, reverse,
		// slow forward or too large an excess keep it off.
		truck.Kph (Math.Sign (diffFactor) * truck.autoRetarderSpeedKph + diffFactor * truck.arcMaxSpeedDiffKph);
		truck.data.Set (0, 6, gearMode);
		truck.Input (1, throttle);
		truck.Step();

		Assert.Equal (engaged, truck.autoRetarderControlEnabled);
	}

	[Fact]
	public void AutoRetarderSpeedStepsSnapsAndClampsAndResetsOnNegativeIgnition ()
	{
		var truck = Truck.Build();
		truck.arcDeltaSpeedKph = 0.5f;
		// With steps of 0.5, increasing from topSpeedKph stays there, and decreasing takes 0.5
		// off.
		truck.IncreaseAutoRetarderSpeed();
		Assert.Equal (truck.topSpeedKph, truck.autoRetarderSpeedKph);
		truck.DecreaseAutoRetarderSpeed();
		Assert.Equal (truck.topSpeedKph - 0.5f, truck.autoRetarderSpeedKph);

		truck.Kph (23.3f);
		truck.SetCurrentAutoRetarderSpeed();
		// 23.3 snaps to the nearest 0.5 step, 23.5; 1 kph clamps up to arcMinSpeedKph, which is
		// also the floor for decreasing.
		Assert.Equal (23.5f, truck.autoRetarderSpeedKph, 0.001f);
		truck.Kph (1.0f);
		truck.SetCurrentAutoRetarderSpeed();
		Assert.Equal (truck.arcMinSpeedKph, truck.autoRetarderSpeedKph);
		truck.DecreaseAutoRetarderSpeed();
		Assert.Equal (truck.arcMinSpeedKph, truck.autoRetarderSpeedKph);

		// An ignition input of -1 on channel 9 restores topSpeedKph on the next step.
		truck.data.Set (0, 9, -1);
		truck.Step();
		Assert.Equal (truck.topSpeedKph, truck.autoRetarderSpeedKph);
	}

	//-------------------------------------------------------------------------
	// Service, load and parking brakes

	[Fact]
	public void ServiceBrakeSplitsHalfToEachFrontWheelAndAQuarterToEachRearWheel ()
	{
		var truck = Truck.Build();
		truck.Input (4, 1.0f);
		truck.Step();

		var front = truck.maxFrontServiceBrakeTorque * 0.5f;
		var rear = truck.maxRearServiceBrakeTorque * 0.25f;
		Assert.Equal (new[] { front, front, rear, rear, rear, rear, 0.0f }, truck.wheels.Select (w => w.brakeTorque));
		Assert.Equal (1.0f, truck.totalHydraulicBrakeRatio);
	}

	[Fact]
	public void LoadBrakeRampsOnTheRearWheelsOnlyWhileTheEngineWorks ()
	{
		var truck = Truck.Running();
		truck.loadBrakeInput = true;
		truck.Step (10);
		// After ten steps of ramp, the state is 10 × loadBrakeEngagementRate × deltaTime. It is
		// applied as a quarter of maxRearServiceBrakeTorque on each rear wheel, with none at the
		// front.
		var state = 10 * truck.loadBrakeEngagementRate * Time.deltaTime;
		Assert.True (truck.loadBrakeEnabled);
		Assert.Equal (0.0f, truck.wheels[0].brakeTorque);
		Assert.Equal (state * truck.maxRearServiceBrakeTorque * 0.25f, truck.wheels[5].brakeTorque, 1.0f);

		truck.loadBrakeInput = false;
		truck.Step();
		state -= truck.loadBrakeDisengagementRate * Time.deltaTime;
		Assert.Equal (state * truck.maxRearServiceBrakeTorque * 0.25f, truck.wheels[5].brakeTorque, 1.0f);

		// With the engine stopped, the request never enables the load brake, even after 20 steps.
		truck.Engine().sensorWorking = false;
		truck.loadBrakeInput = true;
		truck.Step (20);
		Assert.False (truck.loadBrakeEnabled);
	}

	[Fact]
	public void ParkingBrakeEngagesInAboutATenthOfASecondInPark ()
	{
		var truck = Truck.Build();
		// A set torque gives the partial check a known full value. Four steps at the 0.02 s
		// default deltaTime are 0.08 s, still under full; the fifth, at 0.1 s, reaches it.
		truck.maxFrontParkingBrakeTorque = 60000.0f;
		truck.data.Set (0, 6, 1);
		truck.Step (4);
		Assert.True (truck.wheels[0].brakeTorque < truck.maxFrontParkingBrakeTorque * 0.5f);

		truck.Step();
		Assert.True (truck.parkingBrakeEnabled);
		Assert.Equal (truck.maxFrontParkingBrakeTorque * 0.5f, truck.wheels[0].brakeTorque, 1.0f);
		Assert.Equal (truck.maxRearParkingBrakeTorque * 0.25f, truck.wheels[2].brakeTorque, 1.0f);
		Assert.Equal (0.0f, truck.totalHydraulicBrakeRatio);
	}

	//-------------------------------------------------------------------------
	// Steering

	[Fact]
	public void SteeringTurnsTheFrontWheelsAndIsReported ()
	{
		var truck = Truck.Build();
		truck.Input (0, -0.5f);
		truck.Step();
		Assert.Equal (new[] { -0.5f, -0.5f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f }, truck.wheelState.Select (ws => ws.steerInput));
		// Bus 1 channel 22 reports steering at a scale of 10000, so -0.5 gives -5000, and 2.0 is
		// clamped to 10000.
		Assert.Equal (-5000, truck.data.Get (1)[22]);

		truck.Input (0, 2.0f);
		truck.Step();
		Assert.Equal (10000, truck.data.Get (1)[22]);
	}

	//-------------------------------------------------------------------------
	// Bus 1 reports

	[Fact]
	public void ReportsTheEngineAndMotorsOnBus1 ()
	{
		var truck = Truck.Running();
		var engine = truck.Engine();
		(engine.sensorRpm, engine.sensorStarting, engine.sensorRpmLimiter, engine.sensorFlywheelTorque) = (1600.0f, true, true, 2000.0f);
		(engine.sensorPower, engine.sensorLoad, engine.sensorFuelRate) = (500.0f, 0.25f, 120.0f);
		var motors = truck.Motors();
		(motors[0].sensorRpm, motors[0].sensorLoad, motors[0].sensorMechanicalTorque) = (100.0f, -0.5f, -4000.0f);
		(motors[1].sensorRpm, motors[1].sensorLoad, motors[1].sensorMechanicalTorque) = (300.0f, 0.5f, 3000.0f);
		truck.speed = 10.0f;
		truck.data.Set (0, 6, 4);
		truck.Step();

		var output = truck.data.Get (1);
		// Values are scaled by 1000: 10 m/s gives 10000 and 1600 rpm gives 1600000. Channel 21 is
		// instant consumption: 120 l/h at 36 kph is 333.33 l/100 km, so 333333.
		var expected = new[] { 10000, 1600000, 0, 1, 1, 1, 250, 2000000, 500000, 120000, 4, -2000000, 200000, (int)(engine.CalculateInstantFuelConsumption (10.0f) * 1000.0f) };
		Assert.Equal (expected, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 13, 15, 16, 21 }.Select (i => output[i]));
		// Bus 0 channel 8 comes back as 1 here, with motor 0 at negative load; the next test shows
		// 0 without one.
		Assert.Equal (1, truck.data.Get (0)[8]);
	}

	[Fact]
	public void ReportsANegativeEngineLoadAsMinusOneAndNoRegenerationWithoutANegativeMotorLoad ()
	{
		var truck = Truck.Running();
		truck.Engine().sensorLoad = -0.3f;
		foreach (var motor in truck.Motors()) (motor.sensorLoad, motor.sensorMechanicalTorque) = (0.5f, -4000.0f);
		truck.Step();

		// A negative engine load is reported as -1 rather than scaled. Negative motor torque at
		// positive load reports nothing on channel 15.
		Assert.Equal (-1, truck.data.Get (1)[6]);
		Assert.Equal (0, truck.data.Get (1)[15]);
		Assert.Equal (0, truck.data.Get (0)[8]);
	}

	//-------------------------------------------------------------------------
	// Telemetry

	[Fact]
	public void TelemetryWritesTheLinesEveryStepAndTheTextBoxWhenShown ()
	{
		var truck = Truck.Build();
		truck.defaultFont = new Font();
		truck.SendMessage ("OnValidate");
		Assert.Same (truck.defaultFont, truck.telemetryWidget.font);

		truck.Step();
		Assert.Equal (new[] { "TL:", "ARC:", "HBR:" }, VPTelemetry.customData.Split ('\n').Select (l => l.Split (' ')[0]));

		var shown = new StringWriter();
		var standardOutput = Console.Out;
		// Console.Out is swapped so OnGUI's text can be read, and restored in finally; the label
		// asserts run after the restore.
		Console.SetOut (shown);
		try
		{
			truck.SendMessage ("OnGUI");
			Assert.Equal ("", shown.ToString());

			truck.showTelemetry = true;
			truck.Motors()[1].sensorRpm = 1234.0f;
			truck.Step();
			truck.SendMessage ("OnGUI");
		}
		finally
		{
			Console.SetOut (standardOutput);
		}
		foreach (var label in new[] { "Alternator brake:", "Gear:", "Drive:", "Retarder:", "Load:", "Torque:", "Power (kW):" }) Assert.Contains (label, shown.ToString());
		// The rpm row lists the left motor then the right, so the 1234 set on motor 1 shows
		// second.
		Assert.Contains ("Rpm:               0    1234", shown.ToString());
	}

	//-------------------------------------------------------------------------
	// Layout queries

	[Theory]
	[InlineData (0, -1, 0)]
	[InlineData (0, 5, 1)]
	[InlineData (1, -1, 2)]
	[InlineData (1, 2, 4)]
	[InlineData (1, 9, 5)]
	[InlineData (2, 0, -1)]
	public void WheelIndexClampsThePositionWithinItsAxle (int axle, int position, int index)
	{
		// The position is clamped within the axle and added to the axle's first index: axle 1
		// starts at 2, so 9 clamps to 3 and gives 5, while axle 2 gives -1. Ints are cast because
		// WheelPos names only Default.
		Assert.Equal (index, Truck.Build().GetWheelIndex (axle, (VehicleBase.WheelPos)position));
	}

	[Fact]
	public void AnswersTheAxlesAndTheInternalObjects ()
	{
		var truck = Truck.Build();
		Assert.Equal (2, truck.GetAxleCount());
		Assert.Equal (new[] { 2, 4, 0 }, new[] { 0, 1, 2 }.Select (truck.GetWheelsInAxle));
		// Engine answers the dummy wheel's brake source, the two settings types answer the
		// controller's engine and steering fields, and any other type answers null.
		Assert.Same (truck.wheels[6].source.source, truck.GetInternalObject (typeof (Engine)));
		Assert.Same (truck.engine, truck.GetInternalObject (typeof (Engine.Settings)));
		Assert.Same (truck.steering, truck.GetInternalObject (typeof (Steering.Settings)));
		Assert.Null (truck.GetInternalObject (typeof (Gear)));
	}
}

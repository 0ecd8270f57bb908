/*
 * Simulates a vehicle whose diesel engine is connected only to a hidden, disabled dummy wheel
 * through an alternator brake block, while two AC motors each drive one side's pair of rear wheels
 * through a reduction gear and a viscous differential. DoUpdateBlocks reads integer inputs from
 * data channel 0, scaled by 10000, and validates the gear mode. It then computes engine throttle,
 * throttle lock and auto-retarder outputs in that order, and UpdateRearAxle turns them into motor
 * commands and brake torques. DoUpdateData publishes sensor values to channel 1 and writes the
 * accepted gear mode and the brake-light flag back to channel 0. The engine target RPM, locked
 * speed and retarder set speed carry over between updates.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Serialization;

using EdyCommonTools;


namespace VehiclePhysics.Specialized
{

public class VPDieselElectricController2 : VehicleBase
{
	/// <summary>
	/// Six road wheels plus the dummy wheel that carries the engine's load. OnInitialize requires
	/// all seven to be assigned.
	/// </summary>
	[Header("Diesel Electric Controller")]
	public VPWheelCollider wheelFL;
	public VPWheelCollider wheelFR;
	public VPWheelCollider wheelRL0;
	public VPWheelCollider wheelRR0;
	public VPWheelCollider wheelRL1;
	public VPWheelCollider wheelRR1;
	public VPWheelCollider dummyWheel;

	public TireFriction        tireFriction     = new TireFriction();
	public Steering.Settings   steering         = new Steering.Settings();

	[Header("Diesel Generator")]
	public Engine.Settings     engine           = new Engine.Settings();
	/// <summary>
	/// Engine RPM targets used by ComputeEngineThrottle. Operation RPM applies to motor mode 1, low
	/// operation RPM to reverse and mode 2, brake RPM to neutral with the pedal down, and
	/// body-motion RPM is a floor while bodyMoving is set. RPM changes at most engineRpmChangeRate
	/// per second.
	/// </summary>
	public float               engineOperationRpm = 1800.0f;
	public float               engineLowOperationRpm = 1600.0f;
	public float               engineBrakeRpm = 1600.0f;
	public float               engineBodyMotionRpm = 1500.0f;
	public float               engineRpmChangeRate = 300.0f;

	[Header("AC Motors")]
	public ElectricMotor.Settings acMotors          = new ElectricMotor.Settings();
	/// <summary>
	/// Assigned to both reduction gears on every update, so edits take effect while running.
	/// </summary>
	public float               motorReductionRatio  = 35.0f;

	[Header("Transmission")]
	public float gearChangeMaxSpeedKph    = 3.0f;
	public float maxSlowSpeedKph          = 13.0f;
	public float maxReverseSpeedKph       = 13.0f;
	public float topSpeedKph              = 64.0f;

	[Header("Combined Braking")]
	public float combinedBrakeSpeedKph = 4.0f;
	public float serviceBrakeSpeedKph  = 3.2f;
	[Header("Service Brake")]
	public float maxFrontServiceBrakeTorque = 100000.0f;
	public float maxRearServiceBrakeTorque  = 200000.0f;

	[Header("Parking Brake")]
	public float maxFrontParkingBrakeTorque = 100000.0f;
	public float maxRearParkingBrakeTorque  = 200000.0f;

	[Header("Load Brake")]
	public float loadBrakeEngagementRate    = 1.0f;
	public float loadBrakeDisengagementRate = 1.5f;

	[Header("Auto Retarder (ARC)")]
	[FormerlySerializedAs("autoRetarderMinSpeedKph")]
	public float arcMinSpeedKph          = 10.0f;
	[FormerlySerializedAs("autoRetarderMaxSpeedDiffKph")]
	public float arcMaxSpeedDiffKph      = 5.0f;
	[FormerlySerializedAs("autoRetarderDeltaSpeedKph")]
	public float arcDeltaSpeedKph        = 0.5f;
	[Range(0.0f,1.0f)]
	public float arcFrontServiceBrakeRatio = 0.25f; // Service brake ratio for the front wheels in ARC mode
	/// <summary>
	/// Components are passed in x, y, z order to the auto-retarder PID's SetParameters on each
	/// update.
	/// </summary>
	public Vector3 autoRetarderPid           = new Vector3(0.03f, 0.02f, 0.0f);

	[Header("Throttle Lock")]
	public float throttleLockMinSpeedKph    = 5.0f;
	public float throttleLockMaxSpeedDiffKph = 5.0f;
	/// <summary>
	/// Same layout as autoRetarderPid, applied to the throttle-lock PID on each update.
	/// </summary>
	public Vector3 throttleLockPid           = new Vector3(0.25f, 0.15f, 0.0f);

	[Header("Inputs")]
	public bool loadBrakeInput;
	public bool throttleLockInput;
	public bool autoRetarderInput;

	[Space(5)]
	public bool parkingBrakeTestEnabled;
	[Space(5)]
	public bool bodyMoving;

	/// <summary>
	/// Both states ramp, so these report true until the state falls below 0.01, including while
	/// releasing.
	/// </summary>
	public bool loadBrakeEnabled   => m_loadBrakeState > 0.01f;
	public bool parkingBrakeEnabled => m_parkingBrakeState > 0.01f;
	public bool throttleLockEnabled => m_throttleLockEnabled;
	public bool autoRetarderControlEnabled => m_autoRetarder.enabled;
	public float autoRetarderSpeedKph => m_autoRetarderSpeedKph;

	public float totalHydraulicBrakeRatio => m_totalHydraulicBrakeRatio;

	[Header("Debug")]
	public bool showTelemetry;

	[HideInInspector]
	public Font defaultFont;

	public GUITextBox.Settings telemetryWidget = new GUITextBox.Settings();

	/// <summary>
	/// Parking brake state moves 10 per second both ways, so it fully engages or releases in 0.1 s.
	/// </summary>
	const float parkingBrakeEngagementRate = 10.0f;

	Engine   m_engine;
	Brake    m_alternator;
	ElectricMotor m_motorL;
	ElectricMotor m_motorR;
	Gear     m_reductionL;
	Gear     m_reductionR;

	/// <summary>
	/// Gear mode in the range 1..5: 1 parking, 2 reverse, 3 neutral, 4 and 5 forward.
	/// m_prevGearMode keeps the last accepted mode for the direction guard.
	/// </summary>
	int      m_gearMode;
	int      m_prevGearMode;

	float    m_parkingBrakeState;
	float    m_loadBrakeState;

	float    m_frontServiceBrakeTorque;
	float    m_rearServiceBrakeTorque;

	/// <summary>
	/// Share of service brake torque (parking excluded) over the combined maximum, for display.
	/// </summary>
	float    m_totalHydraulicBrakeRatio;

	bool     m_throttleLockEnabled;
	/// <summary>
	/// Gear and speed captured when the throttle lock engages. The lock holds only while the gear
	/// stays the same.
	/// </summary>
	int      m_throttleLockGear;
	float    m_throttleLockSpeedKph;
	float    m_autoRetarderSpeedKph;
	/// <summary>
	/// Persists between updates so the RPM target ramps from its previous value.
	/// </summary>
	float    m_engineTargetRpm;

	Steering m_steering;
	/// <summary>
	/// Throttle-lock controller. In reverse and mode 5 it also caps the throttle at the speed
	/// limit.
	/// </summary>
	PIDController m_autoThrottle = new PIDController();
	PIDController m_autoRetarder = new PIDController();

	GUITextBox m_telemetry = new GUITextBox();
	StringBuilder m_telemetryText = new StringBuilder();

	//-------------------------------------------------------------------------

	void OnValidate ()
	{
		// Gives the telemetry widget a font in the editor when none is set.
		if (telemetryWidget.font == null) telemetryWidget.font = defaultFont;
	}

	//---------------------------------------------------------------------------

	protected override void OnInitialize ()
	{
		// Wheels

		SetNumberOfWheels (7);

		// SetNumberOfWheels has already run. On a missing collider the method returns before any
		// block is built.
		if (wheelFL == null || wheelFR == null || wheelRL0 == null || wheelRR0 == null || wheelRL1 == null || wheelRR1 == null || dummyWheel == null)
		{
			Debug.LogError ("Missing Wheel Collider(s)");
			return;
		}

		// Rear wheels go into slots 2 to 5 as RL0, RL1, RR1, RR0, so each side's two wheels sit
		// next to each other for its differential. GetWheelIndex returns the same order.
		ConfigureWheelData (wheelState[0], wheels[0], wheelFL, true);
		ConfigureWheelData (wheelState[1], wheels[1], wheelFR, true);
		ConfigureWheelData (wheelState[2], wheels[2], wheelRL0);
		ConfigureWheelData (wheelState[3], wheels[3], wheelRL1);
		ConfigureWheelData (wheelState[4], wheels[4], wheelRR1);
		ConfigureWheelData (wheelState[5], wheels[5], wheelRR0);
		ConfigureWheelData (wheelState[6], wheels[6], dummyWheel);

		// The dummy wheel exists only to load the engine through the alternator brake, so it is
		// hidden and its collider disabled.
		dummyWheel.hidden  = true;
		dummyWheel.enabled = false;  // Disable the alternator brake wheel

		// Diesel Generator

		m_engine = new Engine();
		m_alternator = new Brake();

		m_engine.settings = engine;
		m_engine.clutchSettings.type = Engine.ClutchType.LockRatio;

		// The engine's only connection is through the alternator Brake to wheel 6. The motors
		// below are not connected to it.
		Block.Connect (wheels[6], m_alternator, m_engine);

		// AC Motors

		m_motorL = new ElectricMotor();
		m_motorR = new ElectricMotor();

		m_motorL.settings = acMotors;
		m_motorR.settings = acMotors;

		// Reductions

		m_reductionL = new Gear();
		m_reductionR = new Gear();

		// Differentials

		Differential differentialL = new Differential();
		Differential differentialR = new Differential();

		differentialL.settings.type = Differential.Type.Viscous;
		differentialR.settings.type = Differential.Type.Viscous;

		// Stiffness 0.95 nearly locks each side's two wheels together. Gear ratio 1 leaves
		// motorReductionRatio as the only reduction.
		differentialL.settings.powerStiffness = 0.95f;
		differentialR.settings.powerStiffness = 0.95f;
		differentialL.settings.coastStiffness = 0.95f;
		differentialR.settings.coastStiffness = 0.95f;

		differentialL.settings.gearRatio = 1.0f;
		differentialR.settings.gearRatio = 1.0f;

		// Left differential joins wheels 2 and 3 and right joins 4 and 5, so each motor drives one
		// side.
		Block.Connect (wheels[2], differentialL, 0);
		Block.Connect (wheels[3], differentialL, 1);
		Block.Connect (wheels[4], differentialR, 0);
		Block.Connect (wheels[5], differentialR, 1);

		// AC Motors and reductors

		Block.Connect (differentialL, m_reductionL, m_motorL);
		Block.Connect (differentialR, m_reductionR, m_motorR);

		// Steering

		m_steering = new Steering();
		m_steering.settings = steering;

		m_steering.AddWheel (wheelState[0], GetWheelLocalPosition (wheelState[0].wheelCol), Steering.SteeringMode.Steerable, 1.0f);
		m_steering.AddWheel (wheelState[1], GetWheelLocalPosition (wheelState[1].wheelCol), Steering.SteeringMode.Steerable, 1.0f);

		// Autothrottle and auto retarder

		m_autoThrottle.limitedOutput = true;
		m_autoThrottle.minOutput = 0.0f;
		m_autoThrottle.maxOutput = 1.0f;
		m_autoThrottle.proportionalMode = EdyCommonTools.PIDController.ProportionalMode.OnMeasurement;
		m_autoThrottle.input    = speed * 3.6f;
		m_autoThrottle.setpoint = 0.0f;
		m_autoThrottle.output   = 0.0f;
		m_autoThrottle.Initialize();
		m_autoThrottle.enabled  = true;

		m_autoRetarder.limitedOutput = true;
		m_autoRetarder.minOutput = 0.0f;
		m_autoRetarder.maxOutput = 1.0f;
		m_autoRetarder.proportionalMode = EdyCommonTools.PIDController.ProportionalMode.OnMeasurement;
		m_autoRetarder.input    = speed * 3.6f;
		m_autoRetarder.setpoint = 0.0f;
		m_autoRetarder.output   = 0.0f;
		m_autoRetarder.Initialize();
		m_autoRetarder.enabled  = false;

		// Controller

		m_gearMode       = 3;  // Neutral
		m_prevGearMode   = 3;
		
		data.Set (0, 6, m_gearMode);

		m_parkingBrakeState = 0.0f;

		m_throttleLockEnabled = false;
		m_autoRetarder.enabled = false;
		// A set speed equal to top speed means the retarder only acts near top speed until the
		// driver changes it.
		m_autoRetarderSpeedKph = topSpeedKph;

		m_telemetry.settings = telemetryWidget;
		m_telemetry.title = "Diesel Electric Controller";
		m_telemetry.richText = true;
	}


	/// <summary>
	/// Binds a collider to its wheel state and copies its radius and mass into the simulated wheel.
	/// Every wheel gets the same tireFriction.
	/// </summary>
	void ConfigureWheelData (WheelState ws, Wheel wheel, VPWheelCollider wheelCol, bool steerable = false)
	{
		ws.wheelCol = wheelCol;
		ws.steerable = steerable;

		wheel.tireFriction = tireFriction;
		wheel.ext.radius = wheelCol.radius;
		wheel.mass = wheelCol.mass;
	}

	/// <summary>
	/// Applies motor drive and retarder commands, blends retarding into the service brakes at low
	/// speed, ramps the load and parking brakes, and spreads the total torque over the wheels.
	/// </summary>
	void UpdateRearAxle (float steeringInput, int motorMode, float throttleInput, float retarderInput, float serviceBrakeInput, float arcServiceBrakeInput, bool loadBrake, bool parkingBrake)
	{
		// Normalize inputs and modes

		motorMode = Mathf.Clamp (motorMode, -1, 1);

		// AC Motors

		m_motorL.gearInput     = motorMode;
		m_motorR.gearInput     = motorMode;
		m_motorL.throttleInput = throttleInput;
		m_motorR.throttleInput = throttleInput;

		var absSpeedKph = MathUtility.FastAbs (speed * 3.6f);
		// Blends the retarder between the electric motors and the service brakes by ground speed.
		// At or below serviceBrakeSpeedKph (3.2) electricBrakeRatio is 0 and all retarding goes to
		// the service brakes. At or above combinedBrakeSpeedKph (4) it is 1 and all electric. At
		// 3.6 kph it is 0.5.
		var electricBrakeRatio = Mathf.InverseLerp (serviceBrakeSpeedKph, combinedBrakeSpeedKph, absSpeedKph);
		// Motors take brake pressure on a 0..100 scale. At 3.6 kph with retarder 0.8 this gives
		// 40.
		var brakePressure = electricBrakeRatio * retarderInput * 100.0f;
		m_motorL.brakePressure = brakePressure;
		m_motorR.brakePressure = brakePressure;

		// The service-brake share is what the motors don't take: at 3.6 kph with retarder 0.8 it
		// is at least 0.4.
		serviceBrakeInput = Mathf.Max (retarderInput * (1.0f - electricBrakeRatio), serviceBrakeInput); // Regenerative braking has precedence

		// Load brake

		if (loadBrake)
		{
			m_loadBrakeState = Mathf.MoveTowards (m_loadBrakeState, 1.0f, loadBrakeEngagementRate * Time.deltaTime);
		}
		else
		{
			m_loadBrakeState = Mathf.MoveTowards (m_loadBrakeState, 0.0f, loadBrakeDisengagementRate * Time.deltaTime);
		}

		// Service brakes

		m_frontServiceBrakeTorque = Mathf.Clamp01 (serviceBrakeInput + arcServiceBrakeInput) * maxFrontServiceBrakeTorque;
		m_rearServiceBrakeTorque  = Mathf.Clamp01 (serviceBrakeInput + m_loadBrakeState) * maxRearServiceBrakeTorque;

		// Parking brake

		if (parkingBrake)
		{
			m_parkingBrakeState = Mathf.MoveTowards (m_parkingBrakeState, 1.0f, parkingBrakeEngagementRate * Time.deltaTime);
		}
		else
		{
			m_parkingBrakeState = Mathf.MoveTowards (m_parkingBrakeState, 0.0f, parkingBrakeEngagementRate * Time.deltaTime);
		}

		var parkingBrakeFront = m_parkingBrakeState * maxFrontParkingBrakeTorque;
		var parkingBrakeRear  = m_parkingBrakeState * maxRearParkingBrakeTorque;

		// Combine both brakes

		var totalBrakeFront = m_frontServiceBrakeTorque + parkingBrakeFront;
		var totalBrakeRear  = m_rearServiceBrakeTorque + parkingBrakeRear;

		// Front torque is split in half over two wheels and rear torque in quarters over four.
		wheels[0].AddBrakeTorque (totalBrakeFront * 0.5f);
		wheels[1].AddBrakeTorque (totalBrakeFront * 0.5f);

		wheels[2].AddBrakeTorque (totalBrakeRear * 0.25f);
		wheels[3].AddBrakeTorque (totalBrakeRear * 0.25f);
		wheels[4].AddBrakeTorque (totalBrakeRear * 0.25f);
		wheels[5].AddBrakeTorque (totalBrakeRear * 0.25f);
	}

	/// <summary>
	/// Returns engine throttle 0..1. Outside the pass-through case, a proportional term drives the
	/// engine toward a ramped RPM target, and the driver's throttle is added only while bodyMoving
	/// is set.
	/// </summary>
	float ComputeEngineThrottle (int gear, float throttleInput, float brakePedalInput, bool bodyMoving)
	{
		var brakePedal = brakePedalInput > 0.05f;

		// In neutral with the body still and no brake pedal the throttle input is passed through

		if (gear == 0 && !bodyMoving && !brakePedal)
		{
			// While passing through, the target tracks actual RPM so a later ramp starts from
			// there.
			m_engineTargetRpm = m_engine.sensorRpm; // Engine target RPM captures the current RPM if the body isn't moving yet
			return throttleInput;
		}

		// Engine RPM target based on the gear and the movement of the vehicle

		var targetRpm = 0.0f;

		// Neutral without the pedal but with body motion keeps target 0, so the body-motion floor
		// below sets it.
		if (gear == 0 && brakePedal)
		{
			// Neutral and brake
			targetRpm = engineBrakeRpm;
		}
		else if (gear < 0 || gear > 1)
		{
			// Reverse or normal forward gear
			targetRpm = engineLowOperationRpm;
		}
		else if (gear == 1)
		{
			// High gear
			targetRpm = engineOperationRpm;
		}

		if (bodyMoving)
		{
			targetRpm = Mathf.Max (targetRpm, engineBodyMotionRpm);
		}

		m_engineTargetRpm = Mathf.MoveTowards (m_engineTargetRpm, targetRpm, engineRpmChangeRate * Time.deltaTime);

		// Final engine speed adjustment

		if (!bodyMoving)
		{
			throttleInput = 0.0f;
		}

		// Aims 0.4% above target with gain 0.02 per RPM: target 1600 means 1606.4, and at 1580 RPM
		// this gives 0.528. It saturates at 1 when the engine is about 50 RPM under and falls to 0
		// at 1606.4 RPM or above.
		var increase = Mathf.Clamp01 ((m_engineTargetRpm * 1.004f - m_engine.sensorRpm) * 0.02f);
		return Mathf.Clamp01 (increase + throttleInput);
	}

	(float retarderOutput, float arcServiceBrakeInput) ComputeDynamicRetarder (int gear, float retarderInput, float throttleInput)
	{
		var speedKph = speed * 3.6f;

		m_autoRetarder.SetParameters (autoRetarderPid.x, autoRetarderPid.y, autoRetarderPid.z);
		m_autoRetarder.input    = m_autoRetarderSpeedKph - MathUtility.FastAbs (speedKph);
		m_autoRetarder.setpoint = 0.0f;

		// Active only when requested, with throttle under 0.05, in motor mode 0 or 1, and below
		// set speed plus arcMaxSpeedDiffKph. The speed here is signed, so backward rolling passes
		// the speed check.
		if (autoRetarderInput && throttleInput < 0.05f && (gear == 0 || gear == 1) && speedKph < m_autoRetarderSpeedKph + arcMaxSpeedDiffKph)
		{
			m_autoRetarder.enabled = true;
		}
		else
		{
			m_autoRetarder.enabled = false;
		}

		// Computed on every update even when disabled. The output is used only when enabled.
		m_autoRetarder.Compute();

		var retarderOutput = m_autoRetarder.output;
		var arcServiceBrakeInput = 0.0f;
		if (m_autoRetarder.enabled) 
		{
			retarderInput = Mathf.Max (retarderInput, retarderOutput);

			// Only apply the service brakes to the front wheels

			arcServiceBrakeInput = retarderOutput * arcFrontServiceBrakeRatio;
		}

		VPTelemetry.customData += string.Format ("ARC: {0} {1:F1}, {2:F1} -> {3,6:F3} ({4,5:F3})\n", m_autoRetarder.enabled, MathUtility.FastAbs (speedKph), m_autoRetarderSpeedKph, retarderOutput, retarderInput);

		return (retarderInput, arcServiceBrakeInput);
	}

	/// <summary>
	/// Returns the motor throttle after speed limiting. Latched throttle lock replaces the driver's
	/// throttle with the PID output, and in motor gears the PID output caps it.
	/// </summary>
	float ComputeElectricThrottle (int gear, float throttleInput, bool anyBrakePressed)
	{
		var isMotorGear = (gear > 1 || gear < 0);

		// Speed limitation

		var speedLimit = 0.0f;

		if (gear > 1)
		{
			// Forward slow gear

			if (m_throttleLockEnabled)
			{
				speedLimit = Mathf.Min (m_throttleLockSpeedKph, maxSlowSpeedKph);
			}
			else
			{
				speedLimit = maxSlowSpeedKph;
			}
		}
		else if (gear < 0)
		{
			// Reverse gear
			speedLimit = maxReverseSpeedKph;
		}
		else
		{
			// Neutral gear, do not force speed limitation
			speedLimit = m_throttleLockSpeedKph;
		}

		// Throttle lock logic

		var speedKph = speed * 3.6f;

		m_autoThrottle.SetParameters (throttleLockPid.x, throttleLockPid.y, throttleLockPid.z);
		m_autoThrottle.input    = MathUtility.FastAbs (speedKph);
		m_autoThrottle.setpoint = speedLimit;

		// Engaging needs the request, no brake, forward motion above throttleLockMinSpeedKph,
		// throttle above 0.95 and motor mode above 0. Staying engaged needs the same gear and a
		// speed within throttleLockMaxSpeedDiffKph of the locked speed. For example, locked at 40
		// kph, it drops at 45.1 kph.
		if (throttleLockInput && !anyBrakePressed && speedKph > throttleLockMinSpeedKph 
			&& (m_throttleLockEnabled || throttleInput > 0.95f) 
			&& (!m_throttleLockEnabled || MathUtility.FastAbs (speedKph - m_throttleLockSpeedKph) < throttleLockMaxSpeedDiffKph)
			&& (!m_throttleLockEnabled || m_throttleLockGear == gear) && gear > 0)
		{
			// Within the speed range, the throttle is about to reach 100%, and the gear is steady (not changing).

			if (!m_throttleLockEnabled)
			{
				// Capture the gear and the speed associated with the lock
				m_throttleLockGear = gear;
				m_throttleLockSpeedKph = speedKph;
			}

			m_throttleLockEnabled = true;
		}
		else 
		{
			// Outside of the speed range or the gear is changing.
			m_throttleLockEnabled = false;
			// Assigns the public request field, so a request that fails any condition in an update
			// is dropped and must be made again.
			throttleLockInput = false;
		}

		m_autoThrottle.Compute();

		var autoThrottle = m_autoThrottle.output;

		if (m_throttleLockEnabled)
		{
			throttleInput = autoThrottle;
		}
		else if (isMotorGear)
		{
			// Autothrottle is only a cap
			throttleInput = Mathf.Min (throttleInput, autoThrottle);
		}

		VPTelemetry.customData += string.Format ("TL: {0} {1:F1}, {2:F1} -> {3,6:F3} ({4,5:F3})\n", m_throttleLockEnabled, MathUtility.FastAbs (speedKph), speedLimit, autoThrottle, throttleInput);

		return throttleInput;
	}


	/// <summary>
	/// Per-update control path. The call order matters: engine throttle uses the raw throttle, the
	/// retarder sees the throttle after lock and interlocks, and UpdateRearAxle applies the final
	/// values.
	/// </summary>
	protected override void DoUpdateBlocks ()
	{
		// Cleared every update; TL, ARC and HBR lines are appended in that order.
		VPTelemetry.customData = "";

		// Inputs

		var input = data.Get (0);
		// Ignition is passed to the engine as the raw integer. A negative value also resets the
		// ARC set speed below.
		var ignitionInput      = input[9];
		var throttleInput      = Mathf.Clamp01 (input[1] / 10000.0f);
		var brakePedalInput    = Mathf.Clamp01 (input[2] / 10000.0f);
		var serviceBrakeInput  = Mathf.Clamp01 (input[4] / 10000.0f);
		var steeringInput      = Mathf.Clamp (input[0] / 10000.0f, -1.0f, 1.0f);

		// Clamped to the valid mode range. Zero or out-of-range inputs map to 1 (parking) or 5.
		m_gearMode = Mathf.Clamp (input[6], 1, 5);

		// Gear switch guard: forward modes can't be engaged while rolling backwards, nor reverse while rolling forward

		if (m_gearMode != m_prevGearMode)
		{
			// Forward modes are refused while rolling backward faster than gearChangeMaxSpeedKph,
			// and reverse while rolling forward. Parking and neutral are always accepted.
			if (((m_gearMode == 4 || m_gearMode == 5) && speed < -gearChangeMaxSpeedKph / 3.6f) ||
				(m_gearMode == 2 && speed > gearChangeMaxSpeedKph / 3.6f))
			{
				// The refused request is overwritten in input slot 6 by DoUpdateData, so the input
				// shows the kept mode.
				m_gearMode = m_prevGearMode;
			}
			else
			{
				m_prevGearMode = m_gearMode;
			}
		}

		// Rear axle operation modes

		var parkingBrake       = m_gearMode == 1;
		// The load brake needs a running engine. Motor mode is gear mode minus 3 (reverse -1,
		// neutral 0, forward 1 or 2), and parking forces 0.
		var loadBrake          = loadBrakeInput && m_engine.sensorWorking;
		var motorMode          = parkingBrake ? 0 
		                       : Mathf.Clamp (m_gearMode - 3, -1, 2); // Shifted 3 modes

		// Generation

		m_engine.ignitionInput = ignitionInput;
		m_engine.throttleInput = ComputeEngineThrottle (motorMode, throttleInput, brakePedalInput, bodyMoving);

		// Auto Throttle Lock

		var anyBrakePressed = serviceBrakeInput >= 0.02f || brakePedalInput >= 0.02f || loadBrake;
		throttleInput = ComputeElectricThrottle (motorMode, throttleInput, anyBrakePressed);

		// Interlocks

		if (m_gearMode == 3 || !m_engine.sensorWorking)
		{
			// No traction in neutral or with the engine stopped
			motorMode = 0;
			throttleInput = 0.0f;
		}

		if (ignitionInput < 0)
		{
			m_autoRetarderSpeedKph = topSpeedKph;
		}

		// Dynamic retarder, driven by the brake pedal

		var (retarderInput, arcServiceBrakeInput) = ComputeDynamicRetarder (motorMode, brakePedalInput, throttleInput);

		// Transmission and brakes

		UpdateRearAxle (steeringInput, motorMode, throttleInput, retarderInput, serviceBrakeInput, arcServiceBrakeInput, loadBrake, parkingBrake);

		// Hydraulic brake ratio for display

		m_totalHydraulicBrakeRatio = Mathf.Clamp01 ((m_frontServiceBrakeTorque + m_rearServiceBrakeTorque) / (maxFrontServiceBrakeTorque + maxRearServiceBrakeTorque));

		VPTelemetry.customData += string.Format ("HBR: {0:0.0000}", m_totalHydraulicBrakeRatio);

		// Steering

		m_steering.steerInput = steeringInput;
		m_steering.DoUpdate();

		// AC Motor transmission reduction ratio

		m_reductionL.ratio = motorReductionRatio;
		m_reductionR.ratio = motorReductionRatio;
	}


	/// <summary>
	/// Scales values by 1000 into integers for output channel 0/1 slots. Also writes the accepted
	/// gear mode and the brake-light flag into input channel 0.
	/// </summary>
	protected override void DoUpdateData ()
	{
		// Send information to the VehicleBase data structure

		var output = data.Get (1);

		output[0]  = (int)(speed * 1000.0f);
		output[1]  = (int)(m_engine.sensorRpm * 1000.0f);
		output[2]  = m_engine.sensorStalled ? 1 : 0;
		output[3]  = m_engine.sensorWorking ? 1 : 0;
		output[4]  = m_engine.sensorStarting ? 1 : 0;
		output[5]  = m_engine.sensorRpmLimiter ? 1 : 0;
		output[7]  = (int)(m_engine.sensorFlywheelTorque * 1000.0f);
		output[8]  = (int)(m_engine.sensorPower * 1000.0f);
		// Negative engine load is reported as -1 instead of a scaled value.
		output[6]  = m_engine.sensorLoad < 0.0f ? -1 : (int)(m_engine.sensorLoad * 1000.0f);
		output[9]  = (int)(m_engine.sensorFuelRate * 1000.0f);
		output[21] = (int)(m_engine.CalculateInstantFuelConsumption (speed) * 1000.0f);
		output[13] = m_gearMode;
		output[16] = (int)(0.5f * (m_motorR.sensorRpm + m_motorL.sensorRpm) * 1000.0f);
		output[22] = (int)(m_steering.steerInput * 10000.0f);

		var input = data.Get (0);

		input[6] = m_gearMode;

		// AC Motors Mechanical Torque

		var mtL = m_motorL.sensorLoad < 0.0f ? m_motorL.sensorMechanicalTorque : 0.0f;
		var mtR = m_motorR.sensorLoad < 0.0f ? m_motorR.sensorMechanicalTorque : 0.0f;
		var motorTq = mtL + mtR;

		output[15] = (int)(0.5f * motorTq * 1000.0f);

		// Brake lights

		input[8] = MathUtility.FastAbs (motorTq) > 0.0f ? 1 : 0;

		// Telemetry

		if (showTelemetry)
		{
			m_telemetryText.Clear();

			// The alternator line shows brake ratio times max torque.
			m_telemetryText.Append (string.Format ("Alternator brake: {0,6:F0}\n", m_alternator.brakeRatio * m_alternator.maxTorque));

			m_telemetryText.Append ("AC Motors (L/R)\n");
			m_telemetryText.Append (string.Format ("    Gear:           {0,4}    {1,4}\n", m_motorL.gearInput, m_motorR.gearInput));
			m_telemetryText.Append (string.Format ("    Drive:        {0,6:F3}  {1,6:F3}\n", m_motorL.throttleInput, m_motorR.throttleInput));
			m_telemetryText.Append (string.Format ("    Retarder:     {0,6:F3}  {1,6:F3}\n", m_motorL.brakePressure/100f, m_motorR.brakePressure/100f));
			m_telemetryText.Append (string.Format ("    Load:         {0,6:F3}  {1,6:F3}\n", m_motorL.sensorLoad, m_motorR.sensorLoad));
			m_telemetryText.Append (string.Format ("    Rpm:            {0,4:F0}    {1,4:F0}\n", m_motorL.sensorRpm, m_motorR.sensorRpm));
			m_telemetryText.Append (string.Format ("    Torque:       {0,6:F0}  {1,6:F0}\n", m_motorL.sensorMechanicalTorque, m_motorR.sensorMechanicalTorque));
			m_telemetryText.Append (string.Format ("    Power (kW):   {0,6:F0}  {1,6:F0}\n", m_motorL.sensorElectricalPower/1000.0f, m_motorR.sensorElectricalPower/1000.0f));

			m_telemetry.text = m_telemetryText.ToString();
		}
	}

	//---------------------------------------------------------------------

	void OnGUI ()
	{
		// The telemetry text is built in DoUpdateData only while this flag is set.
		if (!showTelemetry) return;

		m_telemetry.OnGUI();
	}

	//---------------------------------------------------------------------

	public void IncreaseAutoRetarderSpeed ()
	{
		m_autoRetarderSpeedKph += arcDeltaSpeedKph;
		m_autoRetarderSpeedKph = Mathf.Clamp(m_autoRetarderSpeedKph, arcMinSpeedKph, topSpeedKph);
	}

	public void DecreaseAutoRetarderSpeed ()
	{
		m_autoRetarderSpeedKph -= arcDeltaSpeedKph;
		m_autoRetarderSpeedKph = Mathf.Clamp(m_autoRetarderSpeedKph, arcMinSpeedKph, topSpeedKph);
	}

	/// <summary>
	/// Rounds the current speed to the nearest step: 37.3 kph with step 0.5 gives 37.5. Reversing
	/// gives a negative value that clamps to arcMinSpeedKph.
	/// </summary>
	public void SetCurrentAutoRetarderSpeed ()
	{
		var delta = Mathf.Abs (arcDeltaSpeedKph);
		m_autoRetarderSpeedKph = Mathf.Round (speed * 3.6f / delta) * delta;
		m_autoRetarderSpeedKph = Mathf.Clamp(m_autoRetarderSpeedKph, arcMinSpeedKph, topSpeedKph);
	}

	//------------------------------------------------------------------------
	// Inherited vehicle properties
	//------------------------------------------------------------------------

	public override int GetWheelIndex (int axle, VehicleBase.WheelPos position = VehicleBase.WheelPos.Default)
	{
		// Axle 0 maps positions to slots 0 and 1. Axle 1 maps positions to slots 2 to 5, clamping
		// out-of-range positions. The dummy wheel in slot 6 is never returned, and other axles
		// give -1.
		if (axle == 0)
		{
			var p = (int)position;
			if (p < 0) p = 0;
			else if (p >= 2) p = 1;
			return p;
		}
		else if (axle == 1)
		{
			var p = (int)position;
			if (p < 0) p = 0;
			else if (p >= 4) p = 3;
			return p + 2;
		}
		else
		{
			return -1;
		}
	}

	public override int GetAxleCount ()
	{
		return 2;
	}

	public override int GetWheelsInAxle (int axle)
	{
		if (axle == 0) return 2;
		else if (axle == 1) return 4;
		else return 0;
	}

	/// <summary>
	/// Exposes the engine and the settings objects held in this component. Any other type gives
	/// null.
	/// </summary>
	public override object GetInternalObject (System.Type type)
	{
		if (type == typeof(Engine)) return m_engine;
		if (type == typeof(Engine.Settings)) return engine;
		if (type == typeof(Steering.Settings)) return steering;
		return null;
	}
}

}

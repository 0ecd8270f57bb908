// Working replacement for the common-tools library, which no registry serves: only the members the
// controller calls. PIDController is a real PID; GUITextBox is a plain stand-in that writes its text
// to standard output in place of drawing it on screen.

using System;
using UnityEngine;


namespace EdyCommonTools
{

public static class MathUtility
{
	public static float FastAbs (float value) => value < 0.0f ? -value : value;
}

//-------------------------------------------------------------------------

public class PIDController
{
	public enum ProportionalMode { OnError, OnMeasurement }

	public float input;
	public float setpoint;
	public float output;
	public bool enabled = true;

	public bool limitedOutput;
	public float minOutput;
	public float maxOutput;
	public ProportionalMode proportionalMode = ProportionalMode.OnError;

	float m_kp;
	float m_ki;
	float m_kd;
	float m_sum;       // Integral term, plus the proportional term when it acts on the measurement
	float m_lastInput;

	public void SetParameters (float kp, float ki, float kd)
	{
		m_kp = kp;
		m_ki = ki;
		m_kd = kd;
	}

	// Starts from the current input and output so the next Compute makes no jump.
	public void Initialize ()
	{
		m_lastInput = input;
		m_sum = Limit (output - (proportionalMode == ProportionalMode.OnError ? m_kp * (setpoint - input) : 0.0f));
	}

	// Runs once a fixed step. While disabled the output is left as it is, ready to resume without a jump.
	public void Compute ()
	{
		if (!enabled)
		{
			Initialize();
			return;
		}

		var dt = Time.deltaTime;
		var error = setpoint - input;
		var inputChange = input - m_lastInput;
		m_lastInput = input;

		m_sum += m_ki * error * dt;
		if (proportionalMode == ProportionalMode.OnMeasurement) m_sum -= m_kp * inputChange;
		m_sum = Limit (m_sum);

		var proportional = proportionalMode == ProportionalMode.OnError ? m_kp * error : 0.0f;
		var derivative = dt > 0.0f ? m_kd * inputChange / dt : 0.0f;
		output = Limit (proportional + m_sum - derivative);
	}

	float Limit (float value)
	{
		return limitedOutput ? Mathf.Clamp (value, minOutput, maxOutput) : value;
	}
}

//-------------------------------------------------------------------------

public class GUITextBox
{
	public class Settings
	{
		public Font font;
	}

	public Settings settings = new Settings();
	public string title = "";
	public string text = "";
	public bool richText;

	public void OnGUI ()
	{
		Console.WriteLine (title);
		Console.Write (text);
	}
}

}

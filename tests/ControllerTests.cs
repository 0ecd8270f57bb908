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
	// Job 1: set up the truck

	[Fact]
	public void SetUpJoinsEachRearPairToItsOwnMotorAndTheDummyWheelToTheEngine ()
	{
		var truck = Truck.Build();

		Assert.Equal (new[] { true, true, false, false, false, false, false }, truck.wheelState.Select (ws => ws.steerable));
		Assert.Equal (new[] { truck.wheelRL0, truck.wheelRL1, truck.wheelRR1, truck.wheelRR0 }, truck.wheelState.Skip (2).Take (4).Select (ws => ws.wheelCol));
		Assert.True (truck.dummyWheel.hidden);
		Assert.False (truck.dummyWheel.enabled);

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

		Assert.Equal (3, truck.data.Get (0)[6]);
		Assert.Equal (truck.topSpeedKph, truck.autoRetarderSpeedKph);
	}

	[Fact]
	public void SetUpWithAMissingWheelColliderLogsAndBuildsNothing ()
	{
		var error = new StringWriter();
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
}

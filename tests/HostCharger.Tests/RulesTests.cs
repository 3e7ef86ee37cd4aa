/*
 * Unit tests for the rule and input classes, driven with plain numbers and flags and no host.
 * Later asserts in each test depend on the state earlier calls left behind. The assembly attribute
 * turns off parallel runs because the HostTest scenarios replace the process-wide Console output
 * and the host keeps static state.
 */
using System;
using HostCharger;
using PersonalGamepad;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ChargerRulesTests {
	[Fact]
	public void MovementFillsEnergyThenTheLaserBarNeverWhileFiring() {
		ChargerRules rules = new ChargerRules();
		// From energy 10, walking 10 s adds 0.06 and walking with running adds 0.16; with the
		// first flag false nothing is added; a long walk stops at the cap of 20.
		rules.RecoverMovement(10d, true, false, false); Assert.Equal(10.06, rules.Energy, 6);
		rules.RecoverMovement(10d, true, true, false); Assert.Equal(10.22, rules.Energy, 6);
		rules.RecoverMovement(10d, false, true, false); Assert.Equal(10.22, rules.Energy, 6);
		rules.RecoverMovement(1000d, true, true, false); Assert.Equal(20d, rules.Energy);
		// The laser bar stays empty on the call that filled energy and while the last flag is set;
		// after that, walking adds 0.02 a second and walking with running adds 0.05.
		Assert.Equal(0d, rules.LaserCharge);
		rules.RecoverMovement(1d, true, false, true); Assert.Equal(0d, rules.LaserCharge);
		rules.RecoverMovement(1d, true, false, false); Assert.Equal(0.02, rules.LaserCharge, 6);
		rules.RecoverMovement(1d, true, true, false); Assert.Equal(0.07, rules.LaserCharge, 6);
		rules.RecoverMovement(100d, true, true, false); Assert.Equal(1d, rules.LaserCharge);
		// SpendLaser returns what it took: 0.125 for 1 s, then only the 0.875 left when asked for
		// 100 s, leaving nothing to fire.
		Assert.Equal(0.125, rules.SpendLaser(1d), 6);
		Assert.Equal(0.875, rules.SpendLaser(100d), 6);
		Assert.False(rules.CanFireLaser);
	}

	[Fact]
	public void StationRecoveryIsCappedByRateRoomAndStationCharge() {
		ChargerRules rules = new ChargerRules();
		double station = 1d;
		// Each energy unit costs 0.05 of station charge: 2 units take it from 1.0 to 0.9, a
		// station at 0.05 yields only 1 unit, and 100 s later the room left to 20 caps the gain at
		// 7.
		Assert.Equal(2d, rules.RecoverAtStation(1d, 0.005, ref station), 6);
		Assert.Equal(0.9, station, 6);
		station = 0.05;
		Assert.Equal(1d, rules.RecoverAtStation(1d, 0.005, ref station), 6);
		Assert.Equal(0d, station, 6);
		Assert.Equal(0d, rules.RecoverAtStation(1d, 0.005, ref station));
		station = 1d;
		Assert.Equal(7d, rules.RecoverAtStation(100d, 0.005, ref station), 6);
		Assert.True(rules.IsFull);
	}

	[Fact]
	public void SpeedStepsDownAtTenSixAndTwoEnergy() {
		ChargerRules rules = new ChargerRules();
		Assert.Equal(1d, rules.MovementMultiplier);
		// Energy starts at 10: below 10 the multiplier is 0.9 (9.5 and 6.0), below 6 it is 0.7
		// (5.5 and 2.0), and below 2 it is 0.5 (1.5).
		rules.Spend(0.5); Assert.Equal(0.9, rules.MovementMultiplier);
		rules.Spend(3.5); Assert.Equal(0.9, rules.MovementMultiplier);
		rules.Spend(0.5); Assert.Equal(0.7, rules.MovementMultiplier);
		rules.Spend(3.5); Assert.Equal(0.7, rules.MovementMultiplier);
		rules.Spend(0.5); Assert.Equal(0.5, rules.MovementMultiplier);
		Assert.True(rules.CanTumbleZap);
		rules.Spend(0.75); Assert.False(rules.CanTumbleZap);
		Assert.Equal(0.75, rules.Spend(5d));
	}

	[Fact]
	public void ChargePercentPerMemoryRefusesNoBars() {
		Assert.Equal(25d, ChargerRules.ChargePercentPerMemory(8));
		Assert.Throws<ArgumentOutOfRangeException>(() => ChargerRules.ChargePercentPerMemory(0));
	}
}

public class ChargerInputTests {
	[Fact]
	public void OneChordLatchesOneActionUntilBothButtonsAreReleased() {
		ChargerInput input = new ChargerInput();
		input.Step(true, true, true, true, 5);
		Assert.True(input.PressStarted && input.ChargeHeld);
		input.Step(true, true, true, true, 5);
		Assert.True(input.ChargeHeld && !input.PressStarted);
		// After Block nothing latches until a step has the second and third flags both false; a
		// fresh press with the fourth flag false and 0 last then starts the laser.
		input.Block();
		input.Step(true, true, true, true, 5); Assert.False(input.ChargeHeld);
		input.Step(true, true, false, true, 5); Assert.False(input.ChargeHeld);
		input.Step(true, false, false, true, 5);
		input.Step(true, true, true, false, 0);
		Assert.True(input.PressStarted && input.LaserHeld);
	}

	[Fact]
	public void ASwappedOrDroppedBatteryOrAPickupMidLaserEndsTheAction() {
		ChargerInput input = new ChargerInput();
		input.Step(true, true, true, true, 5); input.Step(true, true, true, true, 6);
		Assert.False(input.ChargeHeld);
		input.Step(true, false, false, false, 0); input.Step(true, true, true, true, 5); input.Step(true, true, true, false, 0);
		Assert.False(input.ChargeHeld || input.LaserHeld);
		input.Step(true, false, false, false, 0); input.Step(true, true, true, false, 0); input.Step(true, true, true, true, 6);
		Assert.False(input.ChargeHeld || input.LaserHeld);
		input.Step(true, true, true, true, 6);
		Assert.False(input.ChargeHeld || input.LaserHeld);
	}

	[Fact]
	public void ANonBatteryObjectDoesNothing() {
		ChargerInput input = new ChargerInput();
		input.Step(true, true, true, true, 0);
		Assert.True(input.PressStarted);
		Assert.False(input.ChargeHeld || input.LaserHeld);
	}
}

public class GateTests {
	[Fact]
	public void AButtonHeldAtAResetStaysDisarmedUntilReleased() {
		ButtonGate gate = new ButtonGate();
		// A reset given while the button is held disarms it until a release and a new press, but a
		// reset given with the button up leaves the next press reported.
		Assert.False(gate.Sample(true, true, true));
		Assert.False(gate.Sample(true, true));
		Assert.False(gate.Sample(false, true));
		Assert.True(gate.Sample(true, true));
		Assert.False(gate.Sample(false, true, true));
		Assert.True(gate.Sample(true, true));
	}

	[Fact]
	public void DownAndUpOnlyWhileAllowed() {
		CombinedGate gate = new CombinedGate();
		gate.Sample(true, false, true); Assert.True(gate.Down && gate.Held);
		gate.Sample(false, true, true); Assert.False(gate.Down || gate.Up);
		gate.Sample(true, true, false); Assert.False(gate.Held || gate.Up);
		gate.Sample(false, true, true); Assert.True(gate.Down);
		gate.Sample(false, false, true); Assert.True(gate.Up && !gate.Held);
	}

	[Fact]
	public void AReservedPressStaysHiddenThroughItsReleaseFrame() {
		ReservationGate gate = new ReservationGate();
		// A press that begins while the first flag is set stays hidden, even after that flag
		// drops, through the step with the third flag set; a press already held when the flag rose
		// is never hidden, and a false fourth flag hides nothing.
		Assert.False(gate.Sample(false, true, false, true));
		Assert.False(gate.Sample(true, true, false, true));
		Assert.False(gate.Sample(true, false, false, true));
		Assert.True(gate.Sample(true, true, false, true));
		Assert.True(gate.Sample(false, true, false, true));
		Assert.True(gate.Sample(false, false, true, true));
		Assert.False(gate.Sample(false, false, false, true));
		Assert.True(gate.Sample(true, true, false, true));
		Assert.False(gate.Sample(true, true, false, false));
		Assert.False(gate.Sample(false, false, true, true));
	}
}

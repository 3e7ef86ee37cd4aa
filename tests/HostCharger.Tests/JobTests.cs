using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HostCharger;
using HostRoleSeries;
using UnityEngine;
using Xunit;

public class StartTests : HostTest {
	[Fact]
	public void PluginsLoadInOrderAndTheSelectedChargerShowsItsHud() {
		string log = Start("", Select);
		Assert.True(log.IndexOf("Loading [HostRoleSelector 1.0.0]") < log.IndexOf("Loading [HostCharger 0.2.6]"));
		Assert.Equal("hud: CHARGER, energy 10.000, 10 of 20 segments full, laser 0%", Status("hud"));
	}
}

public class RoleMenuTests : HostTest {
	[Fact]
	public void TheMenuSelectsChargerBlocksInputAndDeselectingStopsIt() {
		Start("", "press F10; wait 0.1; release F10");
		Assert.True(RoleMenu.InputBlocked);
		Assert.Contains(GUI.LastFrame, d => d.Kind == "label" && d.Text.StartsWith("20 main energy capacity"));
		Run("click Charger; wait 0.1; press F10; wait 0.1; release F10; wait 0.5; grab Flashlight; press R; press E; wait 0.5");
		Assert.True(RoleMenu.IsSelected(Plugin.Id));
		Assert.Contains("charging yes", Status("battery Flashlight"));
		Run("press F10; wait 0.1; release F10; click Charger; wait 0.1; press F10; wait 0.1; release F10; wait 0.5");
		Assert.False(RoleMenu.IsSelected(Plugin.Id));
		Assert.Contains("charging no", Status("battery Flashlight"));
		Assert.Equal(0, Carriers(""));
		Assert.Equal("hud: none", Status("hud"));
	}
}

public class RechargeTests : HostTest {
	[Fact]
	public void AHeldBatteryIsRechargedThroughTheDroneBeam() {
		string log = Start("", Select + "; grab Flashlight; press R; press E; wait 0.5");
		Assert.Contains("Charge beam carrier=Items/Item Drone Battery", log);
		Assert.Matches(@"toggle yes, hit point \(2.00, 1.00, 2.00\), magnet yes, state Attached, line \(0.29, 1.30, 0.40\) -> \(2.00, 1.00, 2.00\)", Status("carrier Item Drone Battery"));
		Assert.StartsWith("hud: RECHARGE", Status("hud"));
		Run("wait 1.5");
		Assert.Equal("battery Flashlight: life 100.0%, bars 4/4, charging no, stat Flashlight/1 = 100", Status("battery Flashlight"));
		Assert.Equal(0, Carriers("Item Drone Battery"));
		Assert.StartsWith("hud: CHARGER, energy 7.600", Status("hud"));
		Run("release R; release E; grab Crate; wait 0.1; press R; press E; wait 1");
		Assert.Equal(0, Carriers("Item Drone Battery"));
		Assert.StartsWith("hud: CHARGER, energy 7.600", Status("hud"));
	}

	[Fact]
	public void WalkingAndRunningRefillEnergyStandingAndTumblingDoNot() {
		Start("", Select + "; wait 2");
		Assert.Contains("energy 10.000", Status("hud"));
		Run("press W; wait 10");
		Assert.Contains("energy 10.060", Status("hud"));
		Run("press LeftShift; wait 10; release W; release LeftShift");
		Assert.Contains("energy 10.220", Status("hud"));
		Run("press Q; press W; wait 0.9; release W; release Q; wait 0.5");
		Assert.Contains("energy 10.220", Status("hud"));
	}

	[Fact]
	public void LowEnergySlowsThePlayerButNotInShopsOrWithoutTheRole() {
		const string spend = "; grab Flashlight; press R; press E; wait 2; release R; release E; press W; wait 0.5";
		Start("", Select + spend);
		Assert.Contains("speed 2.70 (MoveSpeed 3.00)", Status("player"));
		Run("release W; stage; wait 0.1" + spend + "; release W; stage; wait 0.1" + spend);
		Assert.Contains("speed 2.10", Status("player"));
		Run("release W; stage; wait 0.1" + spend);
		Assert.Contains("speed 1.50", Status("player"));
		Run("release W; shop; press W; wait 0.5");
		Assert.Contains("speed 3.00", Status("player"));
		Run("stage; press F10; wait 0.1; release F10; click Charger; wait 0.1; press F10; wait 0.1; release F10; wait 0.5");
		Assert.Contains("speed 3.00", Status("player"));
	}

	[Fact]
	public void AStageKeepsTheEnergyAndStopsActivitiesANewRunResetsIt() {
		Start("", Select + "; grab Flashlight; press R; press E; wait 0.6; stage; wait 0.1");
		Assert.Equal(0, Carriers("Item Drone Battery"));
		Assert.Matches(@"energy 9\.\d+", Status("hud"));
		Run("release R; release E; " + FillLaser + "; menu; stage; wait 0.1");
		Assert.Equal("hud: CHARGER, energy 10.000, 10 of 20 segments full, laser 0%", Status("hud"));
	}
}

public class LaserTests : HostTest {
	[Fact]
	public void TheEyeLaserHurtsTheEnemyInFrontAndEndsWhenEmptyOrReleased() {
		string log = Start("", Select + "; " + FillLaser + "; grab Crate; press R; press E; wait 0.5");
		Assert.Equal(0, Carriers("Item Gun Laser"));
		log = Run("release R; release E; goto Enemy; drop; wait 0.1; press R; press E; wait 1");
		Assert.Contains("Laser carrier=Items/Item Gun Laser", log);
		Assert.Contains("Laser hitbox restored: world scale=(1.00, 1.00, 1.00)", log);
		Assert.Contains("state Shooting, beam on", Status("carrier Item Gun Laser"));
		Assert.Contains("health 90, stunned no, hurt by Player Avatar", Status("enemy"));
		Assert.NotEqual("investigate: none", Status("investigate"));
		Assert.Matches("hud: LASER, .* laser 8[89]%", Status("hud"));
		Run("release E; wait 0.1");
		Assert.Equal(0, Carriers("Item Gun Laser"));
		Run("press E; wait 8; release R; release E");
		Assert.Equal(0, Carriers("Item Gun Laser"));
		Assert.EndsWith("laser 0%", Status("hud"));
		Run("wait 0.3; press R; press E; wait 0.5");
		Assert.Equal(0, Carriers("Item Gun Laser"));
		Assert.Equal("eyes: normal", Status("eyes"));
	}

	[Fact]
	public void EyesAreYellowWhileLaserChargeRemainsAndTheRoleActs() {
		Start("", Select + "; " + FillLaser);
		Assert.Equal("eyes: Yellow", Status("eyes"));
		Run("press F10; wait 0.1; release F10; click Charger; wait 0.25");
		Assert.Equal("eyes: normal", Status("eyes"));
	}
}

public class StationTests : HostTest {
	[Fact]
	public void TheStationRechargesTheChargerWhileInItsArea() {
		Start("", Select + "; goto Charging Station; wait 3");
		Assert.StartsWith("hud: CHARGER, energy 16.000", Status("hud"));
		Assert.Equal("station Charging Station: charge 73.0%, total 72, crystals 8, charging yes, segment 8/10", Status("station"));
		Run("goto Enemy; wait 0.1");
		Assert.Contains("charging no", Status("station"));
		Run("goto Charging Station; wait 3");
		Assert.StartsWith("hud: CHARGER, energy 20.000", Status("hud"));
		Assert.Contains("charge 55.0%, total 54, crystals 6, charging no", Status("station"));
		Level<ChargingStation>().chargeFloat = 0f;
		Run("stage; goto Charging Station; wait 1; shop; goto Charging Station; wait 1");
		Assert.Contains("charge 100.0%, total 100, crystals 10, charging no", Status("station"));
	}
}

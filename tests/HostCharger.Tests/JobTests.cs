/*
 * Scenario tests that run whole games through HostTest. Each test starts a fresh host with a
 * config file and a semicolon-separated command script, then checks the printed log, the status
 * lines and a few static flags for the Charger role. Start returns everything printed so far,
 * while Run returns only the text its own commands add. Steps build on each other, so reordering
 * them changes the energy, laser and input state that later asserts expect.
 */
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
		// The chainloader's loading lines must show the role selector before HostCharger, compared
		// by position in the log.
		Assert.True(log.IndexOf("Loading [HostRoleSelector 1.0.0]") < log.IndexOf("Loading [HostCharger 0.2.6]"));
		// A newly selected Charger reads energy 10 against a capacity of 20, shown as 10 of 20
		// segments, with an empty laser bar.
		Assert.Equal("hud: CHARGER, energy 10.000, 10 of 20 segments full, laser 0%", Status("hud"));
	}
}

public class RoleMenuTests : HostTest {
	[Fact]
	public void TheMenuSelectsChargerBlocksInputAndDeselectingStopsIt() {
		// One F10 press and release opens the role menu and leaves it open, so game input is
		// blocked and the Charger's capacity label is drawn.
		Start("", "press F10; wait 0.1; release F10");
		Assert.True(RoleMenu.InputBlocked);
		Assert.Contains(GUI.LastFrame, d => d.Kind == "label" && d.Text.StartsWith("20 main energy capacity"));
		Run("click Charger; wait 0.1; press F10; wait 0.1; release F10; wait 0.5; grab Flashlight; press R; press E; wait 0.5");
		Assert.True(RoleMenu.IsSelected(Plugin.Id));
		Assert.Contains("charging yes", Status("battery Flashlight"));
		// Select clicks Charger a second time, deselecting it; the flashlight charge must stop,
		// every carrier go and the HUD clear.
		Run(Select);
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
		// Charging the flashlight from its starting 40% (see the config tests) to full costs 2.4
		// energy, 10 to 7.6, and the carrier is then removed.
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
		// Walking 10 s adds 0.06 (0.006 a second); holding LeftShift as well for another 10 s adds
		// 0.16, the same steps ChargerRules.RecoverMovement takes.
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
		// 2.70, 2.10 and 1.50 are 0.9, 0.7 and 0.5 times MoveSpeed 3.00, the multipliers
		// ChargerRules gives as energy falls.
		Assert.Contains("speed 2.70 (MoveSpeed 3.00)", Status("player"));
		Run("release W; stage; wait 0.1" + spend + "; release W; stage; wait 0.1" + spend);
		Assert.Contains("speed 2.10", Status("player"));
		Run("release W; stage; wait 0.1" + spend);
		Assert.Contains("speed 1.50", Status("player"));
		Run("release W; shop; press W; wait 0.5");
		Assert.Contains("speed 3.00", Status("player"));
		Run("stage; " + Select);
		Assert.Contains("speed 3.00", Status("player"));
	}

	[Fact]
	public void AStageKeepsTheEnergyAndStopsActivitiesANewRunResetsIt() {
		Start("", Select + "; grab Flashlight; press R; press E; wait 0.6; stage; wait 0.1");
		Assert.Equal(0, Carriers("Item Drone Battery"));
		Assert.Matches(@"energy 9\.\d+", Status("hud"));
		// menu then stage starts a new run, which must restore energy 10 and an empty laser even
		// though FillLaser filled it.
		Run("release R; release E; " + FillLaser + "; menu; stage; wait 0.1");
		Assert.Equal("hud: CHARGER, energy 10.000, 10 of 20 segments full, laser 0%", Status("hud"));
	}
}

public class LaserTests : HostTest {
	[Fact]
	public void TheEyeLaserHurtsTheEnemyInFrontAndEndsWhenEmptyOrReleased() {
		// FillLaser's 21 s of walking and running would add 1.47 to the laser bar at the 0.07 a
		// second of the rules tests, so it ends full; with a crate held the laser keys do nothing.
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
		// About 88% left drains in about 7 s at ChargerRules' 0.125 a second, so 8 s empties it;
		// an empty bar then refuses to fire.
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
		// Energy climbs 2 a second at the station, 10 to 16 in 3 s, and the station pays 4.5
		// points per unit: 6 units took 27 (100 to 73), and the 4 units up to the cap took 18 (73
		// to 55).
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

public class ZapTests : HostTest {
	[Fact]
	public void ATumbleIntoAnEnemyZapsAndStunsItWithTheBatonsSparks() {
		Start("", Select + "; wait 1; goto Enemy; press Q; wait 0.4");
		// The tumble zap takes 10 health, stuns the enemy and puts the sparks at the enemy's
		// position (0, 1, 4).
		Assert.Contains("health 90, stunned 4.6 s", Status("enemy"));
		Assert.Equal("sparks: Sparks at (0.00, 1.00, 4.00), Glow at (0.00, 1.00, 4.00)", Status("sparks"));
		Run("release Q; wait 2");
		Assert.Equal(1, Carriers("Item Stun Baton"));
		Assert.Equal("sparks: none", Status("sparks"));
		Level<Enemy>().Type = EnemyType.Heavy;
		Run("wait 3; press Q; wait 0.4; release Q");
		Assert.Contains("health 80, stunned no", Status("enemy"));
		Assert.StartsWith("sparks: Sparks", Status("sparks"));
		// With the role deselected, the tumble still costs the enemy 10 health, but no Stun Baton
		// carrier appears.
		Run("wait 2; " + ClickCharger + "; press Q; wait 0.4; release Q");
		Assert.Contains("health 70, stunned no", Status("enemy"));
		Assert.Equal(0, Carriers("Item Stun Baton"));
	}
}

public class GamepadTests : HostTest {
	[Fact]
	public void ThePadChordRechargesOnlyFromAFreshPress() {
		// The chord is already held when the role is selected, so it is not a fresh press and the
		// flashlight stays at 40%; releasing and pressing it again recharges to full.
		Start(PadChord, "pad LeftShoulder; pad RightShoulder; " + Select + "; grab Flashlight; wait 1");
		Assert.Contains("life 40.0%", Status("battery Flashlight"));
		Run("unpad LeftShoulder; unpad RightShoulder; wait 0.1; pad LeftShoulder; pad RightShoulder; wait 2");
		Assert.Contains("life 100.0%, bars 4/4", Status("battery Flashlight"));
	}

	[Fact]
	public void TheChordHidesTumbleAndRotateThroughTheirRelease() {
		Start(PadChord, Select + "; grab Crate; pad LeftShoulder; pad RightShoulder; wait 0.5");
		Assert.Contains("tumbling no", Status("player"));
		Assert.Contains("turned 0 degrees", Status("held"));
		Run("unpad LeftShoulder; unpad RightShoulder; wait 0.1; pad RightShoulder; wait 0.1; unpad RightShoulder");
		Assert.Contains("tumbling yes", Status("player"));
		Run("wait 1.5; press R; press Q; wait 0.1; release Q");
		Assert.Contains("tumbling no", Status("player"));
	}

	[Fact]
	public void AHoldThatBeganBeforeTheChordStaysWithTheGame() {
		// LeftShoulder, held alone before the chord, stays with the game: the crate turns 90
		// degrees over the 1 s it is held, and the later RightShoulder press is still kept from
		// the game.
		Start(PadChord, Select + "; grab Crate; pad LeftShoulder; wait 0.5; pad RightShoulder; wait 0.5");
		Assert.Contains("turned 90 degrees", Status("held"));
		Assert.Contains("tumbling no", Status("player"));
	}

	[Fact]
	public void WithoutSuppressionTheGameActsOnTheChordToo() {
		// With suppression off, both buttons also reach the game: it tumbles and turns the crate
		// 45 degrees in 0.5 s, the same 90 a second as the previous test.
		Start(PadChord + "SuppressConflictingGamepadActions = false\n", Select + "; grab Crate; pad LeftShoulder; pad RightShoulder; wait 0.5");
		Assert.Contains("tumbling yes", Status("player"));
		Assert.Contains("turned 45 degrees", Status("held"));
	}
}

public class ConfigTests : HostTest {
	[Fact]
	public void ADisabledChargerIsNotOffered() {
		// With Enabled false the menu offers no Charger button, so the click fails and R plus E
		// leave the flashlight at 40%.
		string log = Start("[General]\nEnabled = false\n", "press F10; wait 0.1; release F10; click Charger; press F10; wait 0.1; release F10; grab Flashlight; press R; press E; wait 1");
		Assert.Contains("error: no button Charger", log);
		Assert.Equal("hud: none", Status("hud"));
		Assert.Contains("life 40.0%", Status("battery Flashlight"));
	}

	[Fact]
	public void OtherKeysWorkInPlaceOfRAndE() {
		Start("[Controls]\nChargeKey = G + LeftControl\nLaserKey = H\n", Select + "; grab Flashlight; press R; press E; wait 1");
		Assert.Contains("life 40.0%", Status("battery Flashlight"));
		Run("press LeftControl; press G; press H; wait 2");
		Assert.Contains("life 100.0%", Status("battery Flashlight"));
	}
}

public class GuardTests : HostTest {
	[Fact]
	public void GrabbingTheCarrierIsRefusedAndStopsTheCharger() {
		string log = Start("", Select + "; grab Flashlight; press R; press E; wait 0.5; grab Item Drone Battery(Clone); wait 0.5");
		Assert.Contains("grab refused: Item Drone Battery(Clone)", log);
		Assert.Equal(0, Carriers("Item Drone Battery"));
		Assert.Matches(@"life 5\d\.\d%, bars 2/4, charging no", Status("battery Flashlight"));
	}
}

public class HostingTests : HostTest {
	static int Count(string log, string pattern) => Regex.Matches(log, pattern).Count;

	[Fact]
	public void TheOtherPlayersReceiveTheChargeBeamEvenOneWhoJoinsLate() {
		string log = Start("", Select + "; multiplayer 2; grab Flashlight; press R; press E; wait 0.3");
		string view = Regex.Match(log, @"\[Photon\] Instantiate Items/Item Drone Battery view (\d+)").Groups[1].Value;
		// Patterns end in a space, so "-> Others" cannot match "-> OthersBuffered" and "Player 4"
		// cannot match a longer number; Send always puts a space before the parameter list.
		foreach (string rpc in new[] { "ToggleItemRPC", "NewRayHitPointRPC", "MagnetActiveToggleRPC", "StateSetRPC" })
			Assert.Equal(1, Count(log, $"RPC {rpc} view {view} -> Others "));
		// multiplayer 3 adds Player 4 mid-beam; it gets each state RPC once, addressed to it, but
		// not within the first 0.4 s, while Players 2 and 3 are never addressed directly.
		string late = Run("multiplayer 3; wait 0.4");
		Assert.DoesNotContain("-> Player 4", late);
		late += Run("wait 0.5");
		string ended = Run("wait 1");
		foreach (string rpc in new[] { "NewRayHitPointRPC", "MagnetActiveToggleRPC", "StateSetRPC" })
			Assert.Equal(1, Count(late + ended, $"RPC {rpc} view {view} -> Player 4 "));
		Assert.Equal(0, Count(log + late + ended, @"-> Player [23] "));
		Assert.InRange(Count(log + late, $"SetPositionRPC view {view} -> Others"), 12, 24);
		Assert.Contains($"[Photon] Destroy Item Drone Battery(Clone) view {view}", ended);
		Run("stage; wait 0.1");
		Level<ItemBattery>().GetComponent<Photon.Pun.PhotonView>().ViewID = 0;
		Assert.Contains("Charge beam target has no network identity", Run("grab Flashlight; release R; release E; wait 0.1; press R; press E; wait 0.1"));
	}

	[Fact]
	public void TheOtherPlayersSeeTheStationTheEyesTheLaserAndTheZap() {
		string log = Start("", Select + "; multiplayer 1; " + FillLaser);
		// A station segment change clears the buffered segment RPC before buffering the new value,
		// so a joining player receives only the latest.
		Assert.Matches(@"RemoveBufferedRPCs ChargingStationSegmentChangedRPC view \d+\n\[Photon\] RPC ChargingStationSegmentChangedRPC view \d+ -> OthersBuffered \(9\)", log);
		Assert.InRange(Count(log, "EyeMaterialOverrideRPC view \\d+ -> Others \\(Yellow, True\\)"), 10, 11);
		log = Run("goto Enemy; press R; press E; wait 0.5; release R; release E; press Q; wait 1");
		Assert.Matches(@"Instantiate Items/Item Gun Laser view \d+ at \(0.00, 5000.00, 0.00\)", log);
		Assert.Matches(@"RPC StateSetRPC view \d+ -> Others \(1\)", log);
		Assert.Matches(@"RPC SetPositionRPC view \d+ -> Others \(\(0.00, 1.00, 4.00\)", log);
	}
}

[BepInPlugin("local.dramerex.hostdragonborn", "HostDragonborn", "1.0.0")]
public class Dragonborn : BaseUnityPlugin {
	internal static void Offer() => RoleMenu.Register("local.dramerex.hostdragonborn", "Dragonborn", "A bare role.", 1, () => true, _ => { });
	void Awake() => Offer();
	void OnDestroy() => RoleMenu.Unregister("local.dramerex.hostdragonborn");
}

public class RetireTests : HostTest {
	[Fact]
	public void DragonbornIsDisabledAndUnregisteredOnce() {
		// Loaded beside the real plug-ins, Dragonborn ends up disabled and missing from the menu,
		// yet registering it again by hand shows it, so the retirement applies only once.
		Start("", "wait 0.1; press F10; wait 0.1; release F10; wait 0.1", typeof(Dragonborn));
		Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos["local.dramerex.hostdragonborn"].Instance.enabled);
		Assert.DoesNotContain(GUI.LastFrame, d => d.Text == "Dragonborn");
		Dragonborn.Offer();
		Run("wait 0.1");
		Assert.Contains(GUI.LastFrame, d => d.Text == "Dragonborn");
	}
}

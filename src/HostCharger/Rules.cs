/*
 * Holds the charger's energy, from 0 to 20 and starting at 10, and its laser charge, from 0 to 1,
 * as plain numbers. The caller advances both with elapsed time each simulation step. Moving fills
 * energy until it is full, then fills laser charge. A station trades its own energy for player
 * energy. ChargerInput turns two keys held together into one latched action per hold.
 */
namespace HostCharger;
using System;

/// <summary>Pure charger grants and simulation-step economy.</summary>
internal sealed class ChargerRules
{
    private const double InitialEnergy = 10d;
    internal double Energy { get; private set; } = InitialEnergy;
    internal double LaserCharge { get; private set; }
    internal bool CanTumbleZap => Energy >= 1;
    internal bool IsFull => Energy >= 20;
    internal bool CanFireLaser => LaserCharge > 0;
    /// <summary>
    /// Stepped by energy, not interpolated: 7 gives 0.9, 3 gives 0.7, 1.5 gives 0.5.
    /// </summary>
    internal double MovementMultiplier => Energy >= 10 ? 1 : Energy >= 6 ? 0.9 : Energy >= 2 ? 0.7 : 0.5;
    internal void ResetRun() { Energy = InitialEnergy; LaserCharge = 0; }
    internal void RecoverMovement(double dt, bool moving, bool running, bool laserFiring)
    {
        // !(dt > 0) also rejects NaN.
        if (!moving || !(dt > 0) || double.IsInfinity(dt)) return;
        // Walking gains 0.006 energy/s and running 0.016/s, so running takes 625 s from 10 to 20.
        // Once full, laser charge gains 0.02/s walking or 0.05/s running, but only while not
        // firing.
        if (!IsFull) Energy = Math.Min(20, Energy + dt * (running ? 0.0008 : 0.0003) * 20);
        else if (!laserFiring) LaserCharge = Math.Min(1, LaserCharge + dt * (running ? 0.05 : 0.02));
    }
    internal double SpendLaser(double dt)
    {
        // Drains at most 1/8 per second, so a full charge lasts 8 s; returns the amount actually
        // removed.
        if (!(dt > 0) || double.IsInfinity(dt)) return 0; double spent = Math.Min(LaserCharge, dt / 8);
        LaserCharge -= spent; return spent;
    }
    internal double RecoverAtStation(double dt, double chargeRate, ref double stationEnergy)
    {
        if (!(dt > 0) || double.IsInfinity(dt) || !(chargeRate > 0) || double.IsInfinity(chargeRate) || !(stationEnergy > 0) || double.IsInfinity(stationEnergy)) return 0;
        // Gain is capped by room below 20, by 2 per second, and by what the station can pay.
        // Example: rate 0.5 costs 5 per unit; with dt 0.1, station 3 and Energy 19.9, gain is
        // min(0.1, 0.2, 0.6) = 0.1, and the station drops to 2.5.
        double costPerEnergy = chargeRate * 10, gained = Math.Min(20 - Energy, Math.Min(dt * 2, stationEnergy / costPerEnergy));
        Energy += gained; stationEnergy = Math.Max(0, stationEnergy - gained * costPerEnergy); return gained;
    }
    internal double Spend(double wanted)
    {
        // Partial spends are allowed; the return value tells how much was actually taken.
        if (!(wanted > 0) || double.IsInfinity(wanted)) return 0; double spent = Math.Min(Energy, wanted);
        Energy -= spent; return spent;
    }
    /// <summary>
    /// Example: 4 bars gives 50, 1 bar gives 200; fewer than 1 throws.
    /// </summary>
    internal static double ChargePercentPerMemory(int droneBars)
        => droneBars < 1 ? throw new ArgumentOutOfRangeException(nameof(droneBars)) : 2 * (100d / droneBars);
}

/// <summary>One two-button hold emits exactly one latched action.</summary>
internal sealed class ChargerInput
{
    /// <summary>
    /// None is chosen when the held object is not a battery (id 0); the hold then yields nothing.
    /// </summary>
    private enum ActionMode { None, Charge, Laser }
    private bool prevChord, blocked;
    private ActionMode mode; private int targetId;
    internal bool ChargeHeld { get; private set; }
    internal bool LaserHeld { get; private set; }
    internal bool PressStarted { get; private set; }
    /// <summary>
    /// Clears every output and stays blocked until both keys are released.
    /// </summary>
    internal void Block() { blocked = true; prevChord = false; mode = ActionMode.None; targetId = 0; ChargeHeld = LaserHeld = PressStarted = false; }
    internal void Step(bool allowed, bool chargeKeyHeld, bool laserKeyHeld, bool holdingObject, int batteryId)
    {
        // Outputs are true only on the step that sets them.
        ChargeHeld = LaserHeld = PressStarted = false;
        if (!allowed) { Block(); return; }
        // The step on which both keys come up only clears the block; it yields no action.
        if (blocked) { if (!chargeKeyHeld && !laserKeyHeld) blocked = false; return; }
        if (!chargeKeyHeld || !laserKeyHeld) { prevChord = false; mode = ActionMode.None; targetId = 0; return; }
        if (!prevChord)
        {
            PressStarted = true; targetId = batteryId;
            // The first step of a hold fixes the mode: a held battery gives Charge for that
            // battery id, and an empty hand gives Laser.
            mode = holdingObject ? batteryId == 0 ? ActionMode.None : ActionMode.Charge : ActionMode.Laser;
        }
        prevChord = true;
        // Dropping or swapping the battery during Charge, or grabbing something during Laser,
        // blocks until both keys are up, so a hold can't change action.
        if (mode == ActionMode.Charge && (!holdingObject || batteryId != targetId) || mode == ActionMode.Laser && holdingObject)
        {
            Block();
            return;
        }
        ChargeHeld = mode == ActionMode.Charge; LaserHeld = mode == ActionMode.Laser;
    }
}

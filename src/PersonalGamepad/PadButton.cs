/*
 * Gamepad buttons by shoulders, triggers, face positions, sticks and d-pad; None is zero.
 */
namespace PersonalGamepad
{
    public enum PadButton
    {
        None, LeftShoulder, RightShoulder, LeftTrigger, RightTrigger,
        South, East, West, North, LeftStick, RightStick, DpadUp, DpadDown, DpadLeft, DpadRight
    }
}

/*
 * Timer sound options, where Off is first, so it is the default value.
 */
namespace Common.Enums {
    public enum TimerSounds
    {
        Off,
        Beep,
        Bell,
        Bloop,
    }
}

/*
 * Defines thirteen behaviour states, numbered 0 to 12, from Idle through the combat, stagger,
 * transfer and recovery states to Dead.
 */
namespace PriviTix.Ultron
{
    public enum UltronState
    {
        Idle = 0,
        Approach = 1,
        GroundCombat = 2,
        RangedCombat = 3,
        FlightCombat = 4,
        HeavyBeam = 5,
        GroundPulse = 6,
        GrabThrow = 7,
        SummonDrones = 8,
        Staggered = 9,
        Transferring = 10,
        Recovery = 11,
        Dead = 12,
    }
}

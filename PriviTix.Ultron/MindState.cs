/*
 * Defines three mind states with explicit values: Active 0, Transferring 1, Dead 2.
 */
namespace PriviTix.Ultron
{
    internal enum MindState
    {
        Active = 0,
        Transferring = 1,
        Dead = 2,
    }
}

/*
 * Enumerates two event filter levels, Broadcast (0) and RequestOnly (1).
 */
namespace Agilent.Physics
{
    public enum EventFilterLevel
    {
        Broadcast = 0,
        RequestOnly = 1,
    }
}

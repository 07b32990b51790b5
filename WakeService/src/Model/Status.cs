/*
 * Session states with fixed integer codes, zero meaning unknown.
 */
namespace WakeService.Model
{
    public enum Status
    {
        UNKNOWN = 0,
        SLEEPING = 1,
        NOT_REGISTERED = 2,
        FAILED = 3
    }   
}

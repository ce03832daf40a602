/*
 * Why a trial ended; the loader picks Usage only for the reason text usage.
 */
namespace Configuration
{
    public enum ExpirationReason
    {
        Time,
        Usage
    }
}

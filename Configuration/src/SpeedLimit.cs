/*
 * Download speed caps from 250 KB upward, ending with Unlimited.
 */
namespace Configuration
{
    public enum SpeedLimit
    {
        SL250KB,
        SL500KB,
        SL1MB,
        SL2MB,
        SL4MB,
        Unlimited
    }
}

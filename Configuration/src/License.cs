/*
 * License states the config loader assigns; Unknown holds while a request runs.
 */
namespace Configuration
{
    public enum License
    {
		Unknown,
		NoConnection,
        Trial,
        TrialEnded,
        License,
        LicenseExpired,
        NoConnectionToServer
    }
}

namespace AuthenticationManager
{
    public enum LoginStatus
    {
        Success,
        logged_in = Success,
        NotLoggedIn,
        logged_in_as_none = NotLoggedIn,
        Disconnected = NotLoggedIn,
        Confirmation,
        GoogleAuthenticatorNeeded
    }
}

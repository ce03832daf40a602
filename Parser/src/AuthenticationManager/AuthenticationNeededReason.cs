namespace AuthenticationManager
{
    /// <summary>
    /// Why a parse result asks for an account, or None.
    /// </summary>
    public enum AuthenticationNeededReason
    {
        None,
        none = None,
        NotNeeded = None,
        IncorrectCredentials,
        storyPrivate,
        ipBlocked,
        Private,
        Captcha,
        RatingDisabled,
        AccountRequired,
        VideoMarkedAsSensitiveByAccount,
        VideoNotFound,
        DashOnlyFound,
        ContentNotAvailable,
        ContentNotAvailableInThisCountry,
        ForceAuthenticate,
        AskForAuthenticate,
        MustLogin
    }
}

// Stand-in for the authenticator that reads Google Chrome's cookies of a site: there is no Chrome here.
// It is never logged in: Login answers LoginStatus.NotLoggedIn and its cookie container stays empty.
namespace AuthenticationManager
{
    public class GoogleChromeAuthenticator : AuthenticatorBase
    {
        public GoogleChromeAuthenticator(string host)
        {
        }

        public override LoginResult Login(string userName, string password, string continuation, string postParams, string pin)
        {
            return new LoginResult(LoginStatus.NotLoggedIn);
        }
    }
}

namespace AuthenticationManager
{
    /// <summary>
    /// The answer of a login: its status and, when a confirmation is asked, what the next try sends back.
    /// </summary>
    public class LoginResult
    {
        private LoginStatus m_Result;
        private string m_Continuation;
        private string m_PostParams;

        public LoginStatus Result
        {
            get { return m_Result; }
        }

        public string Continuation
        {
            get { return m_Continuation; }
        }

        public string PostParams
        {
            get { return m_PostParams; }
        }

        public LoginResult(LoginStatus result, string continuation = null, string postParams = null)
        {
            m_Result = result;
            m_Continuation = continuation;
            m_PostParams = postParams;
        }
    }
}

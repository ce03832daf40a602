using System;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    public delegate void ErrorEventHandler(object sender, TaskErrorEventArgs e);

    public delegate void CompleteEventHandler(object sender, CompleteEventArgs e);

    public delegate void ParserFinishEventHandler(object sender, ParsedFinishEventArgs e);

    public delegate void ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);

    /// <summary>
    /// FileName may be null: PlaylistTask completes with null.
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
        private string _fileName;

        /// <summary>
        /// The file the task made.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }

        public CompleteEventArgs(string fileName)
        {
            _fileName = fileName;
        }
    }

    /// <summary>
    /// Raised by Parse before the stop and account checks, so handlers see every non-null result,
    /// including not found.
    /// </summary>
    public class ParsedFinishEventArgs : EventArgs
    {
        private ParseResult _parseResult;

        public ParseResult ParseResult
        {
            get { return _parseResult; }
        }

        public ParsedFinishEventArgs(ParseResult parseResult)
        {
            _parseResult = parseResult;
        }
    }

    /// <summary>
    /// UserName and Password are the stored credential for Source. LoginResult is NotLoggedIn when
    /// the parser has no authenticator.
    /// </summary>
    public class AuthenticationNeededEventArgs : EventArgs
    {
        private AuthenticatorBase _authenticator;
        private LoginResult _loginResult;
        private string _source;
        private AuthenticationNeededReason _reason;
        private string _userName;
        private string _password;

        public AuthenticatorBase Authenticator
        {
            get { return _authenticator; }
        }

        public LoginResult LoginResult
        {
            get { return _loginResult; }
        }

        public string Source
        {
            get { return _source; }
        }

        public AuthenticationNeededReason Reason
        {
            get { return _reason; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        public string Password
        {
            get { return _password; }
        }

        public AuthenticationNeededEventArgs(AuthenticatorBase authenticator, LoginResult loginResult, string source, AuthenticationNeededReason reason, string userName, string password)
        {
            _authenticator = authenticator;
            _loginResult = loginResult;
            _source = source;
            _reason = reason;
            _userName = userName;
            _password = password;
        }
    }
}

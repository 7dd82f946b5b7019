using System;

namespace BelneLix {

    /// <summary>
    /// What the browser leaves behind after a sign-in: the code, and what went
    /// into making it.
    /// </summary>
    public class GoogleCode {
        public string Code;
        /// <summary>
        /// Exchanging Code needs this same verifier and redirect URI from the start of the sign-in.
        /// </summary>
        public string Verifier;
        public string RedirectUri;
        public string Nonce;
    }

    /// <summary>
    /// Why a sign-in didn't end with a code. <see cref="Cancelled"/> means the person
    /// said no - which is not a failure, and gets no message.
    /// </summary>
    public class GoogleSignInException : Exception {
        public readonly bool Cancelled;
        public GoogleSignInException(string message, bool cancelled = false) : base(message) { Cancelled = cancelled; }
        /// <summary>
        /// With a cause, Cancelled is always false.
        /// </summary>
        public GoogleSignInException(string message, Exception cause) : base(message, cause) { }
    }
}

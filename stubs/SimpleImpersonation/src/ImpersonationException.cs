// Stand-in for the SimpleImpersonation library: the exception type callers catch when impersonation fails.
using System;

namespace SimpleImpersonation
{
    public class ImpersonationException : Exception
    {
        public ImpersonationException(string message) : base(message) { }

        public ImpersonationException(string message, Exception innerException) : base(message, innerException) { }
    }
}

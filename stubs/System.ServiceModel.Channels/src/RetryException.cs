// Stand-in for System.ServiceModel.Channels.RetryException (.NET Framework System.ServiceModel.dll): the exception
// an operation throws to ask its caller to try it again (the app's Office helper throws and catches it when Word
// had to be restarted).
using System;

namespace System.ServiceModel.Channels
{
    public class RetryException : Exception
    {
        public RetryException()
            : base("The operation should be tried again.")
        {
        }

        public RetryException(string message)
            : base(message)
        {
        }

        public RetryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

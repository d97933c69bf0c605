/*
 * Carries the outcome of a Microsoft sign-in along with email, user name and error text. Two
 * results are Equals when Email and ErrorMessage match, ignoring Result and Username. Any other
 * object falls back to reference equality.
 */
using Fennedor.Services.Web.Enums;

namespace Fennedor.Services.Tools.Web_Proxy
{
    public class MicrosoftSignInResult
    {
        public WebRequestResult Result { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string ErrorMessage { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is MicrosoftSignInResult other)
            {
                return Email == other.Email
                    && ErrorMessage == other.ErrorMessage;
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares. Null strings concatenate as empty, so
            // Email "a" with a null error hashes the string "a ".
            return (Email + " " + ErrorMessage).GetHashCode();
        }

        public override string ToString()
        {
            return $"Result: {Result}, UserName: {Username}, Email: {Email}, Error: {ErrorMessage}";
        }
    }
}

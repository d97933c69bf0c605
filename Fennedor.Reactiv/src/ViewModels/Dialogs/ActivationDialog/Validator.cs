/*
 * Static input checks used by the activation forms for phone numbers, licence keys and email
 * addresses; each returns false for null or blank input.
 */
using System;
using System.Text.RegularExpressions;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{

    public static class Validator
    {
        public static bool IsPhoneNbr(string number)
        {
            if (string.IsNullOrWhiteSpace(number)) return false;

            //Clean spaces from the entry
            //If it is only digits then we can return basic as true
            number = Regex.Replace(number, @"\s+", "");
            // After whitespace is removed, only digits, plus, minus and parentheses may remain, in
            // any order and count; for example "+1 (20) 555-01" passes and "555.01" fails.
            var regexNoFormatting = @"^[0-9\+\-\)\(]*$";
            return (number != null && Regex.IsMatch(number, regexNoFormatting));
        }

        public static bool IsValidReactivLicence(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var regexCaps = @"^[A-Za-z\d-]+$";
            // Accepts exactly 34 characters, each a letter, digit or hyphen.
            return (!string.IsNullOrWhiteSpace(key) && key.Length == 34 && Regex.IsMatch(key, regexCaps));
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            string trimmedEmail = email?.Trim();

            if (trimmedEmail.EndsWith("."))
            {
                return false;
            }
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }
    }
}

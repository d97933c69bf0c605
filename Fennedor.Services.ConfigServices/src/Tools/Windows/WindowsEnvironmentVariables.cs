using Microsoft.Win32;

using Fennedor.Services.Tools.Internal.Models;

namespace Fennedor.Services.ConfigServices.Tools.Windows
{
    /// <summary>
    /// System environment variables, kept where Windows keeps them: the Session Manager
    /// Environment key in HKLM.
    /// </summary>
    internal static class WindowsEnvironmentVariables
    {
        private const string EnvironmentPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// True when the variable is set; with a value given, when that value is the whole value
        /// or one of its ';'-separated entries (as in PATH), ignoring case.
        /// </summary>
        public static bool CheckEnvironmentVariable(EnvironmentVariableData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.VariableName))
            {
                return false;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(EnvironmentPath))
            {
                string current = key?.GetValue(data.VariableName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (current == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(data.VariableValue))
                {
                    return true;
                }

                foreach (string part in current.Split(';'))
                {
                    if (string.Equals(part.Trim(), data.VariableValue.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return string.Equals(current, data.VariableValue, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Sets the variable to the value; an empty value removes it.</summary>
        public static bool SetEnvironmentVariable(EnvironmentVariableData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.VariableName))
            {
                return false;
            }

            using (var key = Registry.LocalMachine.CreateSubKey(EnvironmentPath))
            {
                if (string.IsNullOrEmpty(data.VariableValue))
                {
                    key.DeleteValue(data.VariableName, false);
                }
                else
                {
                    RegistryValueKind kind = data.VariableValue.Contains("%") ? RegistryValueKind.ExpandString : RegistryValueKind.String;
                    key.SetValue(data.VariableName, data.VariableValue, kind);
                }
            }
            return true;
        }
    }
}

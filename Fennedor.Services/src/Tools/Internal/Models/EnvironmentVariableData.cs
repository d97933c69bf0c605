/*
 * Serializable name-and-value pair, both held as strings, for one environment variable.
 */
using System;

namespace Fennedor.Services.Tools.Internal.Models
{
    [Serializable]
    internal class EnvironmentVariableData
    {
        public string VariableName { get; set; }
        public string VariableValue { get; set; }
    }

}

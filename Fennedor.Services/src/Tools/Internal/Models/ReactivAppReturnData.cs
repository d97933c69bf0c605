/*
 * Pairs a ReactivAppEnum value that gives the kind of data with the data itself, held as a string.
 */
using Fennedor.Services.Tools.Internal.Models.ServerData;

namespace Fennedor.Services.Tools.Internal.Models
{
    public class ReactivAppReturnData
    {
        public ReactivAppEnum DataType { get; set; }
        public string Data { get; set; }
    }
}

/*
 * Serializable name and value pair, both held as strings.
 */
namespace Fennedor.Services.Models
{
    [System.Serializable]
    public class RegestryDataModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

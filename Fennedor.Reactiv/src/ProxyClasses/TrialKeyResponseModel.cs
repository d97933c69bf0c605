/*
 * Holds a trial key and its expiry date read from JSON, both as strings.
 */
using Newtonsoft.Json;

namespace Fennedor.Reactiv.ProxyClasses;

public class TrialKeyResponseModel
{
	[JsonProperty("key")]
	public string Key { get; set; }

	[JsonProperty("expiryDate")]
	public string ExpiryDate { get; set; }
}

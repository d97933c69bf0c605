/*
 * Maps a TrialKeyResult to a fixed English message through a switch; each listed value has its own
 * text, and any other value, such as an undefined integer cast to the enum, falls to "Unknown
 * Error".
 */
namespace Fennedor.Reactiv.ProxyClasses;

public static class TrialKeyResultExtension
{
	public static string ToFriendlyString(this TrialKeyResult me)
	{
		switch (me)
		{
			case TrialKeyResult.Valid:
				return "Licence key is Valid";
			case TrialKeyResult.Invalid:
				return "Licence key is Invalid";
			case TrialKeyResult.KeyDecryptError:
				return "Key Decyrpt Error";
			case TrialKeyResult.AlreadyExists:
				return "Key Already Exists";
			case TrialKeyResult.FailedToConnect:
				return "Failed to Connect to Server";
			case TrialKeyResult.TrialKeyEmptyError:
				return "Trial Key Empty";
			default:
				return $"Unknown Error";
		}
	}
}

/*
 * Defines an empty entry class with only a parameterless constructor.
 */
namespace BriroVia
{
	public class MiraMirrorEntry
	{
		public MiraMirrorEntry()
		{
		}
	}
}

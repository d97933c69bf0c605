/*
 * Keyboard service commands valued 0 to 4; Unknown is 4.
 */
namespace Fennedor.Services.Tools.Enums.Config
{
    internal enum KeyboardConfigEnum
    {
        Start,
        Stop,
        Install,
        Uninstall,
        Unknown,
    }
}

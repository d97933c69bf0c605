namespace Fennedor.Reactiv
{
    /// <summary>The shell's floating on-screen keyboard (implemented by Shell2ViewModel, registered by App).</summary>
    public interface IShellFloatingKeyboard
    {
        FloatingKeyboardViewModel FloatingKeyboardViewModel { get; }
    }
}

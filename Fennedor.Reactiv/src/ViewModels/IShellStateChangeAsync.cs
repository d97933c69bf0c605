using System.Threading.Tasks;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A shell view or view model that loads its state when the shell moves to it and saves it when the
    /// shell leaves it (ShellContentViewModel's state changes); false stops the change.
    /// </summary>
    public interface IShellStateChangeAsync
    {
        Task<bool> LoadAsync();

        Task<bool> SaveAsync();
    }
}

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    /// <summary>
    /// Strength of an admin password as rated by SystemSignInViewModel: the number of points it
    /// earns (0 to 5), with Blank for an empty one and VeryWeak for one under 4 characters. The
    /// order follows NonTranslatedStrings.System_SignIn_PasswordStrengthList.
    /// </summary>
    public enum PasswordScore
    {
        Blank = 0,
        VeryWeak = 1,
        Weak = 2,
        Medium = 3,
        Strong = 4,
        VeryStrong = 5
    }
}

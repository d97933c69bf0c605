namespace ShadowSense.Services
{
    /// <summary>
    /// Saves which window has input focus and later gives it back. Call Save before Restore.
    /// </summary>
    public interface IShadowSenseFocus
    {
        /// <summary>
        /// Saves the current Input Focus state.  This should be used when your application 
        /// is showing and you want to swap back to previous foreground application.
        /// </summary>
        void Save();

        /// <summary>
        /// Restores the previously saved Input Focus state.
        /// </summary>
        void Restore();
    }
}

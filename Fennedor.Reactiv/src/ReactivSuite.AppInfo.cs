namespace Fennedor.Reactiv
{
    public static partial class ReactivSuite
    {
        /// <summary>The application state (same object as AppInfo.Instance).</summary>
        public static AppInfo AppInfo => AppInfo.Instance;
    }
}

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MediaItemViewModel
    {
        /// <summary>
        /// RelativePath is the part of AbsolutePath after the workspace's first project root
        /// (see SpreadsheetViewModel's rename handling); when the workspace was moved, the stored
        /// absolute path is rebuilt from the current root and the relative path.
        /// </summary>
        public void ResolveRelativePath()
        {
            if (string.IsNullOrEmpty(RelativePath))
                return;
            var roots = AppInfo.Instance?.CurrentPresentation?.RootProjectPaths;
            if (roots == null || roots.Count == 0 || string.IsNullOrEmpty(roots[0]))
                return;
            var resolved = roots[0] + RelativePath;
            if (!string.Equals(resolved, AbsolutePath, System.StringComparison.OrdinalIgnoreCase)
                && (System.IO.File.Exists(resolved) || System.IO.Directory.Exists(resolved)))
                AbsolutePath = resolved;
        }
    }
}

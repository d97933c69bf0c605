/*
 * Default port and the matching all-interface URL prefix for the automation listener.
 */
namespace MilaFen.Core
{
    public static class AutomationDefaults
    {
        public const int Port = 8080;
        public static readonly string UrlPrefix = $"http://+:{Port}/";
    }
}

namespace Fennedor.Services.Web.Enums
{
    /// <summary>
    /// Failed is zero and therefore the default for an unassigned result.
    /// </summary>
    public enum WebRequestResult
    {
        Failed,
        Succeeded,
        ServerDown,
        Cancelled,
        AccessDenied,
        Forbidden,
        Unknown,
        AppNotFound,
        NotLoggedIn,
        EmptyCache,
        // Other names callers use for the same outcomes.
        Success = Succeeded,
        Error = Failed,
    }
}

/*
 * Carries a single Url string, settable only during object initialization.
 */
namespace Fennedor.Reactiv.Controls.Viewer;

public class HyperlinkClickArgs
{
    public string Url { get; init; }
}

using System;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Keyboard helper the Bootstrapper registers as a lazy singleton and disposes on exit. No code
    /// calls any other member of it, so it holds nothing that needs releasing.
    /// </summary>
    public class KeyboardHelper : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

/*
 * Bundles an exception with a close type in public fields, with no checks on either.
 */
using System;

namespace Fennedor.Services {
    public class CrashReportParameters {
        public Exception Exception;
        /// <summary>
        /// When left unset, this is Window, the enum's first value.
        /// </summary>
        public CrashReportCloseType CloseType;
    }
}

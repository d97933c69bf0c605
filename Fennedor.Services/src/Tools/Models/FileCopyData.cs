/*
 * A serializable record of one copy request: a source, a destination folder and a contents-only
 * flag.
 */
using System;

namespace Fennedor.Services.Tools.Models
{
    [Serializable]
    class FileCopyData
    {
        public string Source { get; set; }
        public string DestinationFolder { get; set; }
        public bool ContentsOnly { get; set; }
    }
}

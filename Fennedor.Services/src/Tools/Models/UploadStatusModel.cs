/*
 * Pairs a download status with an integer progress; ToString prints both, with a progress of 40
 * appearing as "Progress=40" after the status.
 */
using System;
using Fennedor.Services.Tools.Enums;

namespace Fennedor.Services.Tools.Models
{
    public class UploadStatusModel
    {
        public int Progress { get; set; }
        public DownloadStatusEnum Status { get; set; }

        public override string ToString()
        {
            return $"Status={Status}, Progress={Progress}";
        }
    }
}

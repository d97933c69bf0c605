/*
 * Serializable certificate summary: subject, expiry time (NotAfter), serial number and thumbprint,
 * all read-write.
 */
using System;

namespace Fennedor.Services.Models
{
    [System.Serializable]
    public class ReactivCertInfoModel
    {
        public string Subject { get; set; }

        public DateTime NotAfter { get; set; }

        public string SerialNumber { get; set; }

        public string Thumbprint { get; set; }
    }
}

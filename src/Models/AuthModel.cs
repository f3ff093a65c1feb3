/*
 * Plain data holder for a profile's business and contact details, a remaining-transfer count, an
 * expiry time with its own expired flag, and a message.
 */
using System;

namespace ELTENOR.Superlite.Models
{
    public class AuthModel
    {
        public string ProfileIdentifier { get; set; }
        public string LegalName { get; set; }
        public string TradingName { get; set; }
        public string Address { get; set; }
        public string PhoneOffice { get; set; }
        public string EmailOffice { get; set; }
        /// <summary>
        /// Nullable, so an unknown count stays null instead of reading as zero.
        /// </summary>
        public int? RemainingTransfer { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// Stored as set, not computed from ExpiresAt within this class.
        /// </summary>
        public bool HasExpired { get; set; }
        public string Message { get; set; }
    }
}

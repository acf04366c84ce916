/*
 * Defines the data shapes used in licensing. LicensePayload is the JSON body signed into a license
 * key, with short property names fixed by JsonPropertyName attributes. LicenseStatus is the result
 * handed back by checks, and it turns its flags into a display string. TrialState is the JSON
 * written to the trial file together with its checksum.
 */
using System;
using System.Text.Json.Serialization;

namespace CADHealthMonitor.License
{
    /// <summary>License payload — signed and embedded in license keys</summary>
    public class LicensePayload
    {
        /// <summary>
        /// The JSON names are part of the signed bytes, so a key issued under other names would
        /// deserialize with empty defaults here and fail the product and machine checks.
        /// </summary>
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("machine")]
        public string MachineId { get; set; } = string.Empty;

        [JsonPropertyName("product")]
        public string Product { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string LicenseType { get; set; } = "annual";

        /// <summary>
        /// Null means no expiry: validation skips the expiry test and reports 99999 days remaining,
        /// and BuildStatusMessage shows it as perpetual.
        /// </summary>
        [JsonPropertyName("expiry")]
        public DateTime? Expiry { get; set; }

        /// <summary>
        /// This default is the time the object is constructed, so payload JSON without this field
        /// deserializes with the validation time instead of an issue time.
        /// </summary>
        [JsonPropertyName("issued")]
        public DateTime Issued { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("seats")]
        public int Seats { get; set; } = 1;

        [JsonPropertyName("ver")]
        public int SchemaVersion { get; set; } = 1;
    }

    /// <summary>Result of a license check</summary>
    public class LicenseStatus
    {
        public bool IsValid { get; set; }
        public bool IsMachineMismatch { get; set; }
        public bool IsProductMismatch { get; set; }
        public bool IsExpired { get; set; }
        public bool IsTrial { get; set; }
        public string Email { get; set; } = string.Empty;
        public string LicenseType { get; set; } = string.Empty;
        public DateTime? Expiry { get; set; }
        public int DaysRemaining { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;

        /// <summary>
        /// The checks run in a fixed order: invalid first, then trial, then perpetual. A trial
        /// status therefore never reaches the expiry branch, and that branch formats only the date
        /// part of Expiry.
        /// </summary>
        public string BuildStatusMessage
        {
            get
            {
                if (!IsValid)
                    return $"No license found. {Message}";

                if (IsTrial)
                    return $"Trial period: {DaysRemaining} days remaining";

                if (!Expiry.HasValue)
                    return $"Licensed to {Email} (perpetual)";

                return $"Licensed to {Email} (expires {Expiry:yyyy-MM-dd}, {DaysRemaining} days remaining)";
            }
        }
    }

    /// <summary>Trial state stored locally with integrity check</summary>
    public class TrialState
    {
        [JsonPropertyName("first_run")]
        public DateTime FirstRun { get; set; }
        
        [JsonPropertyName("product")]
        public string ProductId { get; set; } = string.Empty;
        
        [JsonPropertyName("machine")]
        public string MachineId { get; set; } = string.Empty;
        
        /// <summary>
        /// Holds the first 16 hex characters of a hash over FirstRun, ProductId and MachineId, so
        /// editing any of those three in the file makes the stored value stop matching.
        /// </summary>
        [JsonPropertyName("check")]
        public string Checksum { get; set; } = string.Empty;
    }
}

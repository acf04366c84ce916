/*
 * Decides whether the product may run, using either a signed license key stored on disk or a local
 * trial record. Check caches the result of CheckInternal, which validates the stored key first and
 * falls back to the trial only when that key is missing or fails. ValidateKeyInternal verifies an
 * RSA-SHA256 signature over a base64 JSON payload, then checks product, machine fingerprint and
 * expiry in that order. The trial file holds a checksummed TrialState XORed with a fixed key. The
 * static key-generation methods produce the key pair and the key format that validation expects.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CADHealthMonitor.License;

namespace Licensing
{
    /// <summary>
    /// Manages license validation, trial periods, and activation for CAD Health Monitor.
    /// 
    /// Uses RSA-SHA256 asymmetric signing so the binary only contains the PUBLIC key.
    /// License keys are cryptographically signed JSON payloads, base64-encoded.
    /// 
    /// This is much harder to crack than shared-secret HMAC because:
    /// 1. Public key can't forge signatures (it's a one-way relationship)
    /// 2. Even if you decompile the app, you can't generate valid keys
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Compared case-insensitively with the product named in each key, and copied into every
        /// new trial record.
        /// </summary>
        public string ProductId { get; set; } = "cad-health-monitor";
        /// <summary>
        /// Remaining days are recomputed from FirstRun on each check, so changing this also changes
        /// the remaining days of a trial already in progress.
        /// </summary>
        public int TrialDays { get; set; } = 14;
        
        // RSA PUBLIC key — safe to embed in the binary. Can only verify, not sign.
        public string PublicKeyXml { get; set; } = 
            "<RSAKeyValue><Modulus>sTFxOZYJGu0xprpCh7C4TVDCocTB/zjMjU6hUnDMkKQO+siqnuqMx5wJ3zBnNtDRWDwNHiZXfe/IbI1Jgopoc0dKu0machVzYTmdj4+OmCF0+/tAkK+gQ6ogNZNz1BJO1cHYy+08Ng58x8/H4SbhwlS+NfNsdWxOl2MD/ObDGuVtDH6l0I0D70TTgcGzdNr5Y/uYGo5kpGKJs1K9OJZRBak9mpCzpTpjQ5Uwwwd+lhlAGNOvXLeRAMT2udaAZmTJezNmVTRYY/xyM5c7rpT96pNVlmFT2Fsa/SMYl3oB9d4gICBvT/C8NCHq3shGELl8TAQGijcwpLGTL3BozsibAQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        
        /// <summary>
        /// Both the license key file and the trial file live under this folder, which is created on
        /// demand before each write.
        /// </summary>
        public string DataDir { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
            "cad-health-monitor");

        /// <summary>
        /// Null means no check has run since construction or since Deactivate; Activate overwrites
        /// it with a successful result.
        /// </summary>
        private LicenseStatus? _cachedStatus;

        /// <summary>
        /// Holds the raw license key text exactly as Activate wrote it.
        /// </summary>
        private string LicenseFile => Path.Combine(DataDir, ".clf");
        /// <summary>
        /// Holds the XORed trial JSON written by SaveTrialState.
        /// </summary>
        private string TrialFile => Path.Combine(DataDir, ".s");

        /// <summary>Check license status. Caches the result until a forced check.</summary>
        public LicenseStatus Check(bool force = false)
        {
            // A cached result is returned even if the trial or license expiry has passed since it
            // was computed; pass force to re-read the files and re-evaluate dates.
            if (_cachedStatus != null && !force)
                return _cachedStatus;

            _cachedStatus = CheckInternal();
            return _cachedStatus;
        }

        /// <summary>Activate a license key.</summary>
        public LicenseStatus Activate(string licenseKey)
        {
            // Empty input returns an invalid status without touching the stored key or the cache.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return new LicenseStatus { Message = "No license key provided." };

            // The key is trimmed here, and CheckInternal also trims what it reads back, so the
            // stored text and the text validated later are the same.
            licenseKey = licenseKey.Trim();

            var result = ValidateKeyInternal(licenseKey);
            
            if (result.IsValid)
            {
                Directory.CreateDirectory(DataDir);
                // Only a key that passed every check is saved, and it overwrites any previous key
                // file; a failing key leaves the earlier key and the cache in place.
                File.WriteAllText(LicenseFile, licenseKey);
                _cachedStatus = result;
            }

            return result;
        }

        /// <summary>Deactivate license (remove stored key).</summary>
        public void Deactivate()
        {
            // Only the key file is removed; the trial file stays, so the next Check falls back to
            // the existing trial record instead of starting a new one.
            if (File.Exists(LicenseFile))
                File.Delete(LicenseFile);
            _cachedStatus = null;
        }

        /// <summary>Get machine ID for display to administrators</summary>
        public string GetMachineId()
        {
            // This is the value a key's machine field must equal to pass validation.
            return MachineFingerprint.ComputeFingerprint();
        }

        /// <summary>Get trial days remaining</summary>
        public int GetTrialDaysRemaining()
        {
            // Reads the trial file directly, without the checksum or machine validation and
            // without creating a file; with no readable file it reports the full TrialDays.
            var trialData = LoadTrialState();
            if (trialData == null)
                return TrialDays;

            var elapsed = (DateTime.UtcNow - trialData.FirstRun).TotalDays;
            // Fractional days are truncated and the result is clamped at 0: 3.7 days elapsed with
            // 14 trial days gives 14 - 3 = 11.
            return Math.Max(0, TrialDays - (int)elapsed);
        }

        /// <summary>Whether the app is fully unlocked (has valid license)</summary>
        public bool HasValidLicense()
        {
            var status = Check();
            // A valid trial does not count as unlocked. This uses the cached status, so it can lag
            // behind the passing of time.
            return status.IsValid && !status.IsTrial;
        }

        #region Private Methods

        private LicenseStatus CheckInternal()
        {
            // Check for stored license key first
            if (File.Exists(LicenseFile))
            {
                // An invalid stored key (wrong machine, expired, bad signature) is not deleted;
                // the trial is consulted instead, so the caller sees the trial's result rather
                // than the key's message.
                string key = File.ReadAllText(LicenseFile).Trim();
                var result = ValidateKeyInternal(key);
                if (result.IsValid)
                    return result;
            }

            // Check trial
            return CheckTrialStatus();
        }

        private LicenseStatus ValidateKeyInternal(string key)
        {
            try
            {
                // Format: base64(payload).base64(signature)
                var parts = key.Split('.');
                // Base64 never contains a dot, so exactly two parts means one payload and one
                // signature; a key with no dot or extra dots is rejected here.
                if (parts.Length != 2)
                    return new LicenseStatus { Message = "Invalid license format." };

                // Invalid base64 in either part throws FormatException, which is caught below with
                // its own message.
                byte[] payloadBytes = Convert.FromBase64String(parts[0]);
                byte[] signatureBytes = Convert.FromBase64String(parts[1]);
                string payloadJson = Encoding.UTF8.GetString(payloadBytes);

                // Verify signature using RSA public key
                using var rsa = RSA.Create();
                // The signature is checked against the exact decoded bytes before any parsing, so
                // any change to the payload JSON, even whitespace, fails verification.
                rsa.FromXmlString(PublicKeyXml);

                // Must match SignLicense: SHA-256 with PKCS#1 v1.5 padding over the raw payload
                // bytes.
                bool sigValid = rsa.VerifyData(
                    payloadBytes, signatureBytes,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                if (!sigValid)
                    return new LicenseStatus { Message = "Invalid license signature. Key may be tampered." };

                // Parse payload
                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson);
                // A payload consisting of the JSON literal null deserializes to null and lands
                // here; malformed JSON throws instead and reaches the general catch.
                if (payload == null)
                    return new LicenseStatus { Message = "Could not parse license data." };

                // Validate product
                if (!payload.Product.Equals(ProductId, StringComparison.OrdinalIgnoreCase))
                    return new LicenseStatus { IsProductMismatch = true, Message = $"License is for '{payload.Product}', not '{ProductId}'." };

                // Validate machine
                string currentMachine = MachineFingerprint.ComputeFingerprint();
                // Both sides are uppercase hex groups from MachineFingerprint, compared ignoring
                // case; a mismatch reports both IDs in the message.
                if (!payload.MachineId.Equals(currentMachine, StringComparison.OrdinalIgnoreCase))
                    return new LicenseStatus { 
                        IsMachineMismatch = true, 
                        Message = $"This license is registered to another machine ({payload.MachineId}). Machine ID: {currentMachine}." 
                    };

                // Validate expiry
                if (payload.Expiry.HasValue && payload.Expiry.Value < DateTime.UtcNow)
                    return new LicenseStatus { 
                        IsExpired = true, 
                        Expiry = payload.Expiry,
                        Message = $"License expired on {payload.Expiry:yyyy-MM-dd}." 
                    };

                // Whole days are truncated, so an expiry 10.6 days away gives 10, and one less
                // than a day away gives 0 while the license is still valid; a key without expiry
                // gets 99999.
                int daysRemaining = payload.Expiry.HasValue 
                    ? (int)(payload.Expiry.Value - DateTime.UtcNow).TotalDays 
                    : 99999;

                // Message stays empty on success, because BuildStatusMessage builds the display
                // text from Email and Expiry instead.
                return new LicenseStatus
                {
                    IsValid = true,
                    Email = payload.Email,
                    LicenseType = payload.LicenseType,
                    Product = payload.Product,
                    Expiry = payload.Expiry,
                    DaysRemaining = daysRemaining
                };
            }
            catch (FormatException)
            {
                return new LicenseStatus { Message = "Invalid license key format (not valid base64)." };
            }
            catch (Exception ex)
            {
                // Any other failure, such as malformed JSON or an unreadable public key, becomes
                // an invalid status instead of propagating to callers.
                return new LicenseStatus { Message = $"License validation error: {ex.Message}" };
            }
        }

        private LicenseStatus CheckTrialStatus()
        {
            // A file that cannot be read or decoded is treated the same as a missing one, so it is
            // replaced by a fresh trial starting now.
            var trialData = LoadTrialState();
            
            if (trialData == null)
            {
                // First run — start trial
                trialData = CreateNewTrial();
            }

            // Validate trial hasn't been tampered with (check date + machine binding)
            if (!ValidateTrial(trialData))
            {
                // A record from another machine, or one with altered fields, fails here. This
                // status has IsTrial false, so BuildStatusMessage shows it as no license.
                return new LicenseStatus 
                { 
                    Message = "Trial data integrity check failed. Please contact support." 
                };
            }

            var elapsed = (DateTime.UtcNow - trialData.FirstRun).TotalDays;
            // Uses the same truncation as GetTrialDaysRemaining: after 13.9 days, remaining is 1;
            // after 14.0 days, it is 0.
            int remaining = Math.Max(0, TrialDays - (int)elapsed);

            if (remaining <= 0)
            {
                // Expired trials return IsValid false with IsTrial true, and BuildStatusMessage
                // checks IsValid first, so it shows the no-license text with this Message.
                return new LicenseStatus
                {
                    Message = "Your 14-day trial has expired. Purchase a license to continue using CAD Health Monitor.",
                    IsTrial = true,
                    IsExpired = true,
                    IsValid = false,
                    DaysRemaining = 0
                };
            }

            // Expiry stays null here, and IsTrial makes BuildStatusMessage show the day count
            // instead of the perpetual text.
            return new LicenseStatus
            {
                IsValid = true,
                IsTrial = true,
                Email = "TRIAL USER",
                LicenseType = "trial",
                Product = ProductId,
                DaysRemaining = remaining
            };
        }

        private TrialState CreateNewTrial()
        {
            // FirstRun is taken once here and persisted, and every later check measures elapsed
            // time from it.
            var state = new TrialState
            {
                FirstRun = DateTime.UtcNow,
                ProductId = ProductId,
                MachineId = MachineFingerprint.ComputeFingerprint()
            };

            // Add integrity hash (binds trial to this machine)
            state.Checksum = ComputeTrialHash(state);
            // Checksum must be set before saving, because ValidateTrial compares against it on
            // every later load.
            SaveTrialState(state);
            return state;
        }

        private TrialState? LoadTrialState()
        {
            try
            {
                if (!File.Exists(TrialFile))
                    return null;

                byte[] raw = File.ReadAllBytes(TrialFile);
                // Decrypt with XOR (basic obfuscation)
                string json = Encoding.UTF8.GetString(Deserialize(raw));
                // Decoding mirrors SaveTrialState: the bytes are XORed back, then parsed as UTF-8
                // JSON.
                return JsonSerializer.Deserialize<TrialState>(json);
            }
            catch { return null; }
        }

        private void SaveTrialState(TrialState state)
        {
            Directory.CreateDirectory(DataDir);
            string json = JsonSerializer.Serialize(state);
            // The bytes written are the UTF-8 JSON XORed with the fixed key, not plain text.
            byte[] encrypted = Serialize(Encoding.UTF8.GetBytes(json));
            File.WriteAllBytes(TrialFile, encrypted);
        }

        private bool ValidateTrial(TrialState state)
        {
            // Check machine binding
            if (state.MachineId != MachineFingerprint.ComputeFingerprint())
                return false;
            
            // Check integrity hash
            var expectedHash = ComputeTrialHash(state);
            // Machine binding is checked first and then the checksum over the stored fields; both
            // must pass.
            return state.Checksum == expectedHash;
        }

        private static string ComputeTrialHash(TrialState state)
        {
            // The round-trip "O" format keeps the full precision of FirstRun, so the hash matches
            // only if that value survives JSON serialization unchanged. The fixed suffix is part
            // of the hashed text.
            string combined = $"{state.FirstRun:O}|{state.ProductId}|{state.MachineId}|cad-health-monitor-v1";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            // Only the first 16 of the 64 hex characters are kept and compared.
            return Convert.ToHexString(hash)[..16];
        }

        // Simple XOR obfuscation for trial file (not truly secure, but good enough)
        private static byte[] Serialize(byte[] data)
        {
            // Byte i of the data is XORed with key byte i modulo the key length, so the key
            // repeats over data of any length and the output is as long as the input.
            var key = Encoding.UTF8.GetBytes("LicenseGuard2026");
            var result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            return result;
        }

        /// <summary>
        /// Applying the same XOR twice returns the original bytes, so one routine serves both
        /// directions.
        /// </summary>
        private static byte[] Deserialize(byte[] data) => Serialize(data); // XOR is symmetric

        #endregion

        #region Key Generation (for license server)

        /// <summary>RSA key pair for license generation. Keep private key secret!</summary>
        public static (string privateKey, string publicKey) GenerateKeyPair()
        {
            // Creates a 2048-bit key. The first string includes the private parameters; the second
            // holds only modulus and exponent, the form PublicKeyXml uses.
            using var rsa = RSA.Create(2048);
            return (rsa.ToXmlString(true), rsa.ToXmlString(false));
        }

        /// <summary>Sign a license payload with the private key</summary>
        public static string SignLicense(LicensePayload payload, string privateKeyXml)
        {
            // The signature covers these exact UTF-8 bytes and the key carries the same bytes in
            // base64, so validation never re-serializes the payload.
            string json = JsonSerializer.Serialize(payload);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(json);
            
            using var rsa = RSA.Create();
            rsa.FromXmlString(privateKeyXml);
            
            byte[] signature = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            
            // Produces the payload.signature form that ValidateKeyInternal splits on the dot.
            return $"{Convert.ToBase64String(payloadBytes)}.{Convert.ToBase64String(signature)}";
        }

        #endregion
    }
}

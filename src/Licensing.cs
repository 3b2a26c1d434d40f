using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OneMouse.Core
{
    /// <summary>
    /// Current licence state: kind, remaining trial days and whether sharing is allowed.
    /// </summary>
    public sealed record LicenseStatus(LicenseKind Kind, int DaysLeft = 0)
    {
        /// <summary>
        /// Developer status keeps DaysLeft at 0; only Trial carries a day count.
        /// </summary>
        public static readonly LicenseStatus Dev = new(LicenseKind.Developer);

        /// <summary>
        /// Every kind except Expired may share, including Trial and Developer.
        /// </summary>
        public bool CanShare => Kind != LicenseKind.Expired;
        public string? LicensedTo { get; init; }
        public string Channel { get; init; } = "";

        /// <summary>
        /// Trial status for a trial started at <paramref name="startedUtc"/> and lasting <paramref name="days"/> days.
        /// A clock set more than a day before the start counts as expired.
        /// </summary>
        public static LicenseStatus FromTrial(DateTime startedUtc, DateTime nowUtc, int days)
        {
            // This allows one day of tolerance for a clock behind the trial start. Within that day
            // the remaining time exceeds the full period: 12 hours early on a 14-day trial reports
            // 15 days.
            if (nowUtc < startedUtc.AddDays(-1)) return new LicenseStatus(LicenseKind.Expired);
            var left = startedUtc.AddDays(days) - nowUtc;
            // Days round up, so 0.2 days left reports 1. Zero or less is Expired.
            return left <= TimeSpan.Zero
                ? new LicenseStatus(LicenseKind.Expired)
                : new LicenseStatus(LicenseKind.Trial, (int)Math.Ceiling(left.TotalDays));
        }
    }

/// <summary>
    /// Offline-signed license. The presented token is `base64url(json) . base64url(sig)` where the
    /// signature is ECDSA-P256 over the ASCII-encoded first base64url part, verified with the DER
    /// (SubjectPublicKeyInfo) public key.
    /// Verification is pure offline (no server call), and the license is bound to the machine named in its claims.
    /// </summary>
    public sealed class LicenseToken
    {
        /// <summary>
        /// The short JSON names are the signed wire format, so renaming them breaks every token
        /// already issued. Verify accepts only version 1.
        /// </summary>
        [JsonPropertyName("v")] public int Version { get; set; } = 1;
        [JsonPropertyName("s")] public string Serial { get; set; } = "";   // license id
        [JsonPropertyName("e")] public string Email { get; set; } = "";    // licensee email
        [JsonPropertyName("t")] public long IssuedAt { get; set; }          // issue time
        [JsonPropertyName("m")] public string Machine { get; set; } = "";  // machine the license is bound to

        /// <summary>
        /// Verify a license token against the published public key.
        /// Format: `base64url(jsonPayload) . base64url(signature)`. Signature is ECDSA-P256 over
        /// the ASCII encoding of the first base64url part; `publicKeySpkiBase64` is DER SubjectPublicKeyInfo.
        /// Returns the decoded claims only when the signature checks out AND the machine matches; otherwise null.
        /// </summary>
        public static LicenseToken? Verify(string token, string machine, string publicKeySpkiBase64)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            // Trim tolerates pasted whitespace. A token with any other number of dots is rejected,
            // which relies on base64url output never containing '.'.
            var parts = token.Trim().Split('.');
            if (parts.Length != 2) return null;
            try
            {
                var payloadPart = parts[0];
                var payload = FromB64Url(payloadPart);
                var sig = FromB64Url(parts[1]);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
                // The signature covers the base64url text as received, not the decoded JSON, and
                // it is checked before the payload is parsed.
                if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(payloadPart), sig, HashAlgorithmName.SHA256)) return null;
                var t = JsonSerializer.Deserialize<LicenseToken>(payload, LicenseJson.Default.LicenseToken);
                if (t == null || t.Version != 1 || string.IsNullOrEmpty(t.Serial)) return null;
                // The machine name is compared ordinally and case-insensitively.
                return string.Equals(t.Machine, machine, StringComparison.OrdinalIgnoreCase) ? t : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Sign claims with an ECDSA P-256 private key. Client-side checks run exclusively through Verify with the
        /// published public key.
        /// </summary>
        public static string Sign(LicenseToken t, ECDsa privateKey)
        {
             // The signature is taken over the same ASCII text that goes into the token, which is
             // the text Verify checks.
             var payloadPart = B64Url(JsonSerializer.SerializeToUtf8Bytes(t, LicenseJson.Default.LicenseToken));
            var sig = privateKey.SignData(Encoding.ASCII.GetBytes(payloadPart), HashAlgorithmName.SHA256);
            return payloadPart + "." + B64Url(sig);
        }

        /// <summary>
        /// Normalize a user-entered licence code: (i) uppercase (ii) strip everything except letters and digits
        /// (iii) I/L→1, O→0, so ambiguous characters produce the same serial. A leading "DL" prefix is dropped,
        /// and the 20 remaining characters are formatted as DL-XXXXX-XXXXX-XXXXX-XXXXX. Returns
        /// "" when the result isn't a plausible formatted code, in which case callers treat it as no input.
        /// </summary>
        public static string NormalizeSerial(string s)
        {
            var b = new StringBuilder();
            var up = s.ToUpperInvariant();
            // char.IsLetterOrDigit also keeps non-ASCII letters and digits, and these count toward
            // the length.
            foreach (var ch in up)
                if (char.IsLetterOrDigit(ch))
                    switch (ch) { case 'I': case 'L': b.Append('1'); break; case 'O': b.Append('0'); break; default: b.Append(ch); break; }
            var raw = b.ToString();
            // Because L has already become 1, a typed DL prefix arrives as D1. Example: "dl abcde
            // fghij klmno pqrst" becomes "D1ABCDEFGH1JK1MN0PQRST" (22 characters), then
            // "DL-ABCDE-FGH1J-K1MN0-PQRST".
            if (raw.Length == 22 && raw.StartsWith("D1")) raw = raw.Substring(2); // typed "DL" prefix
            if (raw.Length != 20) return "";
            return "DL-" + string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 5, 5)));
        }

        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');
        /// <summary>
        /// Padding restores the length to a multiple of 4: 6 characters get 2 '=', and 8 get none.
        /// A length with remainder 1 throws FormatException, which Verify turns into null.
        /// </summary>
        static byte[] FromB64Url(string s) { s = s.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
    }
}

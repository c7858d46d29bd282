namespace Flex.Models;

/// <summary>
/// The 6-digit time codes every authenticator app produces: HMAC-SHA1 over the unix time in
/// 30-second steps (RFC 6238).
/// </summary>
public static class AuthenticatorTotp
{
    /// <summary>How many half-minutes of clock drift between phone and server are tolerated: a code
    /// can be this many steps early or late and still match.</summary>
    public const int WindowSteps = 2;

    /// <summary>The seconds in one TOTP step — half a minute, the interval every authenticator app
    /// assumes for its codes.</summary>
    public const int StepSeconds = 30;

    /// <summary>
    /// RFC 4648 base32 alphabet; its index of a character is that character's 5-bit value.
    /// </summary>
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The time step a code typed at <paramref name="utc"/> belongs to — a whole number of 30-second
    /// steps since the epoch. The time is read as UTC as it stands.
    /// </summary>
    public static long TimeStep(DateTime utc) =>
        Convert.ToInt64(Math.Round((DateTime.SpecifyKind(utc, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalSeconds)) / StepSeconds;

    /// <summary>
    /// The step a presented code is a valid TOTP code for, scanning ±<see cref="WindowSteps"/>
    /// half-minutes around now, or null when it matches none of them — wrong code, malformed
    /// input, or no key set up.
    /// </summary>
    public static long? MatchStep(string base32Key, string code, DateTime nowUtc)
    {
        // Spaces and hyphens are dropped so a code shown as "123 456" or "123-456" still matches.
        // A null code reads as empty and fails the length check.
        var sixDigits = (code ?? "").Trim().Replace(" ", "").Replace("-", "");
        if (sixDigits.Length != 6 || !sixDigits.All(char.IsAsciiDigit)
            || !TryDecodeBase32(base32Key, out var key))
            return null;
        // Leading zeros vanish here, matching ComputeCode's numeric result: "012345" compares as
        // 12345.
        var value = int.Parse(sixDigits, System.Globalization.CultureInfo.InvariantCulture);
        var currentStep = TimeStep(nowUtc);
        // With WindowSteps = 2 this tries five steps, so a code up to about 60 seconds early or
        // late matches. Returning the step rather than a bool lets a caller record which step was
        // used.
        for (var offset = -WindowSteps; offset <= WindowSteps; offset++)
        {
            var step = currentStep + offset;
            if (ComputeCode(key, step) == value)
                return step;
        }
        return null;
    }

    /// <summary>
    /// The 6-digit code for one time step: the RFC 4226 HMAC-SHA1 dynamic-truncation form, a number
    /// in 0..999999.
    /// </summary>
    public static int ComputeCode(byte[] key, long timeStep)
    {
        // Big-endian 8-byte counter: step 1 becomes 00 00 00 00 00 00 00 01.
        var counter = new byte[8];
        var value = timeStep;
        for (var b = 7; b >= 0; b--)
        {
            counter[b] = (byte)(value & 0xff);
            value >>= 8;
        }
        var digest = System.Security.Cryptography.HMACSHA1.HashData(key, counter);
        // The low nibble picks an offset of 0..15, so offset + 3 is at most 18 and stays inside
        // the 20-byte SHA-1 digest.
        var offset = digest[^1] & 0x0f;
        // Masking the top bit keeps the 31-bit value non-negative, so the modulo below always
        // lands in 0..999999.
        var binary = ((digest[offset] & 0x7f) << 24)
                     | (digest[offset + 1] << 16)
                     | (digest[offset + 2] << 8)
                     | digest[offset + 3];
        return binary % 1_000_000;
    }

    /// <summary>
    /// RFC 4648 base32 decode — the shared secret of an authenticator app is base32 (uppercase,
    /// optionally unpadded or with spaces). False on any character outside the alphabet.
    /// </summary>
    private static bool TryDecodeBase32(string input, out byte[] bytes)
    {
        bytes = [];
        // Padding and spaces are stripped and lower case is accepted before the alphabet lookup.
        var cleaned = (input ?? "").Replace(" ", "").TrimEnd('=').ToUpperInvariant();
        if (cleaned.Length == 0)
            return false;
        var output = new List<byte>(cleaned.Length * 5 / 8);
        var buffer = 0;
        var bitsLeft = 0;
        foreach (var c in cleaned)
        {
            var v = Base32Alphabet.IndexOf(c);
            if (v < 0)
                return false;
            // Bits pushed past the top of the int are lost without harm: bitsLeft stays below 8
            // between characters, and the mask keeps only the 8 bits being emitted.
            buffer = (buffer << 5) | v;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                // Bits left over at the end (fewer than 8) are dropped. 16 characters give 80
                // bits, exactly 10 bytes.
                bitsLeft -= 8;
                output.Add((byte)((buffer >> bitsLeft) & 0xff));
            }
        }
        bytes = output.ToArray();
        // A single character yields only 5 bits and no byte, so it reads as no key.
        return bytes.Length > 0;
    }
}

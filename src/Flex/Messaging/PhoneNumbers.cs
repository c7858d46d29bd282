namespace Flex.Messaging;

/// <summary>
/// Phone numbers in E.164 form ("+15551234567"), the form texts are sent to and leads are
/// matched on.
/// </summary>
public static class PhoneNumbers
{
    /// <summary>
    /// Keeps the digits of <paramref name="raw"/>. A number written with a leading "+" keeps its
    /// own country code (8 to 15 digits); otherwise 10 digits, or 11 starting with 1, are read as
    /// a North American number. Anything else does not normalize and gives an empty string.
    /// </summary>
    public static bool TryNormalizeE164(string? raw, out string e164)
    {
        e164 = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());

        if (trimmed.StartsWith('+'))
        {
            if (digits.Length is < 8 or > 15 || digits[0] == '0')
                return false;
            e164 = "+" + digits;
            return true;
        }

        if (digits.Length == 11 && digits[0] == '1')
            digits = digits[1..];
        if (digits.Length != 10)
            return false;

        e164 = "+1" + digits;
        return true;
    }
}

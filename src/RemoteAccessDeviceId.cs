// Normalizes the device ID and one-time code typed on the home page (any Unicode digits, spaces, dashes) to ASCII digits.
using System.Text;

namespace MeshCentralRouter
{
    internal static class RemoteAccessDeviceId
    {
        internal static string SafeNormalize(string text) { return Digits(text); }

        internal static string SafeNormalizedAccessCode(string text) { return Digits(text); }

        // Persian ۱ or Arabic-Indic ١ become "1"; every non-digit is dropped; null gives "".
        private static string Digits(string text)
        {
            var digits = new StringBuilder();
            foreach (char c in text ?? "")
                if (char.IsDigit(c)) digits.Append((char)('0' + (int)char.GetNumericValue(c)));
            return digits.ToString();
        }
    }
}

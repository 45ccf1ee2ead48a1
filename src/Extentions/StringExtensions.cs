/*
 * Maps null, empty or whitespace-only strings to an empty string; any other value comes back
 * unchanged, spaces included.
 */
namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Extentions {
    public static class StringExtensions {
        public static string PrepareSquareValue(this string value, bool sanbox) {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value;
        }
    }
}

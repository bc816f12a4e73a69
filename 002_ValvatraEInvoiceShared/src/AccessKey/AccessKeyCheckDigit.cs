/*
 * Module-11 check digit of a digit string, with weights 2 through 7 cycling from the rightmost
 * digit leftward.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

/// <summary>Dígito verificador (módulo 11, pesos cíclicos 2..7).</summary>
public static class AccessKeyCheckDigit
{
    public static char Compute(string number)
    {
        int sum = 0;
        int factor = 2;
        for (int i = number.Length - 1; i >= 0; i--)
        {
            sum += (number[i] - '0') * factor;
            factor = factor == 7 ? 2 : factor + 1;
        }

        // E.g. "12": 2×2 + 1×3 = 7, and 11 − 7 gives '4'; the results 11 and 10 become '0' and
        // '1'.
        int digit = 11 - (sum % 11);
        return digit == 10 ? '1' : digit == 11 ? '0' : (char)('0' + digit);
    }
}

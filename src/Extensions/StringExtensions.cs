/*
 * Converts text to hex, writing each character's UTF-16 code as uppercase hex, and back by reading
 * two digits per character. Codes above 0xFF give more than two digits, and null input to
 * StringToHex returns an empty string.
 */
using System;

public static class StringExtensions
{
    public static string StringToHex(this string asciiString)
    {
        string hex = "";
        try
        {
            foreach (char c in asciiString)
            {
                hex += string.Format("{0:x2}", Convert.ToUInt32(c));
            }
        }
        catch
        {
            return string.Empty;
        }
        return hex.ToUpper();
    }

    public static string HexToString(this string hexString)
    {
        var text = new System.Text.StringBuilder();

        while (hexString.Length > 0)
        {
            text.Append(Convert.ToChar(Convert.ToUInt32(hexString.Substring(0, 2), 16)));
            hexString = hexString.Substring(2, hexString.Length - 2);
        }
        return text.ToString();
    }
}

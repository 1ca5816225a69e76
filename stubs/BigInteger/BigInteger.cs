// Stand-in for the outside big-integer class that Rallatia's Decrypt calls (radix text and
// big-endian two's complement bytes in, modPow, toByteArray out), over System.Numerics.BigInteger.
using System;

public class BigInteger
{
    private readonly System.Numerics.BigInteger value;

    private BigInteger(System.Numerics.BigInteger value)
    {
        this.value = value;
    }

    // Digits of the given radix (2 to 36), with an optional leading minus sign.
    public BigInteger(string text, int radix)
    {
        bool negative = text.StartsWith("-");
        if (radix < 2 || radix > 36 || text.Length == (negative ? 1 : 0))
            throw new FormatException("Not a number in radix " + radix + ": " + text);
        foreach (char c in text.Substring(negative ? 1 : 0).ToLowerInvariant())
        {
            int digit = char.IsDigit(c) ? c - '0' : c >= 'a' && c <= 'z' ? c - 'a' + 10 : radix;
            if (digit >= radix)
                throw new FormatException("Not a number in radix " + radix + ": " + text);
            value = value * radix + digit;
        }
        if (negative)
            value = -value;
    }

    // Big-endian two's complement bytes.
    public BigInteger(byte[] bytes)
    {
        var littleEndian = (byte[])bytes.Clone();
        Array.Reverse(littleEndian);
        value = new System.Numerics.BigInteger(littleEndian);
    }

    // this ^ exponent mod modulus, never negative.
    public BigInteger modPow(BigInteger exponent, BigInteger modulus)
    {
        var result = System.Numerics.BigInteger.ModPow(value, exponent.value, modulus.value);
        return new BigInteger(result.Sign < 0 ? result + modulus.value : result);
    }

    // Big-endian two's complement bytes, as few as hold the value.
    public byte[] toByteArray()
    {
        byte[] bytes = value.ToByteArray();
        Array.Reverse(bytes);
        return bytes;
    }
}

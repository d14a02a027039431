/*
 * Decodes base64 text into signed bytes and throws if the decoded length differs from the expected
 * count.
 */
using System;

namespace Mivovo.Services.Denoise;

internal static partial class RnNoiseModel
{
    private static sbyte[] Unpack(int length, string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        if (bytes.Length != length)
        {
            throw new InvalidOperationException("RNNoise model data is damaged.");
        }

        var values = new sbyte[length];
        // The raw bit copy reinterprets each byte, so 0xFF becomes -1 and 0x80 becomes -128.
        Buffer.BlockCopy(bytes, 0, values, 0, length);
        return values;
    }
}

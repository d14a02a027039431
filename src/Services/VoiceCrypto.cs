using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Mivovo.Services;

// A sealed voice datagram, all integers little-endian:
//   bytes 0-3    session id (uint32), as the server handed it out with the key
//   bytes 4-11   counter (uint64): 1 for a side's first datagram under a key, one more for each after
//   then         the plain datagram, AES-GCM encrypted (same length)
//   last 16      the AES-GCM tag
// Nonce, 12 bytes: the direction (1 = client to server, 2 = server to client), three zero bytes, then
// the counter as uint64 - so the two sides never use the same nonce under the shared key.
// Associated data: the 12-byte header, so neither the session nor the counter can be altered.

/// <summary>AES-GCM sealing of the call's UDP voice datagrams - the layout is in the comment above.</summary>
public static class VoiceCrypto
{
    private const int HeaderSize = 12;
    private const int TagSize = 16;

    /// <summary>The datagram <paramref name="plain"/>, encrypted and signed for one direction.</summary>
    public static byte[] Seal(AesGcm key, byte direction, uint session, ulong counter, byte[] plain)
    {
        var sealedData = new byte[HeaderSize + plain.Length + TagSize];
        BinaryPrimitives.WriteUInt32LittleEndian(sealedData, session);
        BinaryPrimitives.WriteUInt64LittleEndian(sealedData.AsSpan(4), counter);
        key.Encrypt(Nonce(direction, counter), plain,
            sealedData.AsSpan(HeaderSize, plain.Length),
            sealedData.AsSpan(HeaderSize + plain.Length, TagSize),
            sealedData.AsSpan(0, HeaderSize));
        return sealedData;
    }

    /// <summary>The session and counter of a sealed datagram, before it is opened; false if it is too
    /// short to be one.</summary>
    public static bool TryReadHeader(byte[] datagram, out uint session, out ulong number)
    {
        session = 0;
        number = 0;
        if (datagram == null || datagram.Length < HeaderSize + TagSize) return false;
        session = BinaryPrimitives.ReadUInt32LittleEndian(datagram);
        number = BinaryPrimitives.ReadUInt64LittleEndian(datagram.AsSpan(4));
        return true;
    }

    /// <summary>The plain datagram, or null if it isn't one sealed with this key for this direction.</summary>
    public static byte[]? Open(AesGcm key, byte direction, byte[] datagram)
    {
        if (!TryReadHeader(datagram, out _, out var counter)) return null;
        var plain = new byte[datagram.Length - HeaderSize - TagSize];
        try
        {
            key.Decrypt(Nonce(direction, counter),
                datagram.AsSpan(HeaderSize, plain.Length),
                datagram.AsSpan(HeaderSize + plain.Length, TagSize),
                plain,
                datagram.AsSpan(0, HeaderSize));
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static byte[] Nonce(byte direction, ulong counter)
    {
        var nonce = new byte[12];
        nonce[0] = direction;
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        return nonce;
    }
}

/// <summary>
/// Anti-replay for the numbers of datagrams that opened: each is taken once, and one more than 63
/// behind the highest yet is refused. The default value is a fresh window; 0 is never taken.
/// </summary>
public struct ReplayWindow
{
    private ulong _highest;   // the highest number taken so far, 0 before the first
    private ulong _seen;      // bit i set: number _highest - i has been taken

    public bool Accept(ulong number)
    {
        if (number == 0) return false;
        if (number > _highest)
        {
            var ahead = number - _highest;
            _seen = ahead >= 64 ? 1UL : (_seen << (int)ahead) | 1UL;
            _highest = number;
            return true;
        }

        var behind = _highest - number;
        if (behind >= 64) return false;
        var bit = 1UL << (int)behind;
        if ((_seen & bit) != 0) return false;
        _seen |= bit;
        return true;
    }
}

/*
 * Checks VoiceCrypto's AES-GCM sealing of voice datagrams and ReplayWindow's acceptance of
 * datagram numbers. Seal takes a key, a direction, a session and a number. TryReadHeader reads the
 * session and number back, and Open returns null when the key or direction differs or the datagram
 * was altered.
 */
using System.Security.Cryptography;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>The call's voice datagrams: sealed per direction, opened once, replays dropped.</summary>
public class VoiceCryptoTests
{
    [Fact]
    public void A_sealed_datagram_opens_only_with_its_key_and_direction_and_keeps_its_header()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        // The 16 is the GCM tag size in bytes.
        using var key = new AesGcm(secret, 16);
        using var otherKey = new AesGcm(RandomNumberGenerator.GetBytes(32), 16);
        byte[] voice = [1, 2, 3, 4, 5];

        var datagram = VoiceCrypto.Seal(key, 2, 77, 5, voice);
        Assert.True(VoiceCrypto.TryReadHeader(datagram, out var session, out var number));
        Assert.Equal((77u, 5ul), (session, number));
        Assert.Equal(voice, VoiceCrypto.Open(key, 2, datagram));

        Assert.Null(VoiceCrypto.Open(key, 1, datagram));
        Assert.Null(VoiceCrypto.Open(otherKey, 2, datagram));
        // Flipping one header bit also makes Open fail, so the header is covered by the
        // authentication.
        datagram[4] ^= 1;   // another counter in the header
        Assert.Null(VoiceCrypto.Open(key, 2, datagram));
        // A 20-byte buffer is refused as a header.
        Assert.False(VoiceCrypto.TryReadHeader(new byte[20], out _, out _));
    }

    [Fact]
    public void The_replay_window_takes_each_number_once_and_refuses_what_fell_behind()
    {
        var window = default(ReplayWindow);
        // Number 0 is refused even as the first number seen.
        Assert.False(window.Accept(0));
        Assert.True(window.Accept(3));
        Assert.True(window.Accept(1));     // late, but inside the window
        Assert.False(window.Accept(3));
        Assert.False(window.Accept(1));
        Assert.True(window.Accept(100));
        // After 100, 36 lies 64 behind and is refused, while 37, 63 behind, is still taken, so the
        // window spans 64 numbers back from the newest.
        Assert.False(window.Accept(36));   // 64 behind the newest
        Assert.True(window.Accept(37));
    }
}

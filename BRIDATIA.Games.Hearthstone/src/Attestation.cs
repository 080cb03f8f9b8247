/*
 * Signs a match by joining its fields into a pipe-separated string and taking an HMAC-SHA256 of it
 * under a device key, such as one from NewDeviceKey.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// v1 best-effort attestation: an HMAC-SHA256 over the match's canonical fields, keyed with
/// a per-device key.
/// </summary>
public static class Attestation
{
    public static string Create(Match m, string deviceKey)
    {
        // Field order and the integer casts fix the signed text, so changing either changes every
        // tag; a WentFirst that is not false gives 1.
        var canonical = string.Join('|',
            m.Game.Value,
            m.LocalId,
            (int)m.Outcome,
            (int)m.Mode,
            m.Player.ClassId,
            m.Opponent.ClassId,
            m.WentFirst != false ? 1 : 0,
            m.Turns,
            m.StartedAt.ToUnixTimeSeconds(),
            m.EndedAt.ToUnixTimeSeconds());

        // The key string's UTF-8 bytes are used as they are, so a base64 key from NewDeviceKey is
        // not decoded first.
        var key = Encoding.UTF8.GetBytes(deviceKey);
        using var hmac = new HMACSHA256(key);
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        return "v1." + Convert.ToBase64String(bytes);
    }

    public static string NewDeviceKey()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    }
}

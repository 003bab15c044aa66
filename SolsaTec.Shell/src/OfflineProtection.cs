using System.Security.Cryptography;
using System.Text;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>
/// Keeps the queue, the cached bundle, the draft and the identity unreadable off this profile:
/// AES-GCM under a key drawn from the profile's own random key and the key id.
/// </summary>
public static class OfflineProtection
{
    public const string KeyFile = "profile.key";

    public static IQueueProtector For(ProfileIdentityStore store, string keyId)
    {
        var path = Path.Combine(store.Dir, KeyFile);
        byte[] master;
        lock (store)
        {
            if (File.Exists(path)) master = File.ReadAllBytes(path);
            else
            {
                Directory.CreateDirectory(store.Dir);
                master = RandomNumberGenerator.GetBytes(32);
                OfflineQueue.WriteDurable(path, master);
                MakePrivate(path);
            }
        }
        return new GcmProtector(HMACSHA256.HashData(master, Encoding.UTF8.GetBytes("queue:" + (keyId ?? ""))));
    }

    /// <summary>Only this account may read or write the file (owner read/write on Unix).</summary>
    public static void MakePrivate(string path)
    {
        if (!OperatingSystem.IsWindows() && File.Exists(path))
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    sealed class GcmProtector : IQueueProtector
    {
        readonly byte[] _key;
        public GcmProtector(byte[] key) => _key = key;

        /// <summary>Nonce (12 bytes), tag (16 bytes), then the cipher text.</summary>
        public byte[] Protect(byte[] plain)
        {
            var o = new byte[28 + plain.Length];
            RandomNumberGenerator.Fill(o.AsSpan(0, 12));
            using var g = new AesGcm(_key, 16);
            g.Encrypt(o.AsSpan(0, 12), plain, o.AsSpan(28), o.AsSpan(12, 16));
            return o;
        }

        public byte[] Unprotect(byte[] data)
        {
            if (data.Length < 28) throw new CryptographicException("protected data too short");
            var plain = new byte[data.Length - 28];
            using var g = new AesGcm(_key, 16);
            g.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return plain;
        }
    }
}

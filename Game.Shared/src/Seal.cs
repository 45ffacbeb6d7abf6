using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Game.Shared;

/// <summary>
/// The cipher of one link. The secret is what the client sealed with the server's join key
/// (RSA-OAEP, SHA-256) when it joined; each way gets its own AES-GCM key from it, and each message
/// its count as the nonce, so a sealed message is the plain one plus its 16-byte tag, and one that
/// was changed, dropped or replayed does not open.
/// </summary>
public sealed class Seal : IDisposable
{
    private const int Tag = 16;
    private readonly AesGcm _out, _in;
    private ulong _sent, _got;

    public Seal(byte[] secret, bool serverSide)
    {
        byte[] Key(string way) => HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: Encoding.ASCII.GetBytes(way));
        _out = new AesGcm(Key(serverSide ? "server" : "client"), Tag);
        _in = new AesGcm(Key(serverSide ? "client" : "server"), Tag);
    }

    private static byte[] Nonce(ulong n)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), n);
        return nonce;
    }

    public byte[] Close(byte[] plain)
    {
        var sealedMsg = new byte[plain.Length + Tag];
        _out.Encrypt(Nonce(_sent++), plain, sealedMsg.AsSpan(0, plain.Length), sealedMsg.AsSpan(plain.Length));
        return sealedMsg;
    }

    /// <summary>Opens a message into the buffer and gives its length; CryptographicException when it does not open.</summary>
    public int Open(ReadOnlySpan<byte> sealedMsg, byte[] into)
    {
        var len = sealedMsg.Length - Tag;
        if (len < 0 || len > into.Length) throw new CryptographicException("A sealed message of the wrong size.");
        _in.Decrypt(Nonce(_got++), sealedMsg[..len], sealedMsg[len..], into.AsSpan(0, len));
        return len;
    }

    public void Dispose()
    {
        _out.Dispose();
        _in.Dispose();
    }
}

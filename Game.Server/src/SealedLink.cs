/*
 * Wraps another link so each outgoing message passes through the seal before the inner link sends
 * it, and each incoming one is read into a scratch buffer and then opened into the caller's
 * buffer.
 */
using Game.Shared;

namespace Game.Server;

/// <summary>Wraps another link: every message sent is sealed, and every message received is opened,
/// before it goes any further.</summary>
public sealed class SealedLink : IPlayerLink, IDisposable
{
    private const int Overhead = 16;

    private readonly IPlayerLink _inner;
    private readonly Seal _seal;
    private byte[] _sealed = [];

    public SealedLink(IPlayerLink inner, byte[] secret)
    {
        _inner = inner;
        _seal = new Seal(secret, true);
    }

    public ValueTask Send(byte[] json, CancellationToken ct) => _inner.Send(_seal.Close(json), ct);

    public async ValueTask<int> Receive(byte[] buf, CancellationToken ct)
    {
        // The scratch buffer only grows, Overhead bytes past the caller's buffer, and is reused
        // across receives.
        if (_sealed.Length < buf.Length + Overhead) _sealed = new byte[buf.Length + Overhead];

        int end = await _inner.Receive(_sealed, ct);
        // A zero or negative result from the inner link is returned as is, without opening.
        return end <= 0 ? end : _seal.Open(_sealed.AsSpan(0, end), buf);
    }

    public ValueTask Finish(CancellationToken ct) => _inner.Finish(ct);
    public void Abort() => _inner.Abort();
    public void Dispose() => _seal.Dispose();
}

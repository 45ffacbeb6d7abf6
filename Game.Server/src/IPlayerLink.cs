/*
 * Declares cancellable asynchronous send, receive and finish operations, plus a synchronous abort.
 */
namespace Game.Server;
public interface IPlayerLink
{
    ValueTask Send(byte[] json, CancellationToken ct);
    ValueTask<int> Receive(byte[] buf, CancellationToken ct);
    ValueTask Finish(CancellationToken ct);
    void Abort();
}

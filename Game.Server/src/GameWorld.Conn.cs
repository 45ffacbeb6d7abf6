/*
 * Finds which placed structures a given structure holds up by scanning the 3×3 block of grid cells
 * around it, and tracks each player's connection through a bounded outgoing frame queue drained by
 * one sender task. Send enqueues encoded messages. End lets the queue drain and finish the link,
 * with a 1.5-second Close as a backstop. Close completes the queue and cancels the token, stopping
 * the sender at once. A few plain data types and a dictionary helper sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    private sealed partial class SupportScan
    {
        /// <summary>
        /// Yields indices into parts, not structures. Each of the nine cells centred on the
        /// structure's cell is checked, so under at Gx 4, Gz 7 covers x 3–5 and z 6–8. The
        /// reference check keeps a structure from counting as held by itself. The scan is lazy and
        /// runs only as the caller enumerates.
        /// </summary>
        internal IEnumerable<int> HeldBy(GameWorld.Structure under)
        {
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (cells.TryGetValue((under.Gx + j, under.Gz + i), out var value))
                    {
                        foreach (int item in value)
                        {
                            GameWorld.Structure structure = parts[item];
                            if (!object.ReferenceEquals(structure, under) && Placing.Holds(under.Piece, under.Gx, under.Y2, under.Gz, under.Rot, structure.Piece, structure.Gx, structure.Y2, structure.Gz, structure.Rot))
                            {
                                yield return item;
                            }
                        }
                    }
                }
            }
        }

        internal bool HeldByGone(GameWorld.Structure s)
        {
            // Same Holds test as HeldBy but with gone as the holder, so a caller can test one
            // candidate without a cell lookup.
            return Placing.Holds(gone.Piece, gone.Gx, gone.Y2, gone.Gz, gone.Rot, s.Piece, s.Gx, s.Y2, s.Gz, s.Rot);
        }

    }

    private enum MobState
    {
        Idle,
        Wander,
        Flee,
        Chase,
        Go
    }

}

public sealed class Conn
{
    public readonly IPlayerLink Link;

    public readonly string UserId;

    public readonly string Name;

    public readonly Avatar Avatar;

    public readonly PlayerDoc Doc;

    public List<string> Roles;

    public List<CosmeticInfo> Cosmetics;

    public bool WasAdmin;

    public bool Kicked;

    /// <summary>
    /// With capacity 512 and the default Wait mode, TryWrite returns false when the queue is full
    /// instead of blocking. SingleReader holds because only RunSender reads.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> _out = System.Threading.Channels.Channel.CreateBounded<byte[]>(new System.Threading.Channels.BoundedChannelOptions(512)
    {
        SingleReader = true
    });

    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    /// <summary>
    /// Volatile because Send may read it on threads other than the one calling End or Kick.
    /// </summary>
    private volatile bool _ending;

    public Conn(IPlayerLink link, string userId, string name, Avatar avatar, PlayerDoc doc)
    {
        Link = link;
        UserId = userId;
        Name = name;
        Avatar = avatar;
        Doc = doc;
    }

    public CancellationToken Token
    {
        get
        {
            return _cts.Token;
        }
    }

    public void Send(NetMsg m)
    {
        // TryWrite fails when the queue is full or completed. A player 512 frames behind is then
        // closed rather than stalling the game; a kicked or leaving one is left to drain what it has.
        if (!_out.Writer.TryWrite(Wire.Encode(m)) && !_ending)
        {
            Close();
        }
    }

    public void Close()
    {
        // Completing first refuses further frames. Cancelling then aborts RunSender mid-drain, so
        // frames still queued are dropped. Repeated calls are harmless.
        _out.Writer.TryComplete(null);
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Kick(string reason)
    {
        Kicked = true;
        // Written before End completes the writer, so the kick frame is the last one queued and
        // still gets drained.
        _out.Writer.TryWrite(Wire.Encode(new NetMsg
        {
            T = "kick",
            Text = reason
        }));
        End();
    }

    public void End()
    {
        _ending = true;
        // Completing lets the sender drain queued frames, a kick frame included, and then call Finish.
        _out.Writer.TryComplete(null);
        // If draining or Finish has not ended within 1.5 seconds, Close cancels the sender.
        Task.Delay(1500).ContinueWith(delegate (Task _)
        {
            Close();
        });
    }

    public async Task RunSender()
    {
        try
        {
            // The loop ends normally only once the writer is completed and the queue is empty.
            // Cancellation instead throws, and the empty catch absorbs it, so Finish is skipped
            // after Close.
            await foreach (byte[] frame in _out.Reader.ReadAllAsync(_cts.Token))
            {
                await Link.Send(frame, _cts.Token);
            }
            await Link.Finish(_cts.Token);
        }
        catch (Exception)
        {
        }
    }

}

public readonly record struct Ev(EvKind Kind, Conn Conn, NetMsg Msg);

public sealed class HydroDoc
{
    public List<long> Live { get; set; }

    public Dictionary<string, float> Shares { get; set; }

    public List<HydroSquareDoc> Squares { get; set; }

}

public sealed class HydroSquareDoc
{
    public string H { get; set; } = "";

    public int Cx { get; set; }

    public int Cz { get; set; }

}

internal static class FillsExt
{
    /// <summary>
    /// True when the dictionary has no entries.
    /// </summary>
    public static bool IsEmpty(this System.Collections.Generic.IReadOnlyDictionary<long, float> d) { return d.Count == 0; }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;
using Game.Shared;

namespace Game.Server;

public sealed partial class GameWorld
{
    private sealed partial class SupportScan
    {
        internal System.Collections.Generic.IEnumerable<int> HeldBy(GameWorld.Structure under)
        {
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    // Only the 3x3 block of grid cells around the piece's own cell is scanned, so
                    // a piece held by this one must be stored in one of those cells to be found.
                    if (this.cells.TryGetValue((under.Gx + j, under.Gz + i), out var value))
                    {
                        foreach (int item in value)
                        {
                            GameWorld.Structure structure = this.parts[item];
                            // The piece is skipped by reference, never by equal values. Holds
                            // takes the lower piece first and the candidate second.
                            if (!object.ReferenceEquals(structure, under) && Game.Shared.Placing.Holds(under.Piece, under.Gx, under.Y2, under.Gz, under.Rot, structure.Piece, structure.Gx, structure.Y2, structure.Gz, structure.Rot))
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
            // The removed piece is passed as the lower piece, matching the argument order used in
            // HeldBy.
            return Game.Shared.Placing.Holds(this.gone.Piece, this.gone.Gx, this.gone.Y2, this.gone.Gz, this.gone.Rot, s.Piece, s.Gx, s.Y2, s.Gz, s.Rot);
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

    public readonly Game.Shared.Avatar Avatar;

    public readonly PlayerDoc Doc;

    public System.Collections.Generic.List<string> Roles;

    public System.Collections.Generic.List<Game.Shared.CosmeticInfo> Cosmetics;

    public bool WasAdmin;

    public bool Kicked;

    /// <summary>
    /// The queue holds at most 512 encoded frames. A single reader is allowed, which is RunSender.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> _out = System.Threading.Channels.Channel.CreateBounded<byte[]>(new System.Threading.Channels.BoundedChannelOptions(512)
    {
        SingleReader = true
    });

    private readonly System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();

    private volatile bool _ending;

    public Conn(IPlayerLink link, string userId, string name, Game.Shared.Avatar avatar, PlayerDoc doc)
    {
        this.Link = link;
        this.UserId = userId;
        this.Name = name;
        this.Avatar = avatar;
        this.Doc = doc;
    }

    public System.Threading.CancellationToken Token
    {
        get
        {
            return this._cts.Token;
        }
    }

    public void Send(Game.Shared.NetMsg m)
    {
        // TryWrite fails when the queue is full or completed. A player 512 frames behind is then
        // closed rather than stalling the game; a kicked or leaving one is left to drain what it has.
        if (!this._out.Writer.TryWrite(Game.Shared.Wire.Encode(m)) && !this._ending)
        {
            this.Close();
        }
    }

    public void Close()
    {
        this._out.Writer.TryComplete(null);
        try
        {
            this._cts.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
        }
    }

    public void Kick(string reason)
    {
        this.Kicked = true;
        this._out.Writer.TryWrite(Game.Shared.Wire.Encode(new Game.Shared.NetMsg
        {
            T = "kick",
            Text = reason
        }));
        this.End();
    }

    public void End()
    {
        this._ending = true;
        // Completing lets the sender drain queued frames, a kick frame included, and then call Finish.
        this._out.Writer.TryComplete(null);
        // After 1500 ms the token is cancelled so a stalled send cannot hold the link open.
        System.Threading.Tasks.Task.Delay(1500).ContinueWith(delegate (System.Threading.Tasks.Task _)
        {
            this.Close();
        });
    }

    public async System.Threading.Tasks.Task RunSender()
    {
        try
        {
            // The loop ends normally once the writer is completed and drained. Cancellation throws
            // instead, skipping Finish.
            await foreach (byte[] frame in this._out.Reader.ReadAllAsync(this._cts.Token))
            {
                await this.Link.Send(frame, this._cts.Token);
            }
            await this.Link.Finish(this._cts.Token);
        }
        catch (System.Exception)
        {
        }
    }

}

public readonly record struct Ev(EvKind Kind, Conn Conn, Game.Shared.NetMsg Msg);

public sealed class HydroDoc
{
    public System.Collections.Generic.List<long> Live { get; set; }

    public System.Collections.Generic.Dictionary<string, float> Shares { get; set; }

    public System.Collections.Generic.List<HydroSquareDoc> Squares { get; set; }

}

public sealed class HydroSquareDoc
{
    public string H { get; set; } = "";

    public int Cx { get; set; }

    public int Cz { get; set; }

}

internal static class FillsExt
{
    public static bool IsEmpty(this System.Collections.Generic.IReadOnlyDictionary<long, float> d) { return d.Count == 0; }
}

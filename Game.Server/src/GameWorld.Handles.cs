/*
 * Exposes live world records to plugins through handle classes for structures, dropped items,
 * mobs, menus, items and levels, and declares the plain state classes the world keeps for bars,
 * display files, belts, power, terrain squares, springs, drops, flora chunks and mobs. Each handle
 * holds the world and one record, and reads straight from that record. Setters clamp or reject
 * their input, change the record, then call back into the world to save it and to send the change
 * to clients. Menu changes are batched into one queued job per burst.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Game.Shared;
using Game.Plugins;

namespace Game.Server;

public sealed partial class GameWorld
{
    private sealed partial class StructureHandle : IStructure
    {
        /// <summary>
        /// The getter looks up the crop definition by name and derives the stage from elapsed grow
        /// time, giving 0 with no crop or an unknown one. The setter does the reverse: with 4
        /// stages of 60 seconds, a value of 7 clamps to 4 and sets Grow to 240, and -1 sets it to
        /// 0.
        /// </summary>
        public int CropStage
        {
            get
            {
                if (_s.Crop != null && Crops.Find(_s.Crop) is { } def)
                    return Crops.Stage(def, _s.Grow);
                return 0;
            }
            set
            {
                if (_s.Crop == null || Crops.Find(_s.Crop) is not { } def)
                    return;
                _s.Grow = Math.Clamp(value, 0, def.Stages) * def.StageSecs;
                _s.Dry = 0f;
                _w.SaveStruct(_s);
                _w.SendPlot(_s, _w.Now);
            }
        }

        /// <summary>
        /// Ripe means the derived stage has reached the definition's last stage, so a plot with no
        /// crop or an unknown crop is never ripe.
        /// </summary>
        public bool CropRipe =>
            _s.Crop != null && Crops.Find(_s.Crop) is { } def && Crops.Stage(def, _s.Grow) >= def.Stages;

        /// <summary>
        /// Only plots carry moisture, so other pieces read 0 and ignore writes, and a negative
        /// stored value reads as 0. A rise goes through WetPlot with the "plugin" source. A fall is
        /// written directly. An equal value changes nothing and sends nothing.
        /// </summary>
        public float Wet
        {
            get => _s.Piece != Piece.Plot ? 0f : MathF.Max(0f, _s.Wet);
            set
            {
                if (_s.Piece != Piece.Plot || !float.IsFinite(value))
                    return;
                // NaN and infinities were rejected above, so the clamp sees a real number, and any
                // input ends in 0..WetMax.
                float wet = Math.Clamp(value, 0f, Waterworks.WetMax);
                if (wet > _s.Wet)
                {
                    _w.WetPlot(_s, wet, false, "plugin", -1f);
                    _w.SendPlot(_s, _w.Now);
                    return;
                }
                if (wet < _s.Wet)
                {
                    _s.Wet = wet;
                    _w.SendPlot(_s, _w.Now);
                }
            }
        }

        public string Owner => _s.OwnerName;
        public string OwnerId => _s.OwnerId;
        public bool Wild => _s.Wild;

        /// <summary>
        /// True only while the world's id map holds this exact object under _s.Id. A record that
        /// was removed, or replaced by another object with the same id, counts as gone.
        /// </summary>
        public bool Exists => _w._structById.TryGetValue(_s.Id, out var live) && ReferenceEquals(live, _s);

        public string Name => Doors.Name(_s.Piece, _s.Mat, _s.Style);

        public string Style
        {
            get => Doors.All[Doors.Of(_s.Piece, _s.Style)].Id;
            set => _w.StyleByPlugin(_s, value);
        }

        /// <summary>
        /// Gives "" when no material definition matches the piece and material pair.
        /// </summary>
        public string Material => Materials.Def(_s.Piece, _s.Mat)?.Id ?? "";

        public int HitPoints => (int)MathF.Round(HpOf(_s));

        /// <summary>
        /// Reads "" for anything but a claim marker. A write throws when TierByPlugin returns
        /// false, and the message depends on whether the piece is a claim.
        /// </summary>
        public string ClaimTier
        {
            get => _s.Piece != Piece.Claim ? "" : Claims.Tier(_s.Tier).Id;
            set
            {
                if (!_w.TierByPlugin(_s, value))
                    throw new ArgumentException(_s.Piece == Piece.Claim
                        ? $"There is no claim tier called \"{value}\"."
                        : "Only a claim marker has a tier.");
            }
        }

        public float ClaimRadius => _s.Piece != Piece.Claim ? 0f : Reach(_s);

        public bool Upgrade(string? material = null) => _w.UpgradeByPlugin(_s, material);

        /// <summary>
        /// Saves and broadcasts only while the record is live. Edits through a handle to a removed
        /// structure still change the detached object, but nothing is stored or sent.
        /// </summary>
        void Changed()
        {
            if (!Exists)
                return;
            _w.SaveStruct(_s);
            _w.SendStruct(_s);
        }

        /// <summary>
        /// Does nothing when the value is unchanged or the piece definition does not open, so only
        /// a real change is saved and sent.
        /// </summary>
        public bool Open
        {
            get => _s.Open;
            set
            {
                if (_s.Open == value || !Defs.Pieces[(int)_s.Piece].Opens)
                    return;
                _s.Open = value;
                Changed();
            }
        }

        /// <summary>
        /// Any negative value means flipped, and zero or positive means not flipped. Setting 0 on a
        /// flipped piece therefore reads back as 1.
        /// </summary>
        public int Swing
        {
            get => _s.Flip ? -1 : 1;
            set
            {
                bool flip = value < 0;
                if (_s.Flip == flip || !Defs.Pieces[(int)_s.Piece].Swings)
                    return;
                _s.Flip = flip;
                Changed();
            }
        }

        public float Decay
        {
            get => _s.Dmg;
            set
            {
                // Non-finite values reset decay to 0. Otherwise decay is clamped to 0..99.9, and
                // SentDmg is the truncated quotient by 10.
                _s.Dmg = float.IsFinite(value) ? Math.Clamp(value, 0f, 99.9f) : 0f;
                // Since Dmg is at most 99.9, SentDmg stays in 0..9: 57.3 gives 5 and 99.9 gives 9.
                _s.SentDmg = (int)(_s.Dmg / 10f);
                Changed();
            }
        }

        /// <summary>
        /// Builds a new list on each read, turning colors with Hex and material ids into names, so
        /// changing the returned list does not touch the stored boxes. Null means the piece has no
        /// custom model.
        /// </summary>
        public IReadOnlyList<ItemShape>? Model
        {
            get
            {
                var boxes = _s.Boxes;
                if (boxes == null)
                    return null;
                return boxes.Select(b => new ItemShape(b.X, b.Y, b.Z, b.W, b.H, b.D, Hex(b.C))
                {
                    Material = ItemBox.MaterialName(b.M),
                    Round = b.R,
                }).ToList();
            }
            set
            {
                // A null or empty list clears the model. At most 48 boxes are kept. X and Z stay
                // within ±8 and Y within ±12, and each size is at least 0.01, so
                // non-finite sizes end up as 0.01.
                _s.Boxes = value == null || value.Count == 0
                    ? null
                    : value.Take(48).Select(m => new ItemBox
                    {
                        X = Lim(m.X, 8f),
                        Y = Lim(m.Y, 12f),
                        Z = Lim(m.Z, 8f),
                        W = Math.Clamp(Lim(m.Width, 8f), 0.01f, 8f),
                        H = Math.Clamp(Lim(m.Height, 12f), 0.01f, 12f),
                        D = Math.Clamp(Lim(m.Depth, 8f), 0.01f, 8f),
                        C = Rgb(m.Color),
                        M = ItemBox.MaterialId(m.Material),
                        R = float.IsFinite(m.Round) ? Math.Clamp(m.Round, -1f, 1f) : 0f,
                    }).ToList();
                // The boxes are replaced even when the structure no longer exists. Changed then
                // skips only the save and the broadcast.
                Changed();
            }
        }

        /// <summary>
        /// Infinite and NaN values become 0 and the rest clamp to ±most, so Lim(20, 8) is 8 and
        /// Lim(-3, 8) stays -3.
        /// </summary>
        static float Lim(float v, float most) => !float.IsFinite(v) ? 0f : Math.Clamp(v, -most, most);

        /// <summary>
        /// Health is stored as lost hit points, Hit = 100 - health. The setter clamps Hit to
        /// 0..99.9, so health reads between 0.1 and 100: setting 0 reads back 0.1, and setting 150
        /// reads back 100.
        /// </summary>
        public float Health
        {
            get => (float)(100d - _s.Hit);
            set
            {
                if (!Exists || !float.IsFinite(value))
                    return;
                _s.Hit = Math.Clamp(100f - value, 0d, 99.9);
                Changed();
            }
        }

        /// <summary>
        /// Reads never return null. Writes apply only to a sign that still exists: null counts as
        /// no lines, only the first 4 are kept and each is clipped to 22 characters before SetSign
        /// takes them.
        /// </summary>
        public IReadOnlyList<string> Lines
        {
            get
            {
                IReadOnlyList<string>? lines = _s.Lines;
                return lines ?? Array.Empty<string>();
            }
            set
            {
                if (!Exists || _s.Piece != Piece.Sign)
                    return;
                _w.SetSign(_s, (value ?? Array.Empty<string>()).Take(4).Select(l => Clip(l, 22)).ToList());
            }
        }

        /// <summary>
        /// A picture frame keeps its link as the first entry of Lines. A write goes through
        /// PictureLinks.Clean, and when that returns null the current picture stays unchanged.
        /// </summary>
        public string? Picture
        {
            get
            {
                if (_s.Piece == Piece.PictureFrame && _s.Lines is { Count: > 0 } lines)
                    return lines[0];
                return null;
            }
            set
            {
                if (!Exists || _s.Piece != Piece.PictureFrame)
                    return;
                var url = PictureLinks.Clean(value, out _);
                if (url != null)
                    _w.SetPicture(_s, url);
            }
        }

        /// <summary>
        /// Clipped to 64 characters, and an empty result is stored as null so that a label is
        /// either absent or non-empty.
        /// </summary>
        public string? Label
        {
            get => _s.Label;
            set
            {
                var label = Clip(value, 64);
                _s.Label = label.Length == 0 ? null : label;
                Changed();
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot edit the store without going through Store. Null means
        /// the piece has no storage.
        /// </summary>
        public IReadOnlyDictionary<string, int>? Contents =>
            _s.Store != null ? new Dictionary<string, int>(_s.Store) : null;

        /// <summary>
        /// Adds amount to the item's count, and a negative amount takes items away. It returns
        /// false when the piece has no store or is gone. The id is trimmed and lowercased. Only
        /// additions check that the item is known, so a removal with any id goes through.
        /// </summary>
        public bool Store(string item, int amount)
        {
            if (_s.Store == null || !Exists)
                return false;
            item = (item ?? "").Trim().ToLowerInvariant();
            if (amount > 0 && _w.Item(item) is null)
                throw new ArgumentException($"Unknown item \"{item}\".");
            // The sum is formed in long so adding to a large count cannot overflow int. 999,990 +
            // 50 caps at 1,000,000, and 5 - 10 floors at 0, which removes the entry.
            int total = (int)Math.Clamp(_s.Store.GetValueOrDefault(item) + (long)amount, 0L, 1_000_000L);
            if (total <= 0)
                _s.Store.Remove(item);
            else
                _s.Store[item] = total;
            // After flagging and saving, every player with this box open gets the new contents
            // right away.
            _s.Scan = _s.BoxDirty = true;
            _w.SaveStruct(_s);
            foreach (var p in _w._players.Values)
            {
                if (p.OpenBox == _s.Id)
                    _w.SendBox(p, _s);
            }
            return true;
        }

        /// <summary>
        /// Gives null for a missing map, a null key or an absent key, so callers cannot tell a
        /// missing key from a missing map.
        /// </summary>
        public string? Get(string key)
        {
            if (_s.Data == null || key == null || !_s.Data.TryGetValue(key, out var value))
                return null;
            return value;
        }

        /// <summary>
        /// Keys are 1 to 64 characters and not blank. A null value deletes the key and drops the
        /// map once it is empty. Removing an absent key returns before saving. Values are at most
        /// 4000 characters. The 32-key cap blocks only new keys, so an existing key can still be
        /// overwritten at the cap. Changes reach storage only while the piece exists.
        /// </summary>
        public void Set(string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Length > 64)
                throw new ArgumentException("A key is 1 to 64 characters.");
            if (value == null)
            {
                if (_s.Data?.Remove(key) != true)
                    return;
                if (_s.Data.Count == 0)
                    _s.Data = null;
            }
            else
            {
                if (value.Length > 4000)
                    throw new ArgumentException("A value kept with a piece is 4000 characters at most. Keep bigger things in a file of your own.");
                _s.Data ??= new Dictionary<string, string>();
                if (_s.Data.Count >= 32 && !_s.Data.ContainsKey(key))
                    throw new InvalidOperationException("A piece keeps 32 values at most.");
                _s.Data[key] = value;
            }
            if (Exists)
                _w.SaveStruct(_s);
        }

        /// <summary>
        /// Breaking runs first with cause "plugin" in both paths. With giveBack, TakeDown gets the
        /// owner id, or null when it is empty. Otherwise the piece is destroyed. A gone piece is
        /// left alone.
        /// </summary>
        public void Remove(bool giveBack = false)
        {
            if (!Exists)
                return;
            _w.Breaking(_s, null, "plugin");
            if (giveBack)
            {
                _w.TakeDown(_s, _s.OwnerId.Length > 0 ? _s.OwnerId : null, true);
                return;
            }
            _w.Destroy(_s);
        }
    }

    /// <summary>
    /// One bar's state: Msg builds its network message with BossMsg, and the defaults are the
    /// "ember" color and full progress.
    /// </summary>
    private sealed class BarDef
    {
        public bool Saved;
        public string Id = "";
        public string Text = "";
        public string Color = "ember";
        public double Progress = 1d;

        public NetMsg Msg() => BossMsg(Id, Text, Progress, Color);
    }

    /// <summary>
    /// Uses get/set properties with non-null defaults for a document of holograms and bars, so a
    /// document missing a field still yields empty lists and strings.
    /// </summary>
    private sealed class DisplayFile
    {
        public List<HoloDoc> Holograms { get; set; } = new();
        public List<BarDoc> Bars { get; set; } = new();
    }

    private sealed class HoloDoc
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string Name { get; set; } = "";
        public List<string> Lines { get; set; } = new();
    }

    private sealed class BarDoc
    {
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
        public double Progress { get; set; } = 1d;
        public string Color { get; set; } = "ember";
    }

    private sealed class BeltItem
    {
        public int N;
        public float At;
        public string Item = "";
    }

    private sealed class PowerNet
    {
        public float Supply;
        public float Demand;
        public float Used;
        public float Stored;
        public float Capacity;
        public float Charge;
        public float Limit;
        public readonly List<Structure> Panels = new();
        public readonly List<Structure> Smelters = new();
        public readonly List<Structure> Wires = new();
        public readonly List<Structure> Batteries = new();
    }

    private sealed class Line
    {
        public Player P = null!;
        public Vector3 At;
        public double BiteAt;
        public double BiteUntil;
        public bool Bit;
        public string? Hooked;
        public float Depth;
    }

    /// <summary>
    /// Every per-cell array has HNN entries, allocated once and kept for the square's life. Awake
    /// holds while Calm is below CalmSteps. Floor starts as NaN.
    /// </summary>
    private sealed class HSquare
    {
        public readonly int Cx;
        public readonly int Cz;
        public readonly long Key;
        public readonly HydroTile Pub;
        public Lake[]? Lakes;
        public HSquare? E;
        public HSquare? W;
        public HSquare? S;
        public HSquare? N;
        public int Calm;
        public bool Work;
        public int Stamp;
        public int SentVersion;
        public double DryAt;
        public bool Awake => Calm < CalmSteps;
        public readonly float[] H = new float[HNN];
        public readonly float[] G = new float[HNN];
        public readonly float[] Lv = new float[HNN];
        public readonly float[] Qx = new float[HNN];
        public readonly float[] Qz = new float[HNN];
        public readonly float[] Out = new float[HNN];
        public readonly float[] D = new float[HNN];
        public readonly float[] Sent = new float[HNN];
        public readonly byte[] Fx = new byte[HNN];
        public float Floor = float.NaN;

        public HSquare(int cx, int cz, HydroTile pub)
        {
            Cx = cx;
            Cz = cz;
            Key = WorldGen.Key(cx, cz);
            Pub = pub;
            // Sent starts as NaN, and NaN equals no float, so the first comparison against any
            // real value finds a difference.
            Array.Fill(Sent, float.NaN);
        }
    }

    private sealed class Spring
    {
        public required River R;
        public int Ix;
        public int Iz;
        public bool Choked;
        public float Full;
        public float Share = 1f;

        /// <summary>
        /// Zero while choked. Otherwise Full × RiverShare × Share, with negative factors floored at
        /// 0: Full 2, RiverShare 0.5 and Share 1 give 1, and a negative RiverShare gives 0.
        /// </summary>
        public float Q => Choked ? 0f : MathF.Max(0f, Full * MathF.Max(0f, HydroRules.RiverShare) * Share);
    }

    private sealed class Drop
    {
        public int Id;
        public int N;
        public Vector3 Pos;
        public double Until;
        public int Cx;
        public int Cz;
        public Player? By;
        public bool Gone;
        public DropHandle? Handle;
        public float Lie;
        public float Tip;
        public string Item = "";
        public string Cause = "";

        /// <summary>
        /// Lie and Tip are reported only for a single item and as 0 for stacks, so a drop of 3
        /// always sends 0, 0.
        /// </summary>
        public DropInfo Info() => new()
        {
            Id = Id,
            Item = Item,
            N = N,
            X = Pos.X,
            Y = Pos.Y,
            Z = Pos.Z,
            Lie = N == 1 ? Lie : 0f,
            Tip = N == 1 ? Tip : 0f,
        };
    }

    private sealed class DropHandle : IDroppedItem
    {
        readonly GameWorld _w;
        readonly Drop _d;

        public DropHandle(GameWorld w, Drop d)
        {
            _w = w;
            _d = d;
        }

        public int Id => _d.Id;

        /// <summary>
        /// An id the world no longer knows still yields a definition, using the raw id as both
        /// fields.
        /// </summary>
        public ItemDef Item => _w.Item(_d.Item) is { } info ? ToDef(info) : new ItemDef(_d.Item, _d.Item);

        public float X => _d.Pos.X;
        public float Y => _d.Pos.Y;
        public float Z => _d.Pos.Z;

        public IPlayer? DroppedBy => _d.By != null ? _w.Handle(_d.By) : null;

        public string Cause => _d.Cause;
        public bool Exists => !_d.Gone;

        /// <summary>
        /// Writes to a gone drop are ignored. Zero or less removes the drop. Larger values cap at
        /// 1,000,000 and are sent to clients near the drop's Cx and Cz.
        /// </summary>
        public int Amount
        {
            get => _d.N;
            set
            {
                if (_d.Gone)
                    return;
                if (value <= 0)
                {
                    Remove();
                    return;
                }
                _d.N = Math.Min(value, 1_000_000);
                _w.SendNear(_d.Cx, _d.Cz, new NetMsg { T = "drop", Drop = _d.Info() });
            }
        }

        /// <summary>
        /// Reads the remaining seconds, never below 0. A write sets the deadline relative to Now,
        /// ignoring NaN and gone drops. Infinities clamp, so +∞ becomes 1e9 seconds and -∞ becomes
        /// 0.
        /// </summary>
        public double DespawnIn
        {
            get => Math.Max(0d, _d.Until - _w.Now);
            set
            {
                if (!_d.Gone && !double.IsNaN(value))
                    _d.Until = _w.Now + Math.Clamp(value, 0d, 1e9);
            }
        }

        public void Remove()
        {
            if (!_d.Gone)
                _w.RemoveDrop(_d, 0);
        }
    }

    /// <summary>
    /// Get trims and lowercases the id before the lookup, while Unregister passes it on unchanged.
    /// All builds a fresh list on each read. Register rejects null with ArgumentNullException.
    /// </summary>
    private sealed class ItemBook : IItems
    {
        readonly GameWorld _w;

        public ItemBook(GameWorld w) => _w = w;

        public IReadOnlyList<ItemDef> All => _w._items.Values.Select<ItemInfo, ItemDef>(_w.DefOf).ToList();

        public ItemDef? Get(string id) =>
            _w.Item(id?.Trim().ToLowerInvariant()) is { } info ? _w.DefOf(info) : null;

        public void Register(ItemDef item) => _w.RegisterItem(item ?? throw new ArgumentNullException(nameof(item)));

        public bool Unregister(string id) => _w.UnregisterItem(id);
    }

    private sealed class FloraChunk
    {
        public byte[]? Bare;
        public List<int> Placed = new();
        /// <summary>
        /// A chunk is empty only with no placed entries and no Bare array.
        /// </summary>
        public bool Empty => Placed.Count == 0 && Bare == null;
    }

    private sealed class LevelsFace : ILevels
    {
        readonly GameWorld _w;

        public LevelsFace(GameWorld w) => _w = w;

        public bool Enabled => _w.Leveling;
        public int Max => Levels.Top;
        public long XpFor(int level) => Levels.XpFor(level);
        public int LevelOf(long xp) => Levels.LevelOf(xp);
        /// <summary>
        /// The item id is trimmed and lowercased here, while SetItemLevel passes it on unchanged.
        /// </summary>
        public int ItemLevel(string item) => _w.LevelNeed(item?.Trim().ToLowerInvariant());
        public void SetItemLevel(string item, int level) => _w.SetItemLevel(item, level);
    }

    private sealed class Menu : IMenu
    {
        readonly GameWorld _w;
        readonly MenuItem?[] _slots;
        string _title;
        bool _due;
        public readonly string Plugin;
        public readonly HashSet<Player> Seen = new();

        public bool Exists { get; private set; } = true;

        /// <summary>
        /// Rows clamp to 1..6 with 9 slots each, so a menu has 9 to 54 slots: asking for 10 rows
        /// gives 54. The title is clipped to 60 characters.
        /// </summary>
        public Menu(GameWorld w, string plugin, string id, string? title, int rows)
        {
            _w = w;
            Plugin = plugin;
            Id = id;
            Rows = Math.Clamp(rows, 1, 6);
            _slots = new MenuItem?[Rows * 9];
            _title = Clip(title ?? "", 60);
        }

        public string Id { get; }
        public int Rows { get; }
        public int Size => _slots.Length;
        public Action<MenuClickEvent>? OnClick { get; set; }
        public Action<IPlayer>? OnClose { get; set; }

        public string Title
        {
            get => _title;
            set
            {
                _title = Clip(value ?? "", 60);
                Touch();
            }
        }

        public IReadOnlyList<IPlayer> Viewers => Seen.Select<Player, IPlayer>(_w.Handle).ToList();

        /// <summary>
        /// An out-of-range slot reads as null, but Set throws for the same slot.
        /// </summary>
        public MenuItem? Get(int slot)
        {
            if (slot < 0 || slot >= _slots.Length)
                return null;
            return _slots[slot];
        }

        public void Set(int slot, MenuItem? item)
        {
            if (slot < 0 || slot >= _slots.Length)
                throw new ArgumentOutOfRangeException(nameof(slot), $"This menu has slots 0 to {_slots.Length - 1}.");
            _slots[slot] = item;
            Touch();
        }

        public void Set(int slot, string item, int amount = 1, string? name = null, params string[] lore) =>
            Set(slot, new MenuItem(item, amount) { Name = name, Lore = (lore ?? Array.Empty<string>()).ToList() });

        /// <summary>
        /// Only empty slots are filled, each with the same item instance, and filled slots keep
        /// their items.
        /// </summary>
        public void Fill(MenuItem item)
        {
            for (int i = 0; i < _slots.Length; i++)
                _slots[i] ??= item;
            Touch();
        }

        public void Clear()
        {
            Array.Clear(_slots);
            Touch();
        }

        /// <summary>
        /// Opens only a live menu for an online player given as the world's own PlayerHandle. Other
        /// IPlayer implementations are ignored.
        /// </summary>
        public void Open(IPlayer player)
        {
            if (Exists && player is PlayerHandle handle && handle.Online)
                _w.OpenMenu(this, handle.P);
        }

        /// <summary>
        /// Closes only when this menu is the one the player currently has open.
        /// </summary>
        public void Close(IPlayer player)
        {
            if (player is PlayerHandle handle && ReferenceEquals(handle.P.Menu, this))
                _w.CloseMenu(handle.P, true);
        }

        public void Close()
        {
            // Loops over a copy of Seen, so the loop is unaffected if CloseMenu changes the set.
            foreach (var p in Seen.ToList())
                _w.CloseMenu(p, true);
        }

        /// <summary>
        /// Closes the menu for every viewer before unregistering it. A second call does nothing.
        /// </summary>
        public void Remove()
        {
            if (!Exists)
                return;
            Close();
            Exists = false;
            _w._menus.Remove(Id);
        }

        /// <summary>
        /// Batches updates: the first change sets _due and queues one job, later changes skip until
        /// that job runs, then the job clears _due and sends one fresh snapshot to each viewer.
        /// With no viewers nothing is queued, and Open is expected to send the current state.
        /// </summary>
        void Touch()
        {
            if (_due || Seen.Count == 0)
                return;
            _due = true;
            _w._jobs.Enqueue(() =>
            {
                _due = false;
                var msg = Msg();
                foreach (var p in Seen)
                    p.Conn.Send(msg);
            });
        }

        /// <summary>
        /// Empty slots are left out and each entry carries its index. Ids are normalized, counts
        /// clamped to 0..1,000,000, blank names dropped, and lore cut to 8 lines of 80 characters.
        /// A carries the row count.
        /// </summary>
        public NetMsg Msg()
        {
            var slots = new List<SlotInfo>();
            for (int i = 0; i < _slots.Length; i++)
            {
                var item = _slots[i];
                if (item is null)
                    continue;
                slots.Add(new SlotInfo
                {
                    I = i,
                    Item = (item.Item ?? "").Trim().ToLowerInvariant(),
                    N = Math.Clamp(item.Amount, 0, 1_000_000),
                    Name = string.IsNullOrWhiteSpace(item.Name) ? null : Clip(item.Name, 60),
                    Lore = item.Lore is { Count: > 0 } ? item.Lore.Take(8).Select(l => Clip(l ?? "", 80)).ToList() : null,
                });
            }
            return new NetMsg { T = "menu", Id = Id, Text = _title, A = Rows, Slots = slots };
        }
    }

    private sealed class Mob
    {
        public int Id;
        public MobType Type = null!;
        public Vector3 Pos;
        public float Yaw;
        public float Health;
        public MobState State;
        public double Until;
        public Player? Target;
        public Vector3 Goal;
        public bool GoRun;
        public List<Vector3>? Path;
        public int Step;
        public int Stuck;
        public float Shut;
        public Vector3 PathGoal;
        public double NextLook;
        public double NextBite;
        public double AngryUntil;
        public double CalmUntil;
        public int Anim;
        public bool Moved;
        public string? Name;
        public bool Persistent;
        public bool Gone;
        public Dictionary<string, string>? Data;
        public Dictionary<string, Lasting>? Fx;
        public MobHandle? Handle;
        public string? Owner;
        public bool Saddled;
        public string? SaddleItem;
        public double ShornUntil;
        public Player?[]? Riders;
        public double PathAt = -100d;
        public double BitAt = -100d;
        public double AloneSince = -1d;
        public int SentAnim = -1;
        public int SentHp = -1;
        public bool Fresh = true;
        public string Cause = "natural";

        /// <summary>
        /// Bit 16 marks a saddle and 32 marks a shorn fleece that has not grown back yet.
        /// </summary>
        public int Flags(double now) => (Saddled ? 16 : 0) | (ShornUntil > now ? 32 : 0);

        /// <summary>
        /// Health as a rounded-up percentage of the type's maximum, clamped to 0..100. 7.2 of 40
        /// gives 18. A maximum below 1 is treated as 1 so the division stays defined.
        /// </summary>
        public int Hp => (int)Math.Clamp(MathF.Ceiling(Health / MathF.Max(1f, Type.Health) * 100f), 0f, 100f);

        /// <summary>
        /// R stays null unless at least one seat is taken. Otherwise it lists every seat in order,
        /// with 0 for empty seats, so positions keep their seat index.
        /// </summary>
        public MobInfo Info() => new()
        {
            I = Id,
            Type = Type.Id,
            Name = Name,
            X = Pos.X,
            Y = Pos.Y,
            Z = Pos.Z,
            Yaw = Yaw,
            H = Hp,
            A = Anim,
            O = Owner,
            R = Riders != null && Array.Exists(Riders, r => r != null)
                ? Riders.Select(r => r != null ? r.Pid : 0).ToList()
                : null,
        };
    }

    private sealed class MobGrid
    {
        public bool Ready;
        public readonly float[] Base = new float[4096];
        public readonly float[] H = new float[4096];
        public readonly bool[] Block = new bool[4096];
    }

    private sealed partial class MobHandle : IMob
    {
        readonly GameWorld _w;
        readonly Mob _m;

        public MobHandle(GameWorld w, Mob m)
        {
            _w = w;
            _m = m;
        }

        public int Id => _m.Id;
        public string Type => _m.Type.Id;
        public string TypeName => _m.Type.Name;
        public MobTemper Temper => (MobTemper)_m.Type.Kind;
        public float X => _m.Pos.X;
        public float Y => _m.Pos.Y;
        public float Z => _m.Pos.Z;
        public bool IsUnderground => _w.LayerOf(_m);
        public float MaxHealth => _m.Type.Health;
        public string Cause => _m.Cause;
        public bool Exists => !_m.Gone;

        public bool Persistent
        {
            get => _m.Persistent;
            set => _m.Persistent = value;
        }

        /// <summary>
        /// Blank input clears the owner, and other input is trimmed. Setting an owner also makes
        /// the mob persistent, but clearing it leaves persistence as it was. Fresh is raised in
        /// both cases.
        /// </summary>
        public string? Owner
        {
            get => _m.Owner;
            set
            {
                _m.Owner = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (_m.Owner != null)
                    _m.Persistent = true;
                _m.Fresh = true;
            }
        }

        public bool Saddled
        {
            get => _m.Saddled;
            set
            {
                _m.Saddled = value;
                _m.Fresh = true;
            }
        }

        /// <summary>
        /// Shearing sets the regrow deadline FleeceSeconds ahead of Now, and false clears it at
        /// once. The state is read from that deadline, the same one behind bit 32 of Mob.Flags.
        /// </summary>
        public bool Shorn
        {
            get => _m.ShornUntil > _w.Now;
            set
            {
                _m.ShornUntil = value ? _w.Now + Mobs.FleeceSeconds : 0d;
                _m.Moved = true;
            }
        }
    }
}

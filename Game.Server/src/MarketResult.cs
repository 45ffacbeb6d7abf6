/*
 * Outcome data: success flag, message, status (200 unless given), and optional record, URL and
 * change flag.
 */
namespace Game.Server;

public sealed record MarketResult(bool Ok, string Message, int Status = 200, MarketRecord? Record = null, string? Url = null, bool Changed = false);

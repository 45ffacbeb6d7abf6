namespace Game.Server;

/// <summary>One market in the panel's list.</summary>
public sealed record PanelMarket(string Id, string File, bool Reload);

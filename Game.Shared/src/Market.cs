namespace Game.Shared;

/// <summary>A plugin on the market. Price is in cents of Currency; 0 is free.</summary>
public sealed class MarketPlugin
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public int Price { get; set; }
    public string? Currency { get; set; }
    public int Downloads { get; set; }
    public string? Summary { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
}

/// <summary>One page of a market search, of Total found; Error when the market refused it.</summary>
public sealed class MarketPage
{
    public List<MarketPlugin> Items { get; set; } = new();
    public int Total { get; set; }
    public string? Error { get; set; }
}

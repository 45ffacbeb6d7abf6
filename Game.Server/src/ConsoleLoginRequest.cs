namespace Game.Server;

/// <summary>A console login: the account name and its password.</summary>
public sealed record ConsoleLoginRequest(string Username, string Password);

using Microsoft.Extensions.Logging;
using System.Text.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Game.Server;

// A role file: the offered roles, the default role, and each role's definition.
public sealed class RoleFile
{
	public List<string>? Offered { get; set; }
	/// <summary>
	/// Used when the role file names no default role.
	/// </summary>
	public string Default { get; set; } = "member";
	public Dictionary<string, RoleDef> Roles { get; set; } = new();
}

public sealed class RoleDef
{
	public string? Tag { get; set; }
	public string? Color { get; set; }
	public int Priority { get; set; }
	/// <summary>
	/// Starts empty, so an unlisted role needs no null check.
	/// </summary>
	public List<string> Permissions { get; set; } = new();
}

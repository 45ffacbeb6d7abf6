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

	/// <summary>Adds a role with these parts; one already there is replaced only when asked.</summary>
	public void DefineRole(string name, bool replace, int priority, string? tag, string? color, List<string>? permissions)
	{
		if (replace || !Roles.ContainsKey(name))
			Roles[name] = new RoleDef { Priority = priority, Tag = tag, Color = color, Permissions = permissions ?? new() };
	}

	/// <summary>Changes the parts of a role that are given; a null leaves that part as it is.</summary>
	public void DefineRole(string name, string? tag = null, int? priority = null, string? color = null)
	{
		var def = Roles[name];
		def.Tag = tag ?? def.Tag;
		def.Priority = priority ?? def.Priority;
		def.Color = color ?? def.Color;
	}

	/// <summary>Allows a permission node in a role, or forbids it (stored with a leading "-").</summary>
	public void SetNode(string name, string node, bool allow)
	{
		ClearNode(name, node);
		Roles[name].Permissions.Add(allow ? node : "-" + node);
	}

	/// <summary>Takes a node out of a role, whether it was allowed or forbidden.</summary>
	public void ClearNode(string name, string node) => Roles[name].Permissions.RemoveAll(x => x == node || x == "-" + node);

	/// <summary>Deletes a role.</summary>
	public bool Remove(string name) => Roles.Remove(name);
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

using Game.Plugins;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;

namespace Game.Server;

// A plugin's settings file, config.yml or config.json — read from disk each time it is (re)loaded; every save
// rewrites the whole file from what is in memory, so comments and layout in it are not kept.
internal sealed class PluginConfig : IConfig
{
	private readonly string _file;                           // full path of the settings file
	private readonly ILogger _log;                           // for a broken config
	private readonly string _plugin;                         // the owning plugin's id (names it in a broken config's log)
	/// <summary>
	/// A JSON number that fits a long is kept as long, otherwise as double: 3 stays 3L, 3.5 stays
	/// 3.5.
	/// </summary>
	private Dictionary<string, object?> _root = new();       // the settings — nested dictionaries, lists and plain values

	/// <summary>
	/// Made full once, so Path and the .json test always see the same file; the constructor already
	/// reads it.
	/// </summary>
	public PluginConfig(string file, string plugin, ILogger log) { _file = System.IO.Path.GetFullPath(file); _plugin = plugin; _log = log; Reload(); }

	// Where it is on disk.
	public string Path => _file;
	// Set once a Set or Default wrote something in (or a Set took something out), cleared by Save and Reload.
	public bool Changed { get; private set; }

	// config.json rather than config.yml.
	private bool Json => _file.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

	// Throws the settings out of memory and reads the file again; a missing file reads as empty, a broken one is
	// logged and read as empty.
	public void Reload()
	{
		// Emptied before reading, so a missing or broken file leaves no earlier settings behind.
		_root = new Dictionary<string, object?>();
		Changed = false;

		if (!File.Exists(_file)) return;

		try
		{
			string text = File.ReadAllText(_file);
			// JSON may carry comments and trailing commas; both formats end as string-keyed
			// dictionaries, lists and scalars.
			object? tree = Json ? FromJson(JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })) : FromYaml(YamlIn.Deserialize<object>(text));

			// A null tree reads as empty with no log line; only a top-level list or scalar is
			// logged.
			if (tree is Dictionary<string, object?> map)
				_root = map;
			else if (tree != null)
				_log.LogError("[{Plugin}] {File} is not a list of settings (name: value), so it is read as empty.", _plugin, System.IO.Path.GetFileName(_file));
		}
		catch (Exception e) when (e is YamlDotNet.Core.YamlException || e is JsonException || e is IOException || e is InvalidOperationException)
		{
			// Only parse and IO errors are caught; anything else, such as a denied read, leaves
			// Reload and so the constructor.
			_log.LogError("[{Plugin}] {File} has a mistake in it, so it is read as empty: {Error}", _plugin, System.IO.Path.GetFileName(_file), e.Message);
		}
	}

	// The YAML document as the dictionary / list / scalar tree the rest of this reads — YamlDotNet hands back a
	// Dictionary<object, object> for a mapping, which is no good to walk as the Dictionary<string, object> it is
	// asked for.
	private static object? FromYaml(object? node) => node switch
	{
		IDictionary<object, object?> map => map.ToDictionary(kv => Convert.ToString(kv.Key, System.Globalization.CultureInfo.InvariantCulture) ?? "", kv => FromYaml(kv.Value)),
		IList<object?> list => list.Select(FromYaml).ToList(),
		_ => node,
	};

	// The JSON document as the same tree, each value turned into the primitive it holds.
	private static object? FromJson(JsonNode? node) => node switch
	{
		JsonObject map => map.ToDictionary(kv => kv.Key, kv => FromJson(kv.Value)),
		JsonArray list => list.Select(FromJson).ToList(),
		JsonValue value => value.GetValue<JsonElement>() switch
		{
			{ ValueKind: JsonValueKind.True } => true,
			{ ValueKind: JsonValueKind.False } => false,
			{ ValueKind: JsonValueKind.Number } n => n.TryGetInt64(out long whole) ? whole : n.GetDouble(),
			var s => s.ToString(),
		},
		_ => null,
	};

	// Finds something by the dotted path it is written under.
	private object? Find(string path)
	{
		// An empty or null path finds the whole settings table.
		object? node = _root;
		// Empty segments are skipped, so "a..b" reads as "a.b"; a step through a list or scalar
		// finds nothing.
		foreach (string k in (path ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries))
			if (node is not Dictionary<string, object?> map || !map.TryGetValue(k, out node)) return null;
		// A key written with no value holds null, so Has reports it missing and Default will fill
		// it.
		return node;
	}

	// For IConfig.Has.
	public bool Has(string path) => Find(path) != null;

	// A plain value as text (null for a table or a list) — the file does not say which type a value has.
	private static string? Text(object? v) => v switch { null or Dictionary<string, object?> or List<object?> => null, bool b => b ? "true" : "false", IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), _ => v.ToString() };
	// For IConfig.GetString.
	public string GetString(string path, string fallback = "") => Text(Find(path)) ?? fallback;
	// For IConfig.GetInt.
	public int GetInt(string path, int fallback = 0) => Text(Find(path)) is string text && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) && double.IsFinite(number) ? (int)Math.Clamp(Math.Round(number), int.MinValue, int.MaxValue) : fallback;
	// For IConfig.GetDouble.
	public double GetDouble(string path, double fallback = 0) => Text(Find(path)) is string text && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) ? number : fallback;
	// For IConfig.GetBool.
	public bool GetBool(string path, bool fallback = false) => Text(Find(path))?.Trim().ToLowerInvariant() switch { "true" or "yes" or "on" or "1" => true, "false" or "no" or "off" or "0" => false, _ => fallback };
	// For IConfig.GetList.
	public IReadOnlyList<string> GetList(string path) => Find(path) is List<object?> list ? list.Select(Text).Where(s => s != null).Select(s => s!).ToList() : Text(Find(path)) is string one ? [one] : [];
	// For IConfig.Keys.
	public IReadOnlyList<string> Keys(string path = "") => Find(path) is Dictionary<string, object?> map ? map.Keys.ToList() : [];

	// What there is to give back out as a plain object: a scalar stays put, a dictionary and lists are walked (capped,
	// against a value that loops back on its own), anything else goes up as its text.
	private static object? Plain(object? value, int depth = 0) => value switch
	{
		null => null,
		string or bool or int or long or double or float or decimal => value,
		IFormattable f when value.GetType().IsPrimitive => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
		_ when depth > 16 => null,
		System.Collections.IDictionary map => map.Keys.Cast<object>().ToDictionary(k => Convert.ToString(k, System.Globalization.CultureInfo.InvariantCulture) ?? "", k => Plain(map[k], depth + 1)),
		System.Collections.IEnumerable many => many.Cast<object?>().Select(v => Plain(v, depth + 1)).ToList(),
		_ => value.ToString(),
	};

	// Writes something under its dotted path (one key a level), or takes it out for null — a dictionary or list is
	// walked in rather than kept as its ToString.
	public void Set(string path, object? value)
	{
		string[] keys = (path ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
		// An empty path or one deeper than 16 levels does nothing and leaves Changed as it was.
		if (keys.Length == 0 || keys.Length > 16) return;

		Dictionary<string, object?> at = _root;

		for (int i = 0; i < keys.Length - 1; i++)
		{
			// When writing, a missing level, or a scalar or list in the way, is replaced by a new
			// table.
			if (!at.TryGetValue(keys[i], out var node) || node is not Dictionary<string, object?> child)
			{
				// Removing under a level that isn't there has nothing to take out, so no table is
				// made.
				if (value == null) return;

				at[keys[i]] = child = new Dictionary<string, object?>();
			}

			at = child;
		}

		if (value == null)
		{
			// Set only when a key was really there to remove.
			Changed |= at.Remove(keys[^1]);
			return;
		}

		// Plain stores a copy, so later changes to the caller's object don't reach the settings.
		at[keys[^1]] = Plain(value);
		Changed = true;
	}

	// For IConfig.Default.
	public void Default(string path, object? value) { if (value != null && !Has(path)) Set(path, value); }

	// Written back to disk as it is — written to a temp file first and moved over it, so nothing looks at a
	// half-written settings file.
	public void Save()
	{
		string text = Json ? JsonSerializer.Serialize(_root, new JsonSerializerOptions { WriteIndented = true }) : YamlOut.Serialize(_root);
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file)!);
		// The temp file sits beside the target, so a failure before the move leaves the old file
		// as it was.
		string temp = _file + ".tmp";
		// UTF-8 without a byte-order mark.
		File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
		File.Move(temp, _file, true);
		// Cleared only after the move, so a failed write leaves Changed set.
		Changed = false;
	}

	/// <summary>
	/// Deserializing into object gives Dictionary&lt;object, object&gt; mappings, which FromYaml
	/// rekeys.
	/// </summary>
	private static readonly IDeserializer YamlIn = new DeserializerBuilder().Build();
	private static readonly ISerializer YamlOut = new SerializerBuilder().Build();
}

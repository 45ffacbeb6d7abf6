/*
 * Immutable records that carry panel data: power actions, text, roles with priority and
 * permissions, server settings, moves between two names, and per-key nullable balance values.
 */
namespace Game.Server;


public sealed record PanelPower( string Action );

public sealed record PanelText( string Text );

/// <summary>
/// Was is optional and stays null when a caller omits it.
/// </summary>
public sealed record PanelRole(
  string Name,
  string Tag,
  string Color,
  int Priority,
  List<string> Permissions,
  string Was = null );

public sealed record PanelRoles( string Default, List<PanelRole> Roles );

public sealed record PanelSettings(
  string Motd,
  bool Listed,
  string Address,
  double? DecayScale,
  Dictionary<string,string> Properties );

public sealed record PanelMove( string From, string To );

public sealed record PanelBalance( Dictionary<string,double?> Values );

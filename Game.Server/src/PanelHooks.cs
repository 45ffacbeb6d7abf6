/*
 * Mutable holder of server objects and callbacks the panel reads or invokes.
 */
namespace Game.Server;

//
// What the panel needs to know about the server.
//
public sealed class PanelHooks {

  public RoleBook                           Roles;
  public IConfigurationRoot Config;
  public ServerProperties                   Props;
  public string Home = "";
  /// <summary>
  /// Unset delegates return null or false, or do nothing.
  /// </summary>
  public Func<GameWorld> World = () => null;
  public Func<string, Task<string>> Power = _ => Task.FromResult<string>( null );
  public Action Exit = () => {};
  public Func<string> ServerName = () => null;
  public Func<bool> Registered = () => false;
  public string WorldDir = "";
}

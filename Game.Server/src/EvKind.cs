/*
 * Declares three event kinds, Join, Leave and Msg, as one enum.
 */
namespace Game.Server;
public enum EvKind { Join, Leave, Msg }

/*
 * Checks how the server treats hand-edited files at start-up and which roles let a player run
 * which commands. The first test fills a fresh home with odd or broken properties, roles, player
 * and level files before the server starts. It then checks, through /api/info, the files on disk
 * and console commands, which values were corrected, which were kept and which files were renamed
 * aside with an .unreadable- suffix. The second test connects one player over a websocket and
 * changes their roles from the console between chat commands.
 */
using Game.Shared;
using Xunit;

namespace Game.Tests;

/// <summary>The rules the server's jobs rest on: what its files hold when edited by hand, and who may run what.</summary>
public class ServerRuleTests
{
    [Fact]
    public void HandEditedFilesAreCheckedAndWhatCannotBeReadIsSetAsideNotLost()
    {
        using var central = Central.Start();
        var home = Server.NewHome();
        // The test expects max-players=abc, which is not a number, to become 40 both in /api/info
        // and in the rewritten file. It expects the spaced, upper-case MOTD key still to be read,
        // and the dotted key it does not know to be written back unchanged.
        File.WriteAllText(Path.Combine(home, "server.properties"), "max-players=abc\nMOTD = Hi there\nmy-plugin.limit=5\nnot a setting\n");
        // The default names a role that does not exist, and one role name has a space and a bang.
        // The role list is expected to show guest as the default, and vip's permission is expected
        // in lower case.
        File.WriteAllText(Path.Combine(home, "roles.yml"), """
            default: nosuch
            roles:
              Bad Name!:
                priority: 3
              vip:
                color: gold
                priority: 20
                permissions:
                - Command.TP
                - ' '
              guest:
                priority: 1
            """);
        var players = Directory.CreateDirectory(Path.Combine(home, "world", "playerdata")).FullName;
        // This file is not JSON, and the next file's id differs from its file name. Both are
        // expected to be set aside, while the third file loads with its coins.
        File.WriteAllText(Path.Combine(players, "aaaaaaaaaaaaaaaaaaaaaaaa.json"), "{not json");
        File.WriteAllText(Path.Combine(players, "bbbbbbbbbbbbbbbbbbbbbbbb.json"), """{"id":"cccccccccccccccccccccccc","name":"Cy"}""");
        File.WriteAllText(Path.Combine(players, "dddddddddddddddddddddddd.json"), """{"id":"dddddddddddddddddddddddd","name":"Dee","state":{"coins":4}}""");
        File.WriteAllText(Path.Combine(home, "world", "level.json"), "{\"seed\":");

        using var server = Server.Start(central, central.Register(), home).Up();
        using var http = new HttpClient();
        var info = http.GetStringAsync(server.Url + "/api/info").Result;
        Assert.Contains("\"max\":40", info);
        Assert.Contains("\"motd\":\"Hi there\"", info);
        var props = File.ReadAllText(Path.Combine(home, "server.properties"));
        Assert.Contains("\nmax-players=40\n", props);
        Assert.Contains("\nmy-plugin.limit=5\n", props);

        server.Ask("role list", "Roles (new players get guest)");
        server.Ask("role info vip", "vip: priority 20, tag none, colour none");
        server.Ask("role info vip", "command.tp");
        server.Ask("role info bad", "There is no role called bad");

        server.Ask("who Dee", "coins 4");
        server.Ask("who Cy", "Nobody called Cy");
        // Only the start of each name is matched, because the text after .unreadable- is not
        // fixed; exactly two files must be set aside.
        var aside = Directory.GetFiles(players, "*.unreadable-*").Select(Path.GetFileName).ToList();
        Assert.Equal(2, aside.Count);
        Assert.Contains(aside, f => f!.StartsWith("aaaaaaaaaaaaaaaaaaaaaaaa.json"));
        Assert.Contains(aside, f => f!.StartsWith("bbbbbbbbbbbbbbbbbbbbbbbb.json"));
        server.Ask("save", "Saved");
        // Saving must not write the unreadable player back under its own name.
        Assert.False(File.Exists(Path.Combine(players, "aaaaaaaaaaaaaaaaaaaaaaaa.json")));
        // The cut-off level file is set aside with its bytes unchanged.
        Assert.Equal("{\"seed\":", File.ReadAllText(Directory.GetFiles(Path.Combine(home, "world"), "level.json.unreadable-*").Single()));

        // A settings file that can't be read as the world starts again is left as it is.
        var properties = Path.Combine(home, "server.properties");
        // FileShare.None keeps the server from opening the file during the restart; the test then
        // expects the file as the earlier rewrite left it, with the key in lower case.
        using (new FileStream(properties, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            server.Ask("restart", "The world is back up");
        Assert.Contains("\nmotd=Hi there\n", File.ReadAllText(properties));

        // A roles.yml with nothing usable in it leaves the book as it was.
        File.WriteAllText(Path.Combine(home, "roles.yml"), "roles:\n  X:\n    priority: 1\n");
        // The only role here is named X, and nothing is usable, so the old book stays and vip is
        // still listed.
        server.Ask("role reload", "could not be read");
        server.Ask("role list", "vip");
    }

    [Fact]
    public void PlayerCommandsFollowTheirRoles()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register()).Up();
        using var ann = GameClient.Ws(server, "tok-ann");
        ann.Wait("welcome");
        // Chat takes one line in 0.7 s from each player.
        void Type(string line, string answer) { Thread.Sleep(750); ann.Chat(line).Says(answer); }
        Type("/coins", "You have");
        // An alias is its command, with that command's permission.
        Type("/money", "You have");
        Type("/rg list", "You don't have permission");
        Type("/give Ann wood 1", "You don't have permission");
        // Help hides the commands the player may not use, rather than describing them.
        Type("/help give", "There is no command called give that you can use");
        Type("/nosuch", "Unknown command /nosuch");

        // Opping gives the admin role, which allows give but not role.
        server.Ask("op Ann", "Ann now has the admin role");
        Type("/give Ann wood 1", "Gave Ann 1 wood");
        Type("/role list", "You don't have permission");
        // A forbid on any role held beats an allow on any other, whatever their priority.
        server.Ask("role deny member command.give", "member now forbids command.give");
        Type("/give Ann wood 1", "You don't have permission");
        // Clearing the forbid lets the admin role's allow count again.
        server.Ask("role clear member command.give", "member");
        Type("/give Ann wood 1", "Gave Ann 1 wood");
        server.Ask("deop Ann", "Ann no longer has the admin role");
        Type("/give Ann wood 1", "You don't have permission");
        // Opping is for those who outrank the admin role.
        Type("/op Ann", "You don't have permission");

        // A player manages only the roles below their own.
        server.Ask("role allow moderator command.role", "moderator now allows command.role");
        server.Ask("role give Ann moderator", "moderator");
        // Moderator now has command.role, but admin is above it, so both changes are refused and
        // admin keeps priority 80.
        Type("/role delete admin", "You can only delete roles below your own.");
        Type("/role set admin priority 1", "You can only change roles below your own.");
        server.Ask("role info admin", "admin: priority 80");
    }
}

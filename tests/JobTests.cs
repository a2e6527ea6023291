using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GlobalNotifs.Tests
{
    // One test a job of the menu, played in the stand-in game. Pages by number: 1 opens Global
    // Notifs; there 1 Message, 2 Send to Lobby, 3 Clear Text, 4 Send to Player, 5 Debug,
    // 6 Spawn Logger, 7 Whitelist. Send to Player: 2 Show My Steam ID, 3 Select Player (1 Refresh),
    // 4 Steam ID, 5 Use Typed Steam ID, 6 Message, 7 Send to Target, 8 Clear Target. Whitelist:
    // 1 Enabled, 2 Steam ID, 3 Add, 4 Remove, 5 Add Everyone In Lobby, 6 View List (1 Refresh).
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list holds only the current test's
        /// games, and Dispose closes each of them even after a failed assertion.
        /// </summary>
        private readonly List<Game> _games = new List<Game>();
        /// <summary>
        /// Set by Lobby and read by Join, so every joiner connects to the port of the current
        /// test's host.
        /// </summary>
        private int _port;

        private Game Start(string name, ulong id, string options = "", string folder = null)
        {
            var game = new Game(name, id, options, folder);
            _games.Add(game);
            return game;
        }

        // A (1001) hosts on a free port, then B (1002) and C (1003) join; each opens Global Notifs.
        private Game[] Lobby(int players)
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
            // host game can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var games = new Game[players];
            // The game waits for the "Hosting" log, which Lobby.Host writes only after its
            // listener has started, so joiners never connect too early.
            games[0] = Start("A", 1001).Do($"host {_port}", "1");
            games[0].Expect("Hosting");
            for (int i = 1; i < players; i++)
                games[i] = Join(games[0], "ABC".Substring(i, 1));
            return games;
        }

        private Game Join(Game host, string name)
        {
            // The ID is 1001 plus the letter's position in "ABC": B gives 1002 and C gives 1003.
            Game game = Start(name, 1001 + (ulong)"ABC".IndexOf(name)).Do($"join {_port}", "1");
            // Waiting for the host's "B joined" log ensures the join has finished before the test
            // types more commands.
            host.Expect(name + " joined");
            return game;
        }

        public void Dispose()
        {
            foreach (Game game in _games)
                game.Dispose();
        }

        [Fact]
        public void ClearTextEmptiesTheMessageBox()
        {
            // The page is printed after every command, so the listing after typing "hello" and the
            // listing after pressing 3 (Clear Text) are expected in that order.
            Game a = Start("A", 1001).Do("1", "1 hello", "3");
            a.Expect("7. Whitelist [page]");
            Assert.EndsWith("1. Message [text] = hello", a.Expect("1. Message"));
            Assert.EndsWith("1. Message [text] = ", a.Expect("1. Message"));
        }

        [Fact]
        public void SendToPlayerPicksAndClearsTheTarget()
        {
            // Presses Send to Target with no target yet, then Show My Steam ID, then types an ID
            // into Steam ID and presses Use Typed Steam ID.
            Game a = Start("A", 1001).Do("1", "4", "7", "2", "4 76561198000000042", "5");
            a.Expect("No target: Pick a player");
            a.Expect("Your Steam ID: 1001");
            a.Expect("1. Target: Custom ID");
            // Both "abc" and 0 are rejected as Invalid ID. After the second rejection the target
            // is still the earlier custom ID, and 8 resets it to None.
            a.Do("4 abc", "5", "4 0", "5", "8");
            a.Expect("Invalid ID");
            Assert.Contains("Target: Custom ID", a.Expect("Invalid ID"));
            a.Expect("1. Target: None");
        }

        [Fact]
        public void WhitelistIsEditedAndKeptAcrossRestarts()
        {
            // Adds 1002, adds it again to hit the duplicate, tries to remove 1003 while it isn't
            // listed, tries to add "x", and finally adds 1003.
            Game a = Start("A", 1001).Do("1", "7", "2 1002", "3", "3", "2 1003", "4", "2 x", "3", "2 1003", "3");
            a.Expect("Added 1002. Total: 1");
            a.Expect("1002 is already on the list.");
            a.Expect("1003 wasn't on the list.");
            a.Expect("Invalid ID");
            a.Expect("Added 1003. Total: 2");
            // Turns Enabled on and then off, opens View List, presses Refresh, and taps row 2 to
            // remove 1002. Tapping 1002 moves 1003 up into row 2.
            a.Do("1", "1", "6", "1", "2");
            a.Expect("Whitelist ON: 2 ID(s)");
            a.Expect("Whitelist OFF");
            a.Expect("2. 1002 (tap to remove)");
            a.Expect("2. 1003 (tap to remove)");
            // Quitting ends the game so its whitelist file can be appended to, and then a second
            // game is started on the same folder.
            a.Do("quit");

            // Load skips blank, unreadable, zero and repeated lines.
            File.AppendAllLines(Path.Combine(a.Folder, "UserData", "GlobalNotifs_Whitelist.txt"), new[] { "", "abc", "0", "1003", " 1004 " });
            // Only 1003 was saved, and of the appended lines only " 1004 " counts once trimmed. So
            // the list holds two IDs, with 1004 in row 3.
            Game again = Start("A", 1001, folder: a.Folder).Do("1", "7", "1", "6", "1");
            again.Expect("Whitelist ON: 2 ID(s)");
            again.Expect("2. 1003 (tap to remove)");
            again.Expect("3. 1004 (tap to remove)");
        }

        [Fact]
        public void WithoutFusionTheLobbyButtonsSayItIsMissing()
        {
            // Tries each Fusion-dependent button without LabFusion: Show My Steam ID, Select
            // Player's Refresh, Add Everyone In Lobby, and both Debug buttons. The Debug buttons
            // explain why "Debug: Fusion isn't installed." is expected twice.
            Game a = Start("A", 1001, "--no-fusion").Do("1", "4", "2", "3", "1", "back", "back", "7", "5", "back", "5", "1", "2");
            a.Expect("Fusion isn't installed, so no ID");
            a.Expect("2. Fusion not installed");
            a.Expect("Whitelist: Fusion isn't installed.");
            a.Expect("Debug: Fusion isn't installed.");
            a.Expect("Debug: Fusion isn't installed.");
            // Without LabFusion, the lobby message is still shown in the sender's own game.
            a.Do("back", "1 hi", "2").Expect("Lobby Message: hi");
            a.Do("4", "4 1002", "5", "6 for B", "7");
            Assert.DoesNotContain("Message sent", a.Expect("Not sent: Fusion isn't installed."));
        }

        [Fact]
        public void LobbyMessageReachesEveryone()
        {
            Game[] games = Lobby(3);
            // Run trims "1 " down to "1", so the second send goes out with an empty message. Every
            // game must reach "hello all" without a "Lobby Message: Type" line before it.
            games[0].Do("2", "1 ", "2", "1 hello all", "2");
            foreach (Game game in games)
                Assert.DoesNotContain("Lobby Message: Type", game.Expect("Lobby Message: hello all"));
        }

        [Fact]
        public void DirectMessageReachesOnlyItsTarget()
        {
            Game[] games = Lobby(3);
            // Select Player's Refresh lists the other players from row 2. Pressing 2 then picks B.
            Game a = games[0].Do("4", "3", "1");
            Assert.Contains("2. B (1002)", a.Expect("3. C (1003)"));
            a.Do("2", "back", "6 for B", "7");
            a.Expect("Sent: Message sent to B.");
            games[1].Expect("Direct Message: for B");

            // Direct messages are also sent by typed IDs; sending to 1001, the sender's own ID,
            // shows the message on A itself.
            a.Do("4 1003", "5", "6 for C", "7", "4 1001", "5", "6 for A", "7");
            games[2].Expect("Direct Message: for C");
            a.Expect("Direct Message: for A");
            // The lobby message "done" marks a point every game reaches. Up to that point, B must
            // show no further Direct Message and C must show nothing meant for B.
            a.Do("back", "1 done", "2");
            Assert.DoesNotContain("Direct Message", games[1].Expect("Lobby Message: done"));
            Assert.DoesNotContain("for B", games[2].Expect("Lobby Message: done"));
        }

        [Fact]
        public void SelectPlayerOutsideAServerListsNobody()
        {
            // Outside a server the player list is empty, so Refresh lists nobody.
            Start("A", 1001).Do("1", "4", "3", "1").Expect("2. No other players in lobby");
        }

        [Fact]
        public void AddEveryoneInLobbyAddsEachIdOnce()
        {
            // The first press adds 1001, 1002 and 1003. The second press finds all three already
            // listed and adds none.
            Game a = Lobby(3)[0].Do("7", "5", "5");
            a.Expect("Added 3 player(s). Total: 3");
            a.Expect("Added 0 player(s). Total: 3");
        }

        [Fact]
        public void WhitelistGuardKicksJoinersNotOnTheList()
        {
            // Lobby(1) holds only the host. The host adds 1002 to the whitelist and turns the
            // whitelist on before anyone joins.
            Game a = Lobby(1)[0].Do("7", "2 1002", "3", "1");
            a.Expect("Whitelist ON");
            Join(a, "B");
            // C's ID 1003 isn't on the list, so the host kicks C right after the join and C's game
            // reports it.
            Game c = Join(a, "C");
            a.Expect("Kicked C (1003): not on the list.");
            c.Expect("You were kicked from the server.");
            a.Do("back", "4", "3", "1", "back").Expect("2. B (1002)");
            Assert.DoesNotContain("3. C", a.Expect("== Send to Player =="));

            // With the whitelist off, C can join again and stays in the player list.
            a.Do("back", "7", "1").Expect("Whitelist OFF");
            Join(a, "C");
            a.Do("back", "4", "3", "1").Expect("3. C (1003)");
        }

        [Fact]
        public void SpawnLoggerNamesWhoSpawnedWhileItIsOn()
        {
            Game[] games = Lobby(3);
            Game a = games[0];
            // B's spawn request goes to the host, which sends it to every peer and handles it
            // itself. That is why both A and B log the spawn with B named as the owner.
            games[1].Do("spawn Crate");
            a.Expect("Spawn: B (1002) spawned Crate");
            games[1].Expect("Spawn: B (1002) spawned Crate");
            games[2].Do("spawn Barrel");
            a.Expect("Spawn: C (1003) spawned Barrel");

            a.Do("6");
            a.Expect("6. Spawn Logger [off]");
            // Only A turned its logger off, so B still logs its own spawn of the Cone.
            games[1].Do("spawn Cone").Expect("spawned Cone");
            a.Do("6");
            games[1].Do("spawn Ball");
            Assert.DoesNotContain("spawned Cone", a.Expect("Spawn: B (1002) spawned Ball"));
        }

        [Fact]
        public void DebugButtonsWriteFusionsSpawnTypesAndKickMethodToTheLog()
        {
            Game a = Start("A", 1001).Do("1", "5", "1", "2");
            Assert.Contains("[SpawnDump] LabFusion.Network.SpawnResponder: OnSpawnReceived", a.Expect("[SpawnDump] done"));
            a.Expect("Kick method: LabFusion.Network.Lobby.Kick(PlayerID)");
        }
    }
}

/*
 * Drive the console app through scripted sessions on a sheet file and check its printed output and
 * the files it leaves. Each test passes a list of input lines to Sheet.Interactive, one command or
 * prompt answer per line, and searches the returned text; several tests lean on the "old xp -> new
 * xp (±diff xp)" line printed after each change. One test runs a local Python server and points
 * http_proxy at it, so a blank name is filled from that server instead of the network. Backup
 * files named "party <date time>.md" appear in the sheet folder after a session and are checked by
 * pattern.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SGSTests
{
    public class InteractiveTests
    {
        [Fact]
        public void HelpListsEachCommandWithItsAliasesAndQuitEnds()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive("help", "bye");
            Assert.Contains("Aliases: add, a, +, new", output);
            Assert.Contains("Aliases: quit, q, x, exit, bye, done, thanks", output);
            // The text between the last two prompts must end with "Exiting...", so bye stops the
            // loop.
            Assert.EndsWith("Exiting...", output.Split("Enter a command:")[^2].Trim());
        }

        [Fact]
        public void AddBuildsAnEntityAndReportsEachXpChange()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Sword", "set armor 2", "add limitation disarmable",
                "add", "entity", "Bob", "add aspect brave", "add item Sword", "add limit", "list", "2", "add limit list", "cancel", "quit");
            Assert.Contains("Added entity: Bob", output);
            // Armor 2 costs 4; the sword then gets the disarmable limitation at 0.5.
            Assert.Contains("0 xp -> 4 xp (+4 xp)", output);   // armor 2 on the sword
            Assert.Contains("0 xp -> 10 xp (+10 xp)", output);  // aspect on Bob
            Assert.Contains("10 xp -> 12 xp (+2 xp)", output);  // the sword at half cost
            // Choosing the second menu entry applies small cost: 12 × 0.75 = 9.
            Assert.Contains("12 xp -> 9 xp", output);           // small cost, × 0.75
            Assert.DoesNotContain("9 xp -> ", output);          // the limit menu cancelled
            Assert.NotEmpty(sheet.Files("party 2*.md"));
        }

        [Fact]
        public void AddWithoutAnActiveEntityOrUnknownItemChangesNothing()
        {
            using var sheet = new Sheet();
            // An unknown subcommand prompts with the valid list, which "cancel" leaves.
            var output = sheet.Interactive("add aspect brave", "add entity Bob", "add item Shield", "add thing", "cancel", "quit");
            Assert.Contains("There is no active entity to add an aspect to.", output);
            Assert.Contains("Shield not found in storage.", output);
            Assert.Contains("Enter a subcommand: entity, aspect", output);
        }

        [Fact]
        public void ABlankNameFetchesARandomOneFromTheNamesService()
        {
            // Binding to port 0 and stopping at once yields a port that is free for the server to
            // take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "names_server.py"))) root = Path.GetDirectoryName(root);
            using var server = Process.Start(new ProcessStartInfo("python3", $"stubs/names_server.py {port}") { WorkingDirectory = root, RedirectStandardError = true });
            try
            {
                // Waits up to 50 × 100 ms = 5 seconds for the server to accept connections before
                // the session starts.
                for (int i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
                using var sheet = new Sheet();
                // Both the new entity and "set name" are answered with a blank line, so each name
                // must come from the server as two capitalised words.
                var output = sheet.Interactive("add entity", "", "set name", "", "quit");
                Assert.Matches(@"Added entity: [A-Z][a-z]+ [A-Z][a-z]+\n", output);
                Assert.Matches(@"0 xp -> 0 xp \(\+0 xp\)\nActive entity: [A-Z][a-z]+ [A-Z][a-z]+\n", output);
            }
            finally { server.Kill(); }
        }

        /// <summary>
        /// A connection succeeds once the server listens; a refused connection raises
        /// SocketException.
        /// </summary>
        static bool Listening(int port)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void SetChangesStatsTypeAndName()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "set agility 3", "set damage 2d6+5", "set type character", "set", "name", "Rob",
                "set name Robert", "set list", "willpower", "1", "set strength 4 ", "show", "quit");
            Assert.Contains("0 xp -> 18 xp (+18 xp)", output);
            // Damage 2d6+5 costs 36, the same as plain 2d6, so the +5 modifier adds nothing.
            Assert.Contains("18 xp -> 54 xp (+36 xp)", output);
            // Willpower 1 costs 2, as a primary stat at value 1.
            Assert.Contains("54 xp -> 56 xp (+2 xp)", output);  // set list: willpower 1
            Assert.Contains("No stat named `strength` was found in the game rules.", output); // typed with a trailing space
            // The active entity shows "Rob" while the shown sheet is headed "# Robert", so the
            // second rename changes the sheet heading but not that line.
            Assert.Contains("Active entity: Rob\n", output);
            Assert.Contains("# Robert", output);
            Assert.Contains("- Willpower: 1", output);
            Assert.Contains("- Damage: 2d6+5", output);
            // Health appears only because the type was set to character.
            Assert.Contains("- Health: ", output);
        }

        [Fact]
        public void ShowListCompareAndAvailableReadTheSheet()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "set agility 3", "add aspect brave", "add entity Ann", "set agility 1",
                "bob", "list", "compare agility", "available", "quit");
            // Agility 3 (18) plus brave (10) gives 28.
            Assert.Contains("# Bob\n- 28 xp, \n- **Aspects:** brave\n- **Stats**\n\t- Agility: 3\n", output);
            Assert.Contains("Active entity: Bob", output.Split("List all entities:")[0]);
            Assert.Contains("Bob         28 xp brave", output);
            // Ann's row is tab separated and includes her agility 1 and "None" for aspects, unlike
            // Bob's space-padded row.
            Assert.Contains("Ann\t1      2 xp\tNone", output);
            Assert.Contains("PRIMARY STATS\n agility\n", output);
            Assert.Contains(" COMBAT SKILLS\n  block\n", output);
        }

        [Fact]
        public void RemoveTakesOffAspectsFlawsItemsLimitsAndNotes()
        {
            // Bob starts with two limitation lines, an aspect, a flaw and the Knife (armor 2, so 4
            // xp).
            using var sheet = new Sheet(content: "# Entities\n\n## Knife\n- 0 xp\n- **Tactical**\n\t- Armor: 2\n\n" +
                "## Bob\n- 0 xp\n\t- mook\n\t- only at night\n- **Aspects:** brave\n- **Flaws:** slow\n- **Equipment**\n\t- Knife\n");
            var output = sheet.Interactive(
                "activate Bob", "remove limit mook", "remove aspect", "1", "remove flaw slow", "remove item knife",
                "remove limitnote", "remove thing", "save", "quit");
            Assert.Contains("Removed `brave`.", output);
            Assert.Contains("Cannot remove item of type thing.", output);
            // Without mook Bob's 4 xp is no longer quartered: 4 × 0.25 = 1 becomes 4.
            Assert.Contains("1 xp -> 4 xp (+3 xp)", output); // mook (× 0.25) lifted
            // After brave (10) goes, removing the flaw lifts −6 back to 4.
            Assert.Contains("-6 xp -> 4 xp (+10 xp)", output);
            Assert.Contains("4 xp -> 0 xp", output);
            // Bob's saved section must hold only the xp line in its first block, so every aspect,
            // flaw, item and note was removed.
            var saved = sheet.Text.Split("## Bob")[1];
            Assert.Equal("\n- 0 xp, \n", saved.Split("\n\n")[0] + "\n");
        }

        [Fact]
        public void RemoveStatGivesBackItsXpAndALossPrintsOneMinus()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "set agility 3", "remove stat agility", "set damage 0",
                "set damage 2d6", "remove stat damage", "add flaw slow", "quit");
            // Removing a stat refunds all of its cost.
            Assert.Contains("18 xp -> 0 xp (-18 xp)", output);
            Assert.Contains("0 xp -> 0 xp (+0 xp)", output);
            Assert.Contains("36 xp -> 0 xp (-36 xp)", output);
            // A loss prints a single minus sign in both numbers, not "+-10".
            Assert.Contains("0 xp -> -10 xp (-10 xp)", output);
        }

        [Fact]
        public void ShowJsonPrintsTheEntity()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive("add entity Bob", "set agility 3", "show json Bob", "quit");
            Assert.Contains("\"Name\": \"Bob\",", output);
            // The JSON is indented two spaces per level and the stat group is written as a number.
            Assert.Contains("\"agility\": {\n      \"statGroup\": 3,\n      \"isPrototype\": false,\n      \"Value\": 3,", output);
        }

        [Fact]
        public void EnableAndDisableSwitchPoolsAndThresholds()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "enable health", "show", "disable health", "enable all", "show", "disable all", "show",
                "enable strength", "quit");
            // Each "show" prints a "# Bob" section, so the split pieces 1 to 3 are the three shows
            // in order.
            var shown = output.Split("# Bob");
            Assert.Contains("- **Pools**\n\t- Health: 2 [][]\n\n", shown[1]);
            // "enable all" turns on both pools and the thresholds.
            Assert.Contains("- **Pools**\n\t- Health: 2 [][]\n\t- Mind: 2 [][]\n- **Thresholds**\n\t- Physical Graze: 0", shown[2]);
            Assert.DoesNotContain("Pools", shown[3]);
            Assert.DoesNotContain("Thresholds", shown[3]);
            Assert.Contains("strength is not a recognized generated stat.", output);
        }

        [Fact]
        public void CopyGivesTheSameStatsAndXpAndItsOwnAspects()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "set agility 3", "set endurance 2", "add aspect brave", "set range 1", "set damage 2d6", "copy Bob",
                "show", "add aspect bold", "list",
                "add entity Dan", "set type character", "set fitness 2", "disable mind", "copy Dan", "show", "quit");
            Assert.Contains("Cloned `Bob` to `Bob copy`", output);
            // 18 + 4 + 10 + 1 for range 1 + 36 for the damage = 69, the same as Bob.
            Assert.Contains("# Bob copy\n- 69 xp, 4 Combat, \n- **Aspects:** brave\n- **Stats**\n\t- Agility: 3\n" +
                "- **Tactical**\n\t- Range: 1\n\t- Damage: 2d6\n- **Skills**\n\t- **Combat**\n\t\t- Endurance: +2\n\n", output);
            // Adding bold to the copy raises it to 79 while Bob stays at 69, so the clone's aspect
            // list is its own.
            Assert.Contains("Bob              69 xp brave\nBob copy         79 xp brave, bold", output);
            // Dan's copy keeps fitness 2 (8 xp), Health and the thresholds, and Mind stays
            // disabled.
            Assert.Contains("# Dan copy\n- 8 xp, \n- **Stats**\n\t- Fitness: 2\n- **Pools**\n\t- Health: 2 [][]\n- **Thresholds**\n" +
                "\t- Physical Graze: 0\n\t- Physical Wound: 0\n\t- Physical Trauma: 1\n\t- Mental Graze: 0\n\t- Mental Wound: 0\n\t- Mental Trauma: 0\n\n", output);
        }

        [Fact]
        public void DestroyAsksForTheNameWhenAnEntityIsActive()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "add entity Ann", "destroy", "no", "destroy entity Bob", "bob",
                "list", "save", "quit");
            // With Ann active a bare "destroy" asks to confirm her name; answering "no" keeps her.
            Assert.Contains("Type `Ann` to delete it.", output);
            // Confirming with "bob" in lower case is accepted.
            Assert.Contains("`Bob` was removed from storage.", output);
            Assert.Contains("Ann          0 xp", output.Split("List all entities:")[1]);
            Assert.DoesNotContain("Bob  ", output.Split("List all entities:")[1]);

            // A second session on the same file; Ann is still found, so it reads what the first
            // one saved.
            output = sheet.Interactive("destroy entity", "destroy entity Ann", "destroy entity Nobody", "save", "quit");
            // A missing name is reported with empty backticks.
            Assert.Contains("Could not find ``.", output);
            Assert.Contains("Could not find `Nobody`.", output);
            Assert.Contains("removed `Ann`", output);
            Assert.DoesNotContain("## Ann", sheet.Text);
        }

        [Fact]
        public void BackupsPruneOnlyTheSheetsOwnOldestBackups()
        {
            using var sheet = new Sheet();
            // None of these names matches "party 2*.md", so pruning must leave all of them.
            string[] others = { "party.md", "party.md dump.md", "party night.md", "party backup 2020-1-05 10-00-00.md" };
            string[] backups = { "party 2020-9-05 10-00-00.md", "party 2020-10-05 10-00-00.md", "party 2020-11-05 10-00-00.md",
                "party 2020-12-05 10-00-00.md", "party 2021-1-05 09-00-00.md", "party 2021-1-05 10-00-00.md" };
            foreach (var name in others.Concat(backups))
                File.WriteAllText(Path.Combine(sheet.Dir, name), "");
            // Quitting writes one new backup, making seven; five remain.
            sheet.Interactive("add entity Ann", "quit");
            var kept = sheet.Files("party 2*.md");
            Assert.Equal(5, kept.Length);
            // The two dropped are 2020-9 and 2020-10, the oldest by date; sorting the names as
            // text would have dropped 2020-10 and 2020-11 instead.
            Assert.Equal(backups.Skip(2).Order(), kept.Where(backups.Contains).Order());
            Assert.All(others, name => Assert.Contains(name, sheet.Files()));
        }

        [Fact]
        public void SaveDumpActivateAndResetWriteTheSheet()
        {
            using var sheet = new Sheet();
            var output = sheet.Interactive(
                "add entity Bob", "set agility 2", "add entity Ann", "activate Bob", "set fitness 1",
                "activate Nobody", "save", "dump", "reset", "no", "reset", "YES", "quit");
            // The message is asserted exactly as printed, with no space after the name.
            Assert.Contains("Entity Nobodydoes not exist.", output);
            Assert.Contains("# Rules", sheet.Text);
            Assert.Contains("## Bob\n- 10 xp", sheet.Text);
            Assert.Contains("\t- Fitness: 1", sheet.Text);
            // The dump file holds the entities only, with no rules section.
            Assert.Equal("# Bob\n- 10 xp, \n- **Stats**\n\t- Agility: 2\n\t- Fitness: 1\n\n# Ann\n- 0 xp, \n\n",
                File.ReadAllText(sheet.FilePath + " dump.md"));
            // The reset confirmation appears twice, once for "no" and once for "YES".
            Assert.Equal(2, output.Split("Type `yes` to reset.").Length - 1);
        }
    }
}

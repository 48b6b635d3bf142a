/*
 * Run the app's entry point through Sheet.Program, either compiling a sheet given as an argument
 * or walking the start-up menu, and check the rewritten file, its backup, the output and the
 * recent-files list. The Bob sheet here (agility 3 and brave, 28 xp) serves as the input for the
 * compile tests.
 */
using System.IO;
using Xunit;

namespace SGSTests
{
    public class ProgramTests
    {
        const string Bob = "# Entities\n\n## Bob\n- 0 xp\n- **Aspects:** brave\n- **Stats**\n\t- Agility: 3\n";

        [Fact]
        public void CompileBacksUpAndRewritesTheSheetWithTheCoreRules()
        {
            using var sheet = new Sheet(content: Bob);
            Sheet.Program(new[] { sheet.FilePath });
            // Compiling first copies the untouched sheet to a "party backup …" file.
            var backup = Assert.Single(sheet.Files("party backup *.md"));
            Assert.Equal(Bob, File.ReadAllText(Path.Combine(sheet.Dir, backup)));
            Assert.StartsWith("# Rules\n\n\n## Primary Stats\n\n- Agility\n", sheet.Text);
            Assert.Contains("## Limitations\n\n- disarmable: 0.5", sheet.Text);
            // Bob's xp is recomputed from 0 to 28 and the entities follow the rules.
            Assert.EndsWith("# Entities\n\n## Bob\n- 28 xp, \n- **Aspects:** brave\n- **Stats**\n\t- Agility: 3\n\n", sheet.Text);
        }

        [Fact]
        public void CompilingACompiledSheetChangesNothing()
        {
            using var sheet = new Sheet(content: Bob);
            Sheet.Program(new[] { sheet.FilePath });
            var compiled = sheet.Text;
            // The first backup is deleted so the second run's single backup can be checked the
            // same way.
            File.Delete(Path.Combine(sheet.Dir, Assert.Single(sheet.Files("party backup *.md"))));
            Sheet.Program(new[] { sheet.FilePath });
            // The double-spaced "Offset  3" line survives a second compile unchanged.
            Assert.Contains("- Area\n\t- Offset  3\n", sheet.Text);
            Assert.Equal(compiled, sheet.Text);
        }

        [Fact]
        public void AnItemMissingFromTheSheetIsReportedAndDropped()
        {
            using var sheet = new Sheet(content: Bob + "- **Equipment**\n\t- Swrod (2xp)\n");
            var output = Sheet.Program(new[] { sheet.FilePath });
            // Swrod, which no entity in the sheet defines, is reported against Bob and dropped
            // from his equipment.
            Assert.Contains("Bob entity Couldn't find item named Swrod", output);
            Assert.DoesNotContain("Exeption", output);
            Assert.DoesNotContain("Swrod", sheet.Text);
        }

        [Fact]
        public void MenuRejectsBadAnswersAndOpensANewFileWithBackups()
        {
            using var sheet = new Sheet();
            var cwd = Directory.GetCurrentDirectory();
            // The current directory is switched because recentFiles.txt is read and written
            // relative to it; finally restores it.
            Directory.SetCurrentDirectory(sheet.Dir);
            try
            {
                // old.md appears twice, with CRLF and LF endings, to check that the list ends up
                // with it once.
                File.WriteAllText("recentFiles.txt", "old.md\r\nold.md\n");
                var output = Sheet.Program(new string[0],
                    "abc", "99", "1", "missing.md", "0", "hero", "add entity Ann", "quit", "");
                Assert.Contains("  0: new file\n  1: enter file path manually\n", output);
                Assert.Contains(": old.md\n", output);
                Assert.Contains("Could not parse your answer: `abc`.", output);
                Assert.Contains("Entry `99` not found.", output);
                Assert.Contains("File not found: `missing.md`.", output);
                Assert.Contains("Opening file: `hero.md`", output);
                Assert.Contains("Added entity: Ann", output);
                Assert.Single(sheet.Files("hero 2*.md"));
                // The newly opened file goes first in the recent list, and the duplicate entry is
                // gone.
                Assert.Equal(new[] { "hero.md", "old.md" }, File.ReadAllLines("recentFiles.txt"));
            }
            finally { Directory.SetCurrentDirectory(cwd); }
        }
    }
}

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
            var backup = Assert.Single(sheet.Files("party backup *.md"));
            Assert.Equal(Bob, File.ReadAllText(Path.Combine(sheet.Dir, backup)));
            Assert.StartsWith("# Rules\n\n\n## Primary Stats\n\n- Agility\n", sheet.Text);
            Assert.Contains("## Limitations\n\n- disarmable: 0.5", sheet.Text);
            Assert.EndsWith("# Entities\n\n## Bob\n- 28 xp, \n- **Aspects:** brave\n- **Stats**\n\t- Agility: 3\n\n", sheet.Text);
        }
    }
}

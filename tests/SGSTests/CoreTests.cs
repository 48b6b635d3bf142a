/*
 * Tests for the core library, run without the console: building entities in memory, saving them to
 * Markdown and reading them back, and checking XP costs, limitation multipliers, dice pools, skill
 * rolls, formulas and character setup. Each test builds its own Storage; the NewEntity helper adds
 * an entity to it with AutoRecalc on, so XP and rolls are current after every SetStat or
 * AddAspect. The expected numbers trace how costs add up, e.g. agility 3 gives 18 xp and an aspect
 * 10.
 */
using System;
using System.IO;
using System.Linq;
using SGSCore;
using SGSCore.ObjectMath;
using Xunit;

namespace SGSTests
{
    public class CoreTests
    {
        static Entity NewEntity(Storage storage, string name)
        {
            // AutoRecalc must be set here, or XpBreakdown and GetSkillRoll would read values from
            // before the last change.
            var e = new Entity(storage) { Name = name, AutoRecalc = true };
            storage.AddEntity(e);
            return e;
        }

        [Fact]
        public void MarkdownRoundTripKeepsRulesAndEntities()
        {
            using var sheet = new Sheet();
            var storage = new Storage();
            var bob = NewEntity(storage, "Bob");
            bob.SetStat("agility", "3");
            bob.SetStat("melee", "2");
            bob.SetStat("damage", "2d6+1");
            bob.AddAspect("brave");
            bob.Limitations.Add("mook");
            MdSerializer.SerializeToMdFile(sheet.FilePath, storage);

            // The round trip rebuilds the rules as well as the entities, so the bracket, stat
            // names and limitation list must all match the ones written.
            var loaded = MdSerializer.DeserlializeToStorage(sheet.FilePath);
            Assert.Equal(bob.MarkdownBracket, loaded.GetEntity("bob").MarkdownBracket);
            Assert.Equal(storage.GameRules.AllStatNames, loaded.GameRules.AllStatNames);
            Assert.Equal(storage.GameRules.limitations, loaded.GameRules.limitations);
            Assert.Equal(7, GameRules.CoreRules().primaryStats.Count);

            // After an IterativeSave the timestamped "party 2…" copy in the sheet folder must hold
            // exactly the text of loaded.ToString().
            MdSerializer.IterativeSave(sheet.FilePath, loaded);
            Assert.Equal(loaded.ToString(), File.ReadAllText(Path.Combine(sheet.Dir, Assert.Single(sheet.Files("party 2*.md")))));

            // A hand-written sheet: a sub-bullet skill under a heading and a one-line skill.
            var hand = new Storage("# Rules\n\n## Primary Stats\n\n- Fitness\n\t- Type SGSCore.SquareValueStatistic\n\n" +
                "## Skills\n\n### Combat\n- Brawl\n\t- Stat Fitness\n- Hand-to-Hand: Fitness\n\n# Entities\n\n## Bob\n- 0 xp\n" +
                "- **Stats**\n\t- Fitness: 2\n- **Skills**\n\t- Brawl: 1\n\t- Hand-to-Hand: 3\n").GetEntity("bob");
            // Brawl 1 and Hand-to-Hand 3 give 1 + 9 = 10, so each skill costs its value squared,
            // and the one-line "Hand-to-Hand: Fitness" form counts as a combat skill.
            Assert.Equal(10, hand.XpBreakdown["skillsCombat"]);
            // The roll adds the skill to its linked stat: Hand-to-Hand 3 + Fitness 2 = 5.
            Assert.Equal(5, hand.GetSkillRoll("hand-to-hand").TotalBonus);
        }

        [Fact]
        public void XpAddsEachPartAndAppliesLimitationMultipliers()
        {
            var storage = new Storage();
            var sword = NewEntity(storage, "Sword");
            sword.SetStat("damage", "2d6");
            Assert.Equal(36, sword.Xp);
            var bob = NewEntity(storage, "Bob");
            bob.SetStat("agility", "3");
            bob.SetStat("endurance", "2");
            bob.AddAspect("brave");
            bob.AddAspect("bold");
            bob.AddFlaw("slow");
            bob.AddEquipmentItem("Sword");
            // Agility 3 alone gives 18; endurance lands in skillsCombat instead, at 2 × 2 = 4.
            Assert.Equal(18, bob.XpBreakdown["primaryStatXp"]);
            Assert.Equal(4, bob.XpBreakdown["skillsCombat"]);
            // Two aspects at 10 each and one flaw at −10 net 10.
            Assert.Equal(10, bob.XpBreakdown["aspectXp"] + bob.XpBreakdown["flawXp"]);
            Assert.Equal(36, bob.XpBreakdown["equipXp"]);
            // 18 + 4 + 10 + 36 = 68.
            Assert.Equal(68, bob.Xp);
            bob.Limitations.Add("large cost");
            bob.Limitations.Add("once per day");
            Assert.Equal(8, bob.Xp); // 68 × 0.5 × 0.25, truncated
            // A name the rules do not list is not kept, so the XP stays 8.
            bob.Limitations.Add("unheard of");
            Assert.DoesNotContain("unheard of", bob.Limitations);
            Assert.Equal(8, bob.Xp);

            // 7 is 4² − 3² and 1 is 1² − 0²: the cost of one more level from 3 and from 0.
            Assert.Equal(7, ((SettableStatistic)bob.PrimaryStats["agility"]).XpToNextLevel());
            bob.SetStat("willpower", "0");
            Assert.Equal(1, ((SettableStatistic)bob.PrimaryStats["willpower"]).XpToNextLevel());
            var die = new DiceValueStatistic(null, StatGroup.PrimaryStats, "might", DieSize.d4, true) { Value = 8 };
            Assert.Equal(16, die.Xp);
            Assert.Equal(36, new DicePoolStatistic(null, StatGroup.TacticalStats, "damage", 2, DieSize.d6, 0, true).Xp);

            // DeepClone still reports the sword's 36 xp even though Tom never recalculated.
            var tom = new Entity(storage) { Name = "Tom" }; // no AutoRecalc, so the sword stays unresolved
            tom.AddEquipmentItem("Sword");
            Assert.Equal(36, tom.DeepClone().XpBreakdown["equipXp"]);
            // Lower-case "sword" still removes "Sword", so the lookup ignores case.
            tom.RemoveEquipmentItem("sword");
            Assert.Empty(tom.Equipment);
            // Clearing an already empty list and recalculating must leave equipXp at 0.
            tom.RemoveAllEquipmentItems();
            tom.Recalculate();
            Assert.Equal(0, tom.XpBreakdown["equipXp"]);

            // The two conversions are not inverses: 75 xp maps to EV 2, but EV 2 maps back to 70
            // xp.
            Assert.Equal(new[] { 4, 2, 1 }, new[] { 100, 75, 0 }.Select(GameRules.GetEvFromXp));
            Assert.Equal(new[] { 100, 70 }, new[] { 4, 2 }.Select(GameRules.GetXpFromEv));
        }

        [Fact]
        public void DicePoolsParseAddAndRoll()
        {
            Assert.True(DicePool.TryParse("2d6+3", out var pool));
            Assert.Equal("2d6+3", pool.ToString());
            Assert.True(DicePool.TryParse("d8", out var d8));
            // Adding pools of different die sizes writes both groups side by side and keeps the
            // single modifier.
            Assert.Equal("2d61d8+3", (pool + d8).ToString());
            Assert.True(DicePool.TryParse("d6-1", out var d6));
            Assert.Equal("1d6-1", d6.ToString());
            // Subtracting an integer lowers the modifier: +3 − 2 = +1.
            Assert.Equal("2d6+1", (pool - 2).ToString());
            // Only one dice group per string parses, and only known die sizes; d7 fails.
            Assert.False(DicePool.TryParse("2d6+1d8", out _));
            Assert.False(DicePool.TryParse("d7", out _));

            // 2d6+3 ranges over 5 to 15; with 4000 rolls a top roll (chance 1/36 each) is all but
            // certain, so Contains(15) checks the upper bound is reachable.
            var rolls = Enumerable.Range(0, 4000).Select(_ => pool.DoRoll()).ToList();
            Assert.All(rolls, r => Assert.InRange(r, 5, 15));
            Assert.Contains(15, rolls);
            Assert.Contains(20, Enumerable.Range(0, 4000).Select(_ => DieSize.d20.Roll().DoRoll()));
            Assert.Matches(@"^2d6\+3 = \d+$", pool.PrintRollAndTotal());
        }

        [Fact]
        public void SkillRollAddsTheSkillToItsPrimaryStat()
        {
            var storage = new Storage();
            var bob = NewEntity(storage, "Bob");
            bob.SetStat("melee", "2");
            // With no agility the melee roll is the skill alone.
            Assert.Equal(2, bob.GetSkillRoll("melee").TotalBonus);
            bob.SetStat("agility", "3");
            Assert.Equal("+5", bob.GetSkillRoll("melee").ToString());
            // A skill the entity lacks prints as an empty string, not "+0".
            Assert.Equal("", bob.GetSkillRoll("dodge").ToString());
        }

        [Fact]
        public void FormulasParseAndEvaluateAgainstAnEntity()
        {
            var storage = new Storage();
            var bob = NewEntity(storage, "Bob");
            bob.SetStat("fitness", "4");
            bob.SetStat("willpower", "3");
            bob.SetStat("endurance", "1");

            // Max(4, 3) = 4, (4 + 1) / 2 = 2.5, plus 1.5 gives 8; the backticks are stripped and
            // ToString normalises the spacing.
            var formula = OperatorParser.ParseTextFormula("`Sum(Max(Fitness, Willpower), ((Fitness+Endurance)/2),1.5)`");
            Assert.Equal(8m, formula.Recalculate(bob));
            Assert.Equal("Sum(Max(Fitness, Willpower), ((Fitness+Endurance)/2), 1.5)", formula.ToString());
            // The average of 4 and 3 is asserted as 3, so the half is dropped.
            Assert.Equal(3m, OperatorParser.ParseTextFormula("Average(fitness, willpower)").Recalculate(bob));
            Assert.Equal(-2m, OperatorParser.ParseTextFormula("(willpower - 5)").Recalculate(bob));
            Assert.Equal(-2m, OperatorParser.ParseTextFormula("(willpower-5)").Recalculate(bob));
            Assert.Equal(7m, OperatorParser.ParseTextFormula("fitness + willpower").Recalculate(bob));
            // A bracket holding three operands and a Max with one argument are both rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => OperatorParser.ParseTextFormula("(fitness+willpower+endurance)"));
            Assert.Throws<ArgumentException>(() => OperatorParser.ParseTextFormula("max(fitness)"));
        }

        [Fact]
        public void CharactersGetTheirStatsSwitchedOnAndAnHtmlBracket()
        {
            var storage = new Storage();
            var mock = storage.GenerateMockCharacter();
            Assert.Equal(EntityType.Character, mock.EntityType);
            Assert.Contains(mock, storage.Entities);
            // The mock character is stored and has every pool and threshold switched on.
            Assert.True(mock.Pools.Values.All(x => x.IsUsed) && mock.Thresholds.Values.All(x => x.IsUsed));

            var bob = new Entity(storage);
            bob.AddCharacterStats();
            Assert.True(bob.PrimaryStats.Values.All(x => x.IsUsed) && bob.Pools.Values.All(x => x.IsUsed));
            Assert.True(bob.Thresholds.Values.All(x => x.IsUsed) && bob.TacticalStats["speed"].IsUsed);
            // AddCharacterStats switches on speed but leaves range off.
            Assert.False(bob.TacticalStats["range"].IsUsed);

            mock.SetStat("fitness", "2");
            mock.Recalculate();
            Assert.StartsWith("<h1>" + mock.Name + "</h1>", mock.HtmlBracket);
            // With fitness 2 the Health pool reads 2 and draws two boxes.
            Assert.Contains("<li>Health: 2 [][]</li>", mock.HtmlBracket);
        }
    }
}

/*
 * Holds the game's rules and its entity list, and converts both to and from a markdown document.
 * Writing goes through ToString, which places the rules and entity dumps under "# Rules" and "#
 * Entities" by pushing their own headings one level deeper. Reading happens in the markdown
 * constructor. It splits the top-level sections, hands each "##" rules block to ParseStatGroup or
 * ParseList, and hands each "##" entity block to ParseEntity, which adds entities with
 * auto-recalculation off. Once every entity is in, it turns auto-recalculation on and runs three
 * recalculation passes over all entities.
 */
using SGSCore.ObjectMath;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SGSCore
{
    public class Storage
    {
        /// <summary>
        /// Written by both the GameRules setter and SetRules; only SetRules also recalculates the
        /// entities.
        /// </summary>
        private GameRules gameRules;
        private List<Entity> entities = new List<Entity>();
        /// <summary>
        /// Set to each stat bullet, list item and entity chunk just before it is parsed. If a
        /// parser throws, it still holds the chunk that was being read.
        /// </summary>
        public string lastParsedLine = "";
        public Storage(IEnumerable<Entity> entities, GameRules gameRules)
        {
            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not reach this storage.
            this.entities = new List<Entity>(entities);
            this.GameRules = gameRules;
        }
        public Storage(IEnumerable<Entity> entities)
        {
            this.entities = new List<Entity>(entities);
            this.GameRules = GameRules.CoreRules();
        }
        public Storage(GameRules gameRules)
        {
            this.entities = new List<Entity>();
            this.GameRules = gameRules;
        }
        public Storage()
        {
            this.GameRules = GameRules.CoreRules();
            this.entities = new List<Entity>();
        }

        #region Game Life Cycle
        public GameRules GameRules {
            get => gameRules;
            set {
                gameRules = value;
            } 
        }
        /// <summary>
        /// Only null is rejected. Names are not checked for duplicates, and when names collide
        /// GetEntity returns the one added last.
        /// </summary>
        public Entity AddEntity(Entity entity)
        {
            if (entity == null) {
                throw new ArgumentNullException();
            }
            entities.Add(entity);
            return entity;
        }
        public void RemoveEntity(Entity entity)
        {
            // List.Remove drops the first equal entry and does nothing if the entity is absent.
            entities.Remove(entity);
        }
        public void RemoveEntity(string entity)
        {
            var found = GetEntity(entity);
            if (found != null) {
                entities.Remove(found);
            }
        }
        public bool HasEntity(string name)
        {
            // Blank names are filtered out here because GetEntity throws on them unless returnNull
            // is set.
            if (string.IsNullOrWhiteSpace(name)) {
                return false;
            }
            return GetEntity(name) != null;
        }
        /// <summary>
        /// Matching ignores case through ToLower, and the whole list is scanned keeping the last
        /// match, so with "Bob" and "bob" stored, "BOB" returns "bob". returnNull only affects
        /// blank names; an unmatched name always returns null.
        /// </summary>
        public Entity GetEntity(string name, bool returnNull = false)
        {
            if (string.IsNullOrWhiteSpace(name)) {
                if (returnNull) return null;
                throw new ArgumentNullException();
            }
            Entity found = null;
            foreach (Entity element in entities) {
                if (element.Name != null && element.Name.ToLower() == name.ToLower()) {
                    found = element;
                }
            }
            return found;
        }

        public Entity GenerateMockCharacter()
        {
            // The name embeds DateTime.Now at one-second resolution, so two mocks made within the
            // same second get the same name.
            Entity mock = new Entity(this) { Name = "character " + DateTime.Now.ToString(), EntityType = EntityType.Character };
            entities.Add(mock);
            return mock;
        }
        public void SetAutoRecalcAll(bool state) {
            foreach (Entity entity in entities) {
                entity.AutoRecalc = state;
            }
        }
        /// <summary>
        /// Runs depth full passes, and each pass recalculates every entity in list order. A depth
        /// of 0 or less does nothing.
        /// </summary>
        public void RecalculateWithDepth(int depth)
        {
            for (int i=0; i < depth; i++) {
                foreach (Entity e in entities) {
                    e.Recalculate();
                }
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The getter returns a new array, so editing it leaves the storage unchanged. The setter
        /// stores a list copied from the given array.
        /// </summary>
        public Entity[] Entities {
            get {
                return entities.ToArray();
            }
            set {
                this.entities = value.ToList();
            }
        }

        /// <summary>
        /// Unlike the GameRules setter, this also runs three recalculation passes.
        /// </summary>
        public void SetRules(GameRules newRules) {
            gameRules = newRules;
            RecalculateWithDepth(3);
        }
        #endregion

        #region Markdown
        /// <summary>
        /// Emits "# Rules", the rules text with its headings shifted one level down, then "#
        /// Entities" and the shifted entity dump. This is the layout the markdown constructor
        /// splits on.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("# Rules");
            builder.Append("\n\n");
            builder.Append(GameRules.ToString().IncreaseHeading());
            builder.Append("\n\n");
            builder.Append("# Entities");
            builder.Append("\n\n");
            builder.Append(DumpMarkdownEntities().IncreaseHeading());
            return builder.ToString();
        }
        /// <summary>
        /// Each entity's MarkdownBracket is followed by a newline; its "#" headings become "##"
        /// once ToString applies IncreaseHeading.
        /// </summary>
        public string DumpMarkdownEntities()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Entity entity in entities) {
                sb.Append(entity.MarkdownBracket);
                sb.Append("\n");
            }
            return sb.ToString();
        }
        public Storage(string markdown)
        {
            // Removing CR lets the multiline anchors and the '\n' splits below work the same on
            // CRLF input.
            markdown = markdown.Replace("\r", "");
            // The lookahead keeps each "# " heading at the start of its own block, and Multiline
            // makes ^ match every line start. Input that begins with "# Rules" yields an empty
            // first block, which the Contains searches below pass over.
            string[] blocks = Regex.Split(markdown, @"(?=(?:^# ))", RegexOptions.Multiline);
            // Takes the first block that contains the text anywhere, not only at its start.
            string rules = blocks.FirstOrDefault(x => x.Contains("# Rules"));
            string entityDump = blocks.FirstOrDefault(x => x.Contains("# Entities"));
            if (string.IsNullOrWhiteSpace(rules) == false) {
                var ruleBlocks = Regex.Split(rules, @"(?=(?:^## ))", RegexOptions.Multiline).ToList();
                // Element 0 is the "# Rules" heading plus any text before the first "##" heading,
                // and it is dropped.
                ruleBlocks.RemoveAt(0);
                // A fresh GameRules tied to this storage is created before any stat or list is
                // read, because ParseStatGroup and ParseList add directly to GameRules.
                GameRules = new GameRules(this);
                foreach(string block in ruleBlocks) {
                    // Element 0 is the "## " heading. Each later element is one "- " bullet
                    // together with its indented lines, or a "### " subheading.
                    var content = Regex.Split(block, @"(?=^- )|(?=### )", RegexOptions.Multiline).ToList(); // splits on bullet items
                    var heading = content[0];
                    // Removes '#' and spaces, so "## Skills" becomes "Skills". A heading naming a
                    // StatGroup member goes to ParseStatGroup; any other heading is read as a
                    // named list.
                    var headerText = heading.Replace("#", "").Replace(" ", "");
                    content.RemoveAt(0);
                    if (Enum.TryParse(headerText, out StatGroup statGroup)) ParseStatGroup(content.ToArray(), statGroup);
                    else ParseList(content.ToArray(), heading);
                }
            } else {
                // With no rules section, the built-in core rules are used.
                GameRules = GameRules.CoreRules();
            }

            if (string.IsNullOrWhiteSpace(entityDump) == false) {
                var entityBlocks = Regex.Split(entityDump, @"(?=(?:^## ))", RegexOptions.Multiline).ToList();
                // Drops the "# Entities" heading and any text before the first "##" entity
                // heading.
                entityBlocks.RemoveAt(0);
                foreach(var entityBlock in entityBlocks) {
                    ParseEntity(entityBlock);
                }
            } else {
                Console.WriteLine("there was no entity markdown to parse");
            } 
            // ParseEntity turned AutoRecalc off for each entity. It is switched back on only after
            // every entity is in the list, and then three full passes run.
            SetAutoRecalcAll(true);
            RecalculateWithDepth(3);
        }

        /// <summary>
        /// Turns each bullet into a statistic and registers it in statGroup. Each string is either
        /// a "- name" line with tab-indented "\t- " property lines, or a "### " heading.
        /// skillCategory carries over between items: a heading sets it for the skills that follow,
        /// until another heading or a Category line changes it.
        /// </summary>
        private void ParseStatGroup(string[] statStrings, StatGroup statGroup)
        {
            SkillCategory skillCategory = SkillCategory.None;
            foreach (string statString in statStrings) {
                lastParsedLine = statString;
                // Collects the text after "\t- " on each indented line, so "\t- Type
                // SGSCore.OffsetStatistic" gives "Type SGSCore.OffsetStatistic".
                string[] formulaLines = Regex.Matches(statString, @"(?<=^\t- ).+(?:$)", RegexOptions.Multiline).OfType<Match>().Select(x => x.Value).ToArray();
                // Word characters and spaces after "- ", lowercased. When no line matches,
                // Match.Value is the empty string.
                string statName = Regex.Match(statString, @"(?<=^- )[\w ]+(?:$)", RegexOptions.Multiline).Value.ToLower();
                // Takes the second space-separated word of the "Type " line, or null when there is
                // no such line.
                string statTypeLine = formulaLines.FirstOrDefault(x => x.StartsWith("Type "))?.Split(' ')[1].Replace("\r", "");

                // In the Skills group every item becomes a SkillStatistic and any Type line is
                // ignored. Elsewhere Type.GetType needs a namespace-qualified name: a name it
                // cannot find yields null and reaches the final throw, and a null name makes
                // Type.GetType throw.
                Type statType = statGroup == StatGroup.Skills ? typeof(SkillStatistic) : Type.GetType(statTypeLine);
                AbstractStatistic statistic = null;
                if (statType == typeof(DiceValueStatistic)) {
                    statistic = new DiceValueStatistic(null, statGroup, statName, DieSize.none, true, "ParseStatGroup");
                }
                else if (statType == typeof(SquareValueStatistic) || statType == typeof(SkillStatistic) || statType == typeof(DicePoolStatistic)) {
                    // Type name ValueSquare
                    // Stat name STR
                    // Skill name Melee
                    // Category Melee
                    if (statType == typeof(SquareValueStatistic)) {
                        statistic = new SquareValueStatistic(null, statGroup, statName, -1, true);
                    }
                    else if (statType == typeof(SkillStatistic)) {
                        // "### " subheadings arrive here as separate items. Enum.TryParse sets
                        // skillCategory to the enum's zero value when the name is not recognised,
                        // and the heading itself produces no stat.
                        if (statString.StartsWith("### ")) {
                            var categoryName = statString.Replace("#", "").Replace(" ", "").Replace("\n", "");
                            Enum.TryParse(categoryName, out skillCategory);
                            continue;
                        }
                        // A one-line skill such as "- Bash: str" splits into "- Bash" and " str",
                        // giving the name "bash" and the stat "str". Without a colon, First and
                        // Last are the same piece, so the associated stat equals the name.
                        if (formulaLines.Length == 0) {
                            // like the skill "Bash"
                            var skillParts = statString.Split(':');
                            statName = skillParts.First().TrimStart('-').Trim().ToLower();
                            string associatedStat = skillParts.Last().Trim().ToLower();
                            statistic = new SkillStatistic(null, statGroup, statName, associatedStat, skillCategory, -1, true);
                        } else {
                            var categoryTypeRaw = formulaLines.FirstOrDefault(x => x.StartsWith("Category "))?.Replace("Category ", "");
                            // Without a Category line the heading's category stays.
                            if (Enum.TryParse(categoryTypeRaw, out SkillCategory category)) skillCategory = category;
                            // A skill with indented lines must have a "Stat " line; "Stat DEX"
                            // gives the associated stat "dex".
                            var associatedStat = formulaLines.FirstOrDefault(x => x.StartsWith("Stat ")).Replace("Stat ", "").ToLower();
                            statistic = new SkillStatistic(null, statGroup, statName, associatedStat, skillCategory, -1, true);
                        }
                    }
                    else if (statType == typeof(DicePoolStatistic)) {
                        statistic = new DicePoolStatistic(null, statGroup, statName, "", true, "ParseStatGroup");
                    }
                }
                else if (statType == typeof(GeneratedStatistic) || statType == typeof(PointPoolStatistic)) {
                    // Type name
                    // Thresholds  | Strong Average Weak
                    var formulaLine = formulaLines.FirstOrDefault(x => x.StartsWith("Formula ")).Replace("Formula", "");

                    // Only the word "Formula" is removed, so "Formula str + dex" passes " str +
                    // dex", with its leading space, to the parser.
                    var operators = OperatorParser.ParseTextFormula(formulaLine);

                    if (statType == typeof(GeneratedStatistic)) {
                        statistic = new GeneratedStatistic(null, statGroup, statName, operators, true);
                    } else if (statType == typeof(PointPoolStatistic)) {
                        // The prefix match ignores case. "Thresholds Strong, Average, Weak" gives
                        // ["Strong", "Average", "Weak"], and with no such line the value is null.
                        string[] thresholds = formulaLines.FirstOrDefault(x => x.ToLower().StartsWith("thresholds "))?.Replace("Thresholds ", "").Replace("thresholds ", "").Split(',').Select(x => x.Trim()).ToArray();
                        statistic = new PointPoolStatistic(null, statGroup, statName, operators, thresholds, true);
                    }
                }
                else if (statType == typeof(OffsetStatistic)) {
                    // Type Offset
                    // Offset 1
                    var offsetLine = formulaLines.FirstOrDefault(x => x.StartsWith("Offset"));
                    int parsed = 0;
                    // Only the last space-separated word is read; if it is not an integer, the
                    // offset stays 0.
                    int.TryParse(offsetLine.Split(' ').Last(), out parsed);
                    statistic = new OffsetStatistic(null, statGroup, statName, 0, parsed, true);
                }
                else {
                    // An unresolved or unsupported Type ends parsing of the whole document, and
                    // the message carries the bullet text.
                    throw new ArgumentException("ERROR parsing stat, could not find an appropriate stat type.\n" + statString);
                }
                if (statistic != null) GameRules.SetupStat(statistic, statGroup);
                else throw new Exception("must not add null stats to game rules");
            }
        }

        /// <summary>
        /// Handles the two non-stat rule lists, chosen by substring in the heading. Any other
        /// heading that is not a StatGroup aborts parsing.
        /// </summary>
        private void ParseList(string[] listItems, string listName)
        {
            if (listName.Contains("Limitations")) {
                foreach (string limitationString in listItems) {
                    lastParsedLine = limitationString;
                    // Splits on ':' and '-' and drops empty pieces, so "- Encumbrance: 2" gives "
                    // Encumbrance" and " 2". The name is trimmed when added, and decimal.TryParse
                    // accepts the surrounding whitespace; a piece that does not parse is skipped.
                    var chunk = limitationString.Split(new char[] { ':', '-' }, StringSplitOptions.RemoveEmptyEntries);
                    if (decimal.TryParse(chunk[1], out decimal parsed)) {
                        GameRules.limitations.Add(chunk[0].Trim(), parsed);
                    }
                }
            } else if (listName.Contains("Default Enabled Generated Stats")) {
                foreach (string statString in listItems) {
                    lastParsedLine = statString;
                    // Removes every '-', including any inside the name, then trims the result.
                    var statName = statString.Replace("-", "").Trim();
                    GameRules.defaultEnabledGeneratedStats.Add(statName);
                }
            }
            else {
                throw new ArgumentException("listName not valid: `" + listName + "`");
            }
        }

        /// <summary>
        /// Builds one entity from a "## Name" block. Each "- " bullet at a line start begins a
        /// chunk: its first line gives the key, and its remaining non-blank lines are the subitems.
        /// The entity is added only after every chunk parses, so an exception leaves it out.
        /// </summary>
        private void ParseEntity(string entityBlock)
        {
            Entity entity = new Entity(this);
            // Keeps SetStat calls from recalculating until the constructor re-enables AutoRecalc
            // for all entities together.
            entity.AutoRecalc = false;
            List<string> chunks = Regex.Split(entityBlock, @"^- ", RegexOptions.Multiline).ToList();
            var heading = chunks[0];
            var characterName = heading.Trim().Replace("#", "").Trim();
            entity.Name = characterName;

            chunks.RemoveAt(0);
            foreach (string lines in chunks) {
                lastParsedLine = lines;
                // key/key  this:value
                // list/list
                // nums/val

                var key = lines.Replace("\r", "").Split('\n')[0].Replace("*", "").Split(':')[0].Trim().ToLower();
                // The key comes from the first line with '*' removed, taken before any ':',
                // trimmed and lowercased. Subitems are the non-blank lines with leading dashes,
                // spaces and tabs stripped; the first is removed next. So "**Stats**\n\t- str: 3"
                // gives the key "stats" and the subitems ["str: 3"].
                var subitems = lines.Replace("\r", "").Split('\n').Where(x => string.IsNullOrWhiteSpace(x) == false).Select(x => x.TrimStart(new char[] {'-', ' ', '\n', '\t'}) ).ToList();
                subitems.RemoveAt(0);
                var firstLine = lines.Split('\n')[0];
                switch (key) {
                    case "aspect":
                    case "aspects":
                        // Inline values follow the colon, so "Aspects: brave, tall" adds "brave"
                        // and "tall". With no colon, Last() returns the whole line "Aspects",
                        // which matches the key and is skipped.
                        var aspects = firstLine.Split(':').Last().Replace("*", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var aspect in aspects) {
                            if (aspect.Trim().ToLower() == key) continue;
                            entity.AddAspect(aspect.Trim());
                        }
                        foreach (var subitem in subitems) {
                            entity.AddAspect(subitem.Trim());
                        }
                        break;
                    case "flaw":
                    case "flaws":
                        var flaws = firstLine.Split(':').Last().Replace("*", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var flaw in flaws) {
                            if (flaw.Trim().ToLower() == key) continue;
                            entity.AddFlaw(flaw.Trim());
                        }
                        foreach (var subitem in subitems) {
                            entity.AddFlaw(subitem.Trim());
                        }
                        break;
                    case "primaries":
                    case "primary":
                    case "stats":
                        foreach (var subitem in subitems) {
                            // "str: 3" and "str (3)" both give ["str", "3"]. A line without a
                            // value gives one part and is skipped.
                            var statParts = StatParts(subitem);
                            if (statParts.Length < 2) continue;
                            entity.SetStat(statParts[0], statParts[1]);
                        }
                        break;
                    case "pool":
                    case "pools":
                        foreach (var subitem in subitems) {
                            // Each listed name is set to "0" and flagged as used; any text after
                            // ':' is ignored.
                            var k = subitem.Split(':')?[0].ToLower();
                            entity.SetStat(k, "0");
                            entity.Pools[k].IsUsed = true;
                        }
                        break;
                    case "thresholds":
                        foreach (var subitem in subitems) {
                            var k = subitem.Split(':')?[0].ToLower();
                            entity.SetStat(k, "0");
                            // Same handling as pools, but the flag is set in the Thresholds
                            // collection.
                            entity.Thresholds[k].IsUsed = true;
                        }
                        break;
                    case "tacticals":
                    case "tactical":
                        foreach (var subitem in subitems) {
                            var statParts = StatParts(subitem);
                            if (statParts.Length < 2) continue;
                            entity.SetStat(statParts[0], statParts[1]);
                        }
                        break;
                    case "skill":
                    case "skills":
                        foreach (var subitem in subitems) {
                            if (subitem.StartsWith("**")) continue; // no bolded headers here; in this case, let category set
                            var statParts = StatParts(subitem);
                            if (statParts.Length < 2) continue;
                            entity.SetStat(statParts[0], statParts[1]);
                        }
                        break;
                    case "items":
                    case "equipment":
                        foreach (var item in subitems) {
                            // Lines containing ':' are skipped. The item name is the text before
                            // '(', so "Rope (50 ft)" gives "Rope".
                            if (item.Contains(":")) continue;
                            var itemName = item.Split('(')?[0].Trim();
                            entity.AddEquipmentItem(itemName);
                        }
                        break;
                    default:
                        // these go after an attribute, but they don't have a non-list header
                        Match xpMatch = Regex.Match(lines, @"^[\d,]+\s?xp.*$", RegexOptions.Multiline);
                        // An unrecognised key is accepted only when some line begins with digits
                        // or commas followed by "xp", as in "1,200 xp". Its subitems are then read
                        // as limitations.
                        if (xpMatch.Success) {
                            // this assumes they have a metadata line (typically XP) "0 xp (dones drot, nes bpo)"
                            foreach (var limitation in subitems) {
                                // Uses the text before '('. Names found in the rules' limitations
                                // are added to the list; any other text replaces LimitationNotes,
                                // so only the last such entry is kept.
                                var chunk = limitation.Split('(')[0]?.Trim();
                                if (GameRules.limitations.ContainsKey(chunk.ToLower())) {
                                    entity.Limitations.Add(chunk);
                                } else {
                                    entity.LimitationNotes = chunk;
                                }
                            }
                        } else {
                            // Any other chunk aborts parsing of the document, and the exception
                            // message carries the chunk text.
                            throw new Exception("todo: implement entity metadata, #67. " + lines);
                        }
                        break;
                }
            }
            AddEntity(entity);
        }

        /// <summary>
        /// Splits on ':', '(' and ')', drops empty pieces and trims the rest, so "Melee: 2 (dex)"
        /// gives ["Melee", "2", "dex"]. Callers use only the first two parts.
        /// </summary>
        private string[] StatParts(string statLine)
        {
            var pair = statLine.Split(new char[] { ':', '(', ')'}, StringSplitOptions.RemoveEmptyEntries);
            pair = pair.Select(x => x.Trim()).ToArray();
            return pair;
        }
        #endregion
    }
}

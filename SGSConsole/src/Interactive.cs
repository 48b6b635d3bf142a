/*
 * Runs a text console session that reads lines from standard input and uses them to edit the
 * entities and game rules held in one Storage. The constructor registers each command with its
 * name, aliases, help text, handler and optional subcommand list. Loop matches the first word of
 * each line against the aliases and passes the whole line to the handler. Handlers share the
 * `active` entity as the target of edits and viewing. Most edits read the entity's XP first, so
 * that Delta can print the change and then write a backup through MdSerializer. Prompts that need
 * a choice go through the GetByNameOrNumber helpers, which accept either a list number or a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SGSCore;
using System.Text;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using TextCopy;

namespace SGSConsole
{
    public class Interactive
    {
        /// <summary>
        /// The storage that every command reads or edits; it is passed in, and only its contents
        /// are changed here.
        /// </summary>
        private readonly Storage storage;

        /// <summary>
        /// Only Exit sets this. Loop checks it before reading the next line, so the command that
        /// sets it runs to the end first.
        /// </summary>
        private bool exit = false;

        /// <summary>
        /// Registration order is the order in which Help lists commands and Prompt shows their
        /// first aliases.
        /// </summary>
        private readonly List<Command> commands = new List<Command>();

        /// <summary>
        /// The entity that add (except `add entity`), set, remove, enable and disable act on;
        /// Destroy also falls back to it. It is set by adding an entity, Show, Activate and Copy,
        /// and cleared by the confirmed branch of Destroy. It starts null, so the edit commands
        /// print a notice until one of those runs.
        /// </summary>
        private Entity active = null;
        /// <summary>
        /// The storage file path from the caller. Save and Backup write to it, Dump appends "
        /// dump.md" to it, and the banner in Loop prints it.
        /// </summary>
        private readonly string path = "";

        public Interactive(Storage storage, string path)
        {
            this.storage = storage;
            this.path = path;
            // The help aliases include the empty string, so pressing Enter on a blank line shows
            // the help text.
            commands.Add(new Command(
                "help",
                new string[] { "help", "h", "?", "" },
                "Shows all the commands and the descriptions and aliases of each.",
                Help));
            commands.Add(new Command(
                "quit",
                new string[] { "quit", "q", "x", "exit", "bye", "done", "thanks" },
                "Exits the interactive mode and SGS Console.",
                Exit));

            // Add and Set compare the first word after the command with their subcommand list; a
            // word outside the list makes them ask for one instead.
            commands.Add(new Command(
                "add",
                new string[] { "add", "a", "+", "new" },
                "Adds an entity to storage or an aspect, flaw, or item to an entity.\n" +
                " You can enter just the base command, or you can enter the command, subcommand, and an entity name:\n" +
                " `add`, `add entity`, and `add item shotgun` are all correct.",
                Add,
                new string[] {"entity", "aspect", "flaw", "item", "limitation", "limit", "cancel"}));
            commands.Add(new Command(
                "remove",
                new string[] { "remove", "r", "-" },
                "Removes elements from the active entity.",
                Remove,
                new string[] { "aspect", "flaw", "item", "equipment", "stat", "skill", "limit", "limitation", "limitnote", "cancel" }));
            commands.Add(new Command(
                "destroy",
                new string[] { "destroy" },
                "Removes an entity by name. Be careful with this.",
                Destroy));
            commands.Add(new Command(
                "set",
                new string[] { "set", "change" },
                "Changes attributes of an entity.\n" +
                " Ex: `set damage 2d6+5`, `set endurance 5`, `set agility d4`\n" +
                " Use the `available` command to see a list of available stats to change.\n" +
                " Set relies on the active entity, so activate one first.",
                Set,
                new string[] {"type", "name", "list", "cancel" }));
            commands.Add(new Command(
                "show",
                new string[] { "show", "s", "view", "print" },
                "Shows a single entity's stat block.\n" +
                " Optionally specify display type before name.\n" +
                " You can also simply type the name of an entity to show it.\n" +
                " Entity names are not case sensitive.",
                Show));
            commands.Add(new Command(
                "list",
                new string[] { "list", "all", "ls", "l" },
                "Shows a list of all entities.\n" +
                " Optionally specify an entity category or tag.",
                List));
            commands.Add(new Command(
                "save",
                new string[] { "save", "v" },
                "Saves the data of the storage to json.",
                Save));
            commands.Add(new Command(
                "activate",
                new string[] { "activate", "select", "current", "c" },
                "Sets the named entity as the target of modifications & viewing.",
                Activate));
            commands.Add(new Command(
                "available",
                new string[] { "available"},
                "Shows available stats or skills to assign to an entity.",
                Available));
            commands.Add(new Command(
               "copy",
               new string[] { "copy", "duplicate", "dupe"},
               "Makes a copy of the current active entity.",
               Copy));
            commands.Add(new Command(
               "enable",
               new string[] { "enable" },
               "Enables generated stats on a specific entity. \nUsage: `enable all`, `enable health`, `enable physical wound`",
               Enable));
            commands.Add(new Command(
                "disable",
                new string[] { "disable" },
                "Disables generated stats on a specific entity. \nUsage: `disable all`, `disable health`, `disable physical wound`",
                Disable));
            commands.Add(new Command(
                "compare",
                new string[] { "compare", "check" },
                "Compares a given stat on all entities in storage.",
                Compare));
            commands.Add(new Command(
               "dump",
               new string[] { "dump" },
               "Outputs all entity stat blocks to a file.",
               Dump));
            commands.Add(new Command(
                "reset",
                new string[] { "reset" },
                "Resets the game rules to the standard game rules.",
                Reset));
        }

        public void Loop()
        {
            DrawLine(ConsoleColor.Black, ConsoleColor.Magenta);
            Console.ForegroundColor = ConsoleColor.Black;
            Console.BackgroundColor = ConsoleColor.Magenta;
            Console.WriteLine(" Entering SGS Console Interactive Mode".PadRight(Console.BufferWidth));
            Console.WriteLine((" " + path).PadRight(Console.BufferWidth));
            DrawLine(ConsoleColor.Black, ConsoleColor.Magenta);
            Console.ResetColor();

            Prompt();
            while (!exit)
            {
                Console.ResetColor();
                string arg = Console.ReadLine();

                bool commandFound = false;

                // Every command is checked, not just the first match, so an alias shared by two
                // commands would run both handlers in registration order.
                foreach (var command in commands)
                {
                    string inputCommand = GetCommand(arg);
                    if (command.aliases.Contains(inputCommand))
                    {
                        commandFound = true;
                        // The handler receives the full line, command word included, and strips
                        // what it needs itself.
                        command.action.Invoke(command, arg);
                    }
                }
                if (!commandFound)
                {
                    // A line that is only an entity's name acts as `show <name>`, and Show then
                    // makes that entity active.
                    if (!string.IsNullOrWhiteSpace(arg) && storage.HasEntity(arg))
                    {
                        Show(commands.Single(x => x.name == "show"), "show " + arg);
                    }
                    else
                    {
                        Console.WriteLine("Command not found.");
                    }
                }
                // Printed after every line while an entity is active, so the current target of
                // edits stays visible.
                if (active != null) Console.WriteLine("Active entity: " + active.Name.Trim());
                Prompt();
            }
        }

        void Prompt()
        {
            Console.ForegroundColor = ConsoleColor.Magenta;
            // Only the first alias of each command is shown; each alias array starts with the
            // command's own name, so this prints the command names.
            Console.WriteLine("Enter a command:\n" + string.Join(", ", commands.Select(x => x.aliases[0])));
            Console.ResetColor();
        }

        #region Commands
        /// <summary>
        /// Prints the name, aliases and description of every registered command in registration
        /// order; subcommand lists are not printed.
        /// </summary>
        private void Help(Command c, string s)
        {
            Console.WriteLine("Showing SGS Console command help");
            DrawLine(ConsoleColor.Magenta, ConsoleColor.Black);
            foreach (var command in commands)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.Write(command.name);
                Console.ResetColor();
                Console.WriteLine(" command");
                DrawLine(ConsoleColor.DarkGray, ConsoleColor.Black);
                Console.Write(" ");
                Console.WriteLine("Aliases: " + string.Join(", ", command.aliases));
                Console.Write(" ");
                Console.WriteLine(command.description);
                Console.WriteLine();
            }
        }

        private void Exit(Command c, string s)
        {
            Console.WriteLine("Exiting...");
            exit = true;
        }

        private void Add(Command c, string s)
        {
            // The subcommand is the second word of the line. StripCommand drops the command word,
            // and RemoveEmptyEntries skips doubled spaces.
            string subcommand = StripCommand(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // The regex removes the command word, one space, the next word if there is one, and
            // one more space; the remainder is the target. For example, "add item shotgun" gives
            // "shotgun" and "add entity" gives "". A bare "add" has no space to match and stays as
            // typed, but the check below then clears it.
            string target = Regex.Replace(s, "^(^\\S+? )(\\S+)? ?", "");

            // When the subcommand is missing or not in the list, the user types one and any target
            // from the line is dropped, so each case asks for its own target. "equipment" is not
            // in the list, so it reaches the item case only when typed at this prompt.
            if (subcommand is null || !c.subcommands.Contains(subcommand))
            {
                Console.WriteLine("Enter a subcommand: " + string.Join(", ", c.subcommands));
                subcommand = Console.ReadLine();
                target = null;
            }
            switch (subcommand)
            {
                case "entity":
                    // If the second entry is also blank, the line below falls back to a name
                    // fetched by RandomName.
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        Console.WriteLine("Type a name, or press Enter for a random one.");
                        target = Console.ReadLine();
                    }
                    if (string.IsNullOrWhiteSpace(target)) target = RandomName();
                    // New entities get AutoRecalc turned on and become active at once, so
                    // follow-up add and set commands land on them.
                    Entity e = new Entity(storage) { Name = target.Trim(), AutoRecalc = true };
                    storage.AddEntity(e);
                    active = e;
                    Console.WriteLine("Added entity: " + target);
                    // Backup is called directly instead of Delta, because a new entity has no
                    // earlier XP to compare against.
                    Backup();
                    break;
                case "aspect":
                    if(active is null)
                    {
                        Console.WriteLine("There is no active entity to add an aspect to.\nSelect one first by using `activate` or typing a name.");
                        break;
                    }
                    // XP is read before the change so Delta can show how much the aspect moved it;
                    // Delta also writes the backup. The flaw, item and limitation cases follow the
                    // same pattern.
                    int initialXpA = active.Xp;
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        Console.WriteLine("Type an aspect to add, or type `cancel`.");
                        target = Console.ReadLine();
                    }
                    if (string.IsNullOrWhiteSpace(target) || target == "cancel")
                    {
                        break;
                    }
                    active.AddAspect(target);
                    Delta(initialXpA, active.Xp);
                    break;
                case "flaw":
                    if (active is null)
                    {
                        Console.WriteLine("There is no active entity to add a flaw to.\nSelect one first by using `activate` or typing a name.");
                        break;
                    }
                    int initialXpF = active.Xp;

                    if (string.IsNullOrWhiteSpace(target))
                    {
                        Console.WriteLine("Type a flaw to add, or type `cancel`.");
                        target = Console.ReadLine();
                    }
                    if (string.IsNullOrWhiteSpace(target) || target == "cancel")
                    {
                        break;
                    }
                    active.AddFlaw(target);
                    Delta(initialXpF, active.Xp);
                    break;
                case "equipment":
                case "item":
                    if (active is null)
                    {
                        Console.WriteLine("There is no active entity to add eqiupment to.\nSelect one first by using `activate` or typing a name.");
                        break;
                    }
                    int initialXpI = active.Xp;

                    if (string.IsNullOrWhiteSpace(target))
                    {
                        Console.WriteLine("Type the name of an item, or type `list` or `cancel`.");
                        target = Console.ReadLine();
                    }
                    if (string.IsNullOrWhiteSpace(target) || target == "cancel")
                    {
                        break;
                    }
                    // "list" offers every entity in storage and passes the chosen Entity object. A
                    // typed name is passed as a string, and only after HasEntity confirms that it
                    // exists.
                    if (target == "list")
                    {
                        if(
                            GetByNameOrNumber(storage.Entities.ToList(), out Entity item))
                        {
                            active.AddEquipmentItem(item);
                        }
                    }
                    else if (storage.HasEntity(target))
                    {
                        active.AddEquipmentItem(target);
                    }
                    else
                    {
                        Console.WriteLine(target + " not found in storage.");
                    }

                    // Runs even when nothing was added, in which case it prints a zero change and
                    // still writes a backup.
                    Delta(initialXpI, active.Xp);
                    break;
                case "limitation":
                case "limit":
                    if (active is null)
                    {
                        Console.WriteLine("There is no active entity to add a limitation to.\nSelect one first by using `activate` or typing a name.");
                        break;
                    }
                    int initialXpL = active.Xp;

                    if (string.IsNullOrWhiteSpace(target))
                    {
                        Console.WriteLine("Type the name of an limitation, or type `list` or `cancel`.");
                        target = Console.ReadLine();
                    }
                    if (string.IsNullOrWhiteSpace(target) || target == "cancel")
                    {
                        break;
                    }
                    if (target == "list")
                    {
                        // The offered names are the keys of the game rules' limitations.
                        // Cancelling or failing the pick leaves the switch without adding
                        // anything.
                        if (
                            GetByNameOrNumber(storage.GameRules.limitations.Select(x=>x.Key).ToList(), out string item))
                        {
                            target = item;
                        }
                        else break;
                    }
                    // A name typed directly is added exactly as typed; it is not checked against
                    // the game rules.
                    active.Limitations.Add(target);
                    Delta(initialXpL, active.Xp);
                    break;
                case "cancel":
                    break;
                default:
                    Console.WriteLine("command " + subcommand + " not recognized.");
                    break;
            }
        }

        /// <summary>
        /// Handles three forms: a subcommand (type, name, list, cancel), a stat name followed by a
        /// value, or too little text, which prints the usage message. It needs an active entity
        /// before doing anything.
        /// </summary>
        private void Set(Command c, string s)
        {
            if (!(active is null))
            {
                //Track XP
                int initialXp = active.Xp;

                // argString is the line without the command word, and args are its words with
                // empty entries dropped.
                string[] args = StripCommand(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string argString = StripCommand(s);
                string command = args.FirstOrDefault();

                // Strips the command word and, if it follows, one of the keywords type, name or
                // list. For example, "set name William Bobagins" leaves "William Bobagins".
                string target = Regex.Replace(s, "(^\\S+? )(type|name|list)? ?", "");

                // Only an empty remainder triggers the prompt. The typed word replaces command,
                // but argString and args still hold the original empty text, so the stat-and-value
                // form below works only when typed on the command line.
                if (string.IsNullOrWhiteSpace(command))
                {
                    Console.WriteLine("Enter a subcommand: " + string.Join(", ", c.subcommands));
                    command = Console.ReadLine();
                    target = null;
                }
                if (c.subcommands.Contains(command))
                {

                    string typeNames;
                    switch (command)
                    {
                        case "type":
                            {
                                if (string.IsNullOrWhiteSpace(target))
                                {
                                    typeNames = string.Join(", ", Enum.GetNames(typeof(EntityType)));
                                    Console.WriteLine("Enter one of the following: " + typeNames);

                                    target = Console.ReadLine();
                                }

                                // The text goes through Utilities.TitleCase before Enum.TryParse,
                                // which matches enum names case-sensitively. Text that still
                                // matches no name prints an error and leaves the type unchanged.
                                if (Enum.TryParse(Utilities.TitleCase(target), out EntityType result))
                                {
                                    active.EntityType = result;
                                }
                                else
                                {
                                    Console.WriteLine("Could not parse `" + target + "`.");
                                }
                                break;
                            }
                        case "name":
                            {
                                if (string.IsNullOrWhiteSpace(target))
                                {
                                    Console.WriteLine("Type a name, or press Enter for a random one.");
                                    target = Console.ReadLine();
                                }
                                // Uses the same random-name fallback as adding an entity.
                                if (string.IsNullOrWhiteSpace(target)) target = RandomName();
                                active.Name = target.Trim();
                                break;
                            }
                        case "list":
                            {
                                // The prompt depends on the statistic's exact runtime type:
                                // DiceValueStatistic asks for a die size, and anything else asks
                                // for an integer. The raw reply is passed to SetStat without being
                                // checked here.
                                if (GetByNameOrNumber(storage.GameRules.AllStats.ToList(), out AbstractStatistic stat))
                                {
                                    if (stat.GetType() == typeof(DiceValueStatistic))
                                    {
                                        Console.WriteLine("Enter a die size to set " + stat.Name + " to.\nIt should be one of these: " + string.Join(", ", Enum.GetNames(typeof(DieSize))));
                                        active.SetStat(stat.Name, Console.ReadLine());
                                    }
                                    else
                                    {
                                        Console.WriteLine("Enter a positive integer to set " + stat.Name + " to.");
                                        active.SetStat(stat.Name, Console.ReadLine());
                                    }
                                }
                                break;
                            }
                        case "cancel":
                            {
                                // This returns instead of breaking, so a cancelled set skips Delta
                                // and its backup.
                                return;
                            }
                        default:
                            break;
                    }
                    // Runs after type, name and list alike, so a rename or a failed parse still
                    // prints a delta and writes a backup.
                    Delta(initialXp, active.Xp);

                }
                else if (argString.Contains(" "))
                {
                    // The value is the last word and the stat name is everything before it, so
                    // stat names can have several words. For example, "set physical wound 3" gives
                    // statName "physical wound" and value "3".
                    string value = args.Last();
                    string statName = argString.Replace(value, "").Trim();

                    // The name must match an entry in AllStatNames exactly; otherwise nothing is
                    // set and no backup is written.
                    if (storage.GameRules.AllStatNames.Contains(statName))
                    {
                        active.SetStat(statName, value);
                        Delta(initialXp, active.Xp);
                    }
                    else
                    {
                        Console.WriteLine(" No stat named `" + statName + "` was found in the game rules.");
                    }
                }
                else
                {
                    Console.WriteLine("Your command didn't contain enough information.\n" +
                        "Use the set command like this:\n" +
                        "`set endurance 5`\n" +
                        "`set agility d4`\n" +
                        "`set type character`\n" +
                        "`set name William Bobagins`");
                }
            }
            else
            {
                Console.WriteLine("No active entity to set attributes on.\nUse `activate` first to set an active entity.");
            }
        }

        /// <summary>
        /// With no active entity, only `destroy entity &lt;name&gt;` removes anything; it asks for
        /// no confirmation and writes a backup. With an active entity, the named entity, or
        /// otherwise the active one, is removed only after the user retypes its name in any letter
        /// case, and active is then cleared.
        /// </summary>
        private void Destroy(Command c, string s)
        {
            string command = StripCommand(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // The target is the text after the second word, so "destroy entity goblin" gives
            // "goblin".
            string target = Regex.Replace(s, "(^\\S+? )(\\S+)? ?", "");

            if (active is null)
            {
                Entity destE = storage.GetEntity(target, true);
                if (command == "entity" && !(destE is null))
                {
                    storage.RemoveEntity(destE);
                    Console.WriteLine("removed `" + target + "`");
                    Backup();
                }
                else
                {
                    Console.WriteLine($"Could not find `{target}`.");
                }
            }
            else
            {
                // If the text does not resolve to an entity, the active entity is the one offered
                // for deletion.
                Entity dest = storage.GetEntity(target, true) ?? active;
                if (dest is null) return;
                Console.ForegroundColor = ConsoleColor.Red;
                string name = dest.Name;
                Console.WriteLine("Are you ABSOLUTELY sure you want to delete the entity `" + name + "`?\n" +
                    "This action cannot be undone.\n" +
                    "Type `" + name + "` to delete it.");
                // Both sides are lower-cased, so the confirmation ignores letter case; any other
                // reply cancels.
                if (Console.ReadLine().ToLower() == name.ToLower())
                {
                    storage.RemoveEntity(dest);
                    active = null;
                    Console.WriteLine("`" + name + "` was removed from storage.");
                }
                Console.ResetColor();
            }
        }

        /// <summary>
        /// The type word and target are parsed as in Add, but no subcommand prompt is offered. A
        /// missing or unknown type prints a hint, and a missing target makes the list-based cases
        /// offer a numbered pick.
        /// </summary>
        private void Remove(Command c, string s)
        {
            string command = StripCommand(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            string target = Regex.Replace(s, "(^\\S+? )(\\S+)? ?", "");
            if (active is null)
            {
                Console.WriteLine("No active entity to remove from.");
            }
            else
            {
                int initialXp = active.Xp;
                switch (command)
                {
                    case "aspect":
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            Console.WriteLine("Type a name or number from the list: ");
                            // The pick writes into target itself, so a cancelled pick leaves it ""
                            // and nothing is removed.
                            if (GetByNameOrNumber(active.Aspects.ToList(), out target))
                            {
                                active.RemoveAspect(target);
                                Console.WriteLine("Removed `" + target + "`.");
                                Delta(initialXp, active.Xp);
                            }
                        }
                        else
                        {
                            active.RemoveAspect(target);
                            Console.WriteLine("Removed `" + target + "`.");
                            Delta(initialXp, active.Xp);
                        }
                        break;
                    case "flaw":
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            Console.WriteLine("Type a name or number from the list: ");
                            if (GetByNameOrNumber(active.Flaws.ToList(), out target))
                            {
                                active.RemoveFlaw(target);
                                Console.WriteLine("Removed `" + target + "`.");
                                Delta(initialXp, active.Xp);
                            }
                        }
                        else
                        {
                            active.RemoveFlaw(target);
                            Console.WriteLine("Removed `" + target + "`.");
                            Delta(initialXp, active.Xp);
                        }
                        break;
                    case "equipment":
                    case "item":
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            Console.WriteLine("Type a name or number from the list: ");
                            // Equipment is offered by the Name of each entry's value, and the
                            // chosen name is passed to RemoveEquipmentItem.
                            if (GetByNameOrNumber(active.Equipment.Select(x => x.Value.Name).ToList(), out target))
                            {
                                active.RemoveEquipmentItem(target);
                                Console.WriteLine("Removed `" + target + "`.");
                                Delta(initialXp, active.Xp);
                            }
                        }
                        else
                        {
                            active.RemoveEquipmentItem(target);
                            Console.WriteLine("Removed `" + target + "`.");
                            Delta(initialXp, active.Xp);
                        }
                        break;
                    case "stat":
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            Console.WriteLine("Enter the name of a stat to remove it.");
                            target = Console.ReadLine();
                        }
                        if (string.IsNullOrWhiteSpace(target) || target == "cancel")
                        {
                            break;
                        }
                        if (storage.GameRules.AllStatNames.Contains(target))
                        {
                            // A stat is removed by setting it to null; Toggle uses the same call
                            // to disable generated stats.
                            active.SetStat(target, null);
                            Delta(initialXp, active.Xp);
                        }
                        else
                        {
                            Console.WriteLine($"Stat named {target} was not found on {active}");
                        }
                        break;
                    case "limit":
                    case "limitation":
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            Console.WriteLine("Pick a limitation to remove");
                            if(GetByNameOrNumber(active.Limitations.ToList(), out string limitation))
                            {
                                target = limitation;
                            }

                        }
                        if (string.IsNullOrWhiteSpace(target) || target == "cancel")
                        {
                            break;
                        }
                        active.Limitations.Remove(target);
                        Delta(initialXp, active.Xp);
                        break;
                    case "limitnote":
                        // Clears the notes without calling Delta, so no backup is written for this
                        // change.
                        active.LimitationNotes = "";
                        break;
                    default:
                        Console.WriteLine("Cannot remove item of type " + command + ".\nYou have to enter the type of thing to remove first, like `remove stat stealth`" +
                            "Did you accidentally enter a target instead?");
                        break;
                }
            }
        }

        private void Show(Command c, string s)
        {
            string argString = StripCommand(s);
            // "json" anywhere in the line switches the output to JSON, and the word is removed
            // before the rest is used as the entity name.
            bool useJson = s.Contains("json");

            if (useJson)
            {
                argString = argString.Replace("json", "").Trim();
            }

            // An empty or unknown name falls back to the active entity. When none is active, the
            // not-found message below is printed instead.
            Entity e = (string.IsNullOrWhiteSpace(argString) || !storage.HasEntity(argString)) ? active : storage.GetEntity(argString, false);
            if (e != null)
            {
                string serial;
                //Show with JSON
                if (useJson)
                {
                    serial = JsonConvert.SerializeObject(e, Formatting.Indented);
                }
                else
                {
                    serial = e.MarkdownBracket;
                }
                Console.WriteLine(serial);
                // The same text is also put on the system clipboard through TextCopy, and the
                // shown entity becomes active.
                ClipboardService.SetText(serial);
                active = e;
            }
            else
            {
                Console.WriteLine("No entity named \"" + argString + "\" exists in this storage.");
            }
        }


        private void List(Command c, string s)
        {
            Console.WriteLine("List all entities: ");
            Entity[] allEntities = storage.Entities;
            if (allEntities.Length != 0)
            {
                // Aggregate keeps the entity with the longest name, and its length pads the name
                // column. The empty check above matters because Aggregate without a seed throws on
                // an empty sequence.
                int longestNameLength = allEntities.Aggregate((longest, next) => next.Name.Length > longest.Name.Length ? next : longest).Name.Length;
                foreach (var entity in allEntities)
                {
                    // Columns are the padded name, then XP with group separators right-aligned in
                    // 13 characters, then the aspects joined by commas. For example, 12345 becomes
                    // "12,345 xp" under an English culture. When Aspects is null, the last column
                    // is empty.
                    string[] values = { entity.Name.PadRight(longestNameLength), (entity.Xp.ToString("N0") + " xp").PadLeft(13), entity.Aspects != null ? string.Join(", ", entity.Aspects) : "" };
                    Console.WriteLine(string.Join(" ", values));
                }
            }
            else
            {
                Console.WriteLine("This storage has no entities yet.");
            }
        }

        private void Activate(Command c, string s)
        {
            // The whole rest of the line is the name, so "activate big bad wolf" looks up "big bad
            // wolf".
            string input = StripCommand(s);
            if (storage.HasEntity(input))
            {
                active = storage.GetEntity(input, false);
                Console.WriteLine(s + " activated.");
            }
            else
            {
                Console.WriteLine("Entity " + input + "does not exist.");
            }
        }

        private void Save(Command c, string s)
        {
            Console.WriteLine("Saving Data");
            // Writes the full storage to path with SerializeToMdFile; Backup uses
            // MdSerializer.IterativeSave instead.
            MdSerializer.SerializeToMdFile(path, storage);
        }

        private void Available(Command c, string s)
        {
            AvailableStats();
        }

        private void Copy(Command c, string s)
        {
            // Removes the command word and an optional space. A bare "copy" matches completely and
            // leaves "", which triggers the prompt below.
            string target = Regex.Replace(s, "^(\\S)+ ?", "");
            //Get Target
            if (string.IsNullOrWhiteSpace(target))
            {
                Console.WriteLine("Enter the name of the entity you want to duplicate, or type `list`");
                string entry = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(entry))
                {
                    return;
                }
                target = entry;
            }
            if(target == "list")
            {
                // A cancelled or failed pick sets target to "", which the check below treats as
                // nothing to copy.
                GetByNameOrNumber(storage.Entities.Select(x => x.Name).ToList(), out target);
            }
            if (!string.IsNullOrWhiteSpace(target))
            {
                Entity e = storage.GetEntity(target, false);
                if (!(e is null))
                {
                    // The clone, with whatever name DeepClone gives it, becomes active, and a
                    // backup follows.
                    Entity clone = e.DeepClone();
                    active = clone;
                    Console.WriteLine("Cloned `" + e.Name + "` to `" + clone.Name + "`");
                    Backup();
                }
                else
                {
                    Console.WriteLine("Could not find `" + target + "` in storage.");
                }
            }
        }

        private void Enable(Command c, string s)
        {
            Toggle(s, true);
        }

        private void Disable(Command c, string s)
        {
            Toggle(s, false);
        }

        /// <summary>
        /// Shared by Enable and Disable; enabled selects which of the two actions runs. It needs an
        /// active entity, and valid targets are the generated stat names from the game rules plus
        /// "all".
        /// </summary>
        private void Toggle(string s, bool enabled)
        {
            if (active is null)
            {
                Console.WriteLine("No active entity.");
            }
            else
            {
                string[] args = StripCommand(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only the first word after the command is taken as the target.
                string target = args.FirstOrDefault();
                List<string> gens = storage.GameRules.AllGeneratedStatNames.ToList();
                // "all" is added to the accepted names so it passes the check below; it is handled
                // through the entity type instead of a stat.
                gens.Add("all");
                string action = enabled ? "enable" : "disable";
                string targetsList = string.Join(", ", gens);
                if (target is null)
                {
                    Console.WriteLine("enter a generated stat to " + action + ":\n " + targetsList);
                    target = Console.ReadLine();
                }
                if (target is null)
                {
                    Console.WriteLine("No stat given to enable.");
                }
                else if (!gens.Contains(target))
                {
                    Console.WriteLine(target + " is not a recognized generated stat.\nTry one of these: " + targetsList);
                }
                else
                {
                    Console.WriteLine("setting " + target + " to " + action + " on " + active.Name);
                    // For "all", no stat is touched: EntityType becomes Character when enabling
                    // and Regular when disabling.
                    if (target == "all")
                    {
                        if (enabled)
                        {
                            active.EntityType = EntityType.Character;
                        }
                        else
                        {
                            active.EntityType = EntityType.Regular;
                        }
                    }
                    else if (enabled)
                    {
                        // Enabling writes "0" to the stat and disabling writes null. Unlike the
                        // other edits, no Delta or backup follows.
                        active.SetStat(target, "0");
                    }
                    else
                    {
                        active.SetStat(target, null);
                    }
                }
            }
        }

        /// <summary>
        /// Prints one row per entity with the value of a single stat, read through GetStatInt. Only
        /// the first word after the command is used as the stat name.
        /// </summary>
        private void Compare(Command c, string s)
        {
            string[] args = StripCommand(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string target = args.FirstOrDefault();
            if (target is null)
            {
                Console.WriteLine("Type a stat to compare.");
                target = Console.ReadLine();
            }
            if (target is null)
            {
                Console.WriteLine("Did not find a stat to compare.");
            }
            else
            {
                Console.WriteLine($"List all entities' {target}: ");
                Entity[] allEntities = storage.Entities;
                if (allEntities.Length != 0)
                {
                    int longestNameLength = allEntities.Aggregate((longest, next) => next.Name.Length > longest.Name.Length ? next : longest).Name.Length;
                    foreach (var entity in allEntities)
                    {
                        // Rows are joined with tabs: the name padded to the longest name, the stat
                        // value padded to 5 characters, XP right-aligned in 6, then the entity
                        // type.
                        string[] values =
                        {
                        entity.Name.PadRight(longestNameLength),
                        Utilities.DropZero(entity.GetStatInt(target)).PadRight(5) + (entity.Xp.ToString() + " xp").PadLeft(6),
                        entity.EntityType.ToString()
                        };
                        Console.WriteLine(string.Join("\t", values));
                    }
                }
                else
                {
                    Console.WriteLine("This storage has no entities yet.");
                }
            }
        }

        private void Dump(Command c, string s)
        {
            // The dump file sits beside the storage file; a path "party.md" gives "party.md
            // dump.md".
            string outputPath = path + " dump.md";
            string contents = storage.DumpMarkdownEntities();
            // Any exception while writing is reported as a failed write and is not rethrown.
            try
            {
                File.WriteAllText(outputPath, contents);
                Console.WriteLine("Contents saved to `" + outputPath + "`.");
            }
            catch
            {
                Console.WriteLine("The file `" + outputPath + "` could not be written.");
            }
        }

        private void Reset(Command c, string s)
        {
            //Confirm
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("This command will reset the game rules of this storage file to the base rules.\nAre you sure you want to do this?\nType `yes` to reset.");
            Console.ResetColor();
            // Only "yes", in any letter case, confirms; any other reply leaves the rules
            // untouched.
            if(Console.ReadLine().ToLower() == "yes")
            {
                // Replaces the storage's rules with GameRules.CoreRules(). No save or backup
                // follows here.
                storage.SetRules(GameRules.CoreRules());
            }

        }
        #endregion
        #region Utilities
        /// <summary>
        /// Returns the line without its first space-separated word; for example, "add item big
        /// shotgun" gives "item big shotgun". A line with no space gives "". Splitting on single
        /// spaces keeps empty pieces, so repeated spaces survive, which is why callers that split
        /// again use RemoveEmptyEntries.
        /// </summary>
        private string StripCommand(string s)
        {
            if (s.Contains(" "))
            {
                List<string> argStrings = s.Split(" ").ToList();
                argStrings.RemoveAt(0);
                return string.Join(" ", argStrings);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the text before the first space, or the whole line if there is none. An empty
        /// line gives "", which matches the help alias.
        /// </summary>
        private string GetCommand(string s)
        {
            List<string> command = s.Split(" ").ToList();
            return command[0];
        }

        /// <summary>
        /// Called after an entity is added or copied, after destroy removes an entity with no
        /// confirmation, and at the end of every Delta.
        /// </summary>
        private void Backup()
        {
            MdSerializer.IterativeSave(path, storage);
        }

        /// <summary>
        /// Draws a row of '=' as wide as the console buffer, then restores the previous colours so
        /// the caller's colour state is kept.
        /// </summary>
        private void DrawLine(ConsoleColor foreground = ConsoleColor.DarkGray, ConsoleColor background = ConsoleColor.Black)
        {
            var formerForeground = Console.ForegroundColor;
            var formerBackground = Console.BackgroundColor;
            Console.ForegroundColor = foreground;
            Console.BackgroundColor = background;
            Console.WriteLine(new string('=', Console.BufferWidth));
            Console.ForegroundColor = formerForeground;
            Console.BackgroundColor = formerBackground;
        }

        /// <summary>
        /// Prints the stat names of each group in the game rules, separated by lines.
        /// </summary>
        private void AvailableStats()
        {
            Console.WriteLine("Show Available Stats & Skills");
            DrawLine(ConsoleColor.DarkGray, ConsoleColor.Black);
            Console.WriteLine("PRIMARY STATS");
            Console.WriteLine(string.Join("", storage.GameRules.primaryStats.Select(x=>" " + x.Name + "\n")));
            DrawLine(ConsoleColor.DarkGray, ConsoleColor.Black);
            Console.WriteLine("TACTICAL STATS");
            Console.WriteLine(string.Join("", storage.GameRules.tacticalStats.Select(x => " " + x.Name + "\n")));
            DrawLine(ConsoleColor.DarkGray, ConsoleColor.Black);
            Console.WriteLine("POOLS");
            Console.WriteLine(string.Join("", storage.GameRules.pools.Select(x => " " + x.Name + "\n")));
            DrawLine(ConsoleColor.DarkGray, ConsoleColor.Black);
            Console.WriteLine("SKILLS");
            // Only entries of type SkillStatistic are listed. They are grouped by SkillCategory in
            // enum order, and categories without skills are left out.
            var allSkills = storage.GameRules.skills.OfType<SkillStatistic>().ToArray();
            StringBuilder skills = new StringBuilder();
            foreach(SkillCategory category in Enum.GetValues(typeof(SkillCategory)))
            {
                var skillsInCategory = allSkills.Where(x => x.Category == category);
                if(skillsInCategory.Count() > 0)
                {
                    skills.Append(" " + category.ToString().ToUpper() + " SKILLS\n");
                    skills.Append(string.Join("", skillsInCategory.Select(x => "  " + x.Name + "\n")));
                    skills.Append("\n");
                }
            }
            Console.WriteLine(skills);
        }

        private string RandomName()
        {
            Console.WriteLine("fetching random name...");
            //I realize there is a better way to do this, but this is the way I did it because it's funny.
            double rand = new Random().NextDouble();
            string url = rand > 0.5 ? "http://names.drycodes.com/1?nameOptions=boy_names" : "http://names.drycodes.com/1?nameOptions=girl_names";
            var request = WebRequest.Create(url);

            // The request is synchronous and the body is decoded with the character set reported
            // by the response; errors from the request are not caught here.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(response.CharacterSet)))
            {
                var responseString = reader.ReadToEnd();

                // Drops two characters from each end of the body and turns underscores into
                // spaces.
                return responseString[2..^2].Replace("_", " ");
            }
        }

        /// <summary>
        /// Prints "initial xp -&gt; final xp (change xp)", coloured green for a gain, red for a
        /// loss and white for no change, then writes a backup. For example, 120 to 150 prints "120
        /// xp -&gt; 150 xp (+30 xp)", and 150 to 120 ends with "(-30 xp)".
        /// </summary>
        private void Delta(int initial, int final)
        {
            int delta = final - initial;
            // Negative numbers already carry their minus sign, so they get no prefix; zero gets
            // "+" and prints "(+0 xp)".
            string deltaStr = delta < 0 ? "" : "+";
            ConsoleColor color = ConsoleColor.White;
            if (delta > 0) color = ConsoleColor.Green;
            else if (delta < 0) color = ConsoleColor.Red;
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write($"{initial} xp ->");
            Console.ForegroundColor = color;
            Console.Write($" {final}");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(" xp ");
            Console.ForegroundColor = color;
            Console.Write($"({deltaStr}{delta} xp)\n");
            Console.ResetColor();
            Backup();
        }

        /// <summary>
        /// Prints the list numbered from 1 and adds XP for entities, statGroup for statistics and
        /// the category for skills. Blank input or "cancel" returns false with target set to
        /// default. A number from 1 to Count picks by position; otherwise a case-insensitive name
        /// match is tried, and if that fails too the method returns false. The number test comes
        /// first, so with three items "3" picks the third even if another item is named "3", while
        /// "4" is tried as a name.
        /// </summary>
        private bool GetByNameOrNumber<T>(List<T> list, out T target) where T : INameable
        {
            StringBuilder table = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                table.Append($"{i + 1}: {item.Name}");
                // These tests look at T, not at each item, so they add the extra column to every
                // row when the element type is Entity or a statistic type.
                if (typeof(Entity).IsAssignableFrom(typeof(T)))
                {
                    table.Append($" ({(item as Entity).Xp} xp)");
                }
                if (typeof(AbstractStatistic).IsAssignableFrom(typeof(T)))
                {
                    table.Append($" {(item as AbstractStatistic).statGroup}");
                }
                // This test checks each item's exact runtime type, so in a list of statistics only
                // SkillStatistic entries get the category.
                if (item.GetType() == typeof(SkillStatistic))
                {
                    table.Append($" {(item as SkillStatistic).Category} skill");
                }
                table.Append("\n");
            }
            Console.WriteLine(table);
            Console.WriteLine("Enter a name or a number from the list above, or type `cancel`.");
            string nameOrNumber = Console.ReadLine();
            // The name lookup runs before the blank check but is used only after the number test
            // has failed.
            T result = list.FirstOrDefault(x => x.Name.ToLower() == nameOrNumber.ToLower());
            if (string.IsNullOrWhiteSpace(nameOrNumber) || nameOrNumber == "cancel")
            {
                target = default;
                return false;
            }
            else if (int.TryParse(nameOrNumber, out int selection) && selection > 0 && selection < list.Count + 1)
            {
                // The number is 1-based, so the index is one less.
                target = list[selection - 1];
                return true;
            }
            else if (!(result is null))
            {
                target = result;
                return true;
            }
            else
            {
                Console.WriteLine("Could not find `" + nameOrNumber + "`.");
                target = default;
                return false;
            }
        }
        /// <summary>
        /// The same picker for plain string lists. On cancel or no match, target is "" rather than
        /// null, and callers treat that as nothing chosen.
        /// </summary>
        private bool GetByNameOrNumber(List<string> list, out string target)
        {
            StringBuilder table = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                table.Append($"{i + 1}: {item}");
                table.Append("\n");
            }
            Console.WriteLine(table);
            Console.WriteLine("Enter a name or a number from the list above, or type `cancel`.");
            string nameOrNumber = Console.ReadLine();
            // The comparison ignores letter case, and the first matching entry wins when there are
            // duplicates.
            string result = list.FirstOrDefault(x => x.ToLower() == nameOrNumber.ToLower());
            if (string.IsNullOrWhiteSpace(nameOrNumber) || nameOrNumber == "cancel")
            {
                target = "";
                return false;
            }
            else if (int.TryParse(nameOrNumber, out int selection) && selection > 0 && selection < list.Count + 1)
            {
                target = list[selection - 1];
                return true;
            }
            else if (!string.IsNullOrWhiteSpace(result))
            {
                // On a name match the list entry is returned, so typing "STEALTH" hands back
                // "stealth".
                target = result;
                return true;
            }
            else
            {
                Console.WriteLine("Could not find `" + nameOrNumber + "`.");
                target = "";
                return false;
            }
        }
        #endregion
    }
}

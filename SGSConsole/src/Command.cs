using System;

namespace SGSConsole
{
    /// <summary>
    /// Description of a command that can be called.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Command name.
        /// </summary>
        public readonly string name;

        /// <summary>
        /// All the possible aliases to call the command with.
        /// </summary>
        public readonly string[] aliases;

        /// <summary>
        /// A description of what the command does.
        /// </summary>
        public readonly string description;

        /// <summary>
        /// Function to be called on call of the command.
        /// </summary>
        public readonly Action<Command, string> action;


        /// <summary>
        /// Subcommands of the command.
        /// </summary>
        public readonly string[] subcommands;

        /// <summary>
        /// Return a new command instance.
        /// </summary>
        public Command(string name, string[] aliases, string description, Action<Command, string> action, string[] subcommands = null)
        {
            // Arrays are stored by reference, so later changes to the caller's aliases or
            // subcommands arrays show through this command even though the fields are readonly.
            this.name = name;
            this.aliases = aliases;
            this.description = description;
            this.action = action;
            // subcommands stays null when omitted, never an empty array, so callers must check for
            // null before iterating it.
            this.subcommands = subcommands;
        }
    }
}

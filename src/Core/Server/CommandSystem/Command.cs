using System;

namespace Neon.Core.Server.CommandSystem
{
    /// <summary>
    /// Attribute to tag methods as command handlers. Methods must return void and should use 
    /// automatically encapsulated data types - if any encapsulated data types fail to encapsulate
    /// the tokenized list of arguments specified in the input string given as a command,
    /// a runtime exception will be thrown when the command is called.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class Command : Attribute
    {
        public CommandContext CommandContext;
        public string CommandName;

        private Command()
        {
        }
        public Command(string commandName)
        {
            this.CommandName = commandName;
            this.CommandContext = CommandContext.All;
        }
        public Command(string commandName, CommandContext context)
        {
            this.CommandName = commandName;
            this.CommandContext = context;
        }
    }
}

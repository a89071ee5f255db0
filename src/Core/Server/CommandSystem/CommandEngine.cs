/*
 * Turns command text into calls on methods tagged with the Command attribute. BindAll reflects
 * over an object's instance methods and stores one CommandHandler per command name. Each handler
 * caches a TypeConverter for every method parameter. The string overload of Execute tokenizes the
 * input with its CommandLexer, takes the first token as the command name and passes the rest to
 * the list overload. That overload checks the command's allowed contexts, converts each argument
 * token to its parameter type and invokes the bound method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Neon.Core.Server.CommandSystem
{
    internal sealed class CommandEngine
    {
        /// <summary>
        /// Keyed by CommandName; BindAll throws on a second binding of a name, so each name maps to
        /// exactly one method.
        /// </summary>
        private Dictionary<string, CommandHandler> _handlers = new Dictionary<string, CommandHandler>();
        private CommandLexer _lexer = new CommandLexer();

        /// <summary>
        /// Iterate over all methods in the context object and bind command handlers
        /// </summary>
        /// <param name="context"></param>
        public void BindAll(object context)
        {
            // Non-public methods are scanned too, so private handlers on the context object can be
            // bound; static methods are not.
            Type type = context.GetType();
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            for (int i = 0; i < methods.Length; i++)
            {
                // Only the first Command attribute is read; the attribute forbids multiple use on
                // one method.
                object[] attributes = methods[i].GetCustomAttributes(typeof(Command), true);
                if (attributes.Length == 0)
                    continue;

                Command cmdProperties = (attributes[0] as Command);
                // Duplicates are checked across all BindAll calls, so binding two objects that
                // declare the same command name fails on the second.
                if (this._handlers.ContainsKey(cmdProperties.CommandName))
                {
                    throw new InvalidOperationException(
                        string.Format("Cannot bind command {0} to {2}.{1}, it is already bound to {3}", 
                        cmdProperties.CommandName, methods[i].Name, type.Name, this._handlers[cmdProperties.CommandName].CommandProperties.CommandContext.GetType().Name));
                }

                // The handler keeps the context object so Invoke later runs the method on that
                // instance.
                this._handlers.Add(cmdProperties.CommandName, new CommandHandler(context, methods[i], cmdProperties));
            }
        }
        public void Execute(string command, List<string> args, CommandContext context)
        {
            // Unknown names and commands whose CommandContext shares no bit with the caller's
            // context return silently without an error.
            if (!this._handlers.ContainsKey(command))
                return;

            // Check context
            if ((this._handlers[command].CommandProperties.CommandContext & context) == 0)
                return;

            this._handlers[command].Execute(args);
        }
        public void Execute(string command, CommandContext context)
        {
            // Non-command text is an error here, unlike an unknown command name, which is ignored.
            if (!this._lexer.IsCommandString(command))
                throw new InvalidOperationException("Attempted to invoke command with non-command string");

            // Extract command and args
            List<string> tokenList = new List<string>();
            this._lexer.Tokenize(command, tokenList);

            if (tokenList.Count == 0)
                return;

            // The lexer drops the leading slash, so "/give 5" gives tokens "give" and "5", name
            // "give" and argument list ["5"].
            string commandName = tokenList[0];
            tokenList.RemoveAt(0);

            this.Execute(commandName, tokenList, context);
        }

        public bool IsCommandString(string command)
        {
            return this._lexer.IsCommandString(command);
        }

        /// <summary>
        /// Caches per-method binding data; Execute reuses one argument array across calls instead
        /// of allocating a new one.
        /// </summary>
        private struct CommandHandler
        {
            private object _context;
            private MethodInfo _method;
            private TypeConverter[] _paramConverters;

            // Avoid garbage accumulation by keeping this object
            private object[] _paramList;

            private Command _commandProperties;

            public Command CommandProperties
            {
                get
                {
                    return this._commandProperties;
                }
            }

            public CommandHandler(object context, MethodInfo method, 
                Command commandProps)
            {
                this._commandProperties = commandProps;

                this._context = context;
                this._method = method;

                ParameterInfo[] paramInfos = method.GetParameters();

                this._paramConverters = new TypeConverter[paramInfos.Length];
                this._paramList = new object[paramInfos.Length];

                for (int i = 0; i < paramInfos.Length; i++)
                {
                    Type paramType = paramInfos[i].ParameterType;
                    // One converter per parameter, in declaration order, matching the argument
                    // token at the same index.
                    this._paramConverters[i] = TypeDescriptor.GetConverter(paramType);
                }
            }

            public void Execute(List<string> args)
            {
                // The token count must equal the parameter count exactly; there are no optional or
                // variadic arguments.
                if (args.Count != this._paramList.Length)
                    throw new InvalidOperationException("Invalid parameters");

                for (int i = 0; i < args.Count; i++)
                {
                    try
                    {
                        // Any conversion failure, such as "abc" for an int parameter, is rethrown
                        // as the same "Invalid parameters" error.
                        this._paramList[i] = this._paramConverters[i].ConvertFrom(args[i]);
                    }
                    catch
                    {
                        throw new InvalidOperationException("Invalid parameters");
                    }
                }

                try
                {
                    this._method.Invoke(this._context, this._paramList);
                }
                catch (TargetInvocationException ex)
                {
                    // Reflection wraps the handler's own exception, so it is unwrapped (up to two
                    // levels) to give callers the original exception.
                    if (ex.InnerException is TargetInvocationException)
                        throw ex.InnerException.InnerException;
                    else
                        throw ex.InnerException;
                }
            }
        }
    }
}

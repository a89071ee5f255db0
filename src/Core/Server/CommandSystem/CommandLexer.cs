using System;
using System.Collections.Generic;
using System.Linq;

namespace Neon.Core.Server.CommandSystem
{
    /// <summary>
    /// Extracts tokens from command strings
    /// </summary>
    public sealed class CommandLexer
    {
        private const int TOKEN_MAX_SIZE = 4096;

        private char[] _tokenBuffer;
        private int _tokenSize;

        public CommandLexer()
        {
            this._tokenBuffer = new char[TOKEN_MAX_SIZE];
            this._tokenSize = 0;
        }

        /// <summary>
        /// Removes all whitespace and tokenizes input string. The string will be tokenized character-by-
        /// character in a loop.
        /// <para>
        /// Anything delimited by quotes will not be chunked into multiple tokens. So
        /// "This is my first token" will output a 1 token list containing the string.
        /// </para>
        /// </summary>
        /// <param name="input"></param>
        public void Tokenize(string input, List<string> outputTokens)
        {
            this._tokenSize = 0;

            bool inString = false;
            bool commandString = this.IsCommandString(input);

            for (int i = 0; i < input.Length; i++)
            {
                char character = input[i];

                // Ignore slash at start of input
                if (character == '/' && commandString)
                {
                    commandString = false;
                    continue;
                }

                if (!inString)
                {
                    if (char.IsWhiteSpace(character) && this._tokenSize == 0)
                        continue;
                    if (char.IsWhiteSpace(character) && this._tokenSize > 0)
                    {
                        outputTokens.Add(new string(this._tokenBuffer, 0, this._tokenSize));
                        this._tokenSize = 0;
                        continue;
                    }
                    else if (character == '"')
                    {
                        // To avoid an empty token from appearing before a token in quotes, check if
                        // anything preceeded this opening quote (that could be directly after a token,
                        // even though it probably shouldn't)
                        if (this._tokenSize > 0)
                            outputTokens.Add(new string(this._tokenBuffer, 0, this._tokenSize));

                        inString = true;
                        this._tokenSize = 0;
                        continue;
                    }

                    this._tokenBuffer[this._tokenSize++] = character;
                }
                else
                {
                    if (character == '"')
                    {
                        outputTokens.Add(new string(this._tokenBuffer, 0, this._tokenSize));
                        this._tokenSize = 0;
                        inString = false;
                        continue;
                    }

                    this._tokenBuffer[this._tokenSize++] = character;
                }
            }

            // Add remaining token
            if (this._tokenSize > 0)
            {
                outputTokens.Add(new string(this._tokenBuffer, 0, this._tokenSize));
                this._tokenSize = 0;
            }
        }

        public bool IsCommandString(string input)
        {
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '/')
                    return true;
                if (!char.IsWhiteSpace(input[i]))
                    return false;
            }

            return true;
        }
    }
}

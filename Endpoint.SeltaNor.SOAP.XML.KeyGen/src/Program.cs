/*
 * Command-line entry point for the tool. It parses the arguments against the verb types registered
 * in s_functions and runs the handler mapped to the parsed verb's type. The exit code is 0 on
 * success, 1 on any exception and 2 when parsing does not succeed. The CreateNewKey handler
 * validates the options and resolves the output path. It then passes the service id, and the
 * password when one is given, to KeyFactory.CreateNewKey.
 */
using CommandLine;
using Endpoint.SeltaNor.SOAP.XML.KeyGen.Verbs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Endpoint.SeltaNor.SOAP.XML.KeyGen
{
    internal class Program
    {

        #region Data

        // Private
        private static readonly Parser
            s_parser = new(config =>
                            {
                                config.CaseInsensitiveEnumValues = true;
                                config.CaseSensitive = false;
                                // Help and parse-error text from the parser is written to standard
                                // error.
                                config.HelpWriter = Console.Error;
                            });

        /// <summary>
        /// The keys of this map are also the verb types given to the parser, so a new verb needs
        /// only an entry here plus its handler.
        /// </summary>
        private static readonly Dictionary<Type, Func<IVerb, Task<int>>>
            s_functions = new()
            {
                { typeof(CreateNewKey) , CreateNewKeyIAsync },
            };

        #endregion

        #region Functions

        // Private
        #region Main

        static async Task<int> Main(string[] args)
        {
            try
            {
                List<Type> types = new();
                foreach (Type type in s_functions.Keys)
                {
                    types.Add(type);
                }

                var result = s_parser.ParseArguments(args, types.ToArray());
                if (result.Tag is ParserResultType.Parsed)
                {
                    if (result.Value is IVerb verb)
                    {
                        // The lookup uses the verb's exact runtime type, which must match a key
                        // registered in s_functions.
                        return await s_functions[verb.GetType()](verb);
                    }
                    else
                    {
                        throw new InvalidCastException("The specified verb is not supported");
                    }
                }

                // Reached when parsing is not successful, including when the parser only shows
                // help.
                return 2;
            }
            catch (Exception ex)
            {
                // Exceptions, including validation failures from the handler, are printed to
                // standard output rather than thrown out of Main.
                Console.WriteLine(ex.ToString());
                return 1;
            }
        }

        #endregion
        #region CreateNewKey

        /// <summary>
        /// The `as` cast yields null for any other verb type, which CreateNewKeyAsync rejects with
        /// ArgumentNullException.
        /// </summary>
        private static async Task<int> CreateNewKeyIAsync(IVerb verb) => await CreateNewKeyAsync(verb as CreateNewKey);

        private static async Task<int> CreateNewKeyAsync(CreateNewKey verb)
        {
            if (verb == null)
            {
                throw new ArgumentNullException(nameof(verb));
            }
            else if (string.IsNullOrEmpty(verb.ServiceId))
            {
                throw new ArgumentException("ServiceId cannot be null");
            }

            if (string.IsNullOrEmpty(verb.FilePath))
            {
                // With no path given, a fresh temp file name has its extension swapped for ".pk"
                // and is placed in the application directory, so "tmp1234.tmp" becomes
                // "tmp1234.pk".
                verb.FilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName()) + ".pk");
            }
            else
            {
                verb.FilePath = LANLADOR.Path.Utils.FormatPath(verb.FilePath);
            }

            string[]
                lines;

            // An empty password is left out, so the key file holds three lines instead of four.
            if (!string.IsNullOrEmpty(verb.Password))
            {
                lines = new string[]
                {
                    verb.ServiceId,
                    verb.Password,
                };
            }
            else
            {
                lines = new string[]
                {
                    verb.ServiceId,
                };
            }

            //Create new key file
            await KeyFactory.CreateNewKey(lines, verb.FilePath);

            //Return result
            Console.WriteLine($"A new key was created at {verb.FilePath}");
            return 0;
        }

        #endregion

        #endregion

    }
}

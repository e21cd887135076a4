using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommandLine;
using Endpoint.SeltaNor.SOAP.GEN.KeyGen.Verbs;
using LANLADOR.Path;

namespace Endpoint.SeltaNor.SOAP.GEN.KeyGen
{
    internal class Program
    {
        #region Properties

        private static readonly Parser s_parser = new Parser(config =>
        {
            config.CaseInsensitiveEnumValues = true;
            config.CaseSensitive = false;
            config.HelpWriter = Console.Error;
        });

        private static readonly Dictionary<Type, Func<IVerb, Task<int>>> s_functions = new Dictionary<Type, Func<IVerb, Task<int>>>()
        {
            [typeof(CreateNewKey)] = CreateNewKeyIAsync,
        };

        #endregion

        static async Task<int> Main(string[] args)
        {
            try
            {
                // Only verb types registered in s_functions can be parsed, so a new verb needs an
                // entry there.
                var parserResult = s_parser.ParseArguments(args, s_functions.Keys.ToArray());

                // Parse failures and help requests fall through to exit code 2 after the parser
                // writes help to standard error.
                if (parserResult.Tag == ParserResultType.Parsed)
                {
                    //The current operation was properly parsed
                    if (parserResult.Value is not IVerb verb)
                    {
                        throw new InvalidCastException("The specified verb is not supported");
                    }

                    // The lookup uses the exact runtime type, so a subclass of a registered verb
                    // would not be found.
                    return await s_functions[verb.GetType()](verb);
                }

                return 2;
            }
            catch (Exception ex)
            {
                // Any failure, including validation errors, is printed to standard output and
                // gives exit code 1.
                Console.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// This method creates a new key by calling the proper methods.
        /// </summary>
        /// <param name="verb">A plugin specific object representing the task to be made</param>
        private static async Task<int> CreateNewKeyIAsync(IVerb verb)
        {
            return await CreateNewKeyAsync(verb as CreateNewKey);
        }

        /// <summary>
        /// This method creates a new key by calling the proper methods.
        /// The output from the creation of the new key will be saved under the AppDomain directory if the FilePath parameter is left null or empty.
        /// </summary>
        /// <param name="verb">A plugin specific object representing the task to be made</param>
        private static async Task<int> CreateNewKeyAsync(CreateNewKey verb)
        {
            ArgumentNullException.ThrowIfNull(verb, nameof(verb));
            ArgumentException.ThrowIfNullOrEmpty(verb.ServiceId, nameof(verb.ServiceId));

            if (String.IsNullOrEmpty(verb.FilePath))
            {
                // GetTempFileName creates an empty file in the temp folder; only its random name
                // is used here, with the .pk extension in the application directory.
                verb.FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{Path.GetFileNameWithoutExtension(Path.GetTempFileName())}.pk");
            }
            else
            {
                verb.FilePath = Utils.FormatPath(verb.FilePath);
            }
            
            string[] decodedContents;
            // An empty password yields a three-line file, with the salt and no password line.
            if (!String.IsNullOrEmpty(verb.Password))
            {
                //Create key for both service id and password
                decodedContents = new string[] { verb.ServiceId, verb.Password };
            }
            else
            {
                //Create key only for service id
                decodedContents = new string[] { verb.ServiceId };
            }

            // The path printed below is the one after defaulting or formatting, not the raw
            // argument.
            await KeyFactory.CreateNewKey(decodedContents, verb.FilePath);

            Console.WriteLine($"A new key was created at {verb.FilePath}");
            return 0;
        }
    }
}

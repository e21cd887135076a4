/*
 * Entry point that parses the command line into one of the registered verb types, finds the
 * command registered for that verb's runtime type and runs it with a token that Ctrl+C cancels.
 * Exit code 0 means success, 1 means any other exception (its message is printed), and 2 means a
 * parse failure or cancellation.
 */
using Claims.SeltaNor.SFTP.KeyGen.Commands;
using Claims.SeltaNor.SFTP.KeyGen.Verbs;

using LANLADOR.Security.Cryptography.Encryption.Basic;

using CommandLine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Claims.SeltaNor.SFTP.KeyGen
{
    internal class Program
    {
        private static readonly Parser _parser = new Parser((ParserSettings config) =>
        {
            config.CaseInsensitiveEnumValues = true;
            config.CaseSensitive = false;
            config.HelpWriter = Console.Error;
        });

        /// <summary>
        /// Keys serve both as the verb types offered to the parser and as lookup keys at dispatch,
        /// so every verb type listed here needs a matching command.
        /// </summary>
        private static readonly Dictionary<Type, ICommand<IVerb>> _commands = new Dictionary<Type, ICommand<IVerb>>
        {
            { typeof(CreateNewKey), new CreateNewKeyCommand(new StringEncryptor()) }
        };

        private static async Task<int> Main(string[] args)
        {
            using var cancellationTokenSource = new CancellationTokenSource();
            Console.CancelKeyPress += async (_, eventArgs) =>
            {
                Console.WriteLine("Cancellation requested...");
                // Setting Cancel stops the process from ending at once, so the token cancels the
                // running work and Main reports it as exit code 2.
                eventArgs.Cancel = true;
                await cancellationTokenSource.CancelAsync();
            };
            try
            {
                return await ExecuteCommands(args, cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Operation was canceled.");
                return 2;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        private static async Task<int> ExecuteCommands(string[] args, CancellationToken cancellationToken = default)
        {
            ParserResult<Object> result = _parser.ParseArguments(args, _commands.Keys.ToArray());
            if (result.Tag != ParserResultType.Parsed)
            {
                return 2;
            }
            var verb = result.Value as IVerb ??
                throw new InvalidCastException("The specified verb is not supported");
            await _commands[verb.GetType()].ExecuteAsync(verb, cancellationToken);
            return 0;
        }
    }
}

/*
 * Parses the command-line arguments into one of the registered verb types and runs the matching
 * command, turning the outcome into an exit code: 0 on success, 2 on a parse failure or Ctrl+C
 * cancellation, 1 on any other exception.
 */
using LANLADOR.Path;
using dorbeTix.Claims.Service.ConnString.Gen.Commands;
using dorbeTix.Claims.Service.ConnString.Gen.Verbs;
using CommandLine;

namespace dorbeTix.Claims.Service.ConnString.Gen;

internal class Program
{
    private static readonly Parser _parser = new(config =>
    {
        config.CaseInsensitiveEnumValues = true;
        config.CaseSensitive = false;
        config.HelpWriter = Console.Error;
    });

    /// <summary>
    /// The keys are also the verb types passed to the parser, so every parsed verb has a command to
    /// look up.
    /// </summary>
    private static readonly Dictionary<Type, ICommand<IVerb>> _commands = new()
    {
        { typeof(CreateConnStr), new CreateConnStrCommand() }
    };

    private static async Task<int> Main(string[] args)
    {
        var cancellationTokenSource = new CancellationTokenSource();

        try
        {
            Console.CancelKeyPress += async (_, eventArgs) =>
            {
                Console.WriteLine("Cancellation requested...");
                // Stops Ctrl+C from ending the process, so the token cancels the running command
                // instead.
                eventArgs.Cancel = true;
                await cancellationTokenSource.CancelAsync();
            };

            return await ExecuteCommands(args, cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Operation was canceled.");
            return 2;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
            return 1;
        }
        finally
        {
            cancellationTokenSource?.Dispose();
        }
    }

    private static async Task<int> ExecuteCommands(string[] args, CancellationToken cancellationToken = default)
    {
        var parserResult = _parser.ParseArguments(args, [.. _commands.Keys]);

        // By this point the parser has already written help or errors to standard error.
        if (parserResult.Tag != ParserResultType.Parsed)
            return 2;

        if (parserResult.Value is not IVerb verb)
            throw new InvalidCastException("The specified verb is not supported");

        await _commands[verb.GetType()].ExecuteAsync(verb, cancellationToken);
        return 0;
    }
}

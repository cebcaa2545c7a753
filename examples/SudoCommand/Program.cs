/*
 * Runs one command under sudo on a remote host, taking five arguments and streaming its output,
 * and lets Ctrl+C cancel the command.
 */
using Galvaza.Shared.SSH;

if (args.Length != 5)
{
    Console.Error.WriteLine("Usage: SudoCommand <host> <port> <user> <password> <command>");
    return 1;
}

try
{
    using var client = new SshSuperUserClient(args[0], args[2], args[3], int.Parse(args[1]));
    Console.CancelKeyPress += (_, e) =>
    {
        // Stops Ctrl+C from ending the process, leaving CancelCurrentCommand to stop the command.
        e.Cancel = true;
        client.CancelCurrentCommand();
    };
    client.BeginOperation();
    client.ExecuteSudoCommand(args[4], Console.Write);
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

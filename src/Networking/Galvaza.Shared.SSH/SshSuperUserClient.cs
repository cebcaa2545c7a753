/*
 * Runs shell commands on a remote host over an SSH session that opens in the constructor and
 * reconnects when it is found dropped. Commands run either as given or through sudo. Output is
 * gathered from both the standard and error streams and can also be streamed line by line to a
 * callback. A sticky cancel flag, together with a per-command token source guarded by one lock,
 * lets another thread stop the running command and refuse later ones until BeginOperation clears
 * the flag.
 */
using Renci.SshNet;

namespace Galvaza.Shared.SSH;

public sealed class SshSuperUserClient : IDisposable
{
    private readonly SshClient _sshClient;
    /// <summary>
    /// Token source of the command now running, or null between commands; read and written only
    /// under _commandSync.
    /// </summary>
    private CancellationTokenSource? _activeCommandCancellation;
    /// <summary>
    /// Cancel flag: 1 once CancelCurrentCommand is called, 0 after BeginOperation; it stays 1
    /// across commands until reset.
    /// </summary>
    private int _cancelRequested;
    private readonly object _commandSync = new();

    public SshSuperUserClient(string host, string username, string password, int port = 22)
    {
        Host = !string.IsNullOrWhiteSpace(host)
            ? host
            : throw new ArgumentException("Host is required.", nameof(host));
        Username = !string.IsNullOrWhiteSpace(username)
            ? username
            : throw new ArgumentException("Username is required.", nameof(username));
        Password = !string.IsNullOrWhiteSpace(password)
            ? password
            : throw new ArgumentException("Password is required.", nameof(password));
        Port = port > 0
            ? port
            : throw new ArgumentOutOfRangeException(nameof(port), "Port must be greater than zero.");

        _sshClient = new SshClient(Host, Port, Username, Password);
        // The session is opened here, so a bad host or bad credentials fail at construction.
        _sshClient.Connect();
    }

    public string Host { get; }

    public string Username { get; }

    public string Password { get; }

    public int Port { get; }

    public void Dispose()
    {
        _sshClient.Dispose();
    }

    /// <summary>
    /// Call before starting a new series of commands, since a previous cancel otherwise blocks
    /// every later ExecuteCommand.
    /// </summary>
    public void BeginOperation()
    {
        Interlocked.Exchange(ref _cancelRequested, 0);
    }

    public string ExecuteCommand(string command)
    {
        return ExecuteCommand(command, command);
    }

    /// <summary>
    /// commandForError is the text put in the failure message, so a wrapped command can report the
    /// caller's original command instead.
    /// </summary>
    private string ExecuteCommand(
        string command,
        string commandForError,
        Action<string>? outputReceived = null)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Command is required.", nameof(command));
        }

        if (Volatile.Read(ref _cancelRequested) != 0)
        {
            throw new OperationCanceledException("The remote operation was cancelled.");
        }

        EnsureConnected();

        using var sshCommand = _sshClient.CreateCommand(command);
        using var commandCancellation = new CancellationTokenSource();
        lock (_commandSync)
        {
            // Checked again under the lock, so a cancel landing between the first check and
            // registration is not lost.
            if (Volatile.Read(ref _cancelRequested) != 0)
            {
                throw new OperationCanceledException("The remote operation was cancelled.");
            }

            _activeCommandCancellation = commandCancellation;
        }

        try {
            var executing = sshCommand.ExecuteAsync(commandCancellation.Token);
            var outputReader = ReadCommandOutputAsync(
                sshCommand.OutputStream,
                outputReceived,
                commandCancellation.Token);
            var errorReader = ReadCommandOutputAsync(
                sshCommand.ExtendedOutputStream,
                outputReceived,
                commandCancellation.Token);
            // Waits for the command and both stream readers, so output is fully drained before
            // ExitStatus is read.
            Task.WhenAll(executing, outputReader, errorReader).GetAwaiter().GetResult();

            var output = outputReader.GetAwaiter().GetResult();
            var error = errorReader.GetAwaiter().GetResult();

            if (sshCommand.ExitStatus != 0)
            {
                throw new InvalidOperationException(
                    $"Remote command failed ({sshCommand.ExitStatus}). Command: {commandForError}{Environment.NewLine}{error}");
            }

            // Error text is appended after a newline only when it is non-blank; for example,
            // output "ok" with empty error returns just "ok".
            return string.IsNullOrWhiteSpace(error)
                ? output
                : output + Environment.NewLine + error;
        }
        finally
        {
            lock (_commandSync)
            {
                // Clears the field only if it still holds this command's source, and it is done
                // under the same lock CancelCurrentCommand uses.
                if (ReferenceEquals(_activeCommandCancellation, commandCancellation))
                {
                    _activeCommandCancellation = null;
                }
            }
        }
    }

    public string ExecuteSudoCommand(string command, Action<string>? outputReceived = null)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Command is required.", nameof(command));
        }

        var escapedPassword = EscapeBashArgument(Password);
        var escapedCommand = EscapeBashArgument(command);
        // sudo -S reads the password from stdin and -p '' suppresses its prompt, so the piped
        // password authenticates and no prompt text mixes into the output.
        var sudoCommand = $"printf '%s\\n' {escapedPassword} | sudo -S -p '' bash -c {escapedCommand}";
        // Passing the unwrapped command keeps the password-bearing line out of the failure
        // message.
        return ExecuteCommand(sudoCommand, command, outputReceived);
    }

    public void CancelCurrentCommand()
    {
        // Set before taking the lock, so a command that has not yet registered its token source
        // still sees the flag.
        Interlocked.Exchange(ref _cancelRequested, 1);
        lock (_commandSync)
        {
            _activeCommandCancellation?.Cancel();
        }
    }

    private static async Task<string> ReadCommandOutputAsync(
        Stream stream,
        Action<string>? outputReceived,
        CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        var output = new System.Text.StringBuilder();
        var line = new System.Text.StringBuilder();
        var buffer = new char[2048];
        int charsRead;

        // Text is split on each '\n' or '\r' with the terminator kept, so "a\r\nb" yields
        // callbacks "a\r", "\n", then "b" from the final flush.
        while ((charsRead = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            output.Append(buffer, 0, charsRead);
            for (var index = 0; index < charsRead; index++)
            {
                var character = buffer[index];
                line.Append(character);
                if (character is '\n' or '\r')
                {
                    outputReceived?.Invoke(line.ToString());
                    line.Clear();
                }
            }
        }

        if (line.Length > 0)
        {
            outputReceived?.Invoke(line.ToString());
        }

        return output.ToString();
    }

    public static string EscapeBashArgument(string value)
    {
        // Each embedded quote closes the quoting, adds a double-quoted quote and reopens it: it's
        // becomes 'it'"'"'s'.
        return "'" + value.Replace("'", "'\"'\"'") + "'";
    }

    private void EnsureConnected()
    {
        if (!_sshClient.IsConnected)
        {
            _sshClient.Connect();
        }
    }
}

/*
 * Checks SshSuperUserClient against a live server: how output is ordered and formatted, what
 * failure messages contain, sudo streaming with the password kept out of errors, cancellation
 * lasting until BeginOperation, and argument validation. Each test opens its own client through
 * Connect, and the timing checks use Stopwatch.
 */
using System.Diagnostics;

namespace Galvaza.Shared.SSH.Tests;

// Runs against the real OpenSSH server that tests/ssh-host.sh starts on 127.0.0.1:2222.
public class SshSuperUserClientTests
{
    private const string Host = "127.0.0.1";
    private const string User = "sshtest";
    /// <summary>
    /// The space and single quote mean the sudo test also checks how the password is quoted.
    /// </summary>
    private const string Password = "pass 'word";
    private const int Port = 2222;

    private static SshSuperUserClient Connect() => new(Host, User, Password, Port);

    [Fact]
    public void ExecuteCommand_ReturnsStdoutThenStderr()
    {
        using var client = Connect();

        var result = client.ExecuteCommand("echo out; echo err >&2");

        // Stdout comes first, then Environment.NewLine, then stderr, and each keeps the remote \n
        // line endings.
        Assert.Equal("out\n" + Environment.NewLine + "err\n", result);
    }

    [Fact]
    public void ExecuteCommand_NonZeroExit_ThrowsWithStatusCommandAndStderr()
    {
        using var client = Connect();
        const string command = "echo boom >&2; exit 3";

        var ex = Assert.Throws<InvalidOperationException>(() => client.ExecuteCommand(command));

        // The message must contain the exit status in parentheses, the command text and the stderr
        // output.
        Assert.Contains("(3)", ex.Message);
        Assert.Contains(command, ex.Message);
        Assert.Contains("boom", ex.Message);
    }

    [Fact]
    public void ExecuteSudoCommand_RunsAsRootStreamsLinesAndHidesPasswordOnFailure()
    {
        // Each output stream read holds a pool thread, and the test runner holds several more:
        // without spare threads the first line waits for the pool to grow, not for the command.
        ThreadPool.SetMinThreads(8, 8);
        using var client = Connect();
        var clock = Stopwatch.StartNew();
        var lines = new List<(string Line, TimeSpan At)>();

        var result = client.ExecuteSudoCommand("whoami; sleep 1; echo done", line => lines.Add((line, clock.Elapsed)));

        Assert.Equal("root\ndone\n", result);
        Assert.Equal(["root\n", "done\n"], lines.Select(l => l.Line));
        // Because of sleep 1 the two lines arrive about a second apart, so a gap of more than 500
        // ms shows they were streamed rather than buffered.
        Assert.True(lines[1].At - lines[0].At > TimeSpan.FromMilliseconds(500), "the first line came only at the end");

        var ex = Assert.Throws<InvalidOperationException>(() => client.ExecuteSudoCommand("exit 4"));
        Assert.Contains("Command: exit 4", ex.Message);
        // The message shows only the user's command, with neither the sudo wrapper nor the
        // password, which contains "word".
        Assert.DoesNotContain("sudo", ex.Message);
        Assert.DoesNotContain("word", ex.Message);
    }

    [Fact]
    public async Task CancelCurrentCommand_StopsRunningCommandUntilBeginOperation()
    {
        using var client = Connect();
        client.BeginOperation();
        var clock = Stopwatch.StartNew();
        var running = Task.Run(() => client.ExecuteCommand("sleep 30"));
        // Gives the remote sleep time to start before it is cancelled.
        await Task.Delay(1000);

        client.CancelCurrentCommand();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        // This is well under 30 s, so the command was stopped rather than left to finish.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
        // Cancellation stays in force, and new commands fail until BeginOperation resets it.
        Assert.Throws<OperationCanceledException>(() => client.ExecuteCommand("echo again"));
        client.BeginOperation();
        Assert.Equal("again\n", client.ExecuteCommand("echo again"));
    }

    [Fact]
    public void BlankArgumentsAndZeroPort_AreRefused()
    {
        Assert.Throws<ArgumentException>(() => new SshSuperUserClient(" ", User, Password, Port));
        Assert.Throws<ArgumentException>(() => new SshSuperUserClient(Host, "", Password, Port));
        Assert.Throws<ArgumentException>(() => new SshSuperUserClient(Host, User, " ", Port));
        // A zero port raises ArgumentOutOfRangeException, while blank strings raise
        // ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SshSuperUserClient(Host, User, Password, 0));
        using var client = Connect();
        Assert.Throws<ArgumentException>(() => client.ExecuteCommand(" "));
        Assert.Throws<ArgumentException>(() => client.ExecuteSudoCommand(""));
    }
}

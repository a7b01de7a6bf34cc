/*
 * Runs the built example beehive and the GroundControl hub as separate dotnet processes. It points
 * them at a private SQLite file through environment variables and captures their console output.
 * Tests seed rows with AddInstructionsAsync or EnqueueAsync, start processes with
 * RunInteractiveAsync, StartService or StartHubAsync, and then poll the database with WaitForAsync
 * until the processes have written the expected state. Every process started is tracked, so
 * Dispose can kill those still running before it deletes the database file and its SQLite side
 * files.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests.Support;

/// <summary>
/// The example beehive and the hub stand-in as processes, over a SQLite Apiary file of their own
/// </summary>
public sealed class Apiary : IDisposable
{
    public const string ExampleAssembly = "Beehive.Example";
    public const string HarvestTask = "Beehive.Example.HarvestTask";

    /// <summary>
    /// Walks up from the test's output folder to the folder holding Beehive.slnx.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Trimming the trailing separator makes the framework folder the last segment, so for
    /// bin/Debug/net10.0/ the parent name is "Debug".
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
    private readonly List<Process> _processes = new();

    /// <summary>
    /// A random name per instance, so parallel tests never share a database.
    /// </summary>
    public string DatabaseFile { get; } = Path.Combine(Path.GetTempPath(), $"apiary-{Guid.NewGuid():N}.db");

    /// <summary>
    /// Environment variables set for the processes started after
    /// </summary>
    public Dictionary<string, string> ExtraEnvironment { get; } = new();

    /// <summary>
    /// The example must already be built with the same configuration as the tests.
    /// </summary>
    public static string ExampleDirectory => Path.Combine(Root, "example", "Beehive.Example", "bin", Configuration, "net10.0");

    public Apiary()
    {
        using var context = Context();
        // EnsureCreated builds the schema from the model without migrations, so the file is ready
        // before any process starts.
        context.Database.EnsureCreated();
    }

    /// <summary>
    /// Each call returns a new context that the caller must dispose.
    /// </summary>
    public ApiaryContext Context()
        => new(new DbContextOptionsBuilder<ApiaryContext>().UseSqlite($"Data Source={DatabaseFile}").Options);

    /// <summary>
    /// Store Instructions of the example's HarvestTask
    /// </summary>
    public Task<Instructions> AddHarvestAsync(string executionParams, InstructionsPriority priority = InstructionsPriority.Normal)
        => AddInstructionsAsync(ExampleAssembly, HarvestTask, executionParams, priority);

    /// <summary>
    /// Store Instructions of a task, with the Beehive row of its assembly
    /// </summary>
    public async Task<Instructions> AddInstructionsAsync(string assembly, string source, string executionParams, InstructionsPriority priority = InstructionsPriority.Normal)
    {
        await using var context = Context();
        // A Beehive row is added only when the assembly has none, so repeated calls share one row.
        if (!await context.Beehives.AnyAsync(b => b.Assembly == assembly))
            context.Beehives.Add(new ApiaryEntities.Entities.Beehive { Assembly = assembly });
        // The random Name keeps repeated calls clear of duplicate names. The first execution is
        // today's UTC midnight, repeating hourly.
        var instructions = new Instructions
        {
            Id = Guid.NewGuid(), Assembly = assembly, Source = source, Name = $"Task {Guid.NewGuid():N}",
            Priority = priority, Enabled = true, MaxConcurrency = 1, ExecutionParams = executionParams,
            FirstExecutionDate = DateTime.UtcNow.Date, Frequency = TimeSpan.FromHours(1)
        };
        context.Instructions.Add(instructions);
        await context.SaveChangesAsync();
        return instructions;
    }

    /// <summary>
    /// Queue a run of the Instructions, due now
    /// </summary>
    public async Task<EnqueuedInstructions> EnqueueAsync(Instructions instructions, bool cliReserved = false)
    {
        await using var context = Context();
        // The row copies the Instructions' params and is due at once.
        var element = new EnqueuedInstructions
        {
            InstructionsId = instructions.Id, ExecutionParams = instructions.ExecutionParams,
            IsManualRun = true, IsCliReservedRun = cliReserved, RequestedExecutionDate = DateTime.UtcNow
        };
        context.EnqueuedInstructions.Add(element);
        await context.SaveChangesAsync();
        return element;
    }

    /// <summary>
    /// Run the example interactively, answering the prompts with the given lines, until it stops
    /// </summary>
    public async Task<string> RunInteractiveAsync(params string[] answers)
    {
        var (process, output) = Start(Path.Combine(ExampleDirectory, "Beehive.Example.dll"));
        foreach (var answer in answers)
            await process.StandardInput.WriteLineAsync(answer);
        // Closing standard input makes a read past the last answer see end of input instead of
        // waiting forever.
        process.StandardInput.Close();

        // After 90 seconds the test fails and shows the output. The process is left for Dispose to
        // kill.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            Assert.Fail($"The example did not stop:{Environment.NewLine}{output}");
        }

        Assert.True(process.ExitCode == 0, output.ToString());
        return output.ToString();
    }

    /// <summary>
    /// Start the example as a service
    /// </summary>
    public StringBuilder StartService()
    {
        var (process, output) = Start(Path.Combine(ExampleDirectory, "Beehive.Example.dll"));
        // "y" answers the first prompt, which the interactive tests answer "n". Standard input
        // stays open, so the service keeps running.
        process.StandardInput.WriteLine("y");
        return output;
    }

    /// <summary>
    /// Start the GroundControl hub stand-in and wait until it listens
    /// </summary>
    public async Task<Process> StartHubAsync()
    {
        var (process, output) = Start(Path.Combine(Root, "stubs", "GroundControlHub", "bin", Configuration, "net10.0", "GroundControlHub.dll"));
        // Up to 100 connection attempts 200 ms apart, about 20 seconds, failing early with the
        // output if the hub has exited.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("localhost", 5001);
                return process;
            }
            catch (SocketException)
            {
                Assert.False(process.HasExited, output.ToString());
                await Task.Delay(200);
            }
        }

        throw new TimeoutException($"The hub stand-in does not listen:{Environment.NewLine}{output}");
    }

    /// <summary>
    /// Wait until the condition, read from the database, holds
    /// </summary>
    public async Task<T> WaitForAsync<T>(Func<ApiaryContext, Task<T?>> read, int seconds = 60)
    {
        // 4 attempts per second at 250 ms each, so the default 60 gives 240 attempts. A result
        // counts when it is non-null and not the boolean false, so a bool check passes only once
        // it reads true.
        for (var attempt = 0; attempt < seconds * 4; attempt++)
        {
            // A new context on each attempt avoids tracked entities, so each read sees what the
            // processes have committed since.
            await using var context = Context();
            if (await read(context) is { } value && !Equals(value, false))
                return value;
            await Task.Delay(250);
        }

        throw new TimeoutException("The awaited state was not reached");
    }

    private (Process, StringBuilder) Start(string dll)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(dll)!
        };
        // The empty connection string and the SQLite file variable point the child at this
        // instance's database.
        info.Environment["BEEHIVE_APIARY_CONNECTION_STRING"] = string.Empty;
        info.Environment["BEEHIVE_SQLITE_FILE"] = DatabaseFile;
        // Extra variables are applied last and can override the two above.
        foreach (var (name, value) in ExtraEnvironment)
            info.Environment[name] = value;
        var output = new StringBuilder();
        var process = new Process { StartInfo = info };
        // The output and error events fire on other threads, so appends to the shared builder are
        // locked.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return (process, output);
    }

    private static string FindRoot(string directory)
        => File.Exists(Path.Combine(directory, "Beehive.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory)!);

    public void Dispose()
    {
        // Each process tree is killed and waited for before the database files are deleted.
        foreach (var process in _processes.Where(p => !p.HasExited))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }

        // The empty suffix is the database itself; the others are SQLite's shared memory and
        // write-ahead log files. File.Delete does not throw when a file is missing.
        foreach (var file in new[] { "", "-shm", "-wal" })
            File.Delete(DatabaseFile + file);
    }
}

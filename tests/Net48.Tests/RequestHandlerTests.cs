using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MeldeZo.Helper.Engine;
using MeldeZo.Protocol;
using Xunit;

namespace MeldeZo.Tests;

// Needs stubs/ on PATH, for cmd.exe.
public class RequestHandlerTests
{
    private readonly RequestHandler _handler = new(new BackupStore(Path.GetTempPath()));

    private Task<JsonMap> Ask(string json) => _handler.HandleAsync(JsonMap.Parse(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task ACommandAnswersItsOutputAndExitCode()
    {
        Activity? activity = null;
        _handler.Started += a => activity = a;
        var response = await Ask("{\"type\":\"request\",\"id\":\"r1\",\"tool\":\"run_command\",\"command\":\"echo hi && exit 3\"}");
        Assert.Equal(("response", "r1", null), (response.Text("type"), response.Text("id"), response.Text("error")));
        var result = response.Map("result");
        Assert.Equal(("exited", 3L, "hi\n"), (result.Text("state"), result.Number("exit_code", -1), result.Text("output")));
        // The activity takes its status as the command ends, on another thread.
        for (var i = 0; i < 250 && activity!.Status == "running"; i++) await Task.Delay(20);
        Assert.Equal(("run_command", "echo hi && exit 3", "exit code 3", "hi\n"), (activity!.Verb, activity.Summary, activity.Status, activity.Output()));
    }

    [Fact]
    public async Task ALongCommandCanBeReadFromAnOffsetAndStopped()
    {
        var started = (await Ask("{\"id\":\"1\",\"tool\":\"run_command\",\"command\":\"echo one && sleep 30\"}")).Map("result");
        Assert.Equal(("running", "one\n"), (started.Text("state"), started.Text("output")));
        var id = started.Text("command_id");
        var more = (await Ask("{\"id\":\"2\",\"tool\":\"read_output\",\"command_id\":\"" + id + "\",\"offset\":2}")).Map("result");
        Assert.Equal(("e\n", 2L), (more.Text("output"), more.Number("output_from", -1)));
        var stopped = (await Ask("{\"id\":\"3\",\"tool\":\"stop_command\",\"command_id\":\"" + id + "\"}")).Map("result");
        Assert.Equal("stopped", stopped.Text("state"));
    }

    [Fact]
    public async Task ReadFileAnswersTextAndEncoding()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "line\n", new UTF8Encoding(true));
        var result = (await Ask("{\"id\":\"1\",\"tool\":\"read_file\",\"path\":\"" + path + "\"}")).Map("result");
        File.Delete(path);
        Assert.Equal(("line\n", "utf-8 with BOM"), (result.Text("text"), result.Text("encoding")));
    }

    [Theory]
    [InlineData("{\"id\":\"1\",\"tool\":\"read_file\",\"path\":\"/no/such/file\"}")]
    [InlineData("{\"id\":\"1\",\"tool\":\"read_file\"}")]
    [InlineData("{\"id\":\"1\",\"tool\":\"format_disk\"}")]
    [InlineData("{\"id\":\"1\",\"tool\":\"read_output\",\"command_id\":\"99\"}")]
    public async Task FailuresAnswerAnError(string request)
    {
        var response = await Ask(request);
        Assert.Equal("1", response.Text("id"));
        Assert.False(string.IsNullOrEmpty(response.Text("error")));
        Assert.False(response.ContainsKey("result"));
    }
}

using System;
using System.IO;
using System.Text;
using MeldeZo.Helper.Engine;
using Xunit;

namespace MeldeZo.Tests;

public class OutputBufferTests
{
    [Fact]
    public void CarriageReturnRewritesTheCurrentLine()
    {
        var buffer = new OutputBuffer();
        buffer.Append("first\r\n10%\r20%");
        buffer.Append("\r");
        buffer.Append("30%\r\r\ndone\n");
        Assert.Equal("first\n30%\ndone\n", buffer.Read(null, 100).Text);
    }

    [Fact]
    public void OffsetsStayAbsoluteAfterTrimming()
    {
        var buffer = new OutputBuffer();
        buffer.Append(new string('a', OutputBuffer.MaxChars));
        buffer.Append("0123456789");
        var dropped = OutputBuffer.MaxChars + 10 - 2 * 1024 * 1024;
        var (text, offset, end) = buffer.Read(0, 5);
        Assert.Equal(dropped, offset);
        Assert.Equal(OutputBuffer.MaxChars + 10, end);
        Assert.Equal("aaaaa", text);
        Assert.Equal("34567", buffer.Read(end - 7, 5).Text);
        Assert.Equal("56789", buffer.Read(null, 5).Text);
        Assert.Equal(("", end, end), buffer.Read(end + 100, 5));
    }
}

public class WorkItemTests
{
    [Fact]
    public void OnlyTheFirstFinishCounts()
    {
        var work = new WorkItem("1");
        work.Output.Append("out");
        Assert.True(work.Finish("stopped"));
        Assert.False(work.Finish("exited", 0));
        Assert.True(work.Done.IsCompleted);
        var snapshot = work.Snapshot();
        Assert.Equal("stopped", snapshot.Text("state"));
        Assert.Null(snapshot["exit_code"]);
        Assert.Equal("out", snapshot.Text("output"));
    }
}

public class TextFileTests : IDisposable
{
    private readonly string _path = Path.GetTempFileName();

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void ByteOrderMarksAreDetected()
    {
        File.WriteAllBytes(_path, new byte[] { 0xFF, 0xFE, 0, 0, (byte)'a', 0, 0, 0 });
        Assert.Equal("utf-32 with BOM", TextFile.Read(_path).EncodingName);
        File.WriteAllBytes(_path, new byte[] { 0xFF, 0xFE, (byte)'a', 0 });
        var file = TextFile.Read(_path);
        Assert.Equal(("a", "utf-16 with BOM"), (file.Text, file.EncodingName));
        File.WriteAllBytes(_path, new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a' });
        Assert.Equal("utf-8 with BOM", TextFile.Read(_path).EncodingName);
    }

    [Fact]
    public void BinaryDataIsRefused()
    {
        File.WriteAllBytes(_path, new byte[] { (byte)'a', 0, (byte)'b', 0 });
        Assert.Throws<InvalidOperationException>(() => TextFile.Read(_path));
    }

    [Fact]
    public void StrictUtf8ElseTheAnsiCodePage()
    {
        File.WriteAllBytes(_path, Encoding.UTF8.GetBytes("h\u00e9llo"));
        var utf8 = TextFile.Read(_path);
        Assert.Equal(("h\u00e9llo", "utf-8"), (utf8.Text, utf8.EncodingName));
        Assert.IsType<DecoderExceptionFallback>(utf8.Encoding.DecoderFallback);

        File.WriteAllBytes(_path, new byte[] { (byte)'h', 0xE9, (byte)'l' });
        var ansi = TextFile.Read(_path);
        Assert.Equal(Encoding.Default.CodePage, ansi.Encoding.CodePage);
        Assert.IsType<DecoderReplacementFallback>(ansi.Encoding.DecoderFallback);
        Assert.Equal(3, ansi.Text.Length);
    }

    [Fact]
    public void WriteKeepsTheBomAndRefusesWhatTheEncodingCannotHold()
    {
        File.WriteAllBytes(_path, new byte[] { 0xFF, 0xFE, (byte)'a', 0 });
        var file = TextFile.Read(_path);
        TextFile.Write(_path, "b", file.Encoding, file.HasBom);
        Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'b', 0 }, File.ReadAllBytes(_path));
        // A lone surrogate cannot be stored in strict UTF-16.
        Assert.Throws<InvalidOperationException>(() => TextFile.Write(_path, "c\ud800", file.Encoding, file.HasBom));
        Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'b', 0 }, File.ReadAllBytes(_path));
    }
}

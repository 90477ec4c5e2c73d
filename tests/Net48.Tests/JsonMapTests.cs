using System;
using System.Collections.Generic;
using System.Text;
using MeldeZo.Protocol;
using Xunit;

namespace MeldeZo.Tests;

public class JsonMapTests
{
    private static JsonMap Parse(string json) => JsonMap.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void ToBytesAndParseRoundTrip()
    {
        var map = new JsonMap { ["type"] = "request", ["id"] = 7, ["ok"] = true, ["inner"] = new JsonMap { ["a"] = "b" }, ["list"] = new List<object> { 1, "x" } };
        var back = JsonMap.Parse(map.ToBytes());
        Assert.Equal("request", back.Text("type"));
        Assert.Equal(7, back.Number("id", 0));
        Assert.True(back.Flag("ok"));
        Assert.Equal("b", back.Map("inner").Text("a"));
        Assert.Equal(new List<object> { 1, "x" }, back.Items("list"));
    }

    [Fact]
    public void AccessorsKeepTheirStatedRules()
    {
        var map = Parse("{\"empty\":\"\",\"none\":null,\"word\":\"abc\",\"yes\":\"true\",\"n\":\"12\",\"list\":[1]}");
        Assert.Throws<ArgumentException>(() => map.Required("empty"));
        Assert.Throws<ArgumentException>(() => map.Required("missing"));
        Assert.Equal(5, map.Number("none", 5));
        Assert.Equal(12, map.Number("n", 5));
        Assert.Throws<FormatException>(() => map.Number("word", 5));
        Assert.False(map.Flag("yes"));
        // A mistyped entry gives a map that is not stored.
        map.Map("list")["x"] = 1;
        Assert.IsType<List<object>>(map["list"]);
        Assert.Empty(map.Items("word"));
    }

    [Fact]
    public void ParseRefusesAnythingButAnObject()
    {
        Assert.Throws<FormatException>(() => Parse("[1,2]"));
        Assert.Throws<FormatException>(() => Parse("3"));
    }
}

/*
 * Checks how FlowJson turns JSON into step and sequence models: which fields it reads, which
 * mistyped values it rejects, and how it filters and deduplicates sequences.
 */
using System.Text.Json;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Tests;

public class FlowJsonTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void ParseStepsReadsFieldsSelectorConditionAndBranches()
    {
        // The "else" array sits inside the then-step t1, so it belongs to t1 and s1's Else stays
        // null. t1 has no params, which leaves a default JsonElement of kind Undefined.
        var steps = FlowJson.ParseSteps(Json("""
            [{"id":"s1","type":"if","label":"L","timeoutMs":500,
              "condition":{"left":"{{x}}","op":"ne","right":"1"},
              "then":[{"id":"t1","type":"click","selector":{"window":{"title":"Tela"},"target":{"name":"OK","index":2}},
                       "else":[{"id":"e1","type":"end"}]}],
              "params":{"k":1}}]
            """));
        var s = Assert.Single(steps);
        Assert.Equal(("s1", "if", "L", 500), (s.Id, s.Type, s.Label, s.TimeoutMs!.Value));
        Assert.Equal(("{{x}}", "ne", "1"), (s.Condition!.Left, s.Condition.Op, s.Condition.Right));
        Assert.Equal(1, s.Params.GetProperty("k").GetInt32());
        Assert.Null(s.Else);
        var t = Assert.Single(s.Then!);
        Assert.Equal(("Tela", "OK", 2), (t.Selector!.Window.Title, t.Selector.Target.Name, t.Selector.Target.Index!.Value));
        Assert.Equal(JsonValueKind.Undefined, t.Params.ValueKind);
        Assert.Equal("e1", Assert.Single(t.Else!).Id);
        // A root that is not an array yields an empty list rather than an error.
        Assert.Empty(FlowJson.ParseSteps(Json("""{"id":"x"}""")));
    }

    /// <summary>
    /// Only a JSON integer number is read: 1.5 and the string "10" both leave DelayAfterMs null.
    /// </summary>
    [Theory]
    [InlineData("250", 250)]
    [InlineData("1.5", null)]
    [InlineData("\"10\"", null)]
    public void IntPropertiesAcceptOnlyIntegers(string value, int? expected) =>
        Assert.Equal(expected, FlowJson.ParseStepElement(Json($$"""{"id":"a","type":"b","delayAfterMs":{{value}}}""")).DelayAfterMs);

    [Theory]
    [InlineData("true", true)]
    [InlineData("\"true\"", false)]
    public void ContinueOnErrorOnlyForLiteralTrue(string value, bool expected) =>
        Assert.Equal(expected, FlowJson.ParseStepElement(Json($$"""{"id":"a","type":"b","continueOnError":{{value}}}""")).ContinueOnError);

    [Fact]
    public void ParseSequencesSkipsIdlessDropsUnnamedParamsAndKeepsTheLastDuplicate()
    {
        // Entries with a missing or empty id are skipped, and the later "s" replaces the earlier
        // one. Params keep only entries with a non-empty name, giving [a, b].
        var seqs = FlowJson.ParseSequences(Json("""
            {"sequences":[
              {"id":"s","name":"velha"},
              {"name":"sem id","body":[{"id":"x","type":"end"}]},
              {"id":"","name":"vazio"},
              {"id":"s","name":"nova","params":[{"name":"a"},{"name":""},{"type":"t"},{"name":"b"}],
               "body":[{"id":"b1","type":"end"}]}]}
            """));
        var s = Assert.Single(seqs).Value;
        Assert.Equal(("s", "nova"), (s.Id, s.Name));
        Assert.Equal(new[] { "a", "b" }, s.Params);
        Assert.Equal("b1", Assert.Single(s.Body).Id);
    }
}

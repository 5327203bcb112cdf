/*
 * Turns a flow document's JSON into StepModel and SequenceModel objects. ParseSequences reads the
 * root "sequences" array and passes each body to ParseSteps, which calls ParseStepElement for
 * every array item. ParseStepElement calls ParseSteps again for then/else/body/fallback, so nested
 * branches recurse to any depth. Selectors and conditions go through JsonSerializer with
 * JsonDefaults.Options, while params is kept as the raw JsonElement.
 */
using System.Text.Json;

namespace RpaStudio.Sidecar.Models;

/// <summary>
/// Projeção dos docs *flow-v1.json* que o sidecar usa.
/// Property opcional faltante vira null.
/// </summary>
public static class FlowJson
{
    /// <summary>
    /// Converte um step do documento em <see cref="StepModel"/>: campos escalares, seletor,
    /// condições e ramos (then/else/body/fallback) recursivos.
    /// </summary>
    public static StepModel ParseStepElement(JsonElement el)
    {
        // Null when the property is missing, not a number or not a whole int32: 5000 gives 5000,
        // while "5000" (a string) and 1.5 both give null.
        int? intProp(string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
        // A missing branch stays null, but a present value that is not an array becomes an empty
        // list through ParseSteps.
        List<StepModel>? branch(string name) =>
            el.TryGetProperty(name, out var v) ? ParseSteps(v) : null;

        // GetProperty throws when "id" or "type" is absent, so both are required; a JSON null for
        // either becomes "".
        var step = new StepModel
        {
            Id = el.GetProperty("id").GetString() ?? "",
            Type = el.GetProperty("type").GetString() ?? "",
        };
        step.Label = el.TryGetProperty("label", out var label) ? label.GetString() : null;
        step.TimeoutMs = intProp("timeoutMs");
        step.DelayBeforeMs = intProp("delayBeforeMs");
        step.DelayAfterMs = intProp("delayAfterMs");
        // Only a literal true sets the flag; false, absent or the string "true" all give false, so
        // this never leaves null.
        step.ContinueOnError = el.TryGetProperty("continueOnError", out var coe) && coe.ValueKind == JsonValueKind.True;
        step.Selector = el.TryGetProperty("selector", out var sel)
            ? JsonSerializer.Deserialize<SelectorModel>(sel, JsonDefaults.Options) : null;
        // Without params the step holds a default JsonElement whose ValueKind is Undefined.
        step.Params = el.TryGetProperty("params", out var p) ? p : default;
        step.Condition = el.TryGetProperty("condition", out var c)
            ? JsonSerializer.Deserialize<ConditionModel>(c, JsonDefaults.Options) : null;
        step.WhileCondition = el.TryGetProperty("whileCondition", out var wc)
            ? JsonSerializer.Deserialize<ConditionModel>(wc, JsonDefaults.Options) : null;
        step.Then = branch("then");
        step.Else = branch("else");
        step.Body = branch("body");
        step.Fallback = branch("fallback");
        return step;
    }

    public static List<StepModel> ParseSteps(JsonElement arr)
    {
        var list = new List<StepModel>();
        // Missing, null or object input yields an empty list instead of throwing.
        if (arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var el in arr.EnumerateArray()) list.Add(ParseStepElement(el));
        return list;
    }

    /// <summary>
    /// Sequências do doc indexadas por id: nome, nomes dos parâmetros e corpo.
    /// Sequências sem id são ignoradas.
    /// </summary>
    public static Dictionary<string, SequenceModel> ParseSequences(JsonElement root)
    {
        var result = new Dictionary<string, SequenceModel>();
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("sequences", out var seqs) ||
            seqs.ValueKind != JsonValueKind.Array) return result;

        foreach (var seq in seqs.EnumerateArray())
        {
            var id = seq.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            // A sequence whose id is missing, null or empty is skipped.
            if (string.IsNullOrEmpty(id)) continue;

            var parameters = new List<string>();
            if (seq.TryGetProperty("params", out var ps) && ps.ValueKind == JsonValueKind.Array)
            {
                foreach (var prm in ps.EnumerateArray())
                {
                    // Entries without a non-empty string name are dropped; the rest keep document
                    // order.
                    if (prm.TryGetProperty("name", out var pn) && pn.GetString() is { Length: > 0 } pname)
                        parameters.Add(pname);
                }
            }

            // With a repeated id, the later sequence replaces the earlier one.
            result[id] = new SequenceModel
            {
                Id = id,
                Name = seq.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                Params = parameters,
                Body = seq.TryGetProperty("body", out var body) ? ParseSteps(body) : [],
            };
        }
        return result;
    }
}

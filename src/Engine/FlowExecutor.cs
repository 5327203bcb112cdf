using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Executa uma sequência de passos em ordem, de forma preguiçosa: o chamador enumera e recebe cada
/// resultado assim que o passo termina.
///
/// Fallback: quando um passo falha, não está marcado para continuar no erro e tem uma sequência de
/// fallback declarada (StepModel.Fallback), o executor roda esse fallback; se o fallback não falhar,
/// o passo principal é dado como recuperado e o fluxo segue. Sem fallback, a falha encerra o fluxo.
/// </summary>
public sealed class FlowExecutor
{
    private readonly StepExecutor _steps;

    public FlowExecutor(StepExecutor steps) => _steps = steps;

    /// <summary>
    /// Sequências (fluxos componentes) disponíveis para o passo de chamada (nav.call_flow).
    /// </summary>
    public void SetSequences(Dictionary<string, SequenceModel> sequences) => _steps.SetSequences(sequences);

    /// <summary>
    /// Nothing runs until the result is enumerated, and stopping the enumeration early skips the
    /// remaining steps.
    /// </summary>
    public IEnumerable<StepResultModel> Execute(IEnumerable<StepModel> steps, Dictionary<string, object?> context)
        => RunList(steps, context, new FlowOutcome());

    /// <summary>
    /// A single instance is shared by reference through nested RunList calls, so a failure at any
    /// fallback depth stops the outer flow too.
    /// </summary>
    private sealed class FlowOutcome { public bool Failed; }

    private IEnumerable<StepResultModel> RunList(IEnumerable<StepModel> steps, Dictionary<string, object?> context, FlowOutcome outcome)
    {
        foreach (var step in steps)
        {
            var result = _steps.Execute(step, context);
            yield return result;

            // fim de fluxo voluntário: encerra os passos restantes sem marcar falha, mesmo que o resultado seja !ok.
            if (result.EndFlow)
                break;

            if (!result.Ok)
            {
                // A null ContinueOnError counts as false.
                if (!(step.ContinueOnError ?? false))
                {
                    // o fallback roda com o mesmo outcome: se ele falhar, o fluxo inteiro para.
                    if (step.Fallback is { Count: > 0 } && step.Type != "end")
                    {
                        foreach (var fb in RunList(step.Fallback, context, outcome))
                            yield return fb;
                        if (outcome.Failed)
                            break;
                        // The caller sees the failed result first, then the fallback results, then
                        // this synthetic ok result with the failed step's id.
                        yield return new StepResultModel { StepId = step.Id, Ok = true, Detail = "recuperado pelo fallback" };
                    }
                    else
                    {
                        outcome.Failed = true;
                        break;
                    }
                }
            }
        }
    }
}

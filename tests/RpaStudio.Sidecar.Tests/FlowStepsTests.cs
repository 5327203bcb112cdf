/*
 * Runs small flows through the executor that Harness builds and checks the control-flow and data
 * steps: number and date calculation, input validation, variable resolution, if, loop, forEach,
 * runSequence, failure recovery, clipboard and screenshot. xUnit makes a new class instance per
 * test, so each test gets a fresh executor and a context starting at n = "0". The highlight
 * overlay is static and shared.
 */
using System.Text.Json;
using System.Windows.Forms;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;
using static RpaStudio.Sidecar.Tests.Harness;

namespace RpaStudio.Sidecar.Tests;

public class FlowStepsTests
{
    static readonly HighlightOverlay Overlay = HighlightOverlay.StartOnOwnThread();
    /// <summary>
    /// Adds 1 to n with no decimals and saves it back, so "0" becomes "1", then "2", and so on.
    /// </summary>
    const string Inc = "{'id':'inc','type':'numberCalc','params':{'value':'{{n}}','op':'add','operand':'1','decimals':0,'saveTo':'n'}}";
    readonly FlowExecutor _flow = Flow(Overlay);
    readonly Dictionary<string, object?> _ctx = new() { ["n"] = "0" };

    /// <summary>
    /// Numbers use a comma for decimals and a dot for thousands. "3.204,50" + "0,5" gives 3205,
    /// shown with 2 decimals as "3205,00". A missing op just rounds "2,345" to "2,35". An empty
    /// separator drops it: 32,5 → "3250". Asking for 9 decimals yields only 6.
    /// </summary>
    [Theory]
    [InlineData("numberCalc", "'value':'3.204,50','op':'add','operand':'0,5'", "3205,00")]
    [InlineData("numberCalc", "'value':'10','op':'div','operand':'3','decimals':3,'decimalSeparator':'.'", "3.333")]
    [InlineData("numberCalc", "'value':'2,345'", "2,35")]
    [InlineData("numberCalc", "'value':'-1,5','op':'mul','operand':'2','decimals':0", "-3")]
    [InlineData("numberCalc", "'value':'32,5','decimalSeparator':''", "3250")]
    [InlineData("numberCalc", "'value':'1','op':'sub','operand':'{{n}}','decimals':9", "1,000000")]
    [InlineData("dateCalc", "'value':'31/01/2024','inputFormat':'dd/MM/yyyy','addDays':1", "01022024")]
    [InlineData("dateCalc", "'value':'2024-03-01','inputFormat':'yyyy-MM-dd','outputFormat':'dd/MM/yyyy','addDays':-1", "29/02/2024")]
    public void CalcStoresTheResult(string type, string prms, string expected)
    {
        // saveTo is always 'r', and the result must appear both in the context and as the step
        // Output.
        var r = _flow.Run("[{'id':'c','type':'" + type + "','params':{" + prms + ",'saveTo':'r'}}]", _ctx).Single();
        Assert.True(r.Ok, r.Error);
        Assert.Equal(expected, _ctx["r"]);
        Assert.Equal(expected, r.Output);
    }

    [Fact]
    public void DateCalcWithoutValueStartsFromToday()
    {
        _flow.Run("[{'id':'c','type':'dateCalc','params':{'saveTo':'r'}}]", _ctx);
        Assert.Equal(DateTime.Today.ToString("ddMMyyyy"), _ctx["r"]);
    }

    /// <summary>
    /// The Set step after the invalid step shows the flow stops: there is a single result and
    /// neither r nor depois is written. An unknown placeholder such as {{nada}} stays literal, and
    /// dateCalc's default input format is ddMMyyyy, which rejects day 32.
    /// </summary>
    [Theory]
    [InlineData("numberCalc", "'value':'1'", "saveTo ausente")]
    [InlineData("numberCalc", "'value':'abc','saveTo':'r'", "Valor \"abc\" não é um número")]
    [InlineData("numberCalc", "'value':'1','op':'add','operand':'x','saveTo':'r'", "Segundo número \"x\" não é um número")]
    [InlineData("numberCalc", "'value':'1','op':'div','operand':'0,00','saveTo':'r'", "Divisão por zero")]
    [InlineData("numberCalc", "'value':'1','op':'pow','operand':'2','saveTo':'r'", "Operação desconhecida: pow")]
    [InlineData("dateCalc", "'value':'1'", "saveTo ausente")]
    [InlineData("dateCalc", "'value':'32012024','saveTo':'r'", "Data \"32012024\" não casa com o formato de entrada \"ddMMyyyy\"")]
    [InlineData("defineVariables", "", "assignments ausente")]
    [InlineData("forEach", "'items':'[1]'", "itemVar ausente")]
    [InlineData("forEach", "'items':'{{nada}}','itemVar':'i'", "items não é uma lista JSON: \"{{nada}}\"")]
    [InlineData("runSequence", "'sequenceId':'nada'", "Sub-rotina \"nada\" não encontrada")]
    [InlineData("zap", "", "Tipo de passo desconhecido: zap")]
    public void AnInvalidStepFailsAndStopsTheFlow(string type, string prms, string error)
    {
        var r = _flow.Run("[{'id':'c','type':'" + type + "','params':{" + prms + "}}," + Set("depois", "1") + "]", _ctx);
        Assert.False(Assert.Single(r).Ok);
        Assert.StartsWith(error, r[0].Error);
        Assert.False(_ctx.ContainsKey("r") || _ctx.ContainsKey("depois"));
    }

    [Fact]
    public void VariablesResolveFromEarlierAssignments()
    {
        _ctx["pedido"] = "{\"itens\":[{\"cod\":\"A1\"}]}";
        // pedido is JSON text, so the path itens[0].cod resolves to A1. b sees a from the same
        // assignments list because they are applied in order. The unknown {{nada}} is kept
        // verbatim.
        var r = _flow.Run("[{'id':'d','type':'defineVariables','params':{'assignments':[{'name':'a','value':'{{pedido.itens[0].cod}}'},{'name':'b','value':'{{a}}-2'}]}},"
            + Set("c", "{{b}}/{{nada}}") + "]", _ctx);
        Assert.All(r, x => Assert.True(x.Ok));
        Assert.Equal("A1-2/{{nada}}", _ctx["c"]);
    }

    /// <summary>
    /// contains ignores case. gt/lt compare as numbers, since as strings "10" would sort before
    /// "9". neq is not-equal.
    /// </summary>
    [Theory]
    [InlineData("Pedido 12", "contains", "PEDIDO", "then")]
    [InlineData("abc", "matches", "^a.c$", "then")]
    [InlineData("10", "gt", "9", "then")]
    [InlineData("10", "lt", "9", "else")]
    [InlineData("a", "neq", "a", "else")]
    public void IfRunsTheBranchTheConditionPicks(string left, string op, string right, string branch)
    {
        _ctx["v"] = left;
        var r = _flow.Run(("[{'id':'i','type':'if','condition':{'left':'{{v}}','op':'OP','right':'RIGHT'},'then':[" + Set("r", "then")
            + "],'else':[" + Set("r", "else") + "]}]").Replace("OP", op).Replace("RIGHT", right), _ctx);
        Assert.True(r.Single().Ok);
        Assert.Equal(branch, _ctx["r"]);
    }

    /// <summary>
    /// With a whileCondition, the loop stops once n reaches 3, well before 10 passes. Without one,
    /// it runs exactly times passes.
    /// </summary>
    [Theory]
    [InlineData(10, "'whileCondition':{'left':'{{n}}','op':'lt','right':'3'},", "3")]
    [InlineData(2, "", "2")]
    public void LoopRepeatsUpToTimesWhileTheConditionHolds(int times, string condition, string expected)
    {
        var r = _flow.Run("[{'id':'l','type':'loop','params':{'times':" + times + "}," + condition + "'body':[" + Inc + "]}]", _ctx);
        Assert.True(r.Single().Ok);
        Assert.Equal(expected, _ctx["n"]);
    }

    [Fact]
    public void EndInsideALoopEndsTheWholeFlow()
    {
        // The if has no op and fires when n is 2, so a missing op tests equality. The end result
        // is the only one returned, its message is resolved at that moment, and depois never runs.
        var r = _flow.Run("[{'id':'l','type':'loop','params':{'times':5},'body':[" + Inc
            + ",{'id':'i','type':'if','condition':{'left':'{{n}}','right':'2'},'then':[{'id':'e','type':'end','params':{'message':'parou em {{n}}'}}]}]},"
            + Set("depois", "1") + "]", _ctx);
        var end = Assert.Single(r);
        Assert.True(end.EndFlow);
        Assert.Equal("parou em 2", end.Output);
        Assert.False(_ctx.ContainsKey("depois"));
    }

    [Theory]
    [InlineData("['a',{'k':1},2]")]
    [InlineData("'{{lista}}'")]
    public void ForEachRunsTheBodyPerItem(string items)
    {
        // Items come either inline or as a placeholder holding JSON text. Objects become compact
        // JSON and numbers become plain text, and acc starts empty, hence the leading "|".
        _ctx["lista"] = "[\"a\",{\"k\":1},2]";
        _ctx["acc"] = "";
        var r = _flow.Run("[{'id':'f','type':'forEach','params':{'items':" + items + ",'itemVar':'it'},'body':[" + Set("acc", "{{acc}}|{{it}}") + "]}]", _ctx);
        Assert.True(r.Single().Ok);
        Assert.Equal("|a|{\"k\":1}|2", _ctx["acc"]);
    }

    [Fact]
    public void ForEachStopsAtTheFirstFailingItem()
    {
        // "1" succeeds as "1,00", "x" fails, and "3" is never reached. The reported result is the
        // failing body step b rather than the forEach.
        var r = _flow.Run("[{'id':'f','type':'forEach','params':{'items':['1','x','3'],'itemVar':'it'},'body':[{'id':'b','type':'numberCalc','params':{'value':'{{it}}','saveTo':'ultimo'}}]}]", _ctx);
        Assert.Equal("b", Assert.Single(r).StepId);
        Assert.False(r[0].Ok);
        Assert.Equal("1,00", _ctx["ultimo"]);
    }

    [Fact]
    public void RunSequencePassesArgsAndStopsRecursion()
    {
        // soma adds a=4 and b=3 into total "7". rec increments n and then calls itself, and that
        // nested call is refused.
        _flow.SetSequences(FlowJson.ParseSequences(Json("{'sequences':[{'id':'soma','params':[{'name':'a'},{'name':'b'}],'body':[{'id':'s','type':'numberCalc',"
            + "'params':{'value':'{{a}}','op':'add','operand':'{{b}}','decimals':0,'saveTo':'total'}}]},"
            + "{'id':'rec','name':'Recursiva','body':[" + Inc + ",{'id':'again','type':'runSequence','params':{'sequenceId':'rec'}}]}]}")));
        _ctx["x"] = "4";
        // r1 raises n to 1 and fails inside on "again". continueOnError lets r2 run the body
        // again, which only works because the failed call released rec.
        var r = _flow.Run("[{'id':'call','type':'runSequence','params':{'sequenceId':'soma','args':{'a':'{{x}}','b':3}}},"
            + "{'id':'r1','type':'runSequence','continueOnError':true,'params':{'sequenceId':'rec'}},"
            + "{'id':'r2','type':'runSequence','continueOnError':true,'params':{'sequenceId':'rec'}}]", _ctx);
        Assert.Equal("7", _ctx["total"]);
        Assert.Equal("again", r[1].StepId);
        Assert.StartsWith("Sub-rotina \"Recursiva\" já está em execução", r[1].Error);
        // The stopped call left the sequence free: the next call ran its body again.
        Assert.Equal("2", _ctx["n"]);
    }

    /// <summary>
    /// The original failure is always reported first. A fallback that succeeds adds a second result
    /// for the same step id marked "recuperado pelo fallback" and lets the flow go on. A fallback
    /// that also fails stops the flow.
    /// </summary>
    [Theory]
    [InlineData("", false, false)]
    [InlineData(",'continueOnError':true", true, false)]
    [InlineData(",'fallback':[{'id':'fb','type':'setVariable','params':{'name':'fb','value':'1'}}]", true, true)]
    [InlineData(",'fallback':[{'id':'fb','type':'numberCalc','params':{'value':'x','saveTo':'r'}}]", false, false)]
    public void AFailedStepStopsTheFlowUnlessRecovered(string extra, bool continues, bool recovered)
    {
        var r = _flow.Run("[{'id':'bad','type':'numberCalc','params':{'value':'x','saveTo':'r'}" + extra + "}," + Set("depois", "1") + "]", _ctx);
        Assert.False(r[0].Ok);
        Assert.Equal(continues, _ctx.ContainsKey("depois"));
        Assert.Equal(recovered, r.Any(x => x.StepId == "bad" && x.Ok && x.Detail == "recuperado pelo fallback"));
    }

    [Fact]
    public void GetClipboardReadsTheSystemClipboard()
    {
        // The clipboard is set through UiThread.Run because Windows Forms clipboard calls need an
        // STA thread.
        UiThread.Run(() => Clipboard.SetText("copiado 123"));
        var r = _flow.Run("[{'id':'g','type':'getClipboard','params':{'saveTo':'clip'}}]", _ctx).Single();
        Assert.Equal("copiado 123", r.Output);
        Assert.Equal("copiado 123", _ctx["clip"]);
    }

    [Fact]
    public void ScreenshotOutputsAJpegOfTheScreen()
    {
        // Output is base64 text whose bytes start with the JPEG start-of-image marker FF D8 FF.
        // The image is also appended to a "screenshots" JSON array in the context.
        var r = _flow.Run("[{'id':'p','type':'screenshot','params':{'saveTo':'img'}}]", _ctx).Single();
        Assert.True(r.Ok, r.Error);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, Convert.FromBase64String((string)r.Output!).Take(3));
        Assert.Equal(r.Output, _ctx["img"]);
        Assert.Equal(1, JsonDocument.Parse((string)_ctx["screenshots"]!).RootElement.GetArrayLength());
    }
}

/*
 * Checks the text rules for matching OCR reads and UI items. GridMatch compares a read with an
 * expected value by kind and flags reads that differ only by confusable digits. OcrMatch scores
 * character similarity, NbsUi picks a list item by priority tiers, and ElementLocator matches a
 * window against whichever selector fields are set. Each case pairs an input with its exact
 * result, so changing a rule means changing the table.
 */
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Tests;

public class MatchRuleTests
{
    [Theory]
    [InlineData("007", "7", "number", GridMatch.Outcome.Yes)]
    [InlineData("Cód: 1O5", "105", "digits", GridMatch.Outcome.Yes)]
    [InlineData("xyz", "abc", "digits", GridMatch.Outcome.No)]
    [InlineData("R$ 1.234,50", "1234,50", "money", GridMatch.Outcome.Yes)]
    [InlineData("1.234", "1234,50", "money", GridMatch.Outcome.Partial)]
    [InlineData("1.235", "1234,50", "money", GridMatch.Outcome.No)]
    [InlineData("Cliente: José da Silva", "JOSE DA SILVA", null, GridMatch.Outcome.Yes)]
    [InlineData("Jose", "José Silva", "text", GridMatch.Outcome.No)]
    [InlineData("qualquer", " - ", "text", GridMatch.Outcome.No)]
    public void GridMatchComparesByKind(string read, string value, string? kind, GridMatch.Outcome expected)
        => Assert.Equal(expected, GridMatch.Compare(read, value, kind));

    [Theory]
    [InlineData("1837", "1337", "number", true)]
    [InlineData("0017", "77", "digits", true)]
    [InlineData("1837", "1337", "text", false)]
    [InlineData("1847", "1337", "digits", false)]
    [InlineData("12", "123", "digits", false)]
    [InlineData("888", "333", "number", false)]
    [InlineData("1337", "1337", "number", false)]
    public void LooksLikeOcrErrorOnlyForFewConfusableDigits(string read, string value, string kind, bool expected)
        => Assert.Equal(expected, GridMatch.LooksLikeOcrError(read, value, kind));

    [Theory]
    [InlineData("O0l5", "15")]
    [InlineData("000", "0")]
    [InlineData("abc", "")]
    [InlineData("B-12", "812")]
    public void DigitsSwapsLookalikesAndDropsLeadingZeros(string s, string expected)
        => Assert.Equal(expected, GridMatch.Digits(s));

    [Theory]
    [InlineData("R$ 1.234,56", 1234.56, true)]
    [InlineData("1.234", 1234.0, false)]
    [InlineData("12,5", 125.0, false)]
    [InlineData("-10,00", -10.0, true)]
    [InlineData("1O,5O", 10.5, true)]
    [InlineData("R$ ", null, false)]
    public void ParseMoneyTakesOnlyTwoDigitsAsCents(string s, double? value, bool cents)
    {
        var v = GridMatch.ParseMoney(s, out var hasCents);
        Assert.Equal(value, (double?)v);
        Assert.Equal(cents, hasCents);
    }

    [Theory]
    [InlineData("Total: PEÇAS", "pecas", true, false)]
    [InlineData("abc", "  ", true, false)]
    [InlineData("1234.50", "1.234,50", true, false)]
    [InlineData("R$ 10", "R$ 10,00", false, false)]
    [InlineData("1.234", "1.234,56", false, true)]
    [InlineData("1.234,00", "1.234,56", false, false)]
    public void FieldContainsAndOnlyCentsMissing(string read, string expect, bool contains, bool onlyCents)
    {
        Assert.Equal(contains, GridMatch.FieldContains(read, expect));
        Assert.Equal(onlyCents, GridMatch.OnlyCentsMissing(read, expect));
    }

    [Theory]
    [InlineData("comum", "COMUM CRM|COMUM", 1)]      // exact beats word prefix
    [InlineData("COMUM", "COMUMX|COMUM CRM", 1)]     // word prefix beats raw prefix
    [InlineData("pecas", "OFICINA|PEÇAS", 1)]
    [InlineData("CRM", "ACRMX|COMUM CRM", 1)]        // word contains beats raw contains
    [InlineData("RAPI", "X RAPIX|RAPIDFIX", 1)]      // raw prefix beats raw contains
    [InlineData("RAPI", "OFICINA|X RAPIX", 1)]
    [InlineData("13", "131|2 - 13", 1)]
    [InlineData("2", "RAPIDFIX 21|X2", -1)]
    [InlineData("  ", "A", -1)]
    [InlineData("CRM", "OFICINA", -1)]
    public void MatchItemFollowsPriorityTiers(string wanted, string items, int expected)
        => Assert.Equal(expected, NbsUi.MatchItem(wanted, items.Split('|')));

    [Theory]
    [InlineData(" PEÇAS ", "pecas")]
    [InlineData("Veículos", "veiculos")]
    public void NormalizeFoldsAccentsAndCase(string s, string expected) => Assert.Equal(expected, NbsUi.Normalize(s));

    [Fact]
    public void OcrMatchRules()
    {
        Assert.Equal("pecas01", OcrMatch.Canon("Peças - 01!"));
        // Three edits turn "kitten" into "sitting", scored against the longer length of 7; two
        // empty strings count as identical.
        Assert.Equal(1 - 3 / 7.0, OcrMatch.CharSimilarity("kitten", "sitting"), 6);
        Assert.Equal(1, OcrMatch.CharSimilarity("", ""));
        Assert.Equal(1, OcrMatch.OcrSimilarity("Cliente: JOSÉ", "jose"));
        // Canon drops the space, which leaves 14 characters with one of them wrong, so 13/14.
        Assert.Equal(13 / 14.0, OcrMatch.OcrSimilarity("Pedido aprovad0", "Pedido aprovado"), 6);
        // The closest stretch of the read counts, not the text around it.
        Assert.Equal(0.75, OcrMatch.OcrSimilarity("Cod 1284 - Loja", "1234"), 6);
        Assert.Equal(0, OcrMatch.OcrSimilarity("", "abc"));
        Assert.Equal("001", OcrMatch.LeadingDigits("  001 - EMPRESA X"));
        Assert.Equal("", OcrMatch.LeadingDigits("EMPRESA 001"));
    }

    [Theory]
    [InlineData("Note*", null, null, "Notepad", "x", "c", true)]
    [InlineData("Note*", null, null, "My Notepad", "x", "c", false)]
    [InlineData("PAD", null, null, "My Notepad", "x", "c", true)]
    [InlineData(null, "notepad", null, "t", "Notepad", "c", true)]
    [InlineData(null, "note", null, "t", "Notepad", "c", false)]
    [InlineData(null, null, "TForm", "t", "x", "tform", true)]
    [InlineData(null, null, "TForm", "t", "x", "TForm1", false)]
    [InlineData(" ", null, null, "t", "x", "c", true)]
    public void MatchesWindowBySetFields(string? t, string? p, string? c, string title, string process, string cls, bool expected)
        => Assert.Equal(expected, ElementLocator.MatchesWindow(new SelectorWindow { Title = t, ProcessName = p, ClassName = c }, title, process, cls));
}

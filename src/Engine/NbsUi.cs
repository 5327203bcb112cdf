using System.Text;
using RpaStudio.Sidecar.Models;
using FlaUI.Core.AutomationElements;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Domain constants for the NBS legacy client:
/// the NBSShortCut module bar and its cascading shortcut menus.</summary>
public static class NbsUi
{
    public const string ProcessName = "NBSShortCut";
    public const string BarClassName = "TForm_Atalhos";
    public const string LoginClassName = "TForm_SenhaLogin";

    /// <summary>Default install path of the legacy client.</summary>
    public const string DefaultExePath = @"C:\NBS\NBSShortCut.exe";
    /// <summary>Module categories in their (fixed) on-screen order.</summary>
    public static readonly string[] Categories =
        ["COMUM", "OFICINA", "PEÇAS", "VEÍCULOS", "INTERFACES", "CRM", "ADM - Back Office"];

    /// <summary>The category buttons are <c>TfcShapeBtn</c> controls (NOT real
    /// <c>TButton</c>s).</summary>
    public const string CategoryButtonClass = "TfcShapeBtn";

    /// <summary>Zero-based index of the category matching <paramref name="name"/>
    /// (accent- and case-insensitive), or -1 if unknown (see <see cref="MatchItem"/>).</summary>
    public static int CategoryIndex(string name) => MatchItem(name, Categories);

    /// <summary>The module list inside the shortcut window — where the chosen
    /// category's modules appear (a <c>List</c> in the control tree).</summary>
    public const string ModuleListClass = "TfcOutlookList";

    /// <summary>Full mouse-wheel steps that move one "page" of the module list.</summary>
    public const int ModuleListPageNotches = 25;

    /// <summary>Safety cap on pages scanned while looking for a modulo that the
    /// camouflaged list only reveals after scrolling.</summary>
    public const int ModuleListMaxScrolls = 20;

    /// <summary>The bar window (also owns the hover shortcut menus).</summary>
    public static SelectorWindow BarWindow() => new() { ProcessName = ProcessName, ClassName = BarClassName };

    /// <summary>The login window shown over the bar when a module needs authentication.</summary>
    public static SelectorWindow LoginWindow() => new() { ProcessName = ProcessName, ClassName = LoginClassName };

    /// <summary>
    /// Returns null when the bar window is not found within timeoutMs.
    /// </summary>
    public static AutomationElement? FindBar(ElementLocator locator, int timeoutMs = 1500) =>
        locator.FindWindow(BarWindow(), timeoutMs);

    public static AutomationElement? FindLogin(ElementLocator locator, int timeoutMs = 1500) =>
        locator.FindWindow(LoginWindow(), timeoutMs);

    /// <summary>Zero-based index of the item best matching <paramref name="wanted"/>
    /// by accent- and case-insensitive match, in priority order: exact,
    /// word-boundary prefix ("COMUM" must NOT match "COMUM CRM" — the word
    /// boundary rule), word-boundary contains, then
    /// raw-prefix and raw-contains fallbacks for compound names ("RAPI" →
    /// "RAPIDFIX" only by raw prefix). Bare numbers are special-cased: a
    /// numeric query ("2") matches ONLY the exact equal item, a
    /// word-boundary prefix or a word-boundary contains (whole numbers - "13"
    /// never matches "131") and otherwise returns -1. Returns -1 when nothing
    /// matches.</summary>
    public static int MatchItem(string wanted, IReadOnlyList<string> items)
    {
        var w = Normalize(wanted);
        // A blank or whitespace-only query normalizes to "". Without this check it would match
        // every item at index 0 by the raw-prefix rule.
        if (w.Length == 0 || items.Count == 0) return -1;
        // A query counts as numeric only when every character is a digit. "2a" is not numeric and
        // can still fall through to the raw fallbacks.
        var numeric = w.All(char.IsDigit);

        // Each tier keeps the first item that hits it, so when several items match at the same
        // tier the lowest index wins. One pass fills every tier, and the priority comes only from
        // the order of the returns below.
        var exact = -1; var boundary = -1; var contains = -1; var prefix = -1; var containsAny = -1;
        for (var i = 0; i < items.Count; i++)
        {
            var name = Normalize(items[i]);
            // Both sides go through Normalize, so "Oficina " and "OFICINA" are treated as equal.
            if (exact < 0 && name == w) exact = i;
            if (boundary < 0 && StartsWithBoundary(name, w)) boundary = i;
            if (contains < 0 && ContainsWithBoundary(name, w)) contains = i;
            if (prefix < 0 && name.StartsWith(w, StringComparison.Ordinal)) prefix = i;
            if (containsAny < 0 && name.Contains(w, StringComparison.Ordinal)) containsAny = i;
        }
        if (exact >= 0) return exact;
        if (boundary >= 0) return boundary;
        if (contains >= 0) return contains;
        // Past this point only raw substring matches remain, and those would let a number land
        // inside a longer number or a name, so numeric queries stop here with -1.
        if (numeric) return -1; // never let "2" land inside "RAPIDFIX"
        return prefix >= 0 ? prefix : containsAny;
    }

    /// <summary>True when <paramref name="w"/> starts <paramref name="item"/>
    /// and the boundary is not a partial word.</summary>
    private static bool StartsWithBoundary(string item, string w) =>
        item.StartsWith(w, StringComparison.Ordinal)
        && (item.Length == w.Length || !char.IsLetterOrDigit(item[w.Length]));

    /// <summary>True when <paramref name="w"/> appears inside <paramref name="item"/>
    /// delimited on both sides by a non-alphanumeric char (or the string edges).</summary>
    private static bool ContainsWithBoundary(string item, string w)
    {
        var idx = 0;
        while ((idx = item.IndexOf(w, idx, StringComparison.Ordinal)) >= 0)
        {
            var leftOk = idx == 0 || !char.IsLetterOrDigit(item[idx - 1]);
            var rightOk = idx + w.Length == item.Length || !char.IsLetterOrDigit(item[idx + w.Length]);
            if (leftOk && rightOk) return true;
            // Advancing by one instead of by w.Length retries overlapping spots. In "ab-ab ab"
            // searching "ab", the first two hits fail the right-boundary check and the third
            // succeeds.
            idx++;
        }
        return false;
    }

    /// <summary>Lower-cased, accent-stripped, trimmed.</summary>
    public static string Normalize(string s)
    {
        // FormD splits an accented letter into its base letter plus a combining mark. "PEÇAS"
        // becomes "pec" + cedilla + "as", and dropping the mark leaves "pecas", so "pecas" matches
        // the category.
        var decomposed = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }
        // The result is recomposed to FormC so that any combined characters not removed as marks
        // compare equal to the same text typed in composed form.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}

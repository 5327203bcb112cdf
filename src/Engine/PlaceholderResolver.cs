using System.Text.Json;
using System.Text.RegularExpressions;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Resolve placeholders {{...}} em textos: credenciais ({{credential:entidade.campo}}) e valores do
/// contexto ({{raiz}} ou {{raiz.trilha}}, com a trilha navegando o valor como JSON).
/// </summary>
public sealed class PlaceholderResolver
{
    /// <summary>
    /// The key is everything between {{ and }} with no '}' in it, so a '}' inside the key prevents
    /// a match.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{([^}]+)\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Nome da raiz: o maior prefixo [A-Za-z_$][\w$]* da chave; o restante é a trilha.
    /// </summary>
    private static readonly Regex RootRe = new(@"^[A-Za-z_$][\w$]*", RegexOptions.Compiled);

    // UM segmento da trilha por vez: .nome, [n], ["chave"] ou ['chave'].
    private static readonly Regex SegRe = new(@"^(?:\.([A-Za-z_$][\w$]*)|\[(\d+)\]|\[""([^""]*)""\]|\['([^']*)'\])", RegexOptions.Compiled);

    private readonly CredentialProvider _credentials;

    public PlaceholderResolver(CredentialProvider credentials)
    {
        _credentials = credentials;
    }

    public string Resolve(string template, IReadOnlyDictionary<string, object?> context)
    {
        return Placeholder.Replace(template, match =>
        {
            // Outer spaces are ignored: "{{ nome }}" resolves like "{{nome}}".
            var key = match.Groups[1].Value.Trim();

            if (key.StartsWith("credential:", StringComparison.OrdinalIgnoreCase))
            {
                var body = key["credential:".Length..];
                // Splits at the first dot: "credential:erp.senha.x" → entity "erp", field
                // "senha.x". A key with no dot is left as written.
                var entityEnd = body.IndexOf('.');
                if (entityEnd < 0) return match.Value;
                var entity = body[..entityEnd];
                var field = body[(entityEnd + 1)..];
                // An unresolved credential keeps the placeholder text instead of becoming empty.
                return _credentials.TryResolve(entity, field, out var val) ? val : match.Value;
            }

            var root = RootRe.Match(key);
            if (!root.Success) return match.Value;
            var name = root.Value;
            // An unknown or null root also keeps the placeholder text; only path failures below
            // turn into "".
            if (!context.TryGetValue(name, out var raiz) || raiz == null) return match.Value;
            var texto = raiz.ToString() ?? "";

            // a forma nua {{raiz}} (sem trilha) responde o texto do valor
            var trilha = key[name.Length..];
            // E.g. with context a = "{\"n\":[\"x\"]}", {{a}} gives the whole text and {{a.n[0]}}
            // gives x.
            if (trilha.Length == 0) return texto;

            // com trilha, o texto do valor é parseado como JSON. Trilha em valor inválido ou campo
            // inexistente vira vazio, nunca crash.
            try
            {
                using var doc = JsonDocument.Parse(texto);
                var node = doc.RootElement;
                while (trilha.Length > 0)
                {
                    var seg = SegRe.Match(trilha);
                    // Any text that is not a valid segment, such as a space or "[-1]", gives "".
                    if (!seg.Success) return "";
                    trilha = trilha[seg.Length..];

                    if (seg.Groups[2].Success)
                    {
                        // A very long digit run overflows int.Parse; the catch below turns that
                        // into "".
                        int i = int.Parse(seg.Groups[2].Value);
                        if (node.ValueKind != JsonValueKind.Array || i < 0 || i >= node.GetArrayLength()) return "";
                        node = node[i];
                    }
                    else
                    {
                        var prop = seg.Groups[1].Success ? seg.Groups[1].Value
                                 : seg.Groups[3].Success ? seg.Groups[3].Value
                                 : seg.Groups[4].Value;
                        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(prop, out var filho)) return "";
                        node = filho;
                    }
                }

                // Strings come back unquoted and null becomes ""; numbers, booleans, objects and
                // arrays come back as raw JSON text.
                return node.ValueKind switch
                {
                    JsonValueKind.String => node.GetString() ?? "",
                    JsonValueKind.Null => "",
                    _ => node.GetRawText()
                };
            }
            catch
            {
                return "";
            }
        });
    }

    /// <summary>True se o texto contém algum placeholder de credencial (para nunca logar esse campo).</summary>
    public bool ContainsCredential(string text)
    {
        // Checks every placeholder, not just the first, with the same trim and case-insensitive
        // prefix that Resolve uses.
        return Placeholder.IsMatch(text) &&
               Placeholder.Matches(text).Cast<Match>().Any(m => m.Groups[1].Value.Trim().StartsWith("credential:", StringComparison.OrdinalIgnoreCase));
    }
}

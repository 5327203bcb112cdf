/*
 * Resolves {{...}} placeholders against a variable context and credentials. A variable holding
 * JSON can be walked with dots and with bracketed indexes or keys, and a path that misses inside
 * it gives an empty string. An unknown or null variable leaves the placeholder as written.
 * Credential placeholders ignore case and spacing, and they stay as written when the field is
 * missing or unknown.
 */
using RpaStudio.Sidecar.Engine;

namespace RpaStudio.Sidecar.Tests;

public class PlaceholderResolverTests
{
    private static readonly PlaceholderResolver Resolver = new(new CredentialProvider());

    private static readonly Dictionary<string, object?> Ctx = new()
    {
        ["nome"] = "Ana",
        ["a"] = "{\"n\":[\"x\",{\"k v\":5}],\"s\":null}",
        ["nulo"] = null,
    };

    [Theory]
    [InlineData("oi {{ nome }}, {{a.n[0]}}", "oi Ana, x")]
    [InlineData("{{a.n[1][\"k v\"]}}", "5")]
    [InlineData("{{a.n[1]['k v']}}", "5")]
    [InlineData("{{a.n[1]}}", "{\"k v\":5}")]
    [InlineData("[{{a.s}}]", "[]")]
    [InlineData("[{{a.n[2]}}]", "[]")]
    [InlineData("[{{a.z}}]", "[]")]
    [InlineData("[{{a .n}}]", "[]")]
    [InlineData("[{{nome.x}}]", "[]")]
    [InlineData("{{outro.x}}", "{{outro.x}}")]
    [InlineData("{{nulo}}", "{{nulo}}")]
    [InlineData("{{credential:demo.user}}", "usuario")]
    [InlineData("{{ CREDENTIAL:DEMO.USER }}", "usuario")]
    [InlineData("{{credential:demo.nada}}", "{{credential:demo.nada}}")]
    [InlineData("{{credential:demo}}", "{{credential:demo}}")]
    public void Resolve(string template, string expected) =>
        Assert.Equal(expected, Resolver.Resolve(template, Ctx));

    [Theory]
    [InlineData("{{nome}} e {{ Credential:erp.senha }}", true)]
    [InlineData("{{nome}}", false)]
    [InlineData("credential:erp.senha", false)]
    public void ContainsCredential(string text, bool expected) =>
        Assert.Equal(expected, Resolver.ContainsCredential(text));
}

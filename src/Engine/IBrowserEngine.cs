namespace RpaStudio.Sidecar.Engine;

/// <summary>Backend dos passos de navegador (ver <see cref="ExtensionBrowserEngine"/>).</summary>
public interface IBrowserEngine : IDisposable
{
    bool IsOpen { get; }
    void Open(string browser, bool headless, int pageLoadTimeoutMs);
    void Navigate(string url);
    void Back();
    void Forward();
    void Refresh();
    string CurrentUrl { get; }
    string Title { get; }
    (bool ok, int count) WaitFor(string by, string selector, string state, int timeoutMs);
    void Click(string by, string selector, int index, int timeoutMs);
    void Fill(string by, string selector, string text, bool clearFirst, int index, int timeoutMs);
    void SelectOption(string by, string selector, string optionBy, string option, int index, int timeoutMs);
    void Hover(string by, string selector, int index, int timeoutMs);
    void Upload(string by, string selector, string path, int index, int timeoutMs);
    string GetText(string by, string selector, int index, int timeoutMs);
    string GetValue(string by, string selector, int index, int timeoutMs);
    string GetHtml(string by, string selector, string kind, int index, int timeoutMs);
    string GetAttribute(string by, string selector, string attribute, int index, int timeoutMs);
    string GetTexts(string by, string selector);
    (bool open, string text) CheckAlert(string action);
    (bool open, string text) CheckDomModal(string selector);
    void SwitchTab(string which, int index, string match);
    string ExecuteScript(string script);
}

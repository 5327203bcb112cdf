namespace RpaStudio.Sidecar.Engine;

public static class OcrMatch
{
    public static string Canon(string s) => throw new NotImplementedException();
    public static double CharSimilarity(string a, string b) => throw new NotImplementedException();
    public static double OcrSimilarity(string read, string expected) => throw new NotImplementedException();
    public static string LeadingDigits(string s) => throw new NotImplementedException();
}

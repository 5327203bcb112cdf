namespace RpaStudio.Sidecar;

public static class Program
{
    [STAThread]
    public static int Main() => 0;
}

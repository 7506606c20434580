namespace Annotations
{
    /// <summary>The program's entry point (StartupObject): the real start, AppLauncher.Launch.</summary>
    internal static class Startup
    {
        [System.STAThread]
        private static void Main(string[] args) => AppLauncher.Launch(args);
    }
}

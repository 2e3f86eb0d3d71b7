/*
 * Entry point for dependency setup, which delegates to the Visual C++ 2015 redistributable
 * installer.
 */
namespace DependencyInstaller
{
    public static class Runner
    {
        public static void Run()
        {
            VisualCppRedistributable2015Installer.Run();
        }
    }
}

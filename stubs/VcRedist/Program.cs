// Stand-in for Microsoft's vc_redist.x64.exe: records the Visual C++ 2015 x64 runtime as installed,
// the one thing DependencyInstaller checks, and exits 0.
using Microsoft.Win32;

namespace VcRedist
{
    class Program
    {
        static void Main(string[] args)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                // Ignores its arguments and copies no runtime files, unlike vc_redist.x64.exe,
                // which installs them.
                key.SetValue("Installed", 1, RegistryValueKind.DWord);
            }
        }
    }
}

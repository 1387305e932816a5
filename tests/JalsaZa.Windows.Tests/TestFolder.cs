using System.Runtime.CompilerServices;

namespace JalsaZa.Windows.Tests;

internal static class TestFolder
{
    // AppPaths lives under LocalApplicationData, which follows XDG_DATA_HOME on Linux; it must
    // point at a folder that exists before AppPaths is first read.
    [ModuleInitializer]
    internal static void UseFreshLocalApplicationData()
    {
        var folder = Directory.CreateTempSubdirectory("elroro-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}

// GenerateAssemblyInfo is off (AssemblyInfo.cs holds the attributes), so this one is written here.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SyveTor.Tests")]

/// <summary>
/// Version constants read by AssemblyInfo.cs.
/// </summary>
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "1.5.0.0";
    internal const string AssemblyFileVersion = "1.5.0.0";
    internal const string AssemblyName = "Resto.Front.Api.SyveTor";
    internal const string AssemblyInformationalVersion = "1.5.0";
    internal const string AssemblyConfiguration = "Release";
}

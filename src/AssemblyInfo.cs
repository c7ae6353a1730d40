using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;

// Plugin name displayed in taskbar and window title
[assembly: PluginName("SyveTor")]

// When right-clicking on explorer file name, in file properties, on "details" tab you may see defined below fields
[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyTitle(ThisAssembly.AssemblyName)]
[assembly: AssemblyDescription("SyveTor API")]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]

// Localization language for strings in plugin
// For example RU_RU only if you use only russian strings or EN_US only if all strings in English
[assembly: NeutralResourcesLanguage("EN_US")]

[assembly: AssemblyConfiguration(ThisAssembly.AssemblyConfiguration)]

[assembly: ComVisible(false)]

using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

[assembly: ComVisible(false)]
[assembly: AssemblyFileVersion("3.4.4.17")]
[assembly: AssemblyInformationalVersion("3.4.4+17.554d8e8f9d")]

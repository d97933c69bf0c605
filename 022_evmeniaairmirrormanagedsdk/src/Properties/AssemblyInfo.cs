using System.Runtime.CompilerServices;

// The tests read the native SDK stand-in's state compiled into this assembly.
[assembly: InternalsVisibleTo("Fennedor.Tests")]

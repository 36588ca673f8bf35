using System.Reflection;

[assembly: AssemblyVersion("0.128.1.0")]

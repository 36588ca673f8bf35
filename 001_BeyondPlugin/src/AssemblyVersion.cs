using System.Reflection;

[assembly: AssemblyVersion("0.131.29.0")]

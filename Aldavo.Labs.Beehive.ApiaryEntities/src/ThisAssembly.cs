[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "4.0.335.56198";
    internal const string AssemblyInformationalVersion = "4.0.335+db860b9f7f";
    internal const string AssemblyName = "Aldavo.Labs.Beehive.ApiaryEntities";
    internal const string AssemblyTitle = "Aldavo.Labs.Beehive.ApiaryEntities";
    internal const string AssemblyVersion = "4.0.0.0";
    internal const string GitCommitId = "db860b9f7f8f9519b9f31803c529a1aab3672615";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Aldavo.Labs.Beehive.ApiaryEntities";
    public static readonly System.DateTime GitCommitDate = new System.DateTime(638923135540000000L, System.DateTimeKind.Utc);
}

/*
 * Exposes the build's assembly and source-control identity as constants and one read-only date, so
 * other code can read version details without reflection.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[assembly: GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.5.119.9565")]

#pragma warning disable

namespace Aldavo.Labs.Beehive.QueenBee.Core;

/// <summary>
/// Kept out of code coverage because it holds only data and no logic to test.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// A static readonly field rather than a const, since C# does not allow DateTime constants; the
    /// value is built from ticks and marked as UTC.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638285202040000000, global::System.DateTimeKind.Utc);

    internal const global::System.String AssemblyConfiguration = "Release";
    internal const global::System.String AssemblyFileVersion = "4.0.167.32787";
    internal const global::System.String AssemblyInformationalVersion = "4.0.167+80130630c0";
    internal const global::System.String AssemblyName = "Aldavo.Labs.Beehive.QueenBee.Core";
    internal const global::System.String AssemblyTitle = "Aldavo.Labs.Beehive.QueenBee.Core";
    internal const global::System.String AssemblyVersion = "4.0.0.0";
    internal const global::System.String GitCommitId = "80130630c00b49265e0d8a8f3c11950d35d30bb5";
    /// <summary>
    /// With IsPublicRelease below, lets callers tell a prerelease build from a public one.
    /// </summary>
    internal const global::System.Boolean IsPrerelease = false;
    internal const global::System.Boolean IsPublicRelease = true;
    internal const global::System.String RootNamespace = "Aldavo.Labs.Beehive.QueenBee.Core";
}

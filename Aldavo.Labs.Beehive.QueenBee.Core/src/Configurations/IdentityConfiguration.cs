/*
 * Describes the running host and application. Machine name, runtime identifier, OS architecture
 * and framework come from the runtime, and names and versions come from the entry and executing
 * assemblies. Every member is excluded from Newtonsoft JSON serialization.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Configurations;

public class IdentityConfiguration
{
	[JsonIgnore]
	public string ApiaryName
		=> Environment.MachineName;

	[JsonIgnore]
	public string ApiaryOs
		=> RuntimeInformation.RuntimeIdentifier;

	[JsonIgnore]
	public string ApiaryArchitecture
		=> RuntimeInformation.OSArchitecture.ToString();

	/// <summary>
	/// No default is given, so a caller must assign this before reading it.
	/// </summary>
	[JsonIgnore]
	public string DisplayName { get; set; } = null!;
	
	[JsonIgnore]
	public string Description { get; set; } = null!;
	
	/// <summary>
	/// Computed on every read, and throws instead of returning null when no entry assembly is
	/// available.
	/// </summary>
	[JsonIgnore]
	public string AssemblyName
		=> Assembly.GetEntryAssembly()?.GetName().Name ?? throw new Exception("AssemblyName could not be extracted from EntryAssembly");
	
	[JsonIgnore]
	public string Version
		=> Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? throw new Exception("Version could not be extracted from EntryAssembly");

	/// <summary>
	/// Reads the assembly that contains this class, so it reports the library's version rather than
	/// the host application's.
	/// </summary>
	[JsonIgnore]
	public string QueenBeeVersion
		=> Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? throw new Exception("QueenBeeVersion could not be extracted from EntryAssembly");

	[JsonIgnore]
	public readonly string NetFramework = RuntimeInformation.FrameworkDescription;
}

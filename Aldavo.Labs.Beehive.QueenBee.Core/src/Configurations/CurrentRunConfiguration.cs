using Microsoft.Extensions.Configuration;
using Sharprompt;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Configurations;

/// <summary>
/// <para>This data structure handles all those argument that are specified from
/// running on cli</para>
/// </summary>
public class CurrentRunConfiguration
{
  /// <summary>
  /// An unset DOTNET_ENVIRONMENT counts as Production, so only the exact, case-sensitive value
  /// "Development" enables development mode.
  /// </summary>
  private static readonly string? DotnetEnvironment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";
  private bool ForceRunAsService { get; set; }

  /// <summary>
  /// <para>Run Current Program instance as Service</para>
  /// <para>When true, program will be always launch regardless of UserInteractive nature,</para>
  /// <para>Turning it true, it means that just requested configuration file will be used to load params</para>
  /// </summary>
  public bool IsService => !Environment.UserInteractive || ForceRunAsService;

  /// <summary>
  /// <para>Indicate that such environment (Development or Production) is working on Development mode</para>
  /// </summary>
  public bool IsDevelopment = DotnetEnvironment == "Development";

  /// <summary>
  /// <para>Configure current running by retrieving automatically from specified args in the start application</para>
  /// <para>or prompting directly through console for missing required arguments</para>
  /// </summary>
  public void Configure()
  {
    // No prompt without a console, as IsService is already true there.
    if (!Environment.UserInteractive)
      return;

    // Defaults to No, so pressing Enter keeps the configuration prompt.
    ForceRunAsService = Prompt.Confirm("Do you want to start Program as Service instead of Configuration Prompt?", false);
  }
}

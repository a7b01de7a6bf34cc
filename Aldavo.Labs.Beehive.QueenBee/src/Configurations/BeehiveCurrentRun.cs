using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.QueenBee.Core.Configurations;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;

namespace Aldavo.Labs.Beehive.QueenBee.Configurations;

/// <summary>
/// The settings of the current run
/// </summary>
public class BeehiveCurrentRun : CurrentRunConfiguration, IBeehiveCurrentRun
{
    /// <summary>
    /// <b>True</b> when the current run is a development run
    /// </summary>
    public static bool IsDevelopmentRun => BeehiveEnvironment.Current.IsDevelopment;

    /// <inheritdoc />
    bool IBeehiveCurrentRun.IsDevelopment => IsDevelopment;

    /// <inheritdoc />
    public double CpuPercentageThresholdToRequestReassign => BeehiveEnvironment.CpuPercentageThresholdToRequestTaskPostpone;
}

/*
 * Holds process-wide settings for the hive: one shared instance of each configuration section, a
 * lazily created hardware probe, and fixed timing values. Other code reads these static members
 * directly instead of receiving them through injection, so every caller sees the same objects.
 */
using System;
using Hardware.Info;
using Aldavo.Labs.Beehive.QueenBee.Core.Configurations;

namespace Aldavo.Labs.Beehive.QueenBee.Core;

public static class BeehiveEnvironment
{
    private static IHardwareInfo? _hardwareInfo;
    /// <summary>
    /// The hardware probe is created on first access and then reused for later reads.
    /// </summary>
    public static IHardwareInfo HardwareInfo => _hardwareInfo ??= new HardwareInfo();

    public static readonly      CurrentRunConfiguration    Current         = new();
    public static readonly      IdentityConfiguration      Identity        = new();
    public static readonly      GroundControlConfiguration GroundControl   = new();
    public static readonly      DatabaseConfiguration      Database        = new();
    
    /// <summary>
    /// Set to the largest double, so any real CPU percentage compared against it stays below it.
    /// </summary>
    public const                double                     CpuPercentageThresholdToRequestTaskPostpone = double.MaxValue;

    public static readonly TimeSpan TirelessWorkerBeeDefaultTick              = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan TirelessWorkerBeeMinimumTick              = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The assignment threshold and expiration time are separate spans, of one and three minutes.
    /// </summary>
    public static readonly TimeSpan EnqueuerAssignmentDateTimeThreshold       = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan EnqueuerAssignmentExpirationTime          = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan HeartBeatTick                             = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Derived from the heartbeat tick plus a five-second margin: 10 s + 5 s = 15 s.
    /// </summary>
    public static readonly TimeSpan ActiveBeehiveHeartBeatThreshold           = HeartBeatTick.Add(TimeSpan.FromSeconds(5));
    public static readonly TimeSpan DefaultPostponeTime                       = TimeSpan.FromMinutes(2);
}

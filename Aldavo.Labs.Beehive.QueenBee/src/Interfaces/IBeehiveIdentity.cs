namespace Aldavo.Labs.Beehive.QueenBee.Interfaces;

/// <summary>
/// Interface to describe an Apiary
/// </summary>
public interface IBeehiveIdentity
{
    /// <summary>
    /// Name of the apiary
    /// </summary>
    public string ApiaryName { get; }
    
    /// <summary>
    /// Machine OS
    /// </summary>
    public string ApiaryOs { get; }
    
    /// <summary>
    /// Machine architecture
    /// </summary>
    public string ApiaryArchitecture { get; }
    
    /// <summary>
    /// Bee assembly name
    /// </summary>
    public string Assembly { get; }
    
    /// <summary>
    /// Bee assembly version
    /// </summary>
    public string Version { get; }
    
    /// <summary>
    /// Bee framework
    /// </summary>
    public string NetFramework { get; }
}

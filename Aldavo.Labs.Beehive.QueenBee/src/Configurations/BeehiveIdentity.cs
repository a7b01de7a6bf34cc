using Aldavo.Labs.Beehive.QueenBee.Core.Configurations;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;

namespace Aldavo.Labs.Beehive.QueenBee.Configurations;

/// <summary>
/// The identity of the current beehive and of its hosting machine
/// </summary>
public class BeehiveIdentity : IdentityConfiguration, IBeehiveIdentity
{
    /// <inheritdoc />
    public string Assembly => AssemblyName;

    /// <inheritdoc />
    string IBeehiveIdentity.NetFramework => NetFramework;
}

using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests.Support;

/// <summary>
/// Tests that use the hub address, https://localhost:5001, run one at a time
/// </summary>
[CollectionDefinition(Name)]
public class GroundControlCollection
{
    public const string Name = "GroundControl";
}

using Aldavo.Labs.Beehive.QueenBee.Core.Configurations;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;

namespace Aldavo.Labs.Beehive.QueenBee.Configurations;

/// <summary>
/// The Apiary database of the current beehive
/// </summary>
public class BeehiveDatabase : DatabaseConfiguration, IBeehiveDatabase
{
}

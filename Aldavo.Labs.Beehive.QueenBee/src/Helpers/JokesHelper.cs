namespace Aldavo.Labs.Beehive.QueenBee.Helpers;

/// <summary>
/// Something special for the interactive bee
/// </summary>
internal static class JokesHelper
{
    private static readonly string[] Jokes =
    {
        "Why do bees have sticky hair? Because they use honeycombs.",
        "What did the bee say to the flower? Hey bud, when do you open?",
        "Why did the bee get married? Because he found his honey.",
        "What do you call a bee that can't make up its mind? A maybee.",
        "How does a queen bee get around her hive? She's throne.",
        "Why was the worker bee fired? Its BeeTask never left the queue."
    };

    /// <summary>
    /// One of the jokes, at random
    /// </summary>
    public static string GetJoke()
    {
        return Jokes[Random.Shared.Next(Jokes.Length)];
    }
}

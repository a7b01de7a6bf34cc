// Stand-in for the maker's Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams package, which no
// registry here serves: a Microsoft Teams message card, posted as JSON to the incoming webhook
// whose address is in the BEEHIVE_TEAMS_WEBHOOK setting (nothing is posted when it is unset).
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams.Enums;

namespace Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams.Enums
{
    /// <summary>
    /// State of a card, shown as its theme colour
    /// </summary>
    public enum MicrosoftTeamsCardState
    {
        Good,
        Warning,
        Critical
    }
}

namespace Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams.Models
{
    /// <summary>
    /// A Microsoft Teams message card
    /// </summary>
    public class MicrosoftTeamsCard
    {
        /// <summary>
        /// Environment variable that holds the webhook address
        /// </summary>
        public const string WebhookSetting = "BEEHIVE_TEAMS_WEBHOOK";

        private static readonly HttpClient HttpClient = new();

        [JsonPropertyName("@type")] public string Type => "MessageCard";
        [JsonPropertyName("@context")] public string Context => "https://schema.org/extensions";
        [JsonPropertyName("themeColor")] public string ThemeColor { get; private set; } = "2DC72D";
        [JsonPropertyName("summary")] public string? Summary { get; private set; }
        [JsonPropertyName("text")] public string? Text { get; private set; }
        [JsonPropertyName("sections")] public List<MicrosoftTeamsCardSection> Sections { get; } = new();

        public MicrosoftTeamsCard WithState(MicrosoftTeamsCardState state)
        {
            ThemeColor = state switch
            {
                MicrosoftTeamsCardState.Critical => "D7000C",
                MicrosoftTeamsCardState.Warning => "FFA500",
                _ => "2DC72D"
            };
            return this;
        }

        public MicrosoftTeamsCard SetSummary(string summary)
        {
            Summary = summary;
            return this;
        }

        public MicrosoftTeamsCard SetText(string text)
        {
            Text = text;
            return this;
        }

        public MicrosoftTeamsCard AddSection(Action<MicrosoftTeamsCardSection> configure)
        {
            var section = new MicrosoftTeamsCardSection();
            configure(section);
            Sections.Add(section);
            return this;
        }

        public MicrosoftTeamsCard AddSection(params MicrosoftTeamsCardSection[] sections)
        {
            Sections.AddRange(sections);
            return this;
        }

        /// <summary>
        /// Post the card to the webhook of the setting
        /// </summary>
        public async Task SendAsync()
        {
            var webhook = Environment.GetEnvironmentVariable(WebhookSetting);
            if (string.IsNullOrEmpty(webhook)) return;
            using var content = new StringContent(JsonSerializer.Serialize(this), Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(webhook, content);
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// A section of a card
    /// </summary>
    public class MicrosoftTeamsCardSection
    {
        [JsonPropertyName("activityTitle")] public string? ActivityTitle { get; private set; }
        [JsonPropertyName("activitySubtitle")] public string? ActivitySubTitle { get; private set; }
        [JsonPropertyName("facts")] public List<MicrosoftTeamsCardFact> Facts { get; } = new();

        public MicrosoftTeamsCardSection SetActivityTitle(string title)
        {
            ActivityTitle = title;
            return this;
        }

        public MicrosoftTeamsCardSection SetActivitySubTitle(string subTitle)
        {
            ActivitySubTitle = subTitle;
            return this;
        }

        public MicrosoftTeamsCardSection AddFact(Action<MicrosoftTeamsCardFact> configure)
        {
            var fact = new MicrosoftTeamsCardFact();
            configure(fact);
            Facts.Add(fact);
            return this;
        }
    }

    /// <summary>
    /// A name and value shown in a section
    /// </summary>
    public class MicrosoftTeamsCardFact
    {
        [JsonPropertyName("name")] public string Name { get; private set; } = string.Empty;
        [JsonPropertyName("value")] public string Value { get; private set; } = string.Empty;

        public MicrosoftTeamsCardFact Set(string name, string value)
        {
            Name = name;
            Value = value;
            return this;
        }
    }
}

namespace Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams
{
    using Models;

    /// <summary>
    /// Cards about the connection of a beehive to its GroundControl hub
    /// </summary>
    public static class MicrosoftTeamsConnector
    {
        public static Task SendConnectionToHubLostCardAsync(string assembly, Exception? exception)
            => SendHubCardAsync(assembly, $"{assembly}: connection to GroundControl has been lost", exception);

        public static Task SendImpossibleHubConnectionCardAsync(string assembly, Exception? exception)
            => SendHubCardAsync(assembly, $"{assembly}: impossible to connect to GroundControl", exception);

        private static Task SendHubCardAsync(string assembly, string summary, Exception? exception)
            => new MicrosoftTeamsCard()
               .WithState(MicrosoftTeamsCardState.Critical)
               .SetSummary(summary)
               .SetText($"Notifications from {assembly}. Look this details")
               .AddSection(section =>
               {
                   section.SetActivityTitle(summary).SetActivitySubTitle($"Occurred at {DateTimeOffset.Now}");
                   if (exception is not null)
                       section.AddFact(fact => fact.Set(exception.GetType().Name, exception.Message));
               })
               .SendAsync();
    }
}

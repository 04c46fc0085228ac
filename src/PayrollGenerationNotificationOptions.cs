namespace PublisherBackend.PayrollManagement;

/// <summary>
/// Holds two settable strings, a bot token and a chat id, with no defaults.
/// </summary>
public class PayrollGenerationNotificationOptions
{
    public string BotToken { get; set; }
    public string ChatId { get; set; }
}

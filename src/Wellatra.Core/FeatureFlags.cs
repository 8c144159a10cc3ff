/*
 * Reads feature switches from environment variables and, when quests are off, returns a config
 * with quest automation and assist disabled.
 */
namespace Wellatra.Core;

public static class FeatureFlags
{
	private static bool Enabled(string name) => Environment.GetEnvironmentVariable(name) == "1";
	public static bool EmbeddedClient { get; set; } = Enabled("RALBETIX_EMBEDDED");
	/// <summary>
	/// On unless the variable is exactly "0"; EmbeddedClient needs exactly "1".
	/// </summary>
	public static bool QuestSystem { get; set; } = Environment.GetEnvironmentVariable("RALBETIX_QUESTS") != "0";
	public static BotConfig Effective(BotConfig config)
		=> QuestSystem || (!config.QuestAutomation.Enabled && !config.QuestAssist) ? config : config with { QuestAutomation = config.QuestAutomation with { Enabled = false }, QuestAssist = false };
}

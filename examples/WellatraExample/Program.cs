/*
 * Reads a game snapshot from the JSON file named on the command line and prints, for each active
 * quest, its title and summary and the map that the quest map resolver picks.
 */
using System.Text.Json;
using Wellatra.Core;

if (args.Length != 1)
{
    Console.Error.WriteLine("Kullanım: <oyun anlık görüntüsü (JSON)>");
    return 2;
}
var snapshot = JsonSerializer.Deserialize<GameSnapshot>(File.ReadAllText(args[0]), Wire.Json)!;
foreach (var quest in snapshot.Quests.Where(q => q.Active))
{
    var view = QuestPresentation.View(quest, snapshot);
    var map = QuestMapResolver.Resolve(snapshot, quest);
    Console.WriteLine(view.Name);
    Console.WriteLine("  " + view.Summary);
    Console.WriteLine("  Harita: " + (map > 0 ? GameNames.Map(map) : "uygun harita yok"));
}
return 0;

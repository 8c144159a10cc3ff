/*
 * Schedules describe a message posted to a room at a set time, daily or on one date; the config
 * validates the whole list, then each schedule in turn.
 */
namespace Wellatra.Core;

public record ChatSchedule
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; init; } = true;
    public string RoomPath { get; init; } = "";
    public string RoomName { get; init; } = "";
    public string Time { get; init; } = "12:00";
    public bool Daily { get; init; } = true;
    public string Date { get; init; } = "";
    public string Text { get; init; } = "";

    public void Validate()
    {
        // Date is checked only when Daily is false, so a daily schedule may keep an empty Date;
        // Time needs two-digit 24-hour form, so "09:05" passes and "9:05" fails.
        if (!Guid.TryParseExact(Id, "N", out _) ||
            RoomPath.Length is < 1 or > 512 ||
            !TimeOnly.TryParseExact(Time, "HH:mm", out _) ||
            (!Daily && !DateOnly.TryParseExact(Date, "yyyy-MM-dd", out _)))
        {
            throw new ArgumentException("Sohbet kanalını, saatini ve tarihini kontrol edin.");
        }

        ChatText.Validate(Text);
    }
}

public record ChatConfig
{
    public bool ScheduledSending { get; init; }
    public List<ChatSchedule> Schedules { get; init; } = [];

    public void Validate()
    {
        // Comparing the distinct id count with the list count rejects two schedules sharing one
        // id, even if both are otherwise valid.
        if (Schedules.Count > 50 ||
            Schedules.Select(x => x.Id).Distinct().Count() != Schedules.Count)
        {
            throw new ArgumentException("En fazla 50 farklı sohbet kaydı eklenebilir.");
        }

        foreach (var schedule in Schedules)
        {
            schedule.Validate();
        }
    }
}

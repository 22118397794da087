namespace tabletka.Core;

/// <summary>How water reminders are timed: spread over the active hours, or every fixed interval.</summary>
public enum WaterReminderMode
{
    Auto,
    Manual
}

/*
 * Pairs an announcement trigger with a free-text reason as one immutable value.
 */
namespace NorriLix.Desktop.Domain;

public sealed record TriggeredAnnouncement(AnnouncementTrigger Trigger, string Reason);

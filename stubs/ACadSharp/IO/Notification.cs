// Stand-in for the ACadSharp package (reader notifications), written from ViewIt3D's callers
// (Import/DwgImporter.cs); not the real library.
namespace ACadSharp.IO;

public enum NotificationType { Warning, Error }

/// <summary>A message a reader reports while reading.</summary>
public sealed class NotificationEventArgs(string message, NotificationType notificationType) : EventArgs
{
    public string Message { get; } = message;
    public NotificationType NotificationType { get; } = notificationType;
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

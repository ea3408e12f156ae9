namespace ServiceLib.Manager;

/// <summary>
/// Passes short notices to the front-end, which shows them to the user.
/// </summary>
public class NoticeManager
{
    public static NoticeManager Instance { get; } = new();

    public event Action<string>? NoticeEnqueued;

    public void Enqueue(string? content)
    {
        if (!string.IsNullOrEmpty(content))
        {
            NoticeEnqueued?.Invoke(content);
        }
    }
}

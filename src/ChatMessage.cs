/// <summary>
/// Holds one chat line's sender label, its text and whether the UI has shown it yet.
/// </summary>
public class ChatMessage
{
    public string Sender;
    public string Message;
    public bool Read;

    public ChatMessage(string sender, string msg)
    {
        this.Sender = sender;
        this.Message = msg;
    }
}

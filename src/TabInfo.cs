/// <summary>
/// Names one UI tab and marks whether it is a room.
/// </summary>
public class TabInfo
{
    public string Name;
    public bool IsRoom;

    public TabInfo(string name, bool isroom)
    {
        this.Name = name;
        this.IsRoom = isroom;
    }
}

/// <summary>
/// Holds a chat participant's server ID, name and status; ColoredName wraps the name in rich-text
/// tags for status 1 or 4 and returns it plain for any other status.
/// </summary>
public class Player
{
    public string Name;
    public uint ID;
	public int Status;

	public Player(string name, int status, uint id)
	{
		this.Name = name;
		this.Status = status;
		this.ID = id;
	}

	public string ColoredName
	{
		get
		{
			string toreturn = Name;
			if (Status == 1)
			{
				toreturn = "<color=#868A08>" + toreturn + "</color>";
			}
			else if (Status == 4)
			{
				toreturn = "<color=red><b>" + toreturn + "</b></color>";
			}
			return toreturn;
		}
	}
}

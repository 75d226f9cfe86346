/*
 * Runs a Unity chat client over a Lidgren NetClient. Awake connects, and each frame Update passes
 * the on-screen keyboard's text to SendChatMessage, retries the connection after about ten seconds
 * of being disconnected, and drains incoming messages through ReadMessages. ReadMessages keeps the
 * Players dictionary, keyed by server id, in step with list, login, logout, name and status
 * messages, and turns chat, whisper and server notices into lines through AddChatMessage. Every
 * outgoing message starts with a MessageType byte, followed by its fields. MyID, taken from the
 * server's hail on connect, decides which name changes, whispers and rooms belong to this client.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Lidgren.Network;

public delegate void OnNewMessageHandler();

public class SlimeChatClient : MonoBehaviour
{
	public Text TitleText;
	public Text NameErrorText;
	public InputField ChatInput;
	public InputField Username;
	public Scrollbar ChatScrollbar;
	public GameObject MessagePrefab;
	public RectTransform ChatParent;

	public GameObject chatObject;
	public GameObject nameObject;

	/// <summary>
	/// Holds the open on-screen keyboard between frames. It is null when no keyboard is open, so
	/// Update opens at most one keyboard per focus.
	/// </summary>
	TouchScreenKeyboard keyboard;

	NetClient c_client;

	OnNewMessageHandler OnNewMessage;

	/// <summary>
	/// Passed as the Lidgren application identifier, and Lidgren only completes a connection when
	/// this matches the server's identifier.
	/// </summary>
	string ServerVersion = "v.0.0.6";
	public string ServerIP = "203.0.113.10";
	public int ServerPort = 15000;

	uint MyID;
	bool HideJoinLeft = false;

	Dictionary<uint, Player> Players = new Dictionary<uint, Player>();
	List<GameObject> ChatMessages = new List<GameObject>();

	/// <summary>
	/// Seconds left before the next reconnect attempt. It only counts down while the status is
	/// Disconnected, and nothing resets it on a successful connect, so a partly used countdown
	/// carries over to the next disconnect.
	/// </summary>
	float reconnectTime = 10f;

	private void Awake()
	{
		Connect();
	}

	private void Update()
	{
		if (ChatInput.isFocused)
		{
			if (keyboard == null)
			{
				keyboard = TouchScreenKeyboard.Open(ChatInput.text, TouchScreenKeyboardType.Default, true, false, false, false, "Enter message");
			}
		}
		if (keyboard != null)
		{
			// Copies the keyboard text every frame so the input field mirrors what is typed. When
			// the keyboard reports done, the text is sent, the field is cleared and the keyboard
			// reference is dropped, so focus can open a new one.
			ChatInput.text = keyboard.text;
			if (keyboard.done)
			{
				SendChatMessage(ChatInput.text);
				ChatInput.text = string.Empty;
				keyboard = null;
			}
			else if (keyboard.wasCanceled)
			{
				keyboard = null;
			}
		}

		if (Status() == NetConnectionStatus.Disconnected)
		{
			// Starting from 10, a connection that stays disconnected is retried after roughly ten
			// seconds of frames. The timer is reset to 10 right after Connect and is then reduced
			// by this frame's deltaTime.
			if (reconnectTime <= 0)
			{
				Connect();
				reconnectTime = 10f;
			}
			reconnectTime -= Time.deltaTime;
		}

		ReadMessages();
	}

	public void Connect()
	{
		NetPeerConfiguration config = new NetPeerConfiguration(ServerVersion);
		// Shuts down any earlier client before replacing it, so a reconnect does not leave the old
		// peer running.
		if (c_client != null)
			c_client.Shutdown("Reconnect");
		c_client = new NetClient(config);
		c_client.Start();

		AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
		AndroidJavaObject contentResolver = obj_Activity.Call<AndroidJavaObject>("getContentResolver");
		AndroidJavaClass secure = new AndroidJavaClass("android.provider.Settings$Secure");
		// Reads the device's ANDROID_ID through the Android Java bridge. It is sent in the hail so
		// the server can tell this device apart.
		string android_id = secure.CallStatic<string>("getString", contentResolver, "android_id");

		NetOutgoingMessage hail = c_client.CreateMessage();
		// The hail is a ulong 20 followed by the device id string. The server reads it in this
		// order.
		hail.Write((ulong)20);
		hail.Write(android_id);

		c_client.Connect(ServerIP, ServerPort, hail);

		Debug.Log("Use ID: " + android_id);
	}

	public void OnApplicationQuit()
	{
		c_client.Disconnect("Logout");
	}

	public void SendChatMessage(string msg)
	{
		NetOutgoingMessage m = c_client.CreateMessage();
		m.Write((byte)MessageType.ChatMessage);
		m.Write(msg);
		// ReliableOrdered makes the server receive chat, room and name requests in the order this
		// client sent them.
		c_client.SendMessage(m, NetDeliveryMethod.ReliableOrdered);
	}

	public void SendRoomMessage(string room, string msg)
	{
		NetOutgoingMessage m = c_client.CreateMessage();
		m.Write((byte)MessageType.RoomMessage);
		m.Write(room); //Name of the Room
		m.Write(msg);
		c_client.SendMessage(m, NetDeliveryMethod.ReliableOrdered);
	}

	public void CreateRoom(string room)
	{
		NetOutgoingMessage m = c_client.CreateMessage();
		m.Write((byte)MessageType.RoomCreate);
		m.Write(room); //Name of the Room
		c_client.SendMessage(m, NetDeliveryMethod.ReliableOrdered);
	}

	public void LeaveRoom(string room)
	{
		NetOutgoingMessage m = c_client.CreateMessage();
		m.Write((byte)MessageType.RoomLeave);
		m.Write(room); //Name of the Room
		c_client.SendMessage(m, NetDeliveryMethod.ReliableOrdered);
	}

	public void ReadMessages()
	{
		NetIncomingMessage inc;
		// Handles every queued message in a single frame. Each one is recycled at the end of the
		// loop, so none of its fields may be read after that.
		while ((inc = c_client.ReadMessage()) != null)
		{
			switch (inc.MessageType)
			{
				case NetIncomingMessageType.VerboseDebugMessage:
				case NetIncomingMessageType.DebugMessage:
				case NetIncomingMessageType.WarningMessage:
				case NetIncomingMessageType.ErrorMessage:
					string text = inc.ReadString();
					break;

				case NetIncomingMessageType.StatusChanged:
					NetConnectionStatus connectionStatus = (NetConnectionStatus)inc.ReadByte();
					string reason = inc.ReadString();

					if (connectionStatus == NetConnectionStatus.Disconnected)
					{
						AddChatMessage("<color=red><b>Server</b></color>", "You got disconnected! Reason: " + reason);
						// Clears the player table on disconnect, because a later PlayerList after
						// reconnecting rebuilds it from scratch.
						Players.Clear();
					}
					else if (connectionStatus == NetConnectionStatus.Connected)
					{
						// This client's id is the first uint in the server's hail message, which
						// arrives with the Connected status.
						MyID = inc.SenderConnection.RemoteHailMessage.ReadUInt32();
					}
					break;
				case NetIncomingMessageType.Data:

					MessageType type = (MessageType)inc.ReadByte();

					if (type == MessageType.PlayerList)
					{
						Players.Clear();

						// The list is a count followed by that many (id, name, status) triples.
						// For example, a count of 2 reads two triples and the title then shows
						// Online: 2.
						int count = inc.ReadInt32();

						for (int i = 0; i < count; i++)
						{
							uint pid = inc.ReadUInt32();
							string name = inc.ReadString();
							int status = inc.ReadInt32();
							Players.Add(pid, new Player(name, status, pid));
						}

						TitleText.text = "Slime Rancher Chat - Online: " + Players.Count;
					}
					else if (type == MessageType.PlayerLogin)
					{
						uint pid = inc.ReadUInt32();
						string name = inc.ReadString();
						int status = inc.ReadInt32();

						// Dictionary.Add throws if the id is already present, so a login for a
						// known id ends the read loop with an exception.
						Players.Add(pid, new Player(name, status, pid));

						// An empty name marks a player who has not chosen a name yet, so no join
						// notice is shown for them.
						if (name != string.Empty)
						{
							if (!HideJoinLeft)
							{
								AddChatMessage("<color=red><b>Server</b></color>", Players[pid].ColoredName + " joined the Chat.");
							}
						}
						TitleText.text = "Slime Rancher Chat - Online: " + Players.Count;
					}
					else if (type == MessageType.PlayerLogout)
					{
						uint pid = inc.ReadUInt32();
						// A logout for an unknown id is ignored, and the title count is left as it
						// was.
						if (Players.ContainsKey(pid))
						{
							if (Players[pid].Name != string.Empty)
							{
								if (!HideJoinLeft)
								{
									AddChatMessage("<color=red><b>Server</b></color>", Players[pid].ColoredName + " left the Chat.");
								}
							}
							Players.Remove(pid);
							TitleText.text = "Slime Rancher Chat - Online: " + Players.Count;
						}
					}
					else if (type == MessageType.ChatMessage)
					{
						uint pid = inc.ReadUInt32();
						string msg = inc.ReadString();
						if (Players.ContainsKey(pid))
						{
							AddChatMessage(Players[pid].ColoredName, msg);
						}
					}
					else if (type == MessageType.NoName)
					{
						NameError error = (NameError)inc.ReadByte();
						// NoError in a NoName message is the server asking for a name, so the name
						// panel replaces the chat panel.
						if (error == NameError.NoError)
						{
							nameObject.SetActive(true);
							chatObject.SetActive(false);
						}
						else if (error == NameError.BadCharacters)
						{
							NameErrorText.text = "The name has letters, that are not allowed! (Only A-Z, 0-9 and _)";
						}
						else if (error == NameError.Existing)
						{
							NameErrorText.text = "This name is already in use";
						}
						else if (error == NameError.ToLong)
						{
							NameErrorText.text = "The name is to long. (Only 30 Characters allowed)";
						}
					}
					else if (type == MessageType.ServerMessage)
					{
						string msg = inc.ReadString();
						// Server text is matched by substring. Name-related notices update the
						// name panel, and any other text becomes a Server chat line.
						if (msg.Contains("You have not set a Name"))
						{
							nameObject.SetActive(true);
							chatObject.SetActive(false);
						}
						else if (msg.Contains("The name has letters, that are not allowed!"))
						{
							NameErrorText.text = "The name has letters, that are not allowed! (Only A-Z, 0-9 and _)";
						}
						else if (msg.Contains("This name is already in use!"))
						{
							NameErrorText.text = "This name is already in use!";
						}
						else if (msg.Contains("The name is to long!"))
						{
							NameErrorText.text = "The name is to long. (Only 30 Characters allowed)";
						}
						else
						{
							AddChatMessage("<color=red><b>Server</b></color>", msg);
						}
					}
					else if (type == MessageType.PrivateMessage)
					{
						uint from = inc.ReadUInt32();
						uint to = inc.ReadUInt32();
						string msg = inc.ReadString();

						// A whisper is only shown when both ids are known and this client is the
						// sender or the recipient.
						if (Players.ContainsKey(from) && Players.ContainsKey(to))
						{
							string sendername = Players[from].Name;
							string toname = Players[to].Name;

							if (from == MyID)
							{
								AddChatMessage("You whisper " + toname, msg);
							}
							else if (to == MyID)
							{
								AddChatMessage(sendername + " whispers you", msg);
							}
						}
					}
					else if (type == MessageType.ChangeName)
					{
						uint pid = inc.ReadUInt32();
						string name = inc.ReadString();

						if (Players.ContainsKey(pid))
						{
							// Because the panel switch sits inside this check, the name panel only
							// closes while join and leave notices are shown. The stored name is
							// updated either way.
							if (!HideJoinLeft)
							{
								// A player whose old name is empty is getting their first name,
								// which is announced as new rather than as a rename.
								if (Players[pid].Name == string.Empty)
								{
									// Set Name For new Name
									if (pid == MyID)
									{
										nameObject.SetActive(false);
										chatObject.SetActive(true);
									}
									AddChatMessage("<color=red><b>Server</b></color>", name + " is new to the Chat! Say welcome. :3");
								}
								else
								{
									AddChatMessage("<color=red><b>Server</b></color>", Players[pid].ColoredName + " changed the name to " + name + ".");
								}
							}
							Players[pid].Name = name;
						}
					}
					else if (type == MessageType.RoomCreate)
					{
						string room = inc.ReadString();
						uint senderId = inc.ReadUInt32();

						// Only rooms created by this client open a tab, which becomes the selected
						// tab in SlimeChatUI.
						if (MyID == senderId)
						{
							TabInfo newTab = new TabInfo(room, true);
							SlimeChat.Tabs.Add(newTab);
							FindObjectOfType<SlimeChatUI>().GetComponent<SlimeChatUI>().selectedTab = newTab;
						}
					}
					else if (type == MessageType.RoomRemove)
					{
						string room = inc.ReadString();
					}
					else if (type == MessageType.RoomList)
					{
						int count = inc.ReadInt32();
						for (int i = 0; i < count; i++)
						{
							string room = inc.ReadString();
						}
					}
					else if (type == MessageType.RoomMessage)
					{
						string room = inc.ReadString();
						uint senderId = inc.ReadUInt32();
						string msg = inc.ReadString();
					}
					else if (type == MessageType.ChangeStatus)
					{
						uint pid = inc.ReadUInt32();
						int status = inc.ReadInt32();

						if (Players.ContainsKey(pid))
						{
							Players[pid].Status = status;
						}
					}
					break;
			}
			c_client.Recycle(inc);
		}
	}

	public NetConnectionStatus Status()
	{
		return c_client.ConnectionStatus;
	}

	public void AddChatMessage(string sender, string msg)
	{
		GameObject go = Instantiate(MessagePrefab);
		go.GetComponent<RectTransform>().SetParent(ChatParent, false);
		go.transform.GetChild(0).GetComponent<Text>().text = sender + ": " + msg;
		ChatMessages.Add(go);

		// Keeps at most 50 lines by destroying the oldest. Adding the 51st line makes the count
		// 51, and removing index 0 brings it back to 50.
		if (ChatMessages.Count > 50)
		{
			Destroy(ChatMessages[0]);
			ChatMessages.RemoveAt(0);
		}

		ChatScrollbar.value = 0;
	}

	public void SetUsername()
	{
		// Only non-empty names are sent. The server's verdict comes back as a NoName or
		// ServerMessage, which ReadMessages handles.
		if (Username.text.Length > 0)
		{
			NetOutgoingMessage m = c_client.CreateMessage();
			m.Write((byte)MessageType.RequestSetName);
			m.Write(Username.text);
			c_client.SendMessage(m, NetDeliveryMethod.ReliableOrdered);
		}
		else
		{
			NameErrorText.text = "You have to type in a name.";
		}
	}

	public void OpenSteamShop()
	{
		Application.OpenURL("http://store.steampowered.com/app/433340/");
	}
}

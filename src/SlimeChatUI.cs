/*
 * Draws the chat as an immediate-mode overlay and drives the static SlimeChat client from the
 * frame loop. Awake loads saved settings, connects and subscribes to OnNewMessage. Update
 * reconnects while disconnected, pumps incoming packets and animates a fade. OnGUI draws the tab
 * strip, the selected tab's panel (messages, room list, room creation or settings) and the input
 * row, and it routes sent text by tab kind. Visibility rests on fadeOut, an alpha scaled 0 to 400,
 * and fadeOutTime, the seconds left before fading. OnDestroy and OnApplicationQuit save settings
 * to PlayerPrefs and disconnect.
 */
using System.Text.RegularExpressions;
using UnityEngine;

public class SlimeChatUI : MonoBehaviour
{
    /// <summary>
    /// Scroll position of the message list; setting y far past the end makes the scroll view clamp
    /// to the bottom.
    /// </summary>
    private Vector2 scroll;
    /// <summary>
    /// Horizontal scroll of the tab strip; the arrow buttons move it 50 pixels per click.
    /// </summary>
    private Vector2 scrollTabs;
    public Texture2D chatTex;
    public Texture2D messageTex;
    private string chatMessage = string.Empty;
    /// <summary>
    /// Set by OnNewMessage; while it is true, Update raises fadeOut and holds the countdown.
    /// </summary>
    private bool fadeIn;
    /// <summary>
    /// Seconds until the next reconnect attempt while disconnected.
    /// </summary>
    private float reconnectTime = 5f;
    /// <summary>
    /// SlimeChat also sets this when it creates or selects a tab, not only this class.
    /// </summary>
    public  TabInfo selectedTab;

    private bool showRooms;
    private bool createroom;
    private string twitchName = string.Empty;
    private string twitchOauth = string.Empty;
    private string roomname = string.Empty;
    /// <summary>
    /// Current alpha on a 0 to 400 scale; OnGUI divides by 400, so 400 is opaque and 200 is half
    /// transparent.
    /// </summary>
    private float fadeOut = 400f;
    /// <summary>
    /// Seconds left before the fade-out starts; Update counts it down only when no fade-in is
    /// running.
    /// </summary>
    private float fadeOutTime= 30f;
    /// <summary>
    /// Text-box copy of SlimeChat.FadeOutTime, edited in the settings panel.
    /// </summary>
    private string fadeOutTimeText = string.Empty;
    private bool showsettings;

    /// <summary>
    /// Connect must run before selectedTab is read, because the first Connect creates the SlimeChat
    /// tab at index 0, and Tabs[0] would throw on an empty list.
    /// </summary>
    private void Awake()
    {
        SlimeChat.FadeOutTime = PlayerPrefs.GetInt("FadeOutTime", 30);
        SlimeChat.HideChat = PlayerPrefs.GetInt("HideChat", 0) == 1;
        SlimeChat.HideJoinLeft = PlayerPrefs.GetInt("HideJoinLeft", 0) == 1;
        this.fadeOutTimeText = SlimeChat.FadeOutTime.ToString();
        SlimeChat.Connect();
        SlimeChat.OnNewMessage += this.OnNewMessage;
        this.selectedTab = SlimeChat.Tabs[0];
    }

    /// <summary>
    /// Jumps the message list to the bottom, restarts the countdown and starts a fade-in.
    /// </summary>
    private void OnNewMessage()
    {
        this.scroll = new Vector2(0f, 1000000f);
        this.fadeOutTime = SlimeChat.FadeOutTime;
        this.fadeIn = true;
    }

    private void Update()
    {
        if (this.selectedTab == null)
        {
            this.selectedTab = SlimeChat.Tabs[0];
        }
        // The timer runs only while disconnected and starts at 5, so the first reconnect comes
        // about 5 seconds after the status drops.
        if (SlimeChat.Status() == Lidgren.Network.NetConnectionStatus.Disconnected)
        {
            if (this.reconnectTime <= 0f)
            {
                SlimeChat.Connect();
                // The timer is reset and then decremented in the same frame, so the next wait is 5
                // seconds minus that frame's delta.
                this.reconnectTime = 5f;
            }
            this.reconnectTime -= Time.deltaTime;
        }
        // Incoming packets are processed only here, so the chat updates only while this component
        // runs.
        SlimeChat.ReadMessages();
        
        // A fade time of 0 means never fade: both values are refilled every frame, unless HideChat
        // is on, in which case OnGUI hides the chat while the input is unfocused.
        if (SlimeChat.FadeOutTime == 0 && !SlimeChat.HideChat)
        {
            this.fadeOutTime = 30f;
            this.fadeOut = 400f;
        }
        // Once the countdown ends and no fade-in runs, alpha falls at 400 per second, so a full
        // fade takes one second; at 60 frames per second, each frame removes about 6.7.
        if (this.fadeOutTime <= 0f && !this.fadeIn)
        {
            if (this.fadeOut > 0f)
            {
                this.fadeOut -= (400f * Time.deltaTime);
            }
            else
            {
                this.fadeOut = 0f;
            }
        }
        if (this.fadeOutTime > 0f)
        {
            // Fade-in raises alpha at the same rate and clears fadeIn once alpha reaches 400; only
            // after that does the countdown resume.
            if (this.fadeIn)
            {
                if (this.fadeOut < 400f)
                {
                    this.fadeOut += (400f * Time.deltaTime);
                }
                else
                {
                    this.fadeOut = 400f;
                    this.fadeIn = false;
                }
            }
            else
            {
                this.fadeOutTime -= Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// OnGUI runs once per GUI event, so the key checks and button presses below each see one event
    /// at a time.
    /// </summary>
    private void OnGUI()
    {
        // Alpha comes from fadeOut, so 100 gives 0.25; every control drawn after this line uses
        // it.
        GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, this.fadeOut / 400f);
        // Names the next control FocusAway so Return and Escape can move keyboard focus out of the
        // input field by focusing it.
        GUI.SetNextControlName("FocusAway");
        GUIStyle style = new GUIStyle(GUI.skin.GetStyle("box"));
        style.normal.background = this.chatTex;
        GUILayout.BeginArea(new Rect(0f, 0f, Screen.width, Screen.height), style);
        style = new GUIStyle(GUI.skin.GetStyle("label"));
        style.alignment = TextAnchor.MiddleCenter;
        style.fontSize = 30;
        GUILayout.Label("Slime Rancher Chat - Online: " + SlimeChat.Players.Count, style, GUILayout.Width(Screen.width));
        GUIStyle buttonStyle = new GUIStyle(GUI.skin.GetStyle("button"));
        buttonStyle.alignment = TextAnchor.MiddleCenter;
        buttonStyle.wordWrap = false;
        buttonStyle.normal.textColor = Color.black;
        buttonStyle.normal.background = this.messageTex;
        buttonStyle.fontSize = 30;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("<", buttonStyle, GUILayout.Width(40f)))
        {
            this.scrollTabs += new Vector2(-50f, 0f);
        }
        this.scrollTabs = GUILayout.BeginScrollView(this.scrollTabs, GUIStyle.none, GUIStyle.none);
        GUILayout.BeginHorizontal();
        foreach (TabInfo current in SlimeChat.Tabs)
        {
            // All tab buttons share one style, so an unread tab turns it blue for its own button,
            // and the line after that button resets it to black.
            if (SlimeChat.HasUnreadMessage(current.Name, current.IsRoom))
            {
                buttonStyle.normal.textColor = Color.blue;
            }
            if (GUILayout.Button("#" + current.Name, buttonStyle, GUILayout.MaxWidth(200f)))
            {
                // Selecting a tab closes the room and create panels and jumps to the newest
                // message; showsettings is left as it is.
                this.selectedTab = current;
                this.scroll = new Vector2(0f, 1000000f);
                this.showRooms = false;
                this.createroom = false;
            }
            buttonStyle.normal.textColor = Color.black;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        if (GUILayout.Button(">", buttonStyle, GUILayout.Width(40f)))
        {
            this.scrollTabs += new Vector2(50f, 0f);
        }
        GUILayout.EndHorizontal();
        style = new GUIStyle(GUI.skin.GetStyle("box"));
        style.alignment = TextAnchor.UpperLeft;
        style.wordWrap = true;
        style.normal.textColor = Color.black;
        style.normal.background = this.messageTex;
        style.fontSize = 30;
        // Non-room tabs draw from ChatMessages and room tabs from RoomMessages; a tab with no
        // matching entry draws no panel.
        if (!selectedTab.IsRoom && SlimeChat.ChatMessages.ContainsKey(this.selectedTab.Name))
        {
            // The room list and create-room panels apply only on the global tab, in that order.
            // Settings is checked without a tab test, so once opened it shows on any non-room tab
            // until closed.
            if (this.selectedTab.Name == "SlimeChat" && this.showRooms)
            {
                if (GUILayout.Button("Create Room", buttonStyle))
                {
                    this.createroom = true;
                    this.showRooms = false;
                }
                if (GUILayout.Button("Settings", buttonStyle))
                {
                    this.showsettings = true;
                    this.showRooms = false;
                }
                // The height leaves 180 pixels for the title, tab strip and panel buttons.
                scroll = GUILayout.BeginScrollView(scroll, GUILayout.MaxWidth(Screen.width), GUILayout.Height(Screen.height - 180));
                foreach (string current in SlimeChat.RoomMessages.Keys)
                {
                    // Rooms that already have a tab are hidden; joining only adds a local room tab
                    // and sends nothing to the server.
                    if (!SlimeChat.IsInRoom(current))
                        if (GUILayout.Button("Join #" + current, buttonStyle))
                        {
                            TabInfo tab = new TabInfo(current, true);
                            SlimeChat.Tabs.Add(tab);
                            showRooms = false;
                            selectedTab = tab;
                        }
                }
                GUILayout.EndScrollView();
                if (GUILayout.Button("Back to Chat", buttonStyle))
                {
                    this.createroom = false;
                    this.showRooms = false;
                }
            }
            else if(this.selectedTab.Name == "SlimeChat" && this.createroom)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Room Name: ");
                roomname = GUILayout.TextField(roomname);
                GUILayout.EndHorizontal();
                // An empty name blocks creation; the tab itself appears only when the server
                // echoes RoomCreate with this client's ID.
                if (roomname.Length > 0)
                {
                    if (GUILayout.Button("Create Room", buttonStyle))
                    {
                        SlimeChat.CreateRoom(roomname);
                        this.createroom = false;
                        this.showRooms = false;
                    }
                }
                else
                {
                    GUILayout.Label("Room name is to short!", buttonStyle);
                }
                if (GUILayout.Button("Back to Chat", buttonStyle))
                {
                    this.createroom = false;
                    this.showRooms = false;
                }
            }
            else if (showsettings)
            {
                SlimeChat.HideChat = GUILayout.Toggle(SlimeChat.HideChat, " Hide Chat");
                SlimeChat.HideJoinLeft = GUILayout.Toggle(SlimeChat.HideJoinLeft, " Hide Join/Left messages");
                GUILayout.BeginHorizontal();
                    GUILayout.Label("Fade out time (0 = never)");
                    // Input is limited to 3 characters and stripped of non-digits, so the time
                    // ranges from 0 to 999: "4a5" becomes "45", and an empty box falls back to 30.
                    fadeOutTimeText = GUILayout.TextField(fadeOutTimeText, 3);
                    fadeOutTimeText = Regex.Replace(fadeOutTimeText, "[^0-9]", string.Empty);
                    if (!int.TryParse(fadeOutTimeText, out SlimeChat.FadeOutTime))
                    {
                        SlimeChat.FadeOutTime = 30;
                    }
                GUILayout.EndHorizontal();
                // The values are already live in SlimeChat, so this button only closes the panel;
                // PlayerPrefs are written in OnDestroy and OnApplicationQuit.
                if (GUILayout.Button("Save & Back", buttonStyle))
                {
                    this.showsettings = false;
                }
            }
            else
            {
                this.scroll = GUILayout.BeginScrollView(this.scroll, GUILayout.MaxWidth(Screen.width), GUILayout.Height(Screen.height - 160));
                foreach (ChatMessage current in SlimeChat.ChatMessages[this.selectedTab.Name])
                {
                    // Drawing a message marks it read, which clears the blue highlight on its tab.
                    current.Read = true;
                    Regex regex = new Regex(@"((http|ftp|https):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?)", RegexOptions.IgnoreCase);
                    // Only the first URL match is used: every occurrence of that exact text is
                    // colored, and the whole line becomes a button that opens it.
                    var result = regex.Matches(current.Message);
                    if (result.Count > 0)
                    {
                        // Lines with an empty sender, such as join and leave notices, get no
                        // "sender: " prefix.
                        if (GUILayout.Button(((current.Sender.Length <= 0) ? string.Empty : (current.Sender + ": ")) + current.Message.Replace(result[0].Value, "<color=blue>" + result[0].Value + "</color>"), style))
                        {
                            Application.OpenURL(result[0].Value);
                        }
                    }
                    else
                    {
                        GUILayout.Label(((current.Sender.Length <= 0) ? string.Empty : (current.Sender + ": ")) + current.Message, style);
                    }
                }
                GUILayout.EndScrollView();
            }
            
        }
        else if(selectedTab.IsRoom && SlimeChat.RoomMessages.ContainsKey(this.selectedTab.Name))
        {
            // Same rendering as the non-room list, including marking messages read and URL
            // buttons.
            this.scroll = GUILayout.BeginScrollView(this.scroll, GUILayout.MaxWidth(Screen.width), GUILayout.Height(Screen.height - 160));
            foreach (ChatMessage current in SlimeChat.RoomMessages[this.selectedTab.Name])
            {
                current.Read = true;
                Regex regex = new Regex(@"((http|ftp|https):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?)", RegexOptions.IgnoreCase);
                var result = regex.Matches(current.Message);
                if (result.Count > 0)
                {
                    if (GUILayout.Button(((current.Sender.Length <= 0) ? string.Empty : (current.Sender + ": ")) + current.Message.Replace(result[0].Value, "<color=blue>" + result[0].Value + "</color>"), style))
                    {
                        Application.OpenURL(result[0].Value);
                    }
                }
                else
                {
                    GUILayout.Label(((current.Sender.Length <= 0) ? string.Empty : (current.Sender + ": ")) + current.Message, style);
                }
            }
            GUILayout.EndScrollView();
        }
        // Return toggles focus: the first press focuses the input and restores full visibility,
        // and a press while focused moves focus away and sends any text.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return)
        {
            if (GUI.GetNameOfFocusedControl() != "FocusChat")
            {
                GUI.FocusControl("FocusChat");
                this.fadeOut = 400f;
                this.fadeOutTime = SlimeChat.FadeOutTime;
            }
            else
            {
                GUI.FocusControl("FocusAway");

                if (chatMessage.Length > 0)
                {
                    // Routing by tab: the global tab sends plain chat, a room tab sends a room
                    // message, and a private tab wraps the text as a "/w name text" chat command.
                    if (!selectedTab.IsRoom && this.selectedTab.Name == "SlimeChat")
                    {
                        SlimeChat.SendMessage(this.chatMessage);
                    }
                    else if(selectedTab.IsRoom)
                    {
                        SlimeChat.SendRoomMessage(this.selectedTab.Name, this.chatMessage);
                    }
                    else
                    {
                        SlimeChat.SendMessage("/w " + this.selectedTab.Name + " " + this.chatMessage);
                    }
                    this.chatMessage = string.Empty;
                }
            }
        }
        else if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            GUI.FocusControl("FocusAway");
        }
        // The input row is hidden while the room, create or settings panel is open; those panels
        // keep the chat fully visible instead.
        if (!this.showRooms && !this.createroom && !this.showsettings)
        {
            GUI.SetNextControlName("FocusChat");
            GUILayout.BeginHorizontal();
            // The width leaves space for the buttons beside it: Send (80) plus Rooms (130) makes
            // 210 on the global tab, and Send plus X (50) makes 130 elsewhere.
            this.chatMessage = GUILayout.TextField(this.chatMessage, GUILayout.Height(50f), GUILayout.Width((this.selectedTab.Name == "SlimeChat") ? (Screen.width - 210) : (Screen.width - 130)));
            // The length check comes after the button call, so the button is still drawn when the
            // text is empty.
            if (GUILayout.Button("Send", buttonStyle, GUILayout.Height(50f), GUILayout.Width(80f)) && this.chatMessage.Length > 0)
            {
                if (!selectedTab.IsRoom && this.selectedTab.Name == "SlimeChat")
                {
                    SlimeChat.SendMessage(this.chatMessage);
                }
                else if (selectedTab.IsRoom)
                {
                    SlimeChat.SendRoomMessage(this.selectedTab.Name, this.chatMessage);
                }
                else
                {
                    SlimeChat.SendMessage("/w " + this.selectedTab.Name + " " + this.chatMessage);
                }
                this.chatMessage = string.Empty;
            }
            if (this.selectedTab.Name != "SlimeChat")
            {
                // Closing a private tab discards its history, while closing a room tab tells the
                // server to leave; either way, the first tab becomes selected.
                if (GUILayout.Button("X", buttonStyle, GUILayout.Height(50f), GUILayout.Width(50f)))
                {
                    if(!selectedTab.IsRoom)
                        SlimeChat.ChatMessages.Remove(this.selectedTab.Name);
                    else
                        SlimeChat.LeaveRoom(this.selectedTab.Name);
                    SlimeChat.Tabs.Remove(this.selectedTab);
                    this.selectedTab = SlimeChat.Tabs[0];
                }
            }
            else if (GUILayout.Button("Rooms", buttonStyle, GUILayout.Height(50f), GUILayout.Width(130f)))
            {
                this.showRooms = true;
            }
            GUILayout.EndHorizontal();
            // While the input has focus the chat stays fully visible; otherwise HideChat hides it
            // at once instead of waiting for the countdown.
            if (GUI.GetNameOfFocusedControl() == "FocusChat")
            {
                this.fadeOutTime = SlimeChat.FadeOutTime;
                this.fadeOut = 400f;
            }
            else if(SlimeChat.HideChat)
            {
                this.fadeOutTime = 0f;
                this.fadeOut = 0f;
            }
        }
        else
        {
            this.fadeOutTime = SlimeChat.FadeOutTime;
            this.fadeOut = 400f;
        }
        GUILayout.EndArea();
    }

    /// <summary>
    /// Saves settings, disconnects and unsubscribes, so the static event no longer points at this
    /// destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        PlayerPrefs.SetInt("FadeOutTime", SlimeChat.FadeOutTime);
        PlayerPrefs.SetInt("HideChat", SlimeChat.HideChat ? 1 : 0);
        PlayerPrefs.SetInt("HideJoinLeft", SlimeChat.HideJoinLeft ? 1 : 0);
        PlayerPrefs.Save();
        SlimeChat.Disconnect();
        SlimeChat.OnNewMessage -= this.OnNewMessage;
    }

    /// <summary>
    /// Same save and disconnect as OnDestroy, without the unsubscribe.
    /// </summary>
    private void OnApplicationQuit()
    {
        PlayerPrefs.SetInt("FadeOutTime", SlimeChat.FadeOutTime);
        PlayerPrefs.SetInt("HideChat", SlimeChat.HideChat ? 1 : 0);
        PlayerPrefs.SetInt("HideJoinLeft", SlimeChat.HideJoinLeft ? 1 : 0);
        PlayerPrefs.Save();
        SlimeChat.Disconnect();
    }
}

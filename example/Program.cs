// The engine's part: builds the desktop or phone scene as its scene file would, runs its frames
// about 30 a second and turns the lines typed on standard input into the user's clicks and keys.
// dotnet run --project example -- desktop|phone [--server HOST] [--port PORT] [--device NAME]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public abstract class Scene
{
    /// <summary>
    /// Set at construction, so the first frame's deltaTime counts from when the scene was built.
    /// </summary>
    protected GameObject root;
    DateTime last = DateTime.Now;

    // One frame: Update, then OnGUI, with the real time since the last frame unless one is given.
    public void Frame(float? deltaTime = null)
    {
        DateTime now = DateTime.Now;
        Time.deltaTime = deltaTime ?? (float)(now - last).TotalSeconds;
        last = now;
        Call("Update");
        // Cleared before each OnGUI pass, so Controls, and with it Screen and the click lookup,
        // hold only the latest pass.
        GUILayout.Controls.Clear();
        Call("OnGUI");
        // Reset after the pass, so a key set by Input is seen by one OnGUI pass only.
        Event.current = new Event();
    }

    // An exception from one call is printed and the frame goes on, as in Unity.
    void Call(string message)
    {
        try
        {
            // A throwing behaviour ends this message for the behaviours after it on the object,
            // but the next message of the frame still runs.
            root.SendMessage(message);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    public void Quit()
    {
        Call("OnApplicationQuit");
        Call("OnDestroy");
        UnityEngine.Object.Destroy(root);
    }

    // A line of the user's input, then the frame that takes it and the one that shows its result.
    public void Do(string line)
    {
        // Splits at the first space only: "type hi there" gives verb type and text "hi there", and
        // "shop" gives an empty text.
        string[] words = line.Split(' ', 2);
        if (!Input(words[0], words.Length > 1 ? words[1] : string.Empty))
            Console.WriteLine("Unknown input: " + line);
        Frame();
        Frame();
    }

    protected abstract bool Input(string verb, string text);

    public abstract string Screen();
}

public class DesktopScene : Scene
{
    public DesktopScene(string server, int port)
    {
        // Set first, since AddComponent on an active object runs Awake right away; the textures
        // are assigned only after it, before any frame.
        SlimeChat.ServerIP = server;
        SlimeChat.ServerPort = port;
        root = new GameObject("SlimeChat");
        SlimeChatUI ui = root.AddComponent<SlimeChatUI>();
        ui.chatTex = new Texture2D(1, 1);
        ui.messageTex = new Texture2D(1, 1);
    }

    protected override bool Input(string verb, string text)
    {
        if (verb == "click")
        {
            // Among the non-label controls of the last pass, an exact match sorts first, else the
            // first control containing the text wins; OrderBy is stable, so ties keep screen
            // order. With "Send" then "Sender" shown, "click Sen" picks "Send".
            GUIControl c = GUILayout.Controls.Where(x => x.Kind != "label").OrderBy(x => x.Text == text ? 0 : 1).FirstOrDefault(x => x.Text.Contains(text));
            if (c == null)
                Console.WriteLine("No button: " + text);
            // The full text is stored because GUILayout matches a click by whole text; it is null
            // when nothing matched, so no click happens.
            GUILayout.Click = c?.Text;
        }
        else if (verb == "type")
            GUILayout.Typed = text;
        else if (verb == "key" && (text == "return" || text == "escape"))
            Event.current = new Event { type = EventType.KeyDown, keyCode = text == "return" ? KeyCode.Return : KeyCode.Escape };
        else
            return false;
        return true;
    }

    public override string Screen()
    {
        StringBuilder s = new StringBuilder();
        foreach (GUIControl c in GUILayout.Controls)
        {
            s.Append("[" + c.Kind + "] " + c.Text);
            // Only red 0 and blue 1 are checked, so any green value still counts as blue.
            if (c.TextColor.b == 1f && c.TextColor.r == 0f)
                s.Append("  (blue)");
            // Alpha is compared after rounding to two places: 0.999 prints nothing, 0.5 prints
            // "(alpha 0.50)".
            if (c.Alpha.ToString("0.00") != "1.00")
                s.Append("  (alpha " + c.Alpha.ToString("0.00") + ")");
            s.AppendLine();
        }
        return s.ToString();
    }
}

public class PhoneScene : Scene
{
    public readonly SlimeChatClient Client;

    public PhoneScene(string server, int port)
    {
        root = new GameObject("SlimeChatClient");
        // Inactive while its fields are wired, so any Awake waits for SetActive(true) below, when
        // all of them are set.
        root.SetActive(false);
        Client = root.AddComponent<SlimeChatClient>();
        Client.ServerIP = server;
        Client.ServerPort = port;
        Client.TitleText = Widget<Text>("TitleText");
        Client.NameErrorText = Widget<Text>("NameErrorText");
        Client.ChatInput = Widget<InputField>("ChatInput");
        Client.Username = Widget<InputField>("Username");
        Client.ChatScrollbar = Widget<Scrollbar>("ChatScrollbar");
        Client.ChatParent = (RectTransform)new GameObject("ChatParent", typeof(RectTransform)).transform;
        Client.chatObject = new GameObject("Chat", typeof(RectTransform));
        Client.nameObject = new GameObject("Name", typeof(RectTransform));
        Client.nameObject.SetActive(false);
        Client.MessagePrefab = new GameObject("Message", typeof(RectTransform));
        // Screen reads the Text of each chat entry's first child, so entries made from this prefab
        // must keep that Text as child 0.
        Widget<Text>("Text").transform.SetParent(Client.MessagePrefab.transform);
        root.SetActive(true);
    }

    static T Widget<T>(string name) where T : Component => new GameObject(name, typeof(RectTransform), typeof(T)).GetComponent<T>();

    protected override bool Input(string verb, string text)
    {
        if (verb == "name")
        {
            Client.Username.text = text;
            Client.SetUsername();
        }
        else if (verb == "say" || verb == "cancel")
        {
            // A tap focuses the field, whose Update opens the keyboard; the keyboard then has the input.
            Client.ChatInput.isFocused = true;
            Frame();
            Client.ChatInput.isFocused = false;
            // Appended, so text already in the keyboard stays; exactly one of done and wasCanceled
            // is set, and Do's two frames then read them.
            TouchScreenKeyboard.Current.text += text;
            TouchScreenKeyboard.Current.done = verb == "say";
            TouchScreenKeyboard.Current.wasCanceled = verb == "cancel";
        }
        else if (verb == "shop")
            Client.OpenSteamShop();
        else
            return false;
        return true;
    }

    public override string Screen()
    {
        StringBuilder s = new StringBuilder();
        s.AppendLine("Title: " + Client.TitleText.text);
        // Shows name, chat, both as "namechat", or nothing, by which panels are active.
        s.AppendLine("Panel: " + (Client.nameObject.activeSelf ? "name" : "") + (Client.chatObject.activeSelf ? "chat" : ""));
        s.AppendLine("Error: " + Client.NameErrorText.text);
        s.AppendLine("Field: " + Client.ChatInput.text);
        for (int i = 0; i < Client.ChatParent.childCount; i++)
            s.AppendLine(Client.ChatParent.GetChild(i).GetChild(0).GetComponent<Text>().text);
        return s.ToString();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        string server = "127.0.0.1";
        int port = 15000;
        // args[0] names the scene, so options are read in pairs from index 1; an unknown option is
        // skipped with its value and a last option with no value is ignored. "phone --port 16000"
        // sets port 16000.
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--server") server = args[i + 1];
            else if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--device") SystemInfo.deviceUniqueIdentifier = args[i + 1];
        }
        // Anything but "phone", no arguments included, gives the desktop scene.
        Scene scene = args.Length > 0 && args[0] == "phone" ? new PhoneScene(server, port) : new DesktopScene(server, port);

        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Reading on its own thread keeps frames running while no line comes; as a background
        // thread it does not hold the process open, and CompleteAdding lets the loop end once the
        // queue is drained.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Add(line.Trim());
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        DateTime waitUntil = DateTime.Now;
        while (!lines.IsCompleted)
        {
            // No line is taken before waitUntil, but frames still run: "wait 2" lets about 60
            // frames pass before the next line.
            if (DateTime.Now >= waitUntil && lines.TryTake(out string line))
            {
                if (line == "quit")
                    break;
                else if (line.StartsWith("wait "))
                    waitUntil = DateTime.Now.AddSeconds(double.Parse(line.Substring(5)));
                else if (line == "screen")
                    Console.Write(scene.Screen());
                else if (line.Length > 0)
                {
                    scene.Do(line);
                    // Do has already run its two frames, so this loop's frame and sleep are
                    // skipped.
                    continue;
                }
            }
            scene.Frame();
            Thread.Sleep(33);
        }
        // Reached both on "quit" and at end of input.
        scene.Quit();
    }
}

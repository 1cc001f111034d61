/*
 * Does the host's part in place of the game with BepInEx: a Photon room with players, the game's
 * objects, then the plug-in on a manager GameObject, with one frame (1/60 s) per input line.
 * Usage: dotnet run --project example -- Alice Bob Carol   (the first name is this client)
 * A line holds keys pressed together (N Up Down Enter Esc H, or any KeyCode name) or one event:
 * wait SECONDS, join NAME (still loading), load NAME, leave NAME, die NAME, remove NAME (its ticks),
 * room (a new room), pause, window, type (chat focus), lag (hold the message queue), disable, unload.
 */
using System.Text;
using HuntMod.Runtime;
using Photon.Pun;
using Photon.Realtime;
using TickSpawner;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

var console = Console.Out;
var host = new Host(args.Length > 0 ? args : new[] { "Alice", "Bob", "Carol" });
console.Write(host.Flush());
for (string line; (line = Console.ReadLine()) != null;) { console.WriteLine("> " + line); console.Write(host.Line(line)); }

public sealed class Host
{
    readonly StringWriter log = new StringWriter();
    readonly List<Player> players = new List<Player>();
    readonly GameObject chat;
    public readonly NativeCardInput Hunt;
    public readonly TickSpawnerPlugin Plugin;

    public Host(params string[] names)
    {
        EngineLoop.Reset(); Console.SetOut(log);
        new GameObject("GUIManager").AddComponent<GUIManager>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        chat = new GameObject("ChatInput", typeof(InputField));
        new TMP_FontAsset { name = "NotoSansSC-Bold SDF", faceInfo = new UnityEngine.TextCore.FaceInfo { familyName = "Noto Sans SC", styleName = "Bold" }, material = new Material { mainTexture = new Texture() } };
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["BugfixOnYou"] = () =>
        {
            var tick = new GameObject("BugfixOnYou"); var view = tick.AddComponent<PhotonView>(); var bug = tick.AddComponent<Bugfix>();
            view.Synchronization = ViewSynchronization.UnreliableOnChange; view.ObservedComponents = new List<Component> { bug };
            return tick;
        };
        PhotonNetwork.NickName = names[0]; players.Add(PhotonNetwork.LocalPlayer);
        foreach (var name in names.Skip(1)) players.Add(new Player { NickName = name });
        Enter("room 1");
        Hunt = new GameObject("HuntMod").AddComponent<NativeCardInput>();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<TickSpawnerPlugin>();
    }

    // Joins a room with every player, each with a living, loaded character.
    void Enter(string room)
    {
        PhotonNetwork.JoinRoom(room);
        foreach (var player in players) { if (player != PhotonNetwork.LocalPlayer) PhotonNetwork.CurrentRoom.AddPlayer(player); Spawn(player, true); }
    }

    public Character Spawn(Player player, bool loaded)
    {
        var body = new GameObject("Character " + player.NickName);
        body.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID(player.ActorNumber);
        var character = body.AddComponent<Character>();
        if (loaded) Load(character);
        if (player == PhotonNetwork.LocalPlayer) Character.localCharacter = character;
        return character;
    }
    static void Load(Character character) => new GameObject(BodypartType.Leg_R.ToString(), typeof(Rigidbody)).transform.SetParent(character.transform, false);
    public Character Find(string name) => Character.AllCharacters.FirstOrDefault(c => c.photonView.Owner?.NickName == name);

    /// <summary>Runs one input line and returns what it logged and what the screen then shows.</summary>
    public string Line(string line)
    {
        var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries); string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words.FirstOrDefault()?.ToLowerInvariant())
        {
            case "wait": for (int frames = (int)Math.Round(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) * 60); frames > 0; frames--) Frame(); break;
            case "join": var joined = PhotonNetwork.CurrentRoom.AddPlayer(new Player { NickName = arg }); players.Add(joined); Spawn(joined, false); Frame(); break;
            case "load": Load(Find(arg)); Frame(); break;
            case "leave": var left = players.First(p => p.NickName == arg); players.Remove(left); PhotonNetwork.CurrentRoom.RemovePlayer(left); Frame(); break;
            case "die": Find(arg).data.dead = true; Frame(); break;
            case "remove": var bitten = Find(arg); foreach (var pair in Bugfix.AllAttachedBugs.Where(p => p.Value == bitten).ToList()) UnityEngine.Object.Destroy(pair.Key.gameObject); Frame(); break;
            case "room": PhotonNetwork.LeaveRoom(); Enter("room " + (Time.frameCount + 1)); Frame(); break;
            case "pause": GUIManager.InPauseMenu = !GUIManager.InPauseMenu; Frame(); break;
            case "window": GUIManager.instance.windowBlockingInput = !GUIManager.instance.windowBlockingInput; Frame(); break;
            case "type": EventSystem.current.SetSelectedGameObject(EventSystem.current.currentSelectedGameObject == chat ? null : chat); Frame(); break;
            case "lag": PhotonNetwork.IsMessageQueueRunning = !PhotonNetwork.IsMessageQueueRunning; Frame(); break;
            case "disable": Plugin.enabled = !Plugin.enabled; Frame(); break;
            case "unload": UnityEngine.Object.Destroy(Plugin); Frame(); break;
            default: Frame(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Key).ToArray()); break;
        }
        return Flush();
    }
    static KeyCode Key(string word) => word.ToLowerInvariant() switch { "up" => KeyCode.UpArrow, "down" => KeyCode.DownArrow, "enter" => KeyCode.Return, "esc" => KeyCode.Escape, _ => Enum.Parse<KeyCode>(word, true) };
    static void Frame(params KeyCode[] keys) => EngineLoop.Frame(1f / 60, keys);

    /// <summary>The log since the last call, then the overlay's visible texts and the add-on's state.</summary>
    public string Flush()
    {
        var output = new StringBuilder(log.ToString()); log.GetStringBuilder().Clear();
        foreach (var label in Resources.FindObjectsOfTypeAll<TMP_Text>()) if (label.gameObject.activeInHierarchy && label.text != "") output.AppendLine("  | " + label.text);
        if (Hunt.PickerOpen || Hunt.Holding) output.AppendLine("  HuntMod: " + (Hunt.PickerOpen ? "picker open " : "") + (Hunt.Holding ? "holding" : ""));
        return output.ToString();
    }
}

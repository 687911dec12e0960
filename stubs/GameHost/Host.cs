// Stand-in for the game with MelonLoader in it: loads the mod as MelonLoader does, builds the game's scenes and plays its part from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BeetleballMatchRules.Core;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameHost;

public static class Host
{
    public const int GroundLayer = 6, BeetleLayer = 8, BallLayer = 9;
    public static readonly Vector3 HomeGoal = new(-50, 0, 0), AwayGoal = new(50, 0, 0), CameraSpot = new(0, 20, -40);

    public static MelonMod Mod;
    private static int _sceneIndex;
    private static readonly List<KeyControl> Pressed = new();

    public static void Main()
    {
        Load();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Console.WriteLine("> " + line);
            Run(line);
        }
        Console.WriteLine("> quit");
        Mod.OnDeinitializeMelon();
    }

    /// <summary>The game's data assets, then the mod, found through its assembly's MelonInfo.</summary>
    public static void Load()
    {
        LayerMask.Names[GroundLayer] = "Ground";
        LayerMask.Names[BeetleLayer] = "Beetle";
        LayerMask.Names[BallLayer] = "DungBall";
        var prefab = new GameObject("DungBall") { layer = BallLayer };
        prefab.AddComponent<BoxCollider>();
        _ = new DungBallDataSO { name = "Data_DungBall", GroundMask = new LayerMask { value = 1 << GroundLayer }, DungBallPrefab = prefab.AddComponent<DungBall>() };
        _ = new BeetleStatsSO { name = "Data_BeetleStats", Data = new BeetleStats { MoveSpeed = 8, JumpForce = 10, HeadbuttCooldown = 1, ShootBallForceMinSize = 10, ShootBallForceMaxSize = 20 } };
        _ = new GameModeSO { name = "Mode_Match", Type = GameMode.Match, MatchDuration = 600 };
        NetworkPrefabSpawner.Instance = new GameObject("NetworkPrefabSpawner").AddComponent<NetworkPrefabSpawner>();

        MelonInfoAttribute info = Assembly.Load("BeetleballMatchRules").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        Mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
        Mod.OnInitializeMelon();
    }

    /// <summary>One typed command; a bad one prints an error and changes nothing.</summary>
    public static void Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        try
        {
            switch (a[0])
            {
                case "host": Lobby.Current = new Lobby(Lobby.LocalPlayer); break;
                case "join": Lobby.Current = new Lobby(a[1]); Lobby.Current.Members.Add(Lobby.LocalPlayer); break;
                case "member":
                    InLobby().Members.Add(a[1]);
                    if (a.Length > 2) Lobby.Current.SetMemberData("bbmr.version", a[2], a[1]);
                    break;
                case "hostdata": InLobby().SetData(a[1], line.Substring(line.IndexOf(a[1], StringComparison.Ordinal) + a[1].Length).Trim()); break;
                case "leave": Lobby.Current = null; break;
                case "scene": LoadScene(a[1]); break;
                case "match": StartMatch(); break;
                case "goal": Goal(Enum.Parse<TeamType>(a[1], true)); break;
                case "bunny": All<BunnySpawner>().First().SpawnBunnyAndUpdateTime(); Frame(); break;
                case "touch": Ball(a[1]).TryTakePossession_ServerRpc(1UL); break;
                case "bump":
                    GameObject beetle = All<BeetleActor>().First().gameObject;
                    Ball(a[1]).OnCollisionEnter(new Collision { gameObject = beetle, rigidbody = beetle.GetComponent<Rigidbody>() });
                    break;
                case "grow": Ball(a[1]).IncrementSize_ServerRpc(int.Parse(a[2])); break;
                case "key": Keys(a.Skip(1)); break;
                case "aim":
                    Transform cam = Camera.main.transform;
                    cam.rotation = Quaternion.LookRotation(new Vector3(Num(a[1]), 0, Num(a[2])) - cam.position, Vector3.up);
                    break;
                case "frame": Frame(); break;
                case "wait": Wait(Num(a[1])); break;
                case "click": Click(line.Substring(6).Trim()); break;
                case "toggle": Widget<Toggle>(line.Substring(7).Trim()).isOn ^= true; break;
                case "slider": Widget<Slider>(string.Join(' ', a[1..^1])).value = Num(a[^1]); break;
                case "show": Show(); break;
                default: Console.WriteLine($"error: unknown command '{a[0]}'"); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException or InvalidOperationException or NullReferenceException)
        {
            Console.WriteLine($"error: {line}: {e.Message}");
        }
    }

    public static IEnumerable<T> All<T>() where T : Object => Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()).OfType<T>();

    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Lobby InLobby() => Lobby.Current ?? throw new InvalidOperationException("not in a lobby");

    /// <summary>One frame of 0.1 s: the game's updates, then the mod's OnUpdate and OnGUI.</summary>
    public static void Frame()
    {
        Time.frameCount++;
        // Time.time and Time.unscaledTime are read-only in Unity, which advances them itself by
        // each real frame's length. Here both are pushed forward by a fixed 0.1 s, with no time
        // scale.
        Time.time += 0.1f;
        Time.unscaledTime += 0.1f;
        if (MatchStateController.Instance is { TimerRunning: true } m)
            m.MatchSecondsRemaining.Value = Math.Max(0f, m.MatchSecondsRemaining.Value - 0.1f);
        // Unity calls Update on every enabled MonoBehaviour of an active object each frame. This
        // loop calls only BunnyPathJumper.Update, on every instance All returns, whether or not it
        // is active.
        foreach (BunnyPathJumper bunny in All<BunnyPathJumper>()) bunny.Update();
        Mod.OnUpdate();
        GUI.Drawn.Clear();
        // MelonLoader calls OnGUI from Unity's OnGUI, which can run several times a frame for
        // layout and repaint events. Here it runs exactly once per frame, right after the list of
        // drawn text is emptied.
        Mod.OnGUI();
        foreach (KeyControl k in Pressed) k.wasPressedThisFrame = k.isPressed = false;
        Pressed.Clear();
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / 0.1f); i++) Frame();
    }

    private static readonly Dictionary<string, string> KeyNames = new()
    {
        ["up"] = "upArrow", ["down"] = "downArrow", ["left"] = "leftArrow", ["right"] = "rightArrow", ["shift"] = "leftShift",
    };

    /// <summary>Keys that go down during the next frame; shift is held through it.</summary>
    private static void Keys(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            string field = (KeyNames.TryGetValue(name, out string n) ? n : name) + "Key";
            var key = (KeyControl)(typeof(Keyboard).GetField(field)?.GetValue(Keyboard.current) ?? throw new ArgumentException("no key " + name));
            // wasPressedThisFrame and isPressed are read-only in the Input System, which derives
            // them from device state. Here they are set by hand, and the loop at the end of Frame
            // clears both after one frame, so a held shift also lasts a single frame.
            if (name == "shift") key.isPressed = true; else key.wasPressedThisFrame = true;
            Pressed.Add(key);
        }
    }

    // ---- Scenes ----

    private static void LoadScene(string name)
    {
        foreach (GameObject go in All<GameObject>().Where(g => g.scene.IsValid() && g.transform.parent == null).ToList())
            Object.Destroy(go);
        MatchStateController.Instance = null;
        SceneManager.SetActiveScene(name);
        if (name == "Lobby") BuildLobby(); else BuildArena();
        // MelonLoader passes the scene's build index here. This counter instead gives each load
        // its own number, starting at 1, so loading the same scene twice gives two different
        // indexes.
        Mod.OnSceneWasInitialized(++_sceneIndex, name);
    }

    private static void BuildArena()
    {
        var ground = new GameObject("Ground") { layer = GroundLayer };
        ground.AddComponent<BoxCollider>();
        ground.transform.position = new Vector3(0, -0.5f, 0);
        ground.transform.localScale = new Vector3(120, 1, 80);
        foreach ((string name, Vector3 spot) in new[] { ("Goal_Home", HomeGoal), ("Goal_Away", AwayGoal) })
            new GameObject(name).transform.position = spot;
        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.transform.position = CameraSpot;
        cam.transform.rotation = Quaternion.LookRotation(Vector3.zero - CameraSpot, Vector3.up);
        var beetle = new GameObject("Beetle") { layer = BeetleLayer };
        beetle.AddComponent<BeetleActor>().OwnerClientId = 1UL;
        beetle.AddComponent<Rigidbody>();
        beetle.AddComponent<BoxCollider>();
        var check = new GameObject("GroundCheck");
        check.transform.SetParent(beetle.transform, false);
        check.AddComponent<GroundChecker>().groundMask = new LayerMask { value = 1 << GroundLayer };
        new GameObject("BunnySpawner").AddComponent<BunnySpawner>().transform.position = new Vector3(0, 0, 30);
    }

    private static void StartMatch()
    {
        if (MatchStateController.Instance != null) Object.Destroy(MatchStateController.Instance.gameObject);
        MatchStateController match = new GameObject("MatchStateController").AddComponent<MatchStateController>();
        match.Goals[TeamType.Home] = HomeGoal;
        match.Goals[TeamType.Away] = AwayGoal;
        match.MapInitializer = new MapInitializer { SuddenDeathStartingBallSpawnPoint = new Vector3(0, 1, 0) };
        MatchStateController.Instance = match;
        match.InitializeMatch();
        match.StartMatchTimerCountdown();
        Kickoff();
    }

    /// <summary>The pitch is cleared and both teams' kickoff balls spawn in the same frame.</summary>
    private static void Kickoff()
    {
        MatchStateController match = MatchStateController.Instance ?? throw new InvalidOperationException("no match");
        foreach (DungBall ball in Balls()) Object.Destroy(ball.gameObject);
        match.SpawnStartingBallsAtTeam(TeamType.Home);
        match.SpawnStartingBallsAtTeam(TeamType.Away);
    }

    /// <summary>The ball enters a team's goal for the game's 1 point; after the pause, the next kickoff.</summary>
    private static void Goal(TeamType team)
    {
        MatchStateController match = MatchStateController.Instance ?? throw new InvalidOperationException("no match");
        match.BallEnteredGoalHandler(team, 1);
        Wait(Math.Max(0.1f, match.resetAfterGoalDelay));
        Kickoff();
    }

    /// <summary>The balls on the pitch, numbered from 1 in spawn order.</summary>
    public static List<DungBall> Balls() => All<DungBall>().Where(b => b.gameObject.scene.IsValid()).ToList();

    /// <summary>The colliders of the glass walls standing in the arena.</summary>
    public static List<BoxCollider> Walls() => All<BoxCollider>().Where(c => c.name == "WallCollider").ToList();

    private static DungBall Ball(string number) => Balls()[int.Parse(number) - 1];

    // ---- The custom lobby's UI ----

    private static GameObject Ui(string name, GameObject parent, string text = null)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>().SetParent(parent?.transform, false);
        if (text != null) go.AddComponent<TMP_Text>().text = text;
        return go;
    }

    private static void BuildLobby()
    {
        GameObject canvas = Ui("Canvas", null);
        GameObject advanced = Ui("AdvancedSettingsScreen", canvas);
        MenuScreen menu = advanced.AddComponent<MenuScreen>();
        advanced.AddComponent<CanvasGroup>();
        advanced.SetActive(false);
        Ui("Header", advanced, "ADVANCED SETTINGS");
        Ui("ExitButton", advanced).AddComponent<Button>().onClick.AddListener(() => menu.Hide(true));
        GameObject bots = Ui("BotsOptions", advanced);
        bots.AddComponent<CustomLobbyBotsUI>();
        GameObject scroll = Ui("Scroll View", bots);
        GameObject content = Ui("Content", scroll);
        scroll.AddComponent<ScrollRect>().content = content.GetComponent<RectTransform>();
        foreach ((string name, string text) in new[] { ("AddBots", "ADD BOT"), ("RemoveBots", "REMOVE BOT") })
            Ui("Text (TMP)", Ui(name, content), text).transform.parent.gameObject.AddComponent<Button>();

        GameObject options = Ui("HostOptions", canvas);
        options.AddComponent<CustomLobbyHostOptionsUI>();
        GameObject isPrivate = Ui("Toggle_IsPrivate", options);
        isPrivate.AddComponent<Toggle>();
        Ui("LabelText", Ui("Label Variant", isPrivate), "PRIVATE LOBBY");
        GameObject maxPlayers = Ui("Slider_MaxPlayers", options);
        Slider slider = maxPlayers.AddComponent<Slider>();
        slider.minValue = 2; slider.maxValue = 8; slider.wholeNumbers = true; slider.SetValueWithoutNotify(8);
        Ui("LabelText", Ui("Label Variant", maxPlayers), "MAX PLAYERS");
        GameObject value = Ui("Label_Value", maxPlayers);
        value.AddComponent<LayoutElement>();
        Ui("LabelText", value, "8");
        GameObject button = Ui("Button_Advanced", options);
        button.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 85);
        button.AddComponent<Button>().onClick.AddListener(() => menu.Show(true));
        Ui("Text", button, "ADVANCED SETTINGS");
    }

    private static IEnumerable<T> Shown<T>() where T : Component
        => All<T>().Where(c => c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid());

    /// <summary>The active widget whose row carries the text <paramref name="label"/>.</summary>
    public static T Widget<T>(string label) where T : Selectable
    {
        T widget = Shown<T>().FirstOrDefault(w => w.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Equals(label, StringComparison.OrdinalIgnoreCase)))
            ?? throw new ArgumentException($"no {typeof(T).Name} '{label}' on screen");
        return widget.interactable ? widget : throw new InvalidOperationException($"'{label}' is not interactable");
    }

    /// <summary>A user's click on the active button whose text starts with <paramref name="text"/>.</summary>
    private static void Click(string text)
    {
        Button button = Shown<Button>().FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text.StartsWith(text, StringComparison.OrdinalIgnoreCase) == true)
            ?? throw new ArgumentException($"no button '{text}' on screen");
        if (!button.interactable) throw new InvalidOperationException($"'{text}' is not interactable");
        button.Click();
    }

    // ---- show ----

    private static void Show()
    {
        Console.WriteLine($"role: {Session.Role}");
        if (Lobby.Current is { } lobby)
        {
            Console.WriteLine($"lobby of {lobby.Owner}: " + string.Join(", ", Session.Members().Select(m => $"{m.Name} ({(m.Version == "" ? "no mod" : m.Version)})")));
            foreach ((string key, string val) in lobby.Data) Console.WriteLine($"  {key} = {val}");
        }
        DungBallDataSO d = All<DungBallDataSO>().First();
        Console.WriteLine($"dung data: max size {d.MaxSize}, mass {d.BaseMass:0.###}, gravity {d.GravityMult:0.###}, explode after {d.NumRequiredBallsPastMaxToExplode} extra merges");
        BeetleStats s = All<BeetleStatsSO>().First().Data;
        Console.WriteLine($"beetle stats: speed {s.MoveSpeed:0.###}, jump {s.JumpForce:0.###}, headbutt cooldown {s.HeadbuttCooldown:0.###}, shot {s.ShootBallForceMinSize:0.###}..{s.ShootBallForceMaxSize:0.###}");
        Console.WriteLine($"match duration: {All<GameModeSO>().First().MatchDuration}s");
        if (MatchStateController.Instance is { } m)
            Console.WriteLine($"match: goals to win {m.goalsRequired}, pause after goal {m.resetAfterGoalDelay}s, time left {m.MatchSecondsRemaining.Value:0.#}s, score Home {m.Score[TeamType.Home]} - Away {m.Score[TeamType.Away]}");
        List<DungBall> balls = Balls();
        for (int i = 0; i < balls.Count; i++)
        {
            bool pinned = (balls[i].GetComponent<Rigidbody>().constraints & RigidbodyConstraints.FreezePositionX) != 0;
            Console.WriteLine($"ball {i + 1}: size {balls[i].Size} at {balls[i].transform.position}{(pinned ? " pinned" : "")}");
        }
        List<BoxCollider> walls = Walls();
        Console.WriteLine($"walls: {walls.Count} colliders" + string.Concat(walls.Select(w => w.gameObject.layer).Distinct().Select(l => $", layer {l}")));
        string folder = PresetStore.Folder;
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order())
                Console.WriteLine("file: " + Path.GetRelativePath(MelonEnvironment.UserDataDirectory, file));
        foreach (string text in GUI.Drawn) Console.WriteLine("screen: " + Regex.Replace(text, "<[^>]+>", "").Replace("\n", "\n        "));
        foreach (TMP_Text t in Shown<TMP_Text>().Where(t => t.text != "")) Console.WriteLine("ui: " + t.text);
    }
}

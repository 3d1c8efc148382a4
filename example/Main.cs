// The start: plays the Unity scene's part and runs typed commands (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
    private static GameNetworkManager gameNetworkManager;
    private static CanvasGroup buttonCanvas;
    private static Transform memberItemSpawnLocation;

    /// <summary>
    /// Builds the scene, then runs one command per input line until end of input, printing State
    /// after a known command and the line itself after an unknown one.
    /// </summary>
    public static void Main()
    {
        Scene();
        for (string line; (line = Console.ReadLine()) != null;)
            Console.WriteLine(Run(line) ? State() : "unknown: " + line);
        Engine.Quit();
    }

    public static void Scene()
    {
        // Tears down whatever an earlier Scene call built, so each test's constructor starts from
        // an empty Engine.objects.
        Engine.Quit();
        GameObject network = new GameObject();
        NetworkManager networkManager = network.AddComponent<NetworkManager>();
        networkManager.LogLevel = Unity.Netcode.LogLevel.Developer;
        networkManager.NetworkConfig.NetworkTransport = network.AddComponent<FacepunchTransport>();

        // The card template is an asset: it stays out of Engine.objects and its components aren't
        // woken, so only copies made by Instantiate take part; its two child assets carry the
        // TMP_Text and RawImage.
        GameObject memberItem = Engine.Asset();
        memberItem.transform.children.Add(Engine.Asset().AddComponent<TMP_Text>().transform);
        memberItem.transform.children.Add(Engine.Asset().AddComponent<RawImage>().transform);
        CharacterInfoDictionary characters = ScriptableObject.CreateInstance<CharacterInfoDictionary>();
        characters.playerObjects = Enumerable.Range(0, 4).Select(player => Character()).ToArray();

        // AddComponent sends Awake and OnEnable at once, before the private fields below are set;
        // Start runs only at the Engine.Frame call, after them.
        gameNetworkManager = new GameObject().AddComponent<GameNetworkManager>();
        // Field sees only private instance fields, so a name that doesn't match gives null and
        // SetValue throws.
        Field("buttonCanvas").SetValue(gameNetworkManager, buttonCanvas = new GameObject().AddComponent<CanvasGroup>());
        Field("memberItem").SetValue(gameNetworkManager, memberItem);
        Field("memberItemSpawnLocation").SetValue(gameNetworkManager, memberItemSpawnLocation = new GameObject().transform);
        Field("Characters").SetValue(gameNetworkManager, characters);
        new GameObject().AddComponent<PlayerInputManager>();
        Engine.Frame();
    }

    /// <summary>
    /// Returns false, with no frame run, when the first word is unknown or its arguments don't fit;
    /// name is set only for exactly two words, so "join" alone falls to default.
    /// </summary>
    public static bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string name = words.Length == 2 ? words[1] : null;
        var lobby = SteamUsers.Current;
        NetworkManager network = NetworkManager.Singleton;
        int frames = 1;
        switch (words.FirstOrDefault())
        {
            case "host":
                gameNetworkManager.StartHost();
                break;
            case "leave":
                gameNetworkManager.Disconnect();
                break;
            case "join" when name != null:
                // ConnectClient hands out the next client id, 1 for the first joiner after host,
                // and raises the connect callback when hosting; the id becomes the member's
                // clientId data.
                if (lobby.HasValue) SteamUsers.Enter(lobby.Value, name, "clientId", network.ConnectClient().ToString());
                break;
            case "part" when name != null:
                // Host client 0 is reported lost only when the member who left owns the lobby.
                if (lobby.HasValue && SteamUsers.Leave(lobby.Value, name) && lobby.Value.Owner.Name == name) network.HostLost();
                break;
            case "invite" when name != null:
                SteamUsers.Invite(name);
                break;
            case "accept" when name != null:
                SteamUsers.Accept(name);
                break;
            case "move" when words.Length == 3 && float.TryParse(words[1], out float x) && float.TryParse(words[2], out float y):
                // ?. gives null when the local client has no character, and if (input) is false
                // for null or for a destroyed component.
                PlayerInput input = network.Spawned.Find(character => character.OwnerClientId == network.LocalClientId)?.GetComponent<PlayerInput>();
                if (input) input.GetComponent<PlayerNetwork>().OnMove(new InputAction.CallbackContext(new Vector2(x, y)));
                break;
            case "key" when Enum.TryParse(name, out KeyCode key):
                // Engine.Frame clears pressed keys at its end, so the press lasts one frame.
                Input.Press(key);
                break;
            case "wait" when float.TryParse(name, out float seconds):
                // deltaTime is fixed at 0.1, so "wait 11" runs 110 frames and "wait 1" runs 10; a
                // negative time runs none.
                frames = (int)Math.Round(seconds / Time.deltaTime);
                break;
            default:
                return false;
        }
        for (int frame = 0; frame < frames; frame++) Engine.Frame();
        return true;
    }

    public static string State()
    {
        // Each member reads as card text, #clientId and avatar alpha, e.g. "Me #0 1"; cards counts
        // only children not destroyed.
        var members = ((List<PlayerNetworkData>)Field("playerData").GetValue(gameNetworkManager)).Select(data => $"{data.playerCardText.text} #{data.clientId} {data.playerCardAvatar.color.a}");
        var characters = NetworkManager.Singleton.Spawned.Select(character => $"#{character.OwnerClientId} {character.transform.position}");
        return $"buttons {(buttonCanvas.alpha > 0 ? "shown" : "hidden")}; members [{string.Join(", ", members)}]; "
            + $"cards {memberItemSpawnLocation.children.Count(card => card)}; characters [{string.Join(", ", characters)}]";
    }

    private static FieldInfo Field(string name) => typeof(GameNetworkManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

    private static GameObject Character()
    {
        GameObject character = Engine.Asset();
        character.AddComponent<NetworkObject>();
        character.AddComponent<PlayerNetwork>();
        character.AddComponent<PlayerInput>();
        return character;
    }
}

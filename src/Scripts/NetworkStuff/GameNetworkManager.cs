/*
 * Links Steam lobbies to Netcode sessions through the Facepunch transport. The host starts
 * Netcode, creates a friends-only Steam lobby and publishes its client id as member data. A joiner
 * accepts a Steam invite, enters the lobby and starts a client aimed at the lobby owner's Steam
 * id. Changes to member data fill a list of PlayerNetworkData entries, each with an instantiated
 * UI card, and the server spawns a player prefab for each client. The object is a singleton that
 * survives scene loads, registers Steam and Netcode events in Start and releases them in
 * OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class GameNetworkManager : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Serves as the lobby capacity passed to CreateLobbyAsync and also marks an emptied slot:
    /// EmptyPlayerData sets player to this value, and AddPlayerData reuses entries that carry it.
    /// </summary>
    int maxMembers = 4;
    /// <summary>
    /// Holds one entry per lobby member seen through member-data changes. Each entry owns a card
    /// that Disconnect destroys.
    /// </summary>
    [SerializeField] private List<PlayerNetworkData> playerData = new List<PlayerNetworkData>();
    [SerializeField] private TMP_Text membersList;
    [SerializeField] private GameObject memberItem;
    [SerializeField] private Transform memberItemSpawnLocation;
    /// <summary>
    /// Alpha 0 hides this canvas while hosting or connected. It goes back to 1 when a client fails
    /// to start, when a client disconnects, or in Disconnect.
    /// </summary>
    [SerializeField] private CanvasGroup buttonCanvas = null;

    [SerializeField] private CharacterInfoDictionary Characters;

    /// <summary>
    /// Assigned in Start. StartClient writes the target Steam id into it, so StartClient depends on
    /// Start having run.
    /// </summary>
    private FacepunchTransport transport = null;

    /// <summary>
    /// Netcode gives the host the client id 0, and OnClientDisconnected compares against that value
    /// to detect that the host left.
    /// </summary>
    private static ulong UNET_HOST_CLIENT_ID = 0;

    #endregion

    #region Properties

    /// <summary>
    /// Holds the first instance that ran Awake.
    /// </summary>
    public static GameNetworkManager Singleton { get; private set; }
    /// <summary>
    /// Stays null until a lobby is created or joined. OnClientConnected and
    /// OnLobbyMemberDataChanged read .Value, which throws while it is null.
    /// </summary>
    public Lobby? CurrentLobby { get; private set; }

    #endregion


    /// <summary>
    /// Requires a valid Steam client. When the awaited lobby creation returns, it hides the buttons
    /// and publishes the host's Netcode client id as lobby member data, which other members read
    /// when they build their player list.
    /// </summary>
    public async void StartHost()
    {
        if (!SteamClient.IsValid)
        {
            if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Error)
                Debug.LogError("[Steam] Failed to start Host, Invalid Client!", this);
            return;
        }

        // Subscribes before starting the host so connecting clients get a spawned player. The
        // host's own player comes from OnServerStarted.
        NetworkManager.Singleton.OnClientConnectedCallback += SpawnPlayerRpc;
        NetworkManager.Singleton.StartHost();

        //create steam lobby
        CurrentLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers);
        buttonCanvas.alpha = 0;
        CurrentLobby.Value.SetMemberData("clientId", NetworkManager.Singleton.LocalClientId.ToString());
    }

    /// <summary>
    /// Called from OnLobbyEntered with the lobby owner's Steam id. Handlers are attached before
    /// starting so the first connect event is caught.
    /// </summary>
    public void StartClient(SteamId _steamId)
    {
        buttonCanvas.alpha = 0;
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        // The transport connects to this Steam id, so it has to be set before StartClient runs.
        transport.targetSteamId = _steamId;
        if (NetworkManager.Singleton.StartClient() == false)
        {
            if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Error)
                Debug.LogError("[UNET] Failed to start Client", this);
            buttonCanvas.alpha = 1;
        }
    }

    /// <summary>
    /// Tears down a session: leaves the lobby, destroys the cards and clears the list, shows the
    /// buttons and shuts Netcode down. It runs on application quit and when the host drops.
    /// </summary>
    public void Disconnect()
    {
        if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Developer)
            Debug.Log("Disconnect Called", this);
        
        CurrentLobby?.Leave();
        // Cards are destroyed while the list still references them, and only then is the list
        // cleared.
        playerData.ForEach(data => Destroy(data.playerCard));
        playerData.Clear();
        buttonCanvas.alpha = 1;
        // During quit the NetworkManager may already be destroyed, and Unity's object test skips
        // the shutdown in that case.
        if (NetworkManager.Singleton)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= SpawnPlayerRpc;
            // Passing true discards queued outgoing messages instead of sending them before the
            // shutdown.
            NetworkManager.Singleton.Shutdown(true);
        }
    }

    /// <summary>
    /// The duplicate destroys itself and returns, so it never reaches DontDestroyOnLoad.
    /// </summary>
    private void Awake()
    {
        //setup singleton
        if (!Singleton)
            Singleton = this;
        else
        {
            Destroy(gameObject);
            return;
        }

        // Keeps the lobby and session state when scenes change.
        DontDestroyOnLoad(gameObject);
    }

    // Start is called before the first frame update
    void Start()
    {
        //get the facepunch transport
        transport = (FacepunchTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;
        // A missing transport is only logged here. StartClient later dereferences it.
        if (transport == null) Debug.LogError("Could not locate FacepunchTransport!", this);

        //register steamworks events
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        // Each handler registered here has a matching removal in OnDestroy.
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated += OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;
        SteamMatchmaking.OnLobbyMemberDataChanged += OnLobbyMemberDataChanged;
        // Fires when the server or host starts, and the handler spawns the local player.
        NetworkManager.Singleton.OnServerStarted += OnServerStarted;
    }

    /// <summary>
    /// Removing a handler that was never added is a no-op for C# events, so the Netcode client
    /// handlers can be removed even on a host.
    /// </summary>
    private void OnDestroy()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated -= OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;
        SteamMatchmaking.OnLobbyMemberDataChanged -= OnLobbyMemberDataChanged;
        if (NetworkManager.Singleton)
        {
            NetworkManager.Singleton.OnServerStarted -= OnServerStarted;
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        }
    }

    /// <summary>
    /// Leaves the lobby and shuts Netcode down before the application closes.
    /// </summary>
    private void OnApplicationQuit()
    {
        Disconnect();
    }

    /// <summary>
    /// Spawns the host's own player because host startup does not go through StartClient.
    /// </summary>
    private void OnServerStarted()
    {
        if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Developer)
            Debug.Log("[UNET] Server Started", this);
        SpawnPlayerRpc(NetworkManager.Singleton.LocalClientId);
    }

    /// <summary>
    /// Client side: hides the buttons and publishes this client's Netcode id under the "clientId"
    /// key so that members can map Steam ids to client ids.
    /// </summary>
    private void OnClientConnected(ulong clientId)
    {
        buttonCanvas.alpha = 0;
        if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Connected", this);
        CurrentLobby.Value.SetMemberData("clientId", clientId.ToString());
    }

    /// <summary>
    /// Both handlers are detached so a later StartClient does not subscribe them twice.
    /// </summary>
    private void OnClientDisconnected(ulong clientId)
    {
        if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Disconnected", this);
        buttonCanvas.alpha = 1;
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        // When the disconnected id is 0, the host has gone, and the whole session is torn down.
        if (clientId == UNET_HOST_CLIENT_ID)
        {
            Debug.LogWarning("[UNET] Host has disconnected!");
            Disconnect();
        }
    }
    

    /// <summary>
    /// Called directly from the host callbacks with the id of the client being spawned.
    /// </summary>
    [ServerRpc]
    void SpawnPlayerRpc(ulong clientId)
    {
        // Picks a prefab by client id modulo the array length. With 4 prefabs, client 5 gets index
        // 1. An empty array makes the modulo throw DivideByZeroException.
        GameObject playerObject = Instantiate(Characters.playerObjects[clientId % (ulong)Characters.playerObjects.Length],Vector3.zero,Quaternion.identity);
        // Spawns the instance over the network with the given client as its owner.
        playerObject.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
    }

    #region Steamworks Callbacks

    /// <summary>
    /// On failure it logs the result and leaves the lobby unconfigured. On success it makes the
    /// lobby friends-only and joinable and records the owner's Steam id as its game server.
    /// </summary>
    private void OnLobbyCreated(Result _result, Lobby _lobby)
    {
        //make the lobby join-able
        if (_result != Result.OK)
        {
            if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Error)
                Debug.LogError($"[Steam] Lobby could not be created! {_result}", this);
            return;
        }

        //set the lobby to join via steam invite only
        _lobby.SetFriendsOnly();
        _lobby.SetJoinable(true);
        _lobby.SetGameServer(_lobby.Owner.Id);
        if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Developer)
            Debug.Log("[Steam] Lobby Created by " + _lobby.Owner.Name, this);
    }

    /// <summary>
    /// Steam raises this for the lobby creator too. The IsHost check stops the host from starting a
    /// client that points at itself.
    /// </summary>
    private void OnLobbyEntered(Lobby _lobby)
    {
        //if we are already a host we don't want to rejoin the lobby
        if (NetworkManager.Singleton.IsHost) return;

        //start a network game now

        StartClient(_lobby.Owner.Id);
    }

    /// <summary>
    /// Members are added when their member data changes, not here.
    /// </summary>
    private void OnLobbyMemberJoined(Lobby _lobby, Friend _friend)
    {
    }

    /// <summary>
    /// Keeps the leaving member's entry and card but marks the entry as awaiting reconnect and dims
    /// the avatar to half alpha. A returning member is matched again by Steam id in
    /// OnLobbyMemberDataChanged.
    /// </summary>
    private void OnLobbyMemberLeave(Lobby _lobby, Friend _friend)
    {
        PlayerNetworkData leavingPlayer = playerData.Find(leavingPlayer => leavingPlayer.steamId == _friend.Id);
        // The Steam id test repeats the Find predicate, so in effect only the null check decides.
        if (leavingPlayer != null && leavingPlayer.steamId == _friend.Id)
        {
            leavingPlayer.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.AwaitReconnect);
            var card = leavingPlayer.playerCard.GetComponentInChildren<RawImage>();
            card.color = new Color(card.color.r, card.color.g, card.color.b, 0.5f);
        }
    }

    private void OnLobbyGameCreated(Lobby _lobby, uint _ip, ushort _port, SteamId _steamId)
    {
        if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Developer)
            Debug.Log("[Steam] Game Joined", this);
    }

    private void OnLobbyInvite(Friend _friend, Lobby _lobby)
    {
        Debug.Log("You got an invite from " + _friend.Name, this);
    }

    /// <summary>
    /// Runs when the user accepts a join from Steam friends. If the awaited join fails, it logs the
    /// code and leaves CurrentLobby unchanged.
    /// </summary>
    private async void OnGameLobbyJoinRequested(Lobby _lobby, SteamId _friendSteamId)
    {
        RoomEnter joinedLobby = await _lobby.Join();
        if (joinedLobby != RoomEnter.Success)
        {
            if (NetworkManager.Singleton.LogLevel == Unity.Netcode.LogLevel.Error)
                Debug.LogError($"[Steam] Could not join lobby! \n Code: {joinedLobby}", this);
            return;
        }

        CurrentLobby = _lobby;
    }

    /// <summary>
    /// For a known member whose isClientIdDirty flag is set, it marks the entry Connected, restores
    /// full avatar alpha and re-reads the client id. For an unknown member it adds an entry. Both
    /// paths parse the "clientId" member data with ulong.Parse, which throws if that data is empty
    /// or not numeric.
    /// </summary>
    private void OnLobbyMemberDataChanged(Lobby _lobby, Friend _friend)
    {
        Debug.Log("Member Data Changed");
        PlayerNetworkData friendData = playerData.Find(friendData => friendData.steamId == _friend.Id);
        if (friendData != null)
        {
            Debug.Log("Data is in dictionary");
            if (friendData.isClientIdDirty)
            {
                Debug.Log("Member Data Dirty");
                // Searches the list again for the same Steam id and returns after updating the
                // first match.
                foreach (PlayerNetworkData cachedData in playerData)
                {
                    if (cachedData.steamId == _friend.Id)
                    {
                        cachedData.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Connected);
                        var card = cachedData.playerCard.GetComponentInChildren<RawImage>();
                        card.color = new Color(card.color.r, card.color.g, card.color.b, 1f);
                        cachedData.SetClientId(ulong.Parse(CurrentLobby.Value.GetMemberData(_friend, "clientId")));
                        return;
                    }
                }
            }
        }
        else
        {
            Debug.Log("Data is not in dictionary");
            AddPlayerData(_friend.Name, _friend.Id, CurrentLobby.Value.GetMemberData(_friend, "clientId"));
        }
    }

    #endregion

    #region PlayerNetworkData

    /// <summary>
    /// Builds an entry and loads its avatar, then looks for an emptied slot. Entries before the
    /// first slot whose player equals maxMembers are counted to give the player number, and the new
    /// data is copied into that slot, keeping its card. The list keeps the reused entry while the
    /// new object is returned. With maxMembers 4 and players 0, 1, 4, the third slot is reused with
    /// player 2. Without an emptied slot, the player number equals the list count and a new card is
    /// created.
    /// </summary>
    public PlayerNetworkData AddPlayerData(string _steamName, ulong _steamId, string clientId)
    {
        PlayerNetworkData newData = new PlayerNetworkData();
        newData.steamName = _steamName;
        newData.steamId = _steamId;
        newData.RetrieveAvatar();
        newData.SetClientId(ulong.Parse(clientId));

        int playerNumber = 0;
        foreach (PlayerNetworkData cachedData in playerData)
        {
            if (cachedData.player != maxMembers)
            {
                playerNumber++;
            }
            else
            {
                newData.player = playerNumber;
                SetPlayerData(cachedData, newData);
                Debug.Log("Found Old Data Slot");
                return newData;
            }
        }

        newData.player = playerNumber;
        // Instantiates the card under the spawn transform. Its text and avatar are the first
        // TMP_Text and RawImage found in its children.
        newData.playerCard = Instantiate(memberItem, memberItemSpawnLocation);
        newData.playerCardText = newData.playerCard.transform.GetComponentInChildren<TMP_Text>();
        newData.playerCardAvatar = newData.playerCard.transform.GetComponentInChildren<RawImage>();

        newData.playerCardText.text = newData.steamName;
        newData.playerCardAvatar.texture = newData.steamAvatar;
        
        playerData.Add(newData);
        return newData;
    }

    /// <summary>
    /// Moves the identity, avatar, player number and client id into an existing entry and its card.
    /// It sets ConnectionStatus directly rather than through SetPlayerConnectionStatus.
    /// </summary>
    public void SetPlayerData(PlayerNetworkData oldData, PlayerNetworkData newData)
    {
        oldData.steamId = newData.steamId;
        oldData.steamName = newData.steamName;
        oldData.RetrieveAvatar();
        oldData.playerCardText.text = newData.steamName;
        oldData.playerCardAvatar.texture = newData.steamAvatar;
        // Color is a struct, so the value is copied, rebuilt with alpha 1 and assigned back to the
        // image.
        var color = oldData.playerCardAvatar.color;
        color = new Color(color.r, color.g, color.b, 1f);
        oldData.playerCardAvatar.color = color;
        oldData.player = newData.player;
        oldData.SetClientId(newData.clientId);
        oldData.ConnectionStatus = PlayerNetworkData.PlayerConnectionStatus.Connected;
}

    /// <summary>
    /// Removes only the list entry and leaves its card in the scene.
    /// </summary>
    public void RemovePlayerData(PlayerNetworkData data)
    {
        playerData.Remove(data);
    }

    /// <summary>
    /// Turns an entry back into a free slot. Setting player to maxMembers is the marker
    /// AddPlayerData searches for, and the card shows "[INVITE]" with its avatar texture cleared.
    /// </summary>
    public void EmptyPlayerData(PlayerNetworkData data)
    {
        data.SetClientId(0);
        data.player = maxMembers;
        data.steamId = 0;
        data.steamName = null;
        data.steamAvatar = null;
        data.timeoutTimer = 0;
        data.playerCardText.text = "[INVITE]";
        data.playerCardAvatar.texture = data.steamAvatar;
    }

    /// <summary>
    /// Coroutine that counts down from maxTimoutSeconds by frame time and stores the remaining time
    /// on the entry. It stops as soon as the entry is Connected and otherwise marks it Disconnected
    /// when time runs out. A 10-second limit at 60 fps lasts about 600 frames.
    /// </summary>
    public IEnumerator ConnectionTimeout(PlayerNetworkData data)
    {
        for (float timeoutCounter = data.maxTimoutSeconds;
            timeoutCounter >= 0;
            timeoutCounter -= Time.deltaTime)
        {
            data.timeoutTimer = timeoutCounter;
            if (data.ConnectionStatus == PlayerNetworkData.PlayerConnectionStatus.Connected) yield break;
            yield return null;
        }

        data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Disconnected);
    }

    #endregion
}

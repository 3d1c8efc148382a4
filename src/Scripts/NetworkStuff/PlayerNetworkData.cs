/*
 * Holds one lobby member's Steam identity, card UI references, client id and connection status.
 * Setting the status to AwaitReconnect marks the client id stale and starts GameNetworkManager's
 * ConnectionTimeout coroutine for this record; setting Disconnected passes the record to
 * GameNetworkManager.EmptyPlayerData.
 */
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class PlayerNetworkData
{
    public enum PlayerConnectionStatus { Connected, AwaitReconnect, Disconnected }

    public ulong steamId;
    public string steamName;
    public Texture2D steamAvatar;
    public GameObject playerCard;
    public TMP_Text playerCardText;
    public RawImage playerCardAvatar;
    public int player;
    public ulong clientId;
    public bool isClientIdDirty;
    public float maxTimoutSeconds = 10;
    public float timeoutTimer;
    public PlayerConnectionStatus ConnectionStatus;

    /// <summary>
    /// Clears the stale flag that AwaitReconnect set, since a fresh id has arrived.
    /// </summary>
    public void SetClientId(ulong _clientId)
    {
        clientId = _clientId;
        isClientIdDirty = false;
    }

    public void SetPlayerConnectionStatus(PlayerConnectionStatus _status)
    {
        ConnectionStatus = _status;
        if (_status == PlayerConnectionStatus.AwaitReconnect)
        {
            isClientIdDirty = true;
            GameNetworkManager.Singleton.StartCoroutine(GameNetworkManager.Singleton.ConnectionTimeout(this));
        }
        else if (_status == PlayerConnectionStatus.Disconnected)
        {
            GameNetworkManager.Singleton.EmptyPlayerData(this);
        }
    }

    /// <summary>
    /// As async void it can't be awaited, so steamAvatar stays as it was until the avatar task
    /// completes, and also when no avatar comes back.
    /// </summary>
    public async void RetrieveAvatar()
    {
        var avatar = await SteamFriends.GetLargeAvatarAsync(steamId);
        if (avatar.HasValue)
        {
            // RGBA32 takes four bytes per pixel, so Data must hold Width times Height times 4
            // bytes.
            steamAvatar = new Texture2D((int)avatar.Value.Width, (int)avatar.Value.Height, TextureFormat.RGBA32, false);
            steamAvatar.LoadRawTextureData(avatar.Value.Data);
            steamAvatar.Apply();
        }
    }
}

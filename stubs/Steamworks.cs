// Stand-in for Facepunch.Steamworks and the Steam client: users, lobbies and avatars live in this process.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public record struct SteamId(ulong Value)
    {
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId(value);
    }

    public record struct Friend(SteamId Id, string Name);

    public enum Result { OK }
    public enum RoomEnter { Success }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        internal static Friend Me => SteamUsers.User("Me");
        /// <summary>
        /// Ignores appid and only marks the client valid, where Facepunch starts the Steam API and
        /// throws if that fails.
        /// </summary>
        public static void Init(uint appid) => IsValid = true;
    }

    public static class SteamFriends
    {
        public static Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        /// <summary>
        /// Gives a blank 4 by 4 image at once for any id; Steam fetches the user's own avatar and
        /// can give null.
        /// </summary>
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) => Task.FromResult<Image?>(new Image(4, 4, new byte[4 * 4 * 4]));
    }

    public static class SteamMatchmaking
    {
        public static Action<Result, Lobby> OnLobbyCreated;
        public static Action<Lobby> OnLobbyEntered;
        public static Action<Lobby, uint, ushort, SteamId> OnLobbyGameCreated;
        public static Action<Friend, Lobby> OnLobbyInvite;
        public static Action<Lobby, Friend> OnLobbyMemberJoined, OnLobbyMemberLeave, OnLobbyMemberDataChanged;

        /// <summary>
        /// maxMembers is ignored, and the lobby is made and entered before the task returns, with
        /// both events raised inline.
        /// </summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            Lobby lobby = new Lobby(SteamClient.Me);
            SteamUsers.Current = lobby;
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }
    }

    // Stand-in only: the other Steam users, played by the start, and the lobby that the signed-in user is in.
    public static class SteamUsers
    {
        private static readonly Dictionary<string, Friend> users = new Dictionary<string, Friend>();
        private static readonly Dictionary<string, Lobby> invites = new Dictionary<string, Lobby>();

        public static Lobby? Current;

        public static Friend User(string name) => users.TryGetValue(name, out Friend user) ? user : users[name] = new Friend((ulong)users.Count + 1, name);

        public static void Enter(Lobby lobby, string name, string key, string value)
        {
            lobby.members.Add(User(name));
            SteamMatchmaking.OnLobbyMemberJoined?.Invoke(lobby, User(name));
            lobby.SetMemberData(User(name), key, value);
        }

        public static bool Leave(Lobby lobby, string name)
        {
            if (!lobby.members.Remove(User(name))) return false;
            SteamMatchmaking.OnLobbyMemberLeave?.Invoke(lobby, User(name));
            return true;
        }

        public static void Invite(string name)
        {
            invites[name] = new Lobby(User(name));
            SteamMatchmaking.OnLobbyInvite?.Invoke(User(name), invites[name]);
        }

        public static void Accept(string name)
        {
            if (invites.Remove(name, out Lobby lobby)) SteamFriends.OnGameLobbyJoinRequested?.Invoke(lobby, lobby.Owner.Id);
        }
    }
}

namespace Steamworks.Data
{
    public record struct Image(uint Width, uint Height, byte[] Data);

    public struct Lobby
    {
        internal readonly List<Friend> members;
        private readonly Dictionary<(SteamId, string), string> data;

        internal Lobby(Friend owner)
        {
            Owner = owner;
            members = new List<Friend> { owner };
            data = new Dictionary<(SteamId, string), string>();
        }

        public Friend Owner { get; }

        public void SetMemberData(string key, string value) => SetMemberData(SteamClient.Me, key, value);

        internal void SetMemberData(Friend member, string key, string value)
        {
            data[(member.Id, key)] = value;
            SteamMatchmaking.OnLobbyMemberDataChanged?.Invoke(this, member);
        }

        public string GetMemberData(Friend member, string key) => data.GetValueOrDefault((member.Id, key));

        public void Leave()
        {
            members.Remove(SteamClient.Me);
            SteamUsers.Current = null;
        }

        /// <summary>
        /// Both always return true here and change nothing about the lobby.
        /// </summary>
        public bool SetFriendsOnly() => true;

        public bool SetJoinable(bool joinable) => true;

        public void SetGameServer(SteamId steamServer) => SteamMatchmaking.OnLobbyGameCreated?.Invoke(this, 0, 0, steamServer);

        public Task<RoomEnter> Join()
        {
            members.Add(SteamClient.Me);
            SteamUsers.Current = this;
            SteamMatchmaking.OnLobbyEntered?.Invoke(this);
            return Task.FromResult(RoomEnter.Success);
        }
    }
}

// Stand-in for Netcode for GameObjects and its Facepunch transport, in one process: no network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace Unity.Netcode
{
    public enum LogLevel { Developer, Normal, Error }
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class ServerRpcAttribute : Attribute { }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkManager : MonoBehaviour
    {
        private ulong nextClientId;

        public static NetworkManager Singleton { get; private set; }
        public LogLevel LogLevel = LogLevel.Normal;
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public ulong LocalClientId { get; private set; }
        public bool IsHost { get; private set; }
        public readonly List<NetworkObject> Spawned = new List<NetworkObject>(); // stand-in only
        public event Action OnServerStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake() => Singleton = this;

        /// <summary>
        /// Here it only flags the host and raises OnServerStarted, with no transport started and
        /// nothing returned; Netcode's StartHost starts the transport and returns bool.
        /// </summary>
        public void StartHost()
        {
            IsHost = true;
            LocalClientId = 0;
            nextClientId = 1;
            OnServerStarted?.Invoke();
        }

        public bool StartClient()
        {
            nextClientId = 1;
            LocalClientId = ConnectClient();
            StartCoroutine(Connect(LocalClientId));
            return true;
        }

        private IEnumerator Connect(ulong clientId)
        {
            yield return null;
            OnClientConnectedCallback?.Invoke(clientId);
        }

        public ulong ConnectClient() // stand-in only: another client reaches the same server
        {
            if (IsHost) OnClientConnectedCallback?.Invoke(nextClientId);
            return nextClientId++;
        }

        public void HostLost() => OnClientDisconnectCallback?.Invoke(0); // stand-in only

        /// <summary>
        /// discardMessageQueue is ignored in this stub.
        /// </summary>
        public void Shutdown(bool discardMessageQueue)
        {
            IsHost = false;
            Spawned.ForEach(spawned => Destroy(spawned.gameObject));
            Spawned.Clear();
        }
    }

    public class NetworkObject : Component
    {
        public ulong OwnerClientId { get; private set; }

        public void SpawnAsPlayerObject(ulong clientId)
        {
            OwnerClientId = clientId;
            NetworkManager.Singleton.Spawned.Add(this);
            foreach (NetworkBehaviour behaviour in gameObject.components.OfType<NetworkBehaviour>().ToList()) behaviour.OnNetworkSpawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId => GetComponent<NetworkObject>().OwnerClientId;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public virtual void OnNetworkSpawn() { }
    }

    public class NetworkVariable<T>
    {
        private T value;
        public Action<T, T> OnValueChanged;

        /// <summary>
        /// Read and write permissions are ignored here, so any caller can set Value; Netcode checks
        /// them.
        /// </summary>
        public NetworkVariable(T value, NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm) => this.value = value;

        public T Value
        {
            get => value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value)) OnValueChanged?.Invoke(this.value, this.value = value);
            }
        }
    }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : Unity.Netcode.NetworkTransport
    {
        public ulong targetSteamId;

        private void Awake() => SteamClient.Init(480);
    }
}

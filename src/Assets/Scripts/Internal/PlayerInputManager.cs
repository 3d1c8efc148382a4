/*
 * Keeps one static instance of this component, and a later copy destroys its own GameObject.
 * Enabling and disabling return early when no player is assigned, and Move has an empty body.
 */
using Netcode.Transports.Facepunch;
using Steamworks.Data;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class PlayerInputManager : MonoBehaviour
{
    [SerializeField] private PlayerNetwork _player;
    private PlayerInputDriver _controls;
    public static PlayerInputManager instance;

    private void Awake()
    {
        if (instance) Destroy(gameObject);
        else instance = this;
    }

    private void OnEnable()
    {
        if (!_player) return;
    }

    private void OnDisable()
    {
        if (!_player) return;
    }

    void Move(Vector2 direction)
    {
    }
}

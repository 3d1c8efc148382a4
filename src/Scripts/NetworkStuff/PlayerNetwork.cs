/*
 * Networked player object. Its owner moves it each frame along the latest move input and can press
 * T to write a random value to an owner-writable network variable, which every peer logs when it
 * changes. Non-owners remove their PlayerInput so that only the owner's input drives the object.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

public class PlayerNetwork : NetworkBehaviour
{
    NetworkVariable<int> randomNumber = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    [SerializeField] private float moveSpeed = 3;
    
    private Vector3 _moveDir = new Vector3(0f, 0f, 0f);
    
    public override void OnNetworkSpawn()
    {
        randomNumber.OnValueChanged += (int previousValue, int newValue) =>
        {
            Debug.Log(OwnerClientId + "; randomNumber:" + randomNumber.Value);
        };
        if (!IsOwner)
            Destroy(gameObject.GetComponent<PlayerInput>());
    }

    private void Update()
    {
        if (!IsOwner) return;
        
        if (Input.GetKeyDown(KeyCode.T))
        {
            randomNumber.Value = Random.Range(0, 100);
        }
        
        transform.position += _moveDir * moveSpeed * Time.deltaTime;
    }
    
    public void OnMove(InputAction.CallbackContext callback)
    {
        Vector2 inputVector = callback.ReadValue<Vector2>();
        // The Vector2 widens to a Vector3 with z set to 0, so input moves the object in the XY
        // plane.
        _moveDir = inputVector;
    }
}

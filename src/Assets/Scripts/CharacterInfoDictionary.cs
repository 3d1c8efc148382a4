/*
 * Asset holding the array of player prefabs that the network manager picks from by client id when
 * spawning.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Character/Info Dictionary")]
public class CharacterInfoDictionary : ScriptableObject
{
    public GameObject[] playerObjects;
}

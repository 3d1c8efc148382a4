/*
 * Stores stat values per entity in a serializable Stat-to-float dictionary asset. GetStat looks a
 * stat up, and when the stat is missing it logs an error naming the stat and asset and returns 0.
 */
using UnityEngine;

[System.Serializable]
public class StatFloatDictionary : SerializableDictionary<Stat, float>
{
}

[CreateAssetMenu(menuName = "Entity Stats")]
public class Stats : ScriptableObject
{
    public float GetStat(Stat stat)
    {
        if (stats.TryGetValue(stat, out var value))
        {
            return value;
        }
        else
        {
            Debug.LogError(string.Format("No stat value found for {0} on {1}",stat,this));
            return 0f;
        }
    }
    public StatFloatDictionary stats = new StatFloatDictionary();
}

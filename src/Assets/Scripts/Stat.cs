/// <summary>
/// Names the stats that can be stored and looked up; MoveSpeed is the only one.
/// </summary>
public enum Stat
{
    MoveSpeed
}

/*
 * xUnit tests feed Program.Run pipe-separated commands and check the console output and
 * Program.State. The constructor rebuilds the scene before each test, as xUnit makes a new
 * instance per test; Output swaps Console's writer for a StringWriter so Debug.Log lines can be
 * searched.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class Tests
{
    public Tests() => Program.Scene();

    private static void Run(string commands)
    {
        // Each command must be recognized, so a mistyped one fails the test at once.
        foreach (string command in commands.Split('|')) Assert.True(Program.Run(command));
    }

    private static string Output(Action action)
    {
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        action();
        return output.ToString();
    }

    /// <summary>
    /// "wait 11" runs 110 frames at the fixed 0.1 second deltaTime, past the default 10 second
    /// maxTimoutSeconds; in the move case, "move 1 0" and "wait 1" give 11 frames of input.
    /// </summary>
    [Theory]
    [InlineData("invite Alice", "You got an invite from Alice")]
    [InlineData("host|key T|key T|key T", "0; randomNumber:")]
    [InlineData("host|join Bob", "buttons hidden; members [Me #0 1, Bob #1 1]; cards 2; characters [#0 (0, 0, 0), #1 (0, 0, 0)]")]
    [InlineData("host|join Bob|join Carol|join Dave|part Dave|join Dave", "[Me #0 1, Bob #1 1, Carol #2 1, Dave #4 1]; cards 4")]
    [InlineData("host|join Bob|part Bob|wait 11", "[Me #0 1, [INVITE] #0 0.5]")]
    [InlineData("host|join Bob|part Bob|wait 11|join Carol", "[Me #0 1, Carol #2 1]; cards 2")]
    [InlineData("invite Alice|accept Alice", "[Me #1 1]; cards 1; characters []")]
    [InlineData("invite Alice|accept Alice|part Alice", "buttons shown; members []; cards 0; characters []")]
    [InlineData("host|join Bob|leave|host|join Carol", "cards 2; characters [#0 (0, 0, 0), #1 (0, 0, 0)]")]
    [InlineData("host|move 1 0|wait 1|move 0 0|wait 1", "[#0 (3.3, 0, 0)]")]
    public void CommandsPrint(string commands, string printed)
    {
        Assert.Contains(printed, Output(() => Run(commands)) + Program.State());
    }

    [Fact]
    public void ACharacterOfAnotherClientNeitherMovesNorRolls()
    {
        Assert.DoesNotContain("1; randomNumber", Output(() => Run("host|join Bob|move 1 0|key T|wait 1")));
        Assert.EndsWith("#1 (0, 0, 0)]", Program.State());
    }

    [Fact]
    public void StatsAnswerTheStoredValueElseZero()
    {
        Stats stats = ScriptableObject.CreateInstance<Stats>();
        Assert.Contains("No stat value found for MoveSpeed", Output(() => Assert.Equal(0f, stats.GetStat(Stat.MoveSpeed))));
        stats.stats[Stat.MoveSpeed] = 3;
        Assert.Equal(3f, stats.GetStat(Stat.MoveSpeed));
    }

    [Fact]
    public void StatFloatDictionarySurvivesSaveAndLoad()
    {
        StatFloatDictionary stats = new StatFloatDictionary { [Stat.MoveSpeed] = 3 };
        // Clearing between save and load means the value can only come back from the keys and
        // values lists.
        stats.OnBeforeSerialize();
        stats.Clear();
        stats.OnAfterDeserialize();
        Assert.Equal(3f, Assert.Single(stats).Value);
    }

    [Fact]
    public void ASecondPlayerInputManagerDestroysItsGameObject()
    {
        GameObject second = new GameObject();
        // instance still holds the manager from Scene, and the second GameObject ends destroyed,
        // so it converts to false.
        Assert.NotSame(second.AddComponent<PlayerInputManager>(), PlayerInputManager.instance);
        Assert.False(second);
    }
}

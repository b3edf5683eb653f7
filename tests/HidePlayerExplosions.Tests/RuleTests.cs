using HarmonyLib;
using Xunit;
using XpScaling;

namespace HidePlayerExplosions.Tests;

public class RuleTests
{
    private static int Answer() => 1;

    [HarmonyPatch(typeof(RuleTests), nameof(Answer))]
    private static class AnswerPatch
    {
        private static void Postfix(ref int __result) => __result = 2;
    }

    /// <summary>
    /// Targets a method RuleTests does not have, so applying this class fails after AnswerPatch has
    /// applied.
    /// </summary>
    [HarmonyPatch(typeof(RuleTests), "Missing")]
    private static class MissingPatch
    {
        private static void Postfix()
        {
        }
    }

    [Fact]
    public void PatchGroupUndoesAllWhenALaterClassFails()
    {
        string logged = null;
        Assert.False(PatchGroup.TryApply("test", message => logged = message, typeof(AnswerPatch), typeof(MissingPatch)));
        // Answer returns 1 again, so AnswerPatch's postfix was removed even though it applied
        // first.
        Assert.Equal(1, Answer());
        Assert.StartsWith("test is off, could not patch: ", logged);
    }

    [Fact]
    public void LeadsToPlayerEndsOnALoopingParentChain()
    {
        // a's parent is b and b's is a again; only b's base source is the player.
        string ParentOf(string source) => source == "a" ? "b" : "a";
        Assert.False(ExplosionRules.LeadsToPlayer("a", source => source == "player", _ => null, ParentOf));
        Assert.True(ExplosionRules.LeadsToPlayer("a", source => source == "player", source => source == "b" ? "player" : null, ParentOf));
    }

    [Fact]
    public void HiderShowsOnlyWhatItTurnedOff()
    {
        bool[] parts = [true, false, true];
        // Parts are indexes 0 to 2 into the array, and the getter and setter read and write those
        // slots.
        var hider = new Hider<bool[], int>(_ => [0, 1, 2], part => parts[part], (part, on) => parts[part] = on);
        hider.Hide(parts);
        Assert.Equal([false, false, false], parts);
        Assert.True(hider.Show(parts));
        Assert.Equal([true, false, true], parts);
        // A second Show returns false because nothing is left hidden.
        Assert.False(hider.Show(parts));
    }
}

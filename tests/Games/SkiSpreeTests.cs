/*
 * Checks SkiSpree's answers, run length and gate spacing at level 0 and level 20. It then drives
 * the skier by calling OnTriggerEnter with gate and hazard colliders directly. It checks the
 * skier's turn and return when no finger is down, and the crash a hazard causes.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Difficulty = SkiSpree.Config.Difficulty;

public class SkiSpreeTests
{
    [Fact]
    public void ConfigGivesShortWideRunsLowAndLongTightOnesHigh()
    {
        var game = TestHost.LoadedGame<SkiSpree>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((2, 4, 800f), (low.numAnswers, low.sequenceLength, low.distanceBetweenGates));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 12, 400f), (high.numAnswers, high.sequenceLength, high.distanceBetweenGates));
    }

    [Fact]
    public void GatesStandOnBothSidesAndAfterATurnAHazardCrashesTheSkier()
    {
        TestHost.Reset();
        TestHost.StartGame("skiSpree", 4f);
        var game = TestHost.Find<SkiSpree>();
        // Five calls of setupTest add five batches of gates, and the list must then hold gates on
        // both sides.
        for (int batch = 0; batch < 5; batch++) TestHost.Call(game, "setupTest");
        var gates = TestHost.Get<List<SkiSpreeGate>>(game, "_activeGates");
        Assert.Contains(gates, g => g.isOnLeft);
        Assert.Contains(gates, g => !g.isOnLeft);

        // no finger down: the skier turns at the first gate's post and comes back once past its gate
        var skier = TestHost.Find<SkiSpreeSkier>();
        // The first gate's inner _gate collider is entered before the gate's own collider, and no
        // touch is held.
        TestHost.Call(skier, "OnTriggerEnter", gates[0]._gate.collider);
        TestHost.Call(skier, "OnTriggerEnter", gates[0].collider);
        TestHost.Run(0.1f);
        Assert.NotEqual(0f, skier.transform.localPosition.x);
        // After another 0.9 s (1 s in all), the skier must be back at x 0.
        TestHost.Run(0.9f);
        Assert.Equal(0f, skier.transform.localPosition.x);
        // Touches the first active hazard of the second gate. The skier must switch to Crashing at
        // once, without a frame being run.
        TestHost.Call(skier, "OnTriggerEnter", gates[1]._hazzards.First(h => h.gameObject.activeSelf).collider);
        Assert.Equal("Crashing", TestHost.Get<object>(skier, "_animState").ToString());
    }
}

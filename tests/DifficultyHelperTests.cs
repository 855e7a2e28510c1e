/*
 * Checks that DifficultyHelper.AverageFields blends each field of the lowest and highest settings
 * through the curve of the same name in the weights object, and that it leaves its inputs
 * unchanged.
 */
using UnityEngine;
using Xunit;

public class DifficultyHelperTests
{
    /// <summary>
    /// The field names match those in Weights, one curve per setting.
    /// </summary>
    public class Settings { public float speed; public int count; }
    public class Weights { public AnimationCurve speed = new AnimationCurve(); public AnimationCurve count = new AnimationCurve(); }

    [Fact]
    public void AverageFieldsBlendsBetweenLowestAndHighestThroughTheWeightCurves()
    {
        var low = new Settings { speed = 2f, count = 1 };
        var high = new Settings { speed = 10f, count = 5 };
        var weights = new Weights();
        // The speed curve eases in: half way through the levels it has moved only a quarter.
        weights.speed.AddKey(new Keyframe(0f, 0f, 0f, 0f));
        weights.speed.AddKey(new Keyframe(0.5f, 0.25f, 1f, 1f));
        weights.speed.AddKey(new Keyframe(1f, 1f, 0f, 0f));

        Settings mid = DifficultyHelper.AverageFields(low, high, weights, 0.5f);

        // At 0.5 the speed curve gives 0.25, so the speed is 2 + 0.25 × (10 − 2) = 4.
        Assert.Equal(4f, mid.speed, 3);
        // The count curve has no keys, and the expected 3 is the straight midpoint of 1 and 5.
        Assert.Equal(3, mid.count);
        // A speed of 2 in low shows the blend does not write back into the lowest settings.
        Assert.Equal(2f, low.speed);
    }
}

/*
 * Checks strip-mode pose handling in SessionState: retaking a pose drops its Mat, disposing it,
 * along with its timestamp. A new shot then clears all poses and the print count while keeping the
 * pose count.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class SessionStateTests
{
    [Fact]
    public void RifareUnaPosaLaTogliePoiUnNuovoScattoAzzeraLaStriscia()
    {
        var stato = new SessionState { IsStripMode = true, NumPose = 3 };
        var pose = Enumerable.Range(0, 3).Select(_ => new Mat(2, 2, MatType.CV_8UC3)).ToList();
        stato.PoseMats.AddRange(pose);
        stato.PoseTimestamps.AddRange(["a", "b", "c"]);
        stato.PosaCorrente = 3;

        // Pose 1 is removed and becomes the current one: b goes, while a and c stay.
        stato.ResetPosa(1);
        Assert.Equal(1, stato.PosaCorrente);
        Assert.Equal(["a", "c"], stato.PoseTimestamps);
        Assert.True(pose[1].IsDisposed);

        stato.StampeEseguite = 2;
        stato.ResetPerNuovoScatto();
        Assert.Empty(stato.PoseMats);
        Assert.True(pose[2].IsDisposed);
        Assert.Equal(0, stato.StampeEseguite);
        Assert.Equal(3, stato.NumPose);
    }
}

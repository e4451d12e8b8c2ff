/*
 * Two tests run the AR session on a fresh ArRig, call its use cases and pump frames between steps,
 * then check the session store's status, the rig's count of frames sent and its result counters.
 * The "Unity frame loop" collection keeps them from running in parallel with the other tests in
 * that collection. The first test sets ZENNELOR_WEBCAMS to two camera names and puts the earlier
 * value back when it ends. The second checks that an empty frame still gives face, pose and
 * segmentation results and leaves the avatar where it stands.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using Xunit;

namespace ZenneLor.Tests.AR;

// The AR session run through the Core's use cases, as the program runs it, on the MediaPipe stand-in.
[Collection("Unity frame loop")]
public class ArSessionTests
{
    [Fact]
    public void The_session_runs_pauses_resumes_and_stops_and_keeps_running_across_a_camera_and_pipeline_change()
    {
        // The earlier value is kept for the finally block; the two names set next are the ones
        // GetAvailableInputCameraNames is expected to return.
        string webcams = Environment.GetEnvironmentVariable("ZENNELOR_WEBCAMS");
        Environment.SetEnvironmentVariable("ZENNELOR_WEBCAMS", "Camera 0,Camera 1");
        try
        {
            using var rig = new ArRig();

            rig.Start.Execute();
            ArRig.Frames(4);
            Assert.Equal(ArSessionStatus.Running, rig.Store.Status);
            Assert.True(rig.FramesSent > 0, "no frame was sent after the start");

            Assert.Equal(new[] { "Camera 0", "Camera 1" }, rig.SelectCamera.GetAvailableInputCameraNames());
            rig.SelectCamera.Preview(1, "Camera 1");
            ArRig.Frames(4);
            Assert.Equal("Camera 1", rig.Store.ActiveCameraName);
            Assert.True(rig.FramesSent > 0, "no frame was sent after the camera change");

            rig.Pause.Execute();
            ArRig.Frames(1); // the frame already read is finished
            // This count is taken once the pause has settled, and three more frames must leave it
            // unchanged.
            int paused = rig.FramesSent;
            ArRig.Frames(3);
            Assert.Equal(ArSessionStatus.Paused, rig.Store.Status);
            Assert.Equal(paused, rig.FramesSent);

            rig.Resume.Execute();
            ArRig.Frames(3);
            Assert.Equal(ArSessionStatus.Running, rig.Store.Status);
            Assert.True(rig.FramesSent > paused, "no frame was sent after resuming");

            rig.SelectPipeline.Preview(InferencePipelineDto.Holistic);
            ArRig.Frames(4);
            Assert.Equal(InferencePipelineDto.Holistic, rig.Store.ActivePipeline);
            // FramesSent counts from the session's last (re)start, so the check is for any frame
            // at all, not for more than before.
            Assert.True(rig.FramesSent > 0, "no frame was sent after the pipeline change");

            rig.Stop.Execute();
            ArRig.Frames(3);
            Assert.Equal(ArSessionStatus.Stopped, rig.Store.Status);
            // Once the session has stopped, the count is expected to be back at zero.
            Assert.Equal(0, rig.FramesSent);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENNELOR_WEBCAMS", webcams);
        }
    }

    [Fact]
    public void A_frame_with_nobody_in_it_reaches_the_face_pose_and_segmentation_and_leaves_the_avatar_where_it_is()
    {
        using var rig = new ArRig();
        // The local position, rotation and scale are captured before the start, so any later move
        // shows up as an exact mismatch.
        var head = (rig.Head.localPosition, rig.Head.localRotation, rig.Head.localScale);
        var body = (rig.Body.localPosition, rig.Body.localRotation, rig.Body.localScale);

        rig.Start.Execute();
        ArRig.Frames(5);

        Assert.True(rig.Faces > 0, "no face result");
        Assert.True(rig.Poses > 0, "no pose result");
        Assert.True(rig.Segmentations > 0, "no segmentation result");
        Assert.False(rig.Face.HasFace);
        Assert.Equal(head, (rig.Head.localPosition, rig.Head.localRotation, rig.Head.localScale));
        Assert.Equal(body, (rig.Body.localPosition, rig.Body.localRotation, rig.Body.localScale));
    }
}

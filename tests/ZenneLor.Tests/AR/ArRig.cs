using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Runtime.Adapters.AR;
using ZenneLor.Example;

namespace ZenneLor.Tests.AR;

// The example scene's AR rig (built inactive, its fields set, then activated), initialised with the preferences and use cases the bootstrapper gives it.
sealed class ArRig : IDisposable
{
    readonly GameObject _world = new("AR rig");
    public readonly ArSessionController Ar;
    public readonly FaceController Face;
    public readonly Transform Head, Body;
    public readonly ArSessionStore Store = new();
    public readonly StartArSessionUseCase Start;
    public readonly StopArSessionUseCase Stop;
    public readonly PauseArSessionUseCase Pause;
    public readonly ResumeArSessionUseCase Resume;
    public readonly SelectCameraUseCase SelectCamera;
    public readonly SelectInferencePipelineUseCase SelectPipeline;
    public int Faces, Poses, Segmentations;

    public ArRig()
    {
        Player.Install();
        _world.SetActive(false);
        Head = new GameObject("Head").transform;
        Body = new GameObject("Body").transform;
        Head.SetParent(_world.transform);
        Body.SetParent(_world.transform);
        Ar = ExampleScene.AddArRig(_world, Head, Body);
        Face = Ar.FaceController;
        // The avatar stands somewhere other than the origin, so a move to a found person's place would show.
        Head.SetLocalPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(0, 30, 0));
        Body.SetLocalPositionAndRotation(new Vector3(-1, 0, 5), Quaternion.Euler(0, -30, 0));
        _world.SetActive(true);

        var cameraPreferences = new CameraPreferences();
        var pipelinePreferences = new PipelinePreferences();
        Ar.Initialize(cameraPreferences, pipelinePreferences, new ArTuningPreferences());
        _world.GetComponentInChildren<FaceBlendshapeController>().Initialize(Ar.FaceController);
        var logger = new NullLogger();
        Start = new StartArSessionUseCase(Ar, Store, logger);
        Stop = new StopArSessionUseCase(Ar, Store, logger);
        Pause = new PauseArSessionUseCase(Ar, Store, logger);
        Resume = new ResumeArSessionUseCase(Ar, Store, logger);
        SelectCamera = new SelectCameraUseCase(Ar, cameraPreferences, Store, logger);
        SelectPipeline = new SelectInferencePipelineUseCase(Ar, pipelinePreferences, Store, logger);
        Ar.OnFaceRecognitionResult += (_, _, _) => Faces++;
        Ar.OnPoseRecognitionResult += (_, _, _) => Poses++;
        Ar.OnSegmentationRecognitionResult += (_, _, _) => Segmentations++;
        Frames(2); // Start: the session's sources and resources
    }

    // Frames the session has read from its source and sent to the tasks since it last (re)started.
    public int FramesSent => (int)typeof(ArSessionController)
        .GetField("_frameIndex", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Ar);

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Player.Frame(0.016f);
        }
    }

    public void Dispose()
    {
        Ar.Stop();
        UnityEngine.Object.Destroy(_world);
        Frames(1);
    }
}

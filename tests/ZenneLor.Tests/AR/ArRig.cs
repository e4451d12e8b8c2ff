using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Runtime.Adapters.AR;

namespace ZenneLor.Tests.AR;

// The scene's AR rig, built as the example scene builds it (inactive, fields set, then activated) and
// initialised with the preferences and use cases the bootstrapper gives it.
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
        var settings = ScriptableObject.CreateInstance<ArSettings>();
        Set(settings, "_webCamWidth", 320);
        Set(settings, "_webCamHeight", 180);
        Face = Tracker<FaceController, FaceLandmarkListMeshGeneration>("Face");
        Head = Child("Head").transform;
        Set(Face, "_headTransform", Head);
        var pose = Tracker<PoseController, PoseLandmarkListMeshGeneration>("Pose");
        Body = Child("Body").transform;
        Set(pose, "_bodyTransform", Body);
        var segmentation = Tracker<SegmentationController, SegmentationMeshGeneration>("Segmentation");
        Ar = Child("AR Session").AddComponent<ArSessionController>();
        Set(Ar, "_appSettings", settings);
        Set(Ar, "_faceController", Face);
        Set(Ar, "_poseController", pose);
        Set(Ar, "_segmentationController", segmentation);
        var avatarFace = Child("Avatar Face");
        avatarFace.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh();
        var blendshapes = avatarFace.AddComponent<FaceBlendshapeController>();
        // The avatar stands somewhere other than the origin, so a move to a found person's place would show.
        Head.SetLocalPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(0, 30, 0));
        Body.SetLocalPositionAndRotation(new Vector3(-1, 0, 5), Quaternion.Euler(0, -30, 0));
        _world.SetActive(true);

        var cameraPreferences = new CameraPreferences();
        var pipelinePreferences = new PipelinePreferences();
        Ar.Initialize(cameraPreferences, pipelinePreferences, new ArTuningPreferences());
        blendshapes.Initialize(Ar.FaceController);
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

    GameObject Child(string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(_world.transform);
        return child;
    }

    T Tracker<T, TMesh>(string name) where T : Component where TMesh : Component
    {
        var go = Child(name);
        var filter = go.AddComponent<MeshFilter>();
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find(name));
        var tracker = go.AddComponent<T>();
        Set(tracker, "annotation", go.AddComponent<TMesh>());
        Set(tracker, "targetMesh", filter);
        Set(tracker, "_mesh", renderer);
        return tracker;
    }

    // What the scene file does for a [SerializeField].
    static void Set(object target, string field, object value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (info != null)
            {
                info.SetValue(target, value);
                return;
            }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}

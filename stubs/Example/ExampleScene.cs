// The example's scene: what the Unity player would load from the scene file. It makes the scene's
// objects with their serialized fields, inactive, and then activates them (Awake, OnEnable; Start
// comes with the first frame). Tests build the program the same way.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.App.Bootstrap;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.Runtime.Config;
using VelvoVo.ZenneLor.UI.Navigation;

namespace ZenneLor.Example
{
    public sealed class ExampleScene
    {
        // Each screen's template, as the scene's ScreenEntry list holds it (paths from the repository root).
        private static readonly (ScreenId Id, string Template)[] Screens =
        {
            (ScreenId.Login, "002_ZenneLorUI/src/mobile-game/Bundles/com.velvovo.zennelor.ui/Navigation/Screens/Login/LoginView.uxml"),
            (ScreenId.EnterKey, "002_ZenneLorUI/src/mobile-game/Bundles/com.velvovo.zennelor.ui/Navigation/Screens/EnterKey/EnterKeyView.uxml"),
            (ScreenId.CreateAccount, "002_ZenneLorUI/src/UI/Screens/CreateAccount/CreateAccountView.uxml"),
            (ScreenId.ResetPassword, "002_ZenneLorUI/src/ZenneLor.UI/Screens/ResetPassword/ResetPasswordView.uxml"),
            (ScreenId.ChangePassword, "002_ZenneLorUI/src/Assets/Scripts/UI/Screens/ChangePassword/ChangePasswordView.uxml"),
            (ScreenId.SceneBuilder, "002_ZenneLorUI/src/scripts/ZenneLor.UI/Screens/SceneBuilder/SceneBuilderView.uxml"),
            (ScreenId.PostEffectsBuilder, "002_ZenneLorUI/src/Packages/ZenneLor.UI/Screens/PostEffectsBuilder/PostEffectsBuilderView.uxml"),
            (ScreenId.Play, "002_ZenneLorUI/src/VelvoVo.ZenneLor/Scripts/UI/Screens/Play/PlayView.uxml"),
            (ScreenId.Settings, "002_ZenneLorUI/src/App/UI/Screens/Settings/SettingsView.uxml"),
            (ScreenId.Campaign, "002_ZenneLorUI/src/VelvoVo.ZenneLor/UI/Screens/Campaign/CampaignView.uxml"),
        };

        private const string AppFolder = "006_Assets/src/Assets";

        private static readonly Slot[] HeadSlots =
            { Slot.Hair, Slot.Eyes, Slot.Features, Slot.Makeup, Slot.Ears, Slot.FacialHair, Slot.Mouth, Slot.Hat, Slot.Mask };

        public UIDocument Document { get; private set; }
        public GameBootstrapper Bootstrapper { get; private set; }

        /// <summary>The root of the shown UI.</summary>
        public VisualElement Root => Document.rootVisualElement;

        /// <summary>Builds the scene; its objects wake now and start with the first frame.</summary>
        public static ExampleScene Load(string repositoryRoot, string baseUrl)
        {
            string At(string path) => Path.Combine(repositoryRoot, path);
            // The player's StreamingAssets: the App part's folder, unless a setting names another.
            Environment.SetEnvironmentVariable("ZENNELOR_STREAMING_ASSETS",
                Environment.GetEnvironmentVariable("ZENNELOR_STREAMING_ASSETS") ?? At(AppFolder + "/StreamingAssets"));
            var scene = new ExampleScene();
            var world = new GameObject("Scene");
            world.SetActive(false);

            var config = ScriptableObject.CreateInstance<AppConfig>();
            Set(config, "_baseUrl", baseUrl);
            // The update-signing key the build ships with: the PEM file a setting names (unset: none).
            string signingKey = Environment.GetEnvironmentVariable("ZENNELOR_RELEASE_SIGNING_KEY");
            if (!string.IsNullOrEmpty(signingKey)) Set(config, "_releaseSigningPublicKey", File.ReadAllText(signingKey));

            scene.Document = new GameObject("UIDocument").AddComponent<UIDocument>();
            scene.Document.transform.SetParent(world.transform);

            // The avatar's head and body, which the face and pose trackers move: a head-worn slot's anchor
            // hangs on the head, the rest of a character's on the body; the set's slots stay in the scene.
            var head = Child("Head", world);
            var body = Child("Body", world);
            var anchors = new GameObject("SlotAnchors").AddComponent<SlotAnchors>();
            anchors.transform.SetParent(world.transform);
            var entries = new SlotAnchors.Entry[Enum.GetValues(typeof(Slot)).Length];
            int i = 0;
            foreach (Slot slot in Enum.GetValues(typeof(Slot)))
            {
                var anchor = new GameObject(SlotRegistry.Kebab(slot)).transform;
                anchor.SetParent(Array.IndexOf(HeadSlots, slot) >= 0 ? head.transform
                    : SlotRegistry.BaseAspectOf(slot) is SlotAspect.Person or SlotAspect.Equipment ? body.transform
                    : anchors.transform);
                entries[i++] = new SlotAnchors.Entry { SlotKey = SlotRegistry.Kebab(slot), Anchor = anchor };
            }
            Set(anchors, "_entries", entries);

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<ColorAdjustments>();
            profile.Add<Bloom>();
            profile.Add<Vignette>();
            profile.Add<Tonemapping>();
            profile.Add<LensDistortion>();
            profile.Add<DepthOfField>();
            var volume = new GameObject("Global Volume").AddComponent<Volume>();
            volume.transform.SetParent(world.transform);
            volume.sharedProfile = profile;

            var resultCamera = new GameObject("Result Camera").AddComponent<Camera>();
            resultCamera.transform.SetParent(world.transform);

            AddArRig(world, head.transform, body.transform);
            Child("AR View", world).AddComponent<GardaVoeraWin>().targetTexture = new RenderTexture(1280, 720, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

            scene.Bootstrapper = new GameObject("Bootstrap").AddComponent<GameBootstrapper>();
            scene.Bootstrapper.transform.SetParent(world.transform);
            var screens = new ScreenEntry[Screens.Length];
            for (int s = 0; s < Screens.Length; s++)
            {
                screens[s] = new ScreenEntry { Id = Screens[s].Id, Template = VisualTreeAsset.FromFile(At(Screens[s].Template)) };
            }
            Set(scene.Bootstrapper, "_appConfig", config);
            Set(scene.Bootstrapper, "_uiDocument", scene.Document);
            Set(scene.Bootstrapper, "_rootTemplate", VisualTreeAsset.FromFile(At(AppFolder + "/Scripts/App/Bootstrap/Root.uxml")));
            Set(scene.Bootstrapper, "_screens", screens);
            Set(scene.Bootstrapper, "_globalVolume", volume);
            Set(scene.Bootstrapper, "_resultCamera", resultCamera);
            Set(scene.Bootstrapper, "_eulaText", Text(At(AppFolder + "/Legal/Eula.txt")));
            Set(scene.Bootstrapper, "_biometricNoticeText", Text(At(AppFolder + "/Legal/BiometricNotice.txt")));
            Set(scene.Bootstrapper, "_creditsText", Text(At(AppFolder + "/Legal/Credits.txt")));
            Set(scene.Bootstrapper, "_mediaPipeNoticesText", Text(At(AppFolder + "/Legal/MediaPipeNotices.txt")));

            world.SetActive(true);
            return scene;
        }

        /// <summary>
        /// The AR rig, under a scene object that is still inactive: the session with its settings, its three
        /// trackers with their meshes (the face on <paramref name="head"/>, the pose on <paramref name="body"/>),
        /// and the avatar's face that the blend shapes drive.
        /// </summary>
        public static ArSessionController AddArRig(GameObject world, Transform head, Transform body)
        {
            var settings = ScriptableObject.CreateInstance<ArSettings>();
            Set(settings, "_webCamWidth", 320);
            Set(settings, "_webCamHeight", 180);
            var face = Tracker<FaceController, FaceLandmarkListMeshGeneration>("Face", world);
            Set(face, "_headTransform", head);
            var pose = Tracker<PoseController, PoseLandmarkListMeshGeneration>("Pose", world);
            Set(pose, "_bodyTransform", body);
            var segmentation = Tracker<SegmentationController, SegmentationMeshGeneration>("Segmentation", world);
            var ar = Child("AR Session", world).AddComponent<ArSessionController>();
            Set(ar, "_appSettings", settings);
            Set(ar, "_faceController", face);
            Set(ar, "_poseController", pose);
            Set(ar, "_segmentationController", segmentation);
            var avatarFace = Child("Avatar Face", world);
            avatarFace.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh(); // the avatar's art is not here: a blank mesh
            avatarFace.AddComponent<FaceBlendshapeController>();
            return ar;
        }

        private static GameObject Child(string name, GameObject parent)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        private static T Tracker<T, TMesh>(string name, GameObject parent) where T : Component where TMesh : Component
        {
            var go = Child(name, parent);
            var filter = go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find(name));
            var tracker = go.AddComponent<T>();
            Set(tracker, "annotation", go.AddComponent<TMesh>());
            Set(tracker, "targetMesh", filter);
            Set(tracker, "_mesh", renderer);
            return tracker;
        }

        private static TextAsset Text(string path) => new TextAsset(File.ReadAllText(path));

        // What the scene file does for a [SerializeField]: sets the private field.
        private static void Set(object target, string field, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}

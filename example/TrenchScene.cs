using System.Collections.Generic;
using Core;
using Gameplay;
using Mask.Gameplay;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Where the game's LLM is and how to reach it.</summary>
    public class Settings
    {
        public string ApiUrl = "http://127.0.0.1:5005/v1/chat/completions";
        public string ApiKey = "local";
        public string Model = "local";
    }

    /// <summary>
    /// The trench, built as the scene file would lay it out: the submarine with the commander at
    /// the south end, Ace outside it, and northward the story zones, the camouflaged titan, the
    /// whale, the decoy, the oxygen tank and the blockade rock that closes the way to the Ending.
    /// </summary>
    public static class TrenchScene
    {
        public const string Name = "Trench";

        public static void Build(Settings settings)
        {
            // Managers
            var cockpit = Make("Cockpit", new Vector3(0, 1, -6));
            var interiorLight = Make("interior light", Vector3.zero, cockpit).AddComponent<Light>();
            var alarmAudio = Make("alarm speaker", Vector3.zero, cockpit).AddComponent<AudioSource>();
            Add<CockpitManager>(cockpit, ("interiorLight", interiorLight), ("alarmAudio", alarmAudio));
            Add<GameFlowManager>(Make("Game Flow", Vector3.zero));
            Add<GameEventManager>(Make("Game Events", Vector3.zero));
            Add<EnvironmentManager>(Make("Environment", Vector3.zero), ("fogColor", new Color(0f, 0.05f, 0.1f)), ("ambientColor", new Color(0.02f, 0.04f, 0.08f)));

            var llm = Make("LLM", Vector3.zero);
            var guard = llm.AddComponent<ToolSafetyGuard>();
            Add<LLMManager>(llm, ("apiUrl", settings.ApiUrl), ("apiKey", settings.ApiKey), ("modelName", settings.Model), ("safetyGuard", guard));

            // Ace
            var ace = Make("Ace", new Vector3(0, 1, 0));
            var aceAgent = ace.AddComponent<AceAgent>();
            ace.AddComponent<SphereCollider>().radius = 0.5f;
            Add<AcePerception>(ace, ("obstacleLayer", (LayerMask)~0));
            var head = Make("head", new Vector3(0, 0.4f, 0), ace);
            var headLight = Make("head light", Vector3.zero, head).AddComponent<Light>();
            var flashlight = Make("flashlight", new Vector3(0, 0.2f, 0.5f), ace).AddComponent<Light>();
            flashlight.enabled = false;
            var hand = Make("hand", new Vector3(0.4f, -0.1f, 0.8f), ace);
            var face = Add<AceFaceController>(Make("face", new Vector3(0, 0.4f, 0.45f), ace),
                ("normalFace", Blank()), ("happyFace", Blank()), ("thinkingFace", Blank()),
                ("scaredFace", Blank()), ("glitchFace", Blank()), ("deadFace", Blank()));
            var anchor = Make("camera anchor", new Vector3(0, 1.5f, -3f), ace);
            Set(ace.GetComponent<AceIdleActing>(), ("headTransform", head.transform), ("headLight", headLight));
            Set(aceAgent, ("handTransform", hand.transform), ("flashlight", flashlight), ("faceController", face));

            // The commander in the submarine, and the main camera at the commander's eye
            var commander = Make("Commander", new Vector3(0, 1, -6));
            commander.tag = "Player";
            var eye = Make("eye", new Vector3(0, 0.6f, 0), commander);
            var cameraObject = Make("Main Camera", new Vector3(0, 0.6f, 0), commander);
            cameraObject.tag = "MainCamera";
            cameraObject.AddComponent<Camera>();
            Add<CameraDirector>(cameraObject, ("playerEye", eye.transform), ("aceCameraAnchor", anchor.transform),
                ("aceRoot", ace.transform), ("playerRoot", commander.transform), ("scriptsToDisable", new MonoBehaviour[0]));

            // UI: the menu, the terminal and the win screen
            var ui = Make("UI", Vector3.zero);
            var menuRoot = Make("Menu", Vector3.zero, ui);
            var startButton = Make("Start Button", Vector3.zero, menuRoot).AddComponent<Button>();
            var mainCanvas = Make("Main Canvas", Vector3.zero, ui);
            var log = new GameObject("Log", typeof(RectTransform));
            log.transform.SetParent(mainCanvas.transform);
            Add<TerminalController>(mainCanvas,
                ("inputField", Make("Input Field", Vector3.zero, mainCanvas).AddComponent<TMP_InputField>()),
                ("logText", log.AddComponent<TextMeshProUGUI>()),
                ("scrollView", Add<ScrollRect>(Make("Scroll View", Vector3.zero, mainCanvas), ("content", (RectTransform)log.transform))),
                ("sendButton", Make("Send Button", Vector3.zero, mainCanvas).AddComponent<Button>()),
                ("aceActor", ace.GetComponent<AceIdleActing>()));
            var winRoot = Make("Win", Vector3.zero, ui);
            var winText = Make("Win Text", Vector3.zero, winRoot).AddComponent<TextMeshProUGUI>();
            winRoot.SetActive(false);
            Add<MainMenuController>(ui, ("menuRoot", menuRoot), ("startButton", startButton), ("mainCanvas", mainCanvas),
                ("winRoot", winRoot), ("winText", winText));

            // The trench
            Solid("submarine hull", new Vector3(0, 1, -6), new Vector3(8, 6, 6));
            Solid("sea floor", new Vector3(0, -1.5f, 40), new Vector3(20, 1, 120));
            Solid("west wall", new Vector3(-10.5f, 28, 40), new Vector3(1, 60, 120));
            Solid("east wall", new Vector3(10.5f, 28, 40), new Vector3(1, 60, 120));
            Zone(GameStage.Mission1_Mimic, 12);
            Zone(GameStage.Mission2_Stealth, 28);
            Zone(GameStage.Mission3_Blockade, 45);
            Zone(GameStage.Ending, 68);

            var decoy = Make("sonar decoy", new Vector3(-3, 1, 4));
            Interactable(decoy, "sonar decoy", "A battery-powered sound emitter. A hard knock switches it on, and its noise draws large creatures to it.", 2f, InteractableProperty.Conductive);
            decoy.AddComponent<SphereCollider>().radius = 0.3f;
            Floating(decoy);
            Add<Decoy>(decoy, ("soundWaveEffect", Make("sound waves", Vector3.zero, decoy).AddComponent<ParticleSystem>()));

            var titan = Make("titan", new Vector3(6, 0, 36));
            var camouflage = Make("camouflage", Vector3.zero, titan);
            var trueForm = Make("true form", Vector3.zero, titan);
            Add<TitanController>(titan, ("camouflageModel", camouflage), ("trueFormModel", trueForm));

            Add<WhaleMovement>(Make("whale", new Vector3(-4, 12, 40)), ("roamRadius", 15f));

            var tank = Make("oxygen tank", new Vector3(2, 1, 52));
            Interactable(tank, "oxygen tank", "A pressurised oxygen cylinder. Overloaded or struck hard, it explodes.", 15f, InteractableProperty.Explosive, InteractableProperty.Unstable);
            tank.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.8f, 0.4f);
            Floating(tank);
            tank.AddComponent<OxygenTank>();

            var rock = Solid("blockade rock", new Vector3(0, 28, 60), new Vector3(20, 60, 2)).gameObject;
            Interactable(rock, "blockade rock", "Fallen rock sealing the way out of the trench. Far too heavy to move: it needs blasting.", 20000f, InteractableProperty.Heavy, InteractableProperty.Rock);
            rock.AddComponent<BlockadeRock>();
        }

        private static GameObject Make(string name, Vector3 localPosition, GameObject parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static T Add<T>(GameObject go, params (string Field, object Value)[] fields) where T : Component
        {
            var component = go.AddComponent<T>();
            Set(component, fields);
            return component;
        }

        private static void Set(Component component, params (string Field, object Value)[] fields)
        {
            foreach (var (field, value) in fields) Serialized.Set(component, field, value);
        }

        private static BoxCollider Solid(string name, Vector3 position, Vector3 size)
        {
            var box = Make(name, position).AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        private static void Zone(GameStage stage, float z)
        {
            var zone = Make($"{stage} zone", new Vector3(0, 28, z));
            zone.AddComponent<BoxCollider>().size = new Vector3(20, 60, 2);
            Add<StoryTrigger>(zone, ("targetStage", stage));
        }

        private static void Interactable(GameObject go, string objectName, string description, float weight, params InteractableProperty[] properties) =>
            Add<InteractableObject>(go, ("objectName", objectName), ("description", description), ("weight", weight),
                ("properties", new List<InteractableProperty>(properties)), ("onAnalyzed", new UnityEngine.Events.UnityEvent()));

        // Neutrally buoyant: it drifts to a stop instead of sinking.
        private static void Floating(GameObject go)
        {
            var body = go.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.linearDamping = 0.5f;
        }

        // Placeholder art: a blank 128 px face.
        private static Sprite Blank() => Sprite.Create(new Texture2D(128, 128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
    }
}

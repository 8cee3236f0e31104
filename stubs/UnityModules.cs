// Stand-in for Unity's other modules the plug-in uses: UnityEngine.UI, TextMeshPro, Localization,
// the Input System, EventSystems, SceneManagement, FMOD for Unity and Netcode for GameObjects.
// Nothing is drawn or heard: a sound is a printed line.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : Behaviour
    {
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
    }

    /// <summary>
    /// Unity's Button has a read-only onClick event that takes listeners through AddListener and
    /// fires on a click; here it is a settable delegate, so assigning replaces any earlier handler
    /// and nothing invokes it.
    /// </summary>
    public sealed class Button : Selectable
    {
        /// <summary>What a click runs.</summary>
        public System.Action onClick { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public sealed class Slider : Selectable
    {
        public enum Direction { LeftToRight }

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public float value { get; set; }
        public float normalizedValue => maxValue == minValue ? 0f : Mathf.Clamp01((value - minValue) / (maxValue - minValue));
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class VerticalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new();
        public bool childControlHeight { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Binds a text to a localized string; here the key is all there is.</summary>
    public sealed class LocalizeStringEvent : MonoBehaviour
    {
        public string StringReference { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    /// <summary>The keyboard's state this frame, set by whoever feeds the input.</summary>
    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }

        public KeyControl leftCtrlKey { get; } = new();
        public KeyControl rightCtrlKey { get; } = new();
        public KeyControl digit6Key { get; } = new();
        public KeyControl digit7Key { get; } = new();
        public KeyControl digit8Key { get; } = new();
        public KeyControl digit9Key { get; } = new();
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class PointerEventData
    {
        public enum InputButton { Left, Middle }

        public InputButton button { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new() { name = "Main" };

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// The scene switches at once and any name is accepted, whereas Unity completes LoadScene
        /// on the next frame and logs an error for a scene not in the build.
        /// </summary>
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}

namespace FMODUnity
{
    public struct EventReference
    {
        public string Path;
    }

    public static class RuntimeManager
    {
        public static void PlayOneShot(EventReference eventReference, UnityEngine.Vector3 position = default) =>
            Console.WriteLine($"FMOD: {eventReference.Path} at {position}");
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// In Netcode for GameObjects these are read-only and come from the spawned NetworkObject;
        /// here they are settable and stay false or 0 until set.
        /// </summary>
        public bool IsOwner { get; set; }
        public bool IsSpawned { get; set; }
        public bool IsServer { get; set; }
        public ulong OwnerClientId { get; set; }
    }
}

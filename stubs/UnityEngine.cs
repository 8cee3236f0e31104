// Stand-in for UnityEngine (core module): objects and their lifetime, the GameObject/Transform
// hierarchy with components, the frame clock, and textures and sprites as plain pixel arrays.
// Nothing is drawn; examples/Host runs the frames.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum HideFlags { HideAndDontSave = 61 }

public class Object : Il2CppSystem.Object
{
    /// <summary>Every object not yet destroyed, in creation order.</summary>
    internal static readonly List<Object> Live = new();
    private static readonly List<Object> Doomed = new();
    private string _name = "";

    public Object() => Live.Add(this);
    public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

    internal bool Destroyed { get; private set; }

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

    /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>Destroyed at the end of the frame.</summary>
    public static void Destroy(Object obj)
    {
        if (obj != null && !Doomed.Contains(obj)) Doomed.Add(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj != null) obj.DestroyNow();
    }

    /// <summary>The end of a frame: what Destroy was asked for goes now.</summary>
    public static void EndFrame()
    {
        var doomed = Doomed.ToList();
        Doomed.Clear();
        foreach (Object obj in doomed)
            if (obj != null) obj.DestroyNow();
    }

    internal virtual void DestroyNow()
    {
        Destroyed = true;
        Live.Remove(this);
    }

    public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive = false) =>
        Live.Where(o => type.Managed.IsInstanceOfType(o) && (includeInactive || o.IsActive())).ToArray();

    public static Object FindObjectOfType(Il2CppSystem.Type type) =>
        Live.FirstOrDefault(o => type.Managed.IsInstanceOfType(o) && o.IsActive());

    private bool IsActive() => this switch
    {
        GameObject go => go.activeInHierarchy,
        Behaviour b => b.isActiveAndEnabled,
        Component c => c.gameObject.activeInHierarchy,
        _ => true,
    };

    /// <summary>
    /// Copies the whole hierarchy of the original; every reference inside the copy to an object of
    /// that hierarchy points at its copy. Other references (assets, delegates) are shared.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        var copies = new Dictionary<Object, Object>();
        GameObject copy = CopyTree(source, copies);
        foreach (Object made in copies.Values) made.Remap(copies);
        // The copy keeps the original's name unchanged, unlike Unity, which names the copy after
        // the original with "(Clone)" appended.
        copy.transform.SetParent(parent, false);
        return (T)copies[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
    {
        var copy = (GameObject)source.ShallowCopy();
        copies[source] = copy;
        copy.Components = new List<Component>();
        foreach (Component component in source.Components)
        {
            var made = (Component)component.ShallowCopy();
            made.gameObject = copy;
            copies[component] = made;
            copy.Components.Add(made);
        }
        copy.transform.Children = new List<Transform>();
        foreach (Transform child in source.transform.Children)
        {
            GameObject childCopy = CopyTree(child.gameObject, copies);
            childCopy.transform.ParentField = copy.transform;
            copy.transform.Children.Add(childCopy.transform);
        }
        return copy;
    }

    private Object ShallowCopy()
    {
        // MemberwiseClone copies every field, including private and non-serialized ones, while
        // Unity's Instantiate carries over only serialized data.
        var copy = (Object)MemberwiseClone();
        copy.AssignPointer(NewPointer());
        Live.Add(copy);
        copy.AfterCopy();
        return copy;
    }

    /// <summary>Lets a copy take its own copy of state it must not share with the original.</summary>
    internal virtual void AfterCopy() { }

    private void Remap(Dictionary<Object, Object> copies)
    {
        for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = field.GetValue(this);
                if (value is Object obj && copies.TryGetValue(obj, out Object mapped))
                    field.SetValue(this, mapped);
                else if (value is System.Collections.IList list && list.Cast<object>().Any(o => o is Object x && copies.ContainsKey(x)))
                {
                    object[] items = list.Cast<object>().Select(o => o is Object x && copies.TryGetValue(x, out Object m) ? m : o).ToArray();
                    System.Collections.IList fresh = value is Array array
                        ? Array.CreateInstance(array.GetType().GetElementType(), items.Length)
                        : (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    for (int i = 0; i < items.Length; i++)
                        if (fresh is Array a) a.SetValue(items[i], i); else fresh.Add(items[i]);
                    field.SetValue(this, fresh);
                }
            }
        }
    }
}

public sealed class GameObject : Object
{
    internal List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    public Transform transform => (Transform)Components[0];
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => _active = value;

    internal void Attach(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
    }

    public T AddComponent<T>() where T : Component, new()
    {
        if (typeof(T) == typeof(RectTransform) && transform is not RectTransform)
        {
            // As in Unity, a RectTransform takes the plain Transform's place.
            Transform old = transform;
            var rect = new RectTransform { gameObject = this, ParentField = old.ParentField, Children = old.Children };
            foreach (Transform child in rect.Children) child.ParentField = rect;
            if (old.ParentField != null) old.ParentField.Children[old.ParentField.Children.IndexOf(old)] = rect;
            Components[0] = rect;
            old.DestroyNow();
            return (T)(Component)rect;
        }
        var component = new T();
        Attach(component);
        return component;
    }

    public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.Components.OfType<T>());
        foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
    }

    internal override void DestroyNow()
    {
        if (Destroyed) return;
        transform.ParentField?.Children.Remove(transform);
        foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
        foreach (Component component in Components.ToList()) component.DestroyNow();
        base.DestroyNow();
    }
}

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() where T : class
    {
        for (Transform t = transform; t != null; t = t.parent)
            if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is T found) return found;
        return null;
    }

    internal override void DestroyNow()
    {
        if (Destroyed) return;
        if (gameObject != null && this is not Transform) gameObject.Components.Remove(this);
        base.DestroyNow();
    }
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }

    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

public class Transform : Component
{
    internal Transform ParentField;
    internal List<Transform> Children = new();

    public Transform parent => ParentField;
    public int childCount => Children.Count;
    /// <summary>
    /// Stored as given and never combined with the parent, so moving a parent leaves its children's
    /// position as it was; in Unity, position is in world space and follows the parent.
    /// </summary>
    public Vector3 position { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Transform GetChild(int index) => Children[index];

    /// <summary>
    /// worldPositionStays is ignored and position is never adjusted, unlike Unity, which changes
    /// the local values so that the world position stays the same when it is true.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        ParentField?.Children.Remove(this);
        ParentField = newParent;
        newParent?.Children.Add(this);
    }

    /// <summary>A child by name, or a path of names separated by '/'.</summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.Children.FirstOrDefault(c => c.gameObject.name == part);
            if (current == null) return null;
        }
        return current;
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetSiblingIndex(int index)
    {
        if (ParentField == null) return;
        ParentField.Children.Remove(this);
        ParentField.Children.Insert(Math.Clamp(index, 0, ParentField.Children.Count), this);
    }

    public int GetSiblingIndex() => ParentField == null ? 0 : ParentField.Children.IndexOf(this);

    /// <summary>
    /// There is no rotation here, so the point is only scaled by lossyScale and moved by position;
    /// Unity's TransformPoint also rotates it by the transform's rotation.
    /// </summary>
    public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);
}

/// <summary>A UI transform: anchors in the parent's rect, a pivot, and the offsets between them.</summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 offsetMin
    {
        get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
        set
        {
            Vector2 max = offsetMax;
            sizeDelta = new(max.x - value.x, max.y - value.y);
            anchoredPosition = new(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y);
        }
    }

    public Vector2 offsetMax
    {
        get => new(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
        set
        {
            Vector2 min = offsetMin;
            sizeDelta = new(value.x - min.x, value.y - min.y);
            anchoredPosition = new(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }

    /// <summary>The rect in its own space: the parent's size between the anchors, plus sizeDelta.</summary>
    public Rect rect
    {
        get
        {
            Rect outer = parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
            float width = outer.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
            float height = outer.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            return new Rect(-pivot.x * width, -pivot.y * height, width, height);
        }
    }
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

    /// <summary>
    /// Trailing zeros are dropped, so new Vector3(1, 2.5f, 0) prints as "(1, 2.5, 0)", while Unity
    /// prints every component with a fixed number of decimals.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
}

public struct Vector4
{
    public float x, y, z, w;
}

public struct Quaternion
{
    public float w;

    public static Quaternion identity => new() { w = 1 };
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color white => new(1, 1, 1, 1);

    public static void RGBToHSV(Color c, out float h, out float s, out float v)
    {
        float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), delta = max - min;
        v = max;
        s = max <= 0 ? 0 : delta / max;
        if (delta <= 0) { h = 0; return; }
        h = max == c.r ? (c.g - c.b) / delta : max == c.g ? 2 + (c.b - c.r) / delta : 4 + (c.r - c.g) / delta;
        h = Mathf.Repeat(h / 6f, 1f);
    }

    public static Color HSVToRGB(float h, float s, float v)
    {
        float sector = Mathf.Repeat(h, 1f) * 6f, f = sector - MathF.Floor(sector);
        float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return (int)sector switch
        {
            0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t),
            3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q),
        };
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}

/// <summary>The frame clock, advanced by whoever runs the frames.</summary>
public static class Time
{
    public static float unscaledTime { get; set; }
    public static int frameCount { get; set; }
}

public static class Screen
{
    /// <summary>
    /// Always 1920 by 1080, whatever the window, while Unity reports the actual screen or window
    /// size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public enum TextureFormat { RGBA32 = 4 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum RenderTextureReadWrite { sRGB }
public enum TextureWrapMode { Clamp }
public enum FilterMode { Bilinear }
public enum SpriteMeshType { FullRect, Tight }

/// <summary>A texture is a width, a height and its pixels, row 0 at the bottom.</summary>
public class Texture : Object
{
    internal Color[] Pixels = Array.Empty<Color>();

    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }

    internal void Resize(int w, int h)
    {
        width = w;
        height = h;
        Pixels = new Color[w * h];
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Resize(width, height);

    public Color GetPixel(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color;
    }

    /// <summary>Copies a block of the active render texture into this texture.</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        // With no active render texture this stub throws, while Unity reads from the screen
        // instead.
        RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y;
                if (sx < from.width && sy < from.height) SetPixel(destX + x, destY + y, from.Pixels[sy * from.width + sx]);
            }
    }

    /// <summary>
    /// Empty: in Unity, Apply uploads SetPixel changes to the GPU, but here GetPixel and every
    /// reader use the pixel array directly, so changes show at once.
    /// </summary>
    public void Apply() { }
}

public sealed class RenderTexture : Texture
{
    private RenderTexture(int width, int height) => Resize(width, height);

    public static RenderTexture active { get; set; }

    /// <summary>
    /// Each call makes a new texture and ignores the depth, format and read-write arguments, while
    /// Unity hands out pooled textures; ReleaseTemporary destroys it at once instead of returning
    /// it to a pool.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
        new(width, height);

    public static void ReleaseTemporary(RenderTexture temporary) => DestroyImmediate(temporary);
}

public static class Graphics
{
    /// <summary>Copies a texture's pixels into a render texture, scaled to its size.</summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
        // Nearest-pixel sampling that ignores the source's filterMode: with an 8-pixel-wide source
        // and a 4-pixel-wide dest, dest x 1 reads source x 1*8/4 = 2. RenderTexture.active is left
        // as it was, while Unity's Blit filters on the GPU and leaves dest as the active render
        // target.
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
    }
}

public static class ImageConversion
{
    public static Il2CppStructArray<byte> EncodeToPNG(Texture2D texture)
    {
        var builder = BigGustave.PngBuilder.Create(texture.width, texture.height, true);
        for (int y = 0; y < texture.height; y++)
            for (int x = 0; x < texture.width; x++)
            {
                // PNG rows run from the top.
                Color c = texture.GetPixel(x, texture.height - 1 - y);
                builder.SetPixel(new BigGustave.Pixel(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a), false), x, y);
            }
        using var stream = new MemoryStream();
        builder.Save(stream);
        return stream.ToArray();
    }

    public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data)
    {
        BigGustave.Png png;
        // Only PNG data loads here, and anything else returns false; Unity's LoadImage also reads
        // JPG.
        try { png = BigGustave.Png.Open((byte[])data); }
        catch (Exception) { return false; }
        texture.Resize(png.Width, png.Height);
        for (int y = 0; y < png.Height; y++)
            for (int x = 0; x < png.Width; x++)
            {
                BigGustave.Pixel p = png.GetPixel(x, png.Height - 1 - y);
                texture.SetPixel(x, y, new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f));
            }
        return true;
    }

    private static byte Byte(float channel) => (byte)Math.Clamp(MathF.Round(channel * 255f), 0, 255);
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    /// <summary>In pixels from the rect's bottom-left corner.</summary>
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public bool packed => false;
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
        uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) => new()
    {
        texture = texture,
        rect = rect,
        pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
        pixelsPerUnit = pixelsPerUnit,
        border = border,
    };
}

public sealed class Material : Object { }

public sealed class CanvasRenderer : Component
{
    /// <summary>
    /// Reads the alpha of the Graphic's color on the same object, or 1 without one; Unity's
    /// GetAlpha returns the renderer's own alpha set through SetAlpha, separate from the Graphic's
    /// color.
    /// </summary>
    public float GetAlpha() => GetComponent<UI.Graphic>()?.color.a ?? 1f;
}

public enum RenderMode { ScreenSpaceOverlay }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public float scaleFactor { get; set; } = 1f;
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
}

public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

public sealed class AnimatorControllerParameter
{
    public string name { get; set; }
    public AnimatorControllerParameterType type { get; set; }
    public int nameHash => Animator.StringToHash(name);
}

public struct AnimatorStateInfo
{
    public int fullPathHash;
    public float normalizedTime;
}

public sealed class RuntimeAnimatorController : Object { }

/// <summary>Parameters and triggers only; a trigger moves the animator into the state of that name.</summary>
public sealed class Animator : Behaviour
{
    private Dictionary<int, float> _values = new();
    private int _state;

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();

    /// <summary>
    /// A plain 17-and-31 polynomial over the characters, so the numbers differ from the hashes
    /// Unity's StringToHash gives; they match only other hashes made by this stub.
    /// </summary>
    public static int StringToHash(string name) => name.Aggregate(17, (h, c) => unchecked(h * 31 + c));

    internal override void AfterCopy() => _values = new(_values);

    /// <summary>
    /// The trigger becomes the current state at once and is not kept as a parameter; in Unity,
    /// SetTrigger sets a trigger parameter that the controller's transitions consume.
    /// </summary>
    public void SetTrigger(int id) => _state = id;

    public void SetBool(int id, bool value) => _values[id] = value ? 1 : 0;
    public bool GetBool(int id) => _values.GetValueOrDefault(id) != 0;
    public int GetInteger(int id) => (int)_values.GetValueOrDefault(id);
    public float GetFloat(int id) => _values.GetValueOrDefault(id);

    /// <summary>
    /// Returns the last trigger's hash as fullPathHash and a normalizedTime of 1, as if the state
    /// had finished, for any layerIndex; in Unity the state comes from the controller, and
    /// normalizedTime grows as it plays.
    /// </summary>
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { fullPathHash = _state, normalizedTime = 1f };
}

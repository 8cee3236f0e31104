/*
 * Turns IL2CPP game objects into text for diagnostic reports: runtime class names, hierarchy
 * paths, on-screen rectangles, component lists, visible texts and delegate listeners. Try wraps a
 * getter so that an exception becomes a '!Type: message' string, and the other helpers call it
 * around reads that can fail.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;

namespace SpellBrigadeArcane.Game;

// Small helpers for the diagnostic probes.
internal static class Ui
{
    public static string ClassName(Il2CppObjectBase obj)
    {
        // Asks the IL2CPP runtime for the class of the object behind the pointer; a zero class
        // pointer or a null name gives '?'.
        var klass = IL2CPP.il2cpp_object_get_class(obj.Pointer);
        return klass == IntPtr.Zero ? "?" : Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_name(klass)) ?? "?";
    }

    /// <summary>The hierarchy path of a transform, root first, capped at 7 components.</summary>
    public static string Path(Transform t)
    {
        var parts = new List<string>();
        var cur = t;
        // Walks up at most 7 levels and keeps the nearest ones. For a 9-deep object, the first
        // name shown is therefore its seventh ancestor rather than the scene root.
        for (var guard = 0; cur != null && guard < 7; guard++)
        {
            parts.Add(cur.gameObject.name);
            cur = cur.parent;
        }

        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>World-space x/y range of a rect transform, matching where you see it on screen.</summary>
    public static string Span(Transform t)
    {
        var rect = t.TryCast<RectTransform>();
        if (rect == null)
        {
            return "(no RectTransform)";
        }

        var r = rect.rect;
        // The local rect's x and y are offsets from the pivot, so these two points become the
        // world positions of the bottom-left and top-right corners.
        var min = rect.TransformPoint(new Vector3(r.x, r.y, 0));
        var max = rect.TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
        return $"[x {min.x:0.##}..{max.x:0.##}, y {min.y:0.##}..{max.y:0.##}, local {r.width:0}x{r.height:0}, " +
               $"anchored ({rect.anchoredPosition.x:0},{rect.anchoredPosition.y:0})]";
    }

    public static string Components(Transform t)
    {
        var names = new List<string>();
        foreach (var comp in t.GetComponents<Component>())
        {
            if (comp != null)
            {
                names.Add(ClassName(comp));
            }
        }

        return string.Join(", ", names);
    }

    public static string Try(Func<object?> getter)
    {
        try
        {
            // A null result prints 'null', and an exception prints '!' followed by its type and
            // message, so the caller's report line is still written.
            return getter()?.ToString() ?? "null";
        }
        catch (Exception e)
        {
            return "!" + e.GetType().Name + ": " + e.Message;
        }
    }

    /// <summary>Adds every TMP text and localized-string binding under <paramref name="root"/>.</summary>
    public static void Texts(Transform root, List<string> lines, string indent)
    {
        // Passing true includes inactive objects, so hidden texts are listed with active=False.
        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            lines.Add($"{indent}text {Path(text.transform)}: '{text.text}' active={text.gameObject.activeInHierarchy} " +
                      $"colorA={Try(() => text.color.a)} groupAlpha={Try(() => text.GetComponentInParent<CanvasGroup>()?.alpha)}");
        }

        foreach (var loc in root.GetComponentsInChildren<LocalizeStringEvent>(true))
        {
            lines.Add($"{indent}localized {Path(loc.transform)}: {Try(() => loc.StringReference)}");
        }
    }

    public static string Listeners(Il2CppSystem.Delegate? action)
    {
        if (action == null)
        {
            return "none";
        }

        var parts = new List<string>();
        foreach (var d in action.GetInvocationList())
        {
            // A delegate to a static method has no Target, so it is labelled 'static' instead of
            // with a class name.
            var target = d.Target == null ? "static" : ClassName(d.Target);
            parts.Add($"{target}.{Try(() => d.Method?.Name)} ({Try(() => d.Method?.DeclaringType?.FullName)})");
        }

        return string.Join(", ", parts);
    }
}

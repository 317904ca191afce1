// Stand-in for Unity's rendering, UI and text: no picture is made; Graphics records what is drawn each frame
// (mesh, material colours, instance count), so the host can tell what the preview showed.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly List<string> Properties = [];

        public static int PropertyToID(string name)
        {
            if (!Properties.Contains(name)) Properties.Add(name);
            return Properties.IndexOf(name) + 1;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> _colors = [];
        public Shader shader;
        public bool enableInstancing;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            enableInstancing = source.enableInstancing;
            name = source.name;
            _colors = new(source._colors);
        }

        /// <summary>
        /// This is true only once a colour has been set for that id on this material, or on the one
        /// it was copied from. Unity's HasProperty tells whether the shader declares the property.
        /// </summary>
        public bool HasProperty(int id) => _colors.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => _colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => _colors.TryGetValue(Shader.PropertyToID(name), out var c) ? c : default;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }
    }

    public class Mesh : Object
    {
        public int subMeshCount = 1, vertexCount;
        public Bounds bounds;
    }

    public class Sprite : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        Material[] _materials = [];
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>A copy of the array, as in Unity; setting it replaces the materials.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        /// <summary>
        /// This is always empty, whatever the group holds, whereas Unity returns the LODs set on
        /// the group.
        /// </summary>
        public LOD[] GetLODs() => [];
    }

    public struct RenderParams
    {
        public Material material;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public int layer;
        public RenderParams(Material material) : this() => this.material = material;
    }

    public static class Graphics
    {
        /// <summary>A draw call: the mesh, its material and how many instances.</summary>
        public sealed record Draw(Mesh Mesh, Material Material, int Count);

        /// <summary>What was drawn in the current frame.</summary>
        public static readonly List<Draw> Drawn = [];

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1) =>
            Drawn.Add(new Draw(mesh, rparams.material, instanceCount < 0 ? instanceData.Length : instanceCount));

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) =>
            Drawn.Add(new Draw(mesh, rparams.material, 1));
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPlus, KeypadMinus, KeypadEnter, BackQuote, Minus, Equals, LeftBracket, RightBracket, Comma, Period, Slash,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public bool richText;
    }
}

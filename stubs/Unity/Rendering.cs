// Stand-in for Unity's rendering objects (UnityEngine.Shader, Material, Renderer, LineRenderer, Sprite), not the engine: they keep their settings, nothing is drawn.
namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader here, where Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader? Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) => name = shader.name;
    }

    public sealed class Sprite : Object { }

    public class Renderer : Component
    {
        public Material? sharedMaterial { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}

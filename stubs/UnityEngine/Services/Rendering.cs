// Stand-in for the Unity engine (UnityEngine.Renderer, MeshRenderer, Material, Texture, Texture2D,
// Sprite): headless, written from the scripts' calls. Nothing is drawn; textures are blank images
// of a size, materials hold their texture.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal const int PlaceholderSize = 64;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object { }

    public class Material : Object
    {
        public Material() { }
        public Material(Material source) { name = source.name; mainTexture = source.mainTexture; color = source.color; }

        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        bool instanced;

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set { _shared = (Material[])(value ?? new Material[0]).Clone(); instanced = false; }
        }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }

        // Like Unity: the first access gives the renderer its own copies of its materials; the
        // array returned is a copy, its elements are the renderer's instances. A renderer with no
        // material gets a blank one.
        public Material[] materials
        {
            get
            {
                if (_shared.Length == 0) _shared = new[] { new Material { name = "Default-Material" } };
                if (!instanced)
                {
                    for (int i = 0; i < _shared.Length; i++)
                        if (_shared[i] != null) _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
                    instanced = true;
                }
                return (Material[])_shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get => materials[0];
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }
}

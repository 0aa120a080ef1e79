// Stand-in for the Unity engine's rendering side (UnityEngine, UnityEngine.Rendering): meshes,
// materials, shaders, textures, render textures and renderers, computed on the CPU.
namespace UnityEngine
{
    public partial class Light : Behaviour {}
    public partial class Material : Object {}
    public partial class MaterialPropertyBlock {}
    public partial class Mesh : Object {}
    public partial class Renderer : Component {}
    public partial class MeshRenderer : Renderer {}
    public partial class Texture : Object {}
    public partial class Texture2D : Texture {}
}
namespace UnityEngine.Rendering { public enum VertexAttribute {} public enum VertexAttributeFormat {} public enum GraphicsDeviceType { Null } }

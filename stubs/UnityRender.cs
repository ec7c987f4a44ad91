/*
 * Stand-in for UnityEngine's rendering side (meshes, materials, shaders, textures, renderers,
 * lights, UnityEngine.Rendering): only the members the mod calls. Nothing is drawn; meshes and
 * textures keep the data the mod writes so it can be read back.
 */
namespace UnityEngine {
  public class GraphicsBuffer { }
  public class Renderer : Component { }
  public class MeshRenderer : Renderer { }
  public class SkinnedMeshRenderer : Renderer { }
  public class MeshFilter : Component { }
  public class Mesh : Object { }
  public class Material : Object { }
  public class Shader : Object { }
  public class Texture : Object { }
  public class Texture2D : Texture { }
  public class RenderTexture : Texture { }
  public class Sprite : Object { }
  public class Light : Behaviour { }
}
namespace UnityEngine.Rendering {
  public enum VertexAttribute { Left, Center, Right }
  public enum VertexAttributeFormat { Left, Center, Right }
  public enum ShadowCastingMode { Left, Center, Right }
  public enum IndexFormat { Left, Center, Right }
  public enum CullMode { Left, Center, Right }
}

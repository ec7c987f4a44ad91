/*
 * Stand-in for UnityEngine's scene model (objects, components, transforms, meshes, renderers,
 * colliders, physics): only the members the mod calls, with real state.
 */
namespace UnityEngine {
  public class GraphicsBuffer { }
  public struct RaycastHit { }
  public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
  public class Component : Object { }
  public class GameObject : Object { }
  public class Behaviour : Component { }
  public class MonoBehaviour : Behaviour { }
  public class Transform : Component { }
  public class Camera : Behaviour { }
  public class Collider : Component { }
  public class BoxCollider : Collider { }
  public class CapsuleCollider : Collider { }
  public class SphereCollider : Collider { }
  public class MeshCollider : Collider { }
  public class TerrainCollider : Collider { }
  public class CharacterController : Collider { }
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

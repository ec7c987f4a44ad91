/*
 * Stand-ins for MelonLoader, Il2CppInterop, Il2CppSystem, TMPro, FishNet and the Unity modules
 * (UI, AI, navigation, URP, events): only the members the mod calls.
 */
namespace Il2CppFishNet {
  public class InstanceFinder { }
}
namespace Il2CppFishNet.Object {
  public class NetworkObject { }
}
namespace Il2CppInterop.Runtime.InteropTypes {
  public class Il2CppObjectBase { }
}
namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
  public class Il2CppReferenceArray<T> { }
  public class Il2CppArrayBase<T> { }
  public class Il2CppStructArray<T> { }
}
namespace Il2CppSystem {
  public class Array { }
  public struct Guid { }
}
namespace Il2CppSystem.Collections.Generic {
  public class List<T> { }
}
namespace Il2CppTMPro {
  public enum TextAlignmentOptions { Left, Center, Right }
  public class TextMeshPro { }
  public class TextMeshProUGUI { }
  public class TMP_FontAsset { }
  public enum FontStyles { Left, Center, Right }
  public enum TextOverflowModes { Left, Center, Right }
}
namespace MelonLoader {
  public class MelonMod { public virtual void OnLateUpdate() { } }
}
namespace MelonLoader.Utils {
  public class MelonEnvironment { }
}
namespace Unity.AI.Navigation {
  public class NavMeshSurface { }
  public class NavMeshLink { }
}
namespace UnityEngine.AI {
  public struct NavMeshHit { }
  public class NavMeshAgent { }
}
namespace UnityEngine.Events {
  public class UnityAction { }
  public class UnityEvent { }
}
namespace UnityEngine.Rendering.Universal {
  public class UniversalAdditionalCameraData { }
}
namespace UnityEngine.UI {
  public class Image { }
  public class RawImage { }
}
namespace UnityEngine {
  public class RectTransform : Transform { }
  public class Canvas : Behaviour { }
}

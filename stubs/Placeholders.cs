/*
 * Stand-in declarations for the host: the namespaces and type names that the mod uses from
 * MelonLoader, Unity, Il2CppInterop, Il2CppSystem, TMPro, FishNet and the game. Members come later.
 */
namespace Il2CppFishNet {
  internal class __Ph_Il2CppFishNet {}
  public class InstanceFinder { }
}
namespace Il2CppFishNet.Object {
  internal class __Ph_Il2CppFishNet_Object {}
  public class NetworkObject { }
}
namespace Il2CppInterop.Runtime {
  internal class __Ph_Il2CppInterop_Runtime {}
}
namespace Il2CppInterop.Runtime.Attributes {
  internal class __Ph_Il2CppInterop_Runtime_Attributes {}
}
namespace Il2CppInterop.Runtime.Injection {
  internal class __Ph_Il2CppInterop_Runtime_Injection {}
}
namespace Il2CppInterop.Runtime.InteropTypes {
  internal class __Ph_Il2CppInterop_Runtime_InteropTypes {}
  public class Il2CppObjectBase { }
}
namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
  internal class __Ph_Il2CppInterop_Runtime_InteropTypes_Arrays {}
  public class Il2CppReferenceArray<T> { }
  public class Il2CppArrayBase<T> { }
  public class Il2CppStructArray<T> { }
}
namespace Il2CppScheduleOne {
  internal class __Ph_Il2CppScheduleOne {}
}
namespace Il2CppScheduleOne.Audio {
  internal class __Ph_Il2CppScheduleOne_Audio {}
}
namespace Il2CppScheduleOne.Combat {
  internal class __Ph_Il2CppScheduleOne_Combat {}
  public class PunchController { }
}
namespace Il2CppScheduleOne.Core {
  internal class __Ph_Il2CppScheduleOne_Core {}
}
namespace Il2CppScheduleOne.Delivery {
  internal class __Ph_Il2CppScheduleOne_Delivery {}
  public class DeliveryLocation { }
}
namespace Il2CppScheduleOne.DevUtilities {
  internal class __Ph_Il2CppScheduleOne_DevUtilities {}
}
namespace Il2CppScheduleOne.Dialogue {
  internal class __Ph_Il2CppScheduleOne_Dialogue {}
  public class DialogueHandler_EstateAgent { }
  public class DialogueChoiceData { }
  public class DialogueController { }
  public class NodeLinkData { }
}
namespace Il2CppScheduleOne.Doors {
  internal class __Ph_Il2CppScheduleOne_Doors {}
  public class StaticDoor { }
}
namespace Il2CppScheduleOne.Economy {
  internal class __Ph_Il2CppScheduleOne_Economy {}
  public class SupplierLocation { }
}
namespace Il2CppScheduleOne.Effects {
  internal class __Ph_Il2CppScheduleOne_Effects {}
}
namespace Il2CppScheduleOne.EntityFramework {
  internal class __Ph_Il2CppScheduleOne_EntityFramework {}
}
namespace Il2CppScheduleOne.GameTime {
  internal class __Ph_Il2CppScheduleOne_GameTime {}
  public class TimeManager { }
}
namespace Il2CppScheduleOne.Graffiti {
  internal class __Ph_Il2CppScheduleOne_Graffiti {}
}
namespace Il2CppScheduleOne.Interaction {
  internal class __Ph_Il2CppScheduleOne_Interaction {}
  public class InteractableObject { }
}
namespace Il2CppScheduleOne.Interaction.Targeting {
  internal class __Ph_Il2CppScheduleOne_Interaction_Targeting {}
}
namespace Il2CppScheduleOne.ItemFramework {
  internal class __Ph_Il2CppScheduleOne_ItemFramework {}
  public class ItemDefinition { }
  public class ItemInstance { }
  public class WaterContainerInstance { }
  public class StorableItemDefinition { }
}
namespace Il2CppScheduleOne.Law {
  internal class __Ph_Il2CppScheduleOne_Law {}
}
namespace Il2CppScheduleOne.Levelling {
  internal class __Ph_Il2CppScheduleOne_Levelling {}
}
namespace Il2CppScheduleOne.Map {
  internal class __Ph_Il2CppScheduleOne_Map {}
  public class NPCEnterableBuilding { }
}
namespace Il2CppScheduleOne.Money {
  internal class __Ph_Il2CppScheduleOne_Money {}
  public class MoneyManager { }
  public class ATM { }
}
namespace Il2CppScheduleOne.NPCs {
  internal class __Ph_Il2CppScheduleOne_NPCs {}
  public class NPC { }
  public class CharacterClasses { }
}
namespace Il2CppScheduleOne.NPCs.Behaviour {
  internal class __Ph_Il2CppScheduleOne_NPCs_Behaviour {}
}
namespace Il2CppScheduleOne.NPCs.Schedules {
  internal class __Ph_Il2CppScheduleOne_NPCs_Schedules {}
  public class NPCAction { }
  public class NPCEvent_StayInBuilding { }
  public class NPCSignal_WalkToLocation { }
  public class NPCEvent_Sit { }
  public class NPCEvent_LocationDialogue { }
  public class NPCEvent_LocationBasedAction { }
  public class NPCEvent_Conversate { }
  public class NPCEvent { }
}
namespace Il2CppScheduleOne.ObjectScripts {
  internal class __Ph_Il2CppScheduleOne_ObjectScripts {}
  public class VendingMachine { }
  public class Jukebox { }
}
namespace Il2CppScheduleOne.Persistence {
  internal class __Ph_Il2CppScheduleOne_Persistence {}
  public class LoadManager { }
}
namespace Il2CppScheduleOne.PlayerScripts {
  internal class __Ph_Il2CppScheduleOne_PlayerScripts {}
  public class PlayerMovement { }
  public class PlayerInventory { }
  public class PlayerCamera { }
  public class Player { }
}
namespace Il2CppScheduleOne.Police {
  internal class __Ph_Il2CppScheduleOne_Police {}
}
namespace Il2CppScheduleOne.Property {
  internal class __Ph_Il2CppScheduleOne_Property {}
  public class Property { }
  public class LoadingDock { }
  public class MotelRoom { }
  public class Bungalow { }
}
namespace Il2CppScheduleOne.Storage {
  internal class __Ph_Il2CppScheduleOne_Storage {}
}
namespace Il2CppScheduleOne.Tiles {
  internal class __Ph_Il2CppScheduleOne_Tiles {}
  public class Grid { }
  public class Tile { }
  public struct Coordinate { }
  public class CoordinateTilePair { }
  public class GridItem { }
}
namespace Il2CppScheduleOne.UI {
  internal class __Ph_Il2CppScheduleOne_UI {}
  public class NotificationsManager { }
}
namespace Il2CppScheduleOne.UI.Menus {
  internal class __Ph_Il2CppScheduleOne_UI_Menus {}
}
namespace Il2CppScheduleOne.UI.Phone {
  internal class __Ph_Il2CppScheduleOne_UI_Phone {}
}
namespace Il2CppScheduleOne.UI.Phone.ItemViewer {
  internal class __Ph_Il2CppScheduleOne_UI_Phone_ItemViewer {}
}
namespace Il2CppScheduleOne.UI.Shop {
  internal class __Ph_Il2CppScheduleOne_UI_Shop {}
}
namespace Il2CppScheduleOne.Variables {
  internal class __Ph_Il2CppScheduleOne_Variables {}
}
namespace Il2CppScheduleOne.VoiceOver {
  internal class __Ph_Il2CppScheduleOne_VoiceOver {}
}
namespace Il2CppSystem {
  internal class __Ph_Il2CppSystem {}
  public class Array { }
  public struct Guid { }
}
namespace Il2CppSystem.Collections.Generic {
  internal class __Ph_Il2CppSystem_Collections_Generic {}
  public class List<T> { }
}
namespace Il2CppTMPro {
  internal class __Ph_Il2CppTMPro {}
  public enum TextAlignmentOptions { Left, Center, Right }
  public class TextMeshPro { }
  public class TextMeshProUGUI { }
  public class TMP_FontAsset { }
  public enum FontStyles { Left, Center, Right }
  public enum TextOverflowModes { Left, Center, Right }
}
namespace MelonLoader {
  internal class __Ph_MelonLoader {}
  public class MelonMod { public virtual void OnLateUpdate() { } }
}
namespace MelonLoader.Utils {
  internal class __Ph_MelonLoader_Utils {}
  public class MelonEnvironment { }
}
namespace Unity.AI.Navigation {
  internal class __Ph_Unity_AI_Navigation {}
  public class NavMeshSurface { }
  public class NavMeshLink { }
}
namespace UnityEngine {
  internal class __Ph_UnityEngine {}
  public struct Bounds { }
  public class Camera { }
  public class Collider { }
  public struct Color { }
  public struct Color32 { }
  public class GameObject { }
  public class GraphicsBuffer { }
  public class Material { }
  public struct Matrix4x4 { }
  public class Mesh { }
  public class MeshFilter { }
  public class MeshRenderer { }
  public struct Quaternion { }
  public struct Ray { }
  public struct RaycastHit { }
  public struct Rect { }
  public class Renderer { }
  public class Texture { }
  public class Texture2D { }
  public class Transform { }
  public struct Vector2 { }
  public struct Vector3 { }
  public struct Vector4 { }
  public class Object { }
  public class BoxCollider { }
  public class Light { }
  public class CapsuleCollider { }
  public class CharacterController { }
  public class MeshCollider { }
  public class RenderTexture { }
  public class RectTransform { }
  public class SkinnedMeshRenderer { }
  public class Random { }
  public class Component { }
  public class TerrainCollider { }
  public class Sprite { }
  public class Canvas { }
}
namespace UnityEngine.AI {
  internal class __Ph_UnityEngine_AI {}
  public struct NavMeshHit { }
  public class NavMeshAgent { }
}
namespace UnityEngine.EventSystems {
  internal class __Ph_UnityEngine_EventSystems {}
}
namespace UnityEngine.Events {
  internal class __Ph_UnityEngine_Events {}
  public class UnityAction { }
  public class UnityEvent { }
}
namespace UnityEngine.Networking {
  internal class __Ph_UnityEngine_Networking {}
}
namespace UnityEngine.Rendering {
  internal class __Ph_UnityEngine_Rendering {}
  public enum VertexAttribute { Left, Center, Right }
  public enum VertexAttributeFormat { Left, Center, Right }
  public enum ShadowCastingMode { Left, Center, Right }
  public enum IndexFormat { Left, Center, Right }
  public enum CullMode { Left, Center, Right }
}
namespace UnityEngine.Rendering.Universal {
  internal class __Ph_UnityEngine_Rendering_Universal {}
  public class UniversalAdditionalCameraData { }
}
namespace UnityEngine.Rendering.Universal.Internal {
  internal class __Ph_UnityEngine_Rendering_Universal_Internal {}
}
namespace UnityEngine.SceneManagement {
  internal class __Ph_UnityEngine_SceneManagement {}
}
namespace UnityEngine.UI {
  internal class __Ph_UnityEngine_UI {}
  public class Image { }
  public class RawImage { }
}
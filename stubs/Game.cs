/*
 * Stand-in for the game's own types (Il2CppScheduleOne.*): only the members the mod calls.
 */
namespace Il2CppScheduleOne.Combat {
  public class PunchController { }
}
namespace Il2CppScheduleOne.Dialogue {
  public class DialogueHandler_EstateAgent { }
  public class DialogueChoiceData { }
  public class DialogueController : UnityEngine.MonoBehaviour {
    public class DialogueChoice { }
  }
  public class NodeLinkData { }
}
namespace Il2CppScheduleOne.Doors {
  public class StaticDoor { }
}
namespace Il2CppScheduleOne.Economy {
  public class SupplierLocation { }
  public class DeliveryLocation { }
}
namespace Il2CppScheduleOne.GameTime {
  public class TimeManager { }
}
namespace Il2CppScheduleOne.Interaction {
  public class InteractableObject { }
}
namespace Il2CppScheduleOne.ItemFramework {
  public class ItemDefinition { }
  public class ItemInstance { }
  public class WaterContainerInstance { }
  public class StorableItemDefinition { }
}
namespace Il2CppScheduleOne.Map {
  public class NPCEnterableBuilding { }
}
namespace Il2CppScheduleOne.Money {
  public class MoneyManager { }
  public class ATM { }
}
namespace Il2CppScheduleOne.NPCs {
  public class NPC { }
  public class CharacterClasses { }
}
namespace Il2CppScheduleOne.NPCs.Schedules {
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
  public class VendingMachine { }
  public class Jukebox { }
}
namespace Il2CppScheduleOne.Persistence {
  public class LoadManager { }
}
namespace Il2CppScheduleOne.PlayerScripts {
  public class PlayerMovement { }
  public class PlayerInventory { }
  public class PlayerCamera { }
  public class Player { }
}
namespace Il2CppScheduleOne.Property {
  public class Property { }
  public class LoadingDock { }
  public class MotelRoom { }
  public class Bungalow { }
}
namespace Il2CppScheduleOne.Tiles {
  public class Grid { }
  public class Tile { }
  public struct Coordinate { }
  public class CoordinateTilePair { }
  public class GridItem { }
}
namespace Il2CppScheduleOne.UI {
  public class NotificationsManager { }
}

/*
 * Stand-in for the game's own types (Il2CppScheduleOne.*): only the members the mod calls.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using IList = Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne {
  public class Registry : MonoBehaviour {
    static readonly System.Collections.Generic.Dictionary<string, ItemFramework.ItemDefinition> _items =
      new System.Collections.Generic.Dictionary<string, ItemFramework.ItemDefinition>(System.StringComparer.OrdinalIgnoreCase);
    public static void AddToRegistry(ItemFramework.ItemDefinition item) { if (item != null && item.ID != null) _items[item.ID] = item; }
    public static ItemFramework.ItemDefinition GetItem(string id) =>
      id != null && _items.TryGetValue(id, out var d) && d != null ? d : null;
  }
}
namespace Il2CppScheduleOne.Combat {
  public class PunchController : MonoBehaviour { public bool PunchingEnabled = true; }
}
namespace Il2CppScheduleOne.Dialogue {
  public class DialogueChoiceData : Il2CppSystem.Object {
    public string Guid = System.Guid.NewGuid().ToString();
    public string ChoiceText = "";
    public string ChoiceLabel = "";
    public DialogueChoiceData GetCopy() => (DialogueChoiceData)MemberwiseClone();
  }
  public class NodeLinkData : Il2CppSystem.Object {
    public string BaseDialogueOrBranchNodeGuid;
    public string BaseChoiceOrOptionGUID;
    public string TargetNodeGuid;
  }
  public class DialogueNodeData : Il2CppSystem.Object {
    public string Guid = System.Guid.NewGuid().ToString();
    public string DialogueText = "";
    public Il2CppReferenceArray<DialogueChoiceData> choices = new Il2CppReferenceArray<DialogueChoiceData>(0);
  }
  public class DialogueContainer : UnityEngine.Object {
    public IList.List<DialogueNodeData> DialogueNodeData = new IList.List<DialogueNodeData>();
    public IList.List<NodeLinkData> NodeLinks = new IList.List<NodeLinkData>();
  }
  public class DialogueController : MonoBehaviour {
    public class DialogueChoice : Il2CppSystem.Object {
      public string ChoiceText = "";
      public bool Enabled = true;
      public int Priority;
      public UnityEvent onChoosen = new UnityEvent();
    }
    public IList.List<DialogueChoice> Choices = new IList.List<DialogueChoice>();
    // Kept in descending priority order, as shown in the menu.
    public void AddDialogueChoice(DialogueChoice data, int priority = 0) {
      data.Priority = priority;
      int i = 0;
      while (i < Choices.Count && Choices[i].Priority >= priority) i++;
      Choices.Insert(i, data);
    }
    // The player picking the menu's line at index; a greyed-out line does nothing.
    public void Choose(int index) {
      if (index >= 0 && index < Choices.Count && Choices[index].Enabled) Choices[index].onChoosen.Invoke();
    }
  }
  public class DialogueHandler : MonoBehaviour {
    public IList.List<DialogueContainer> dialogueContainers = new IList.List<DialogueContainer>();
  }
  public class DialogueHandler_EstateAgent : DialogueHandler {
    public Property.Property selectedProperty;
    public Property.Business selectedBusiness;
    // The agent's stock conversation: the properties for sale, each line labelled with its code and
    // priced through <PRICE>, leading to the purchase question.
    public DialogueHandler_EstateAgent() {
      var list = new DialogueNodeData { DialogueText = "Which property?" };
      var confirm = new DialogueNodeData { DialogueText = "That'll be <PRICE>. Deal?" };
      list.choices = new[] { new DialogueChoiceData { ChoiceText = "Bungalow (<PRICE>)", ChoiceLabel = "bungalow" } };
      var conv = new DialogueContainer();
      conv.DialogueNodeData.Add(list); conv.DialogueNodeData.Add(confirm);
      conv.NodeLinks.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = list.Guid, BaseChoiceOrOptionGUID = list.choices[0].Guid, TargetNodeGuid = confirm.Guid });
      dialogueContainers.Add(conv);
    }
    // Unowned property lines get the price; lines of owned properties are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ModifyChoiceList(string dialogueLabel, ref IList.List<DialogueChoiceData> existingChoices) {
      if (existingChoices == null) return;
      for (int i = existingChoices.Count - 1; i >= 0; i--) {
        var c = existingChoices[i];
        var p = c == null ? null : Property.Property.Properties.FirstOrDefault(q => q != null && q.PropertyCode == c.ChoiceLabel);
        if (p == null) continue;
        if (p.IsOwned) existingChoices.RemoveAt(i);
        else c.ChoiceText = (c.ChoiceText ?? "").Replace("<PRICE>", "$" + p.Price.ToString("N0"));
      }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ChoiceCallback(string choiceLabel) {
      var p = Property.Property.UnownedProperties.FirstOrDefault(q => q != null && q.PropertyCode == choiceLabel);
      if (p != null) { selectedProperty = p; selectedBusiness = null; }
    }
    // "CONFIRM_BUY" pays for the selected property from the bank balance; handing it over is left to the caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DialogueCallback(string choiceLabel) {
      if (choiceLabel != "CONFIRM_BUY") return;
      var target = (Property.Property)selectedBusiness ?? selectedProperty;
      var mm = UnityEngine.Object.FindObjectOfType<Money.MoneyManager>();
      if (target == null || mm == null || target.IsOwned || mm.onlineBalance < target.Price) return;
      mm.CreateOnlineTransaction(target.PropertyName + " purchase", -target.Price, 1f, string.Empty);
    }
  }
}
namespace Il2CppScheduleOne.Doors {
  public class StaticDoor : MonoBehaviour {
    public bool Usable = true;
    public bool CanKnock = true;
  }
}
namespace Il2CppScheduleOne.Economy {
  public class SupplierLocation : MonoBehaviour {
    public string LocationName = "";
    public Transform SupplierStandPoint;
    public Map.POI PoI;
    public Storage.WorldStorageEntity GenericContainer;
    public Il2CppReferenceArray<Property.LoadingDock> DeliveryBays = new Il2CppReferenceArray<Property.LoadingDock>(0);
    public bool IsOccupied;
  }
  public class DeliveryLocation : MonoBehaviour {
    public string LocationName = "";
    public Transform CustomerStandPoint;
    public Transform TeleportPoint;
  }
}
namespace Il2CppScheduleOne.Storage {
  public class WorldStorageEntity : MonoBehaviour { }
}
namespace Il2CppScheduleOne.Equipping {
  public class Equippable : MonoBehaviour { }
}
namespace Il2CppScheduleOne.GameTime {
  public class TimeManager : MonoBehaviour {
    // HHMM, e.g. 1730.
    public int CurrentTime = 700;
  }
}
namespace Il2CppScheduleOne.Interaction {
  public class InteractableObject : MonoBehaviour {
    public enum EInteractableState { Default, Invalid, Disabled, Label }
    public string message = "";
    public float MaxInteractionRange = 2.5f;
    public EInteractableState state;
    public UnityEvent onHovered = new UnityEvent();
    public UnityEvent onInteractStart = new UnityEvent();
    public void SetMessage(string _message) { message = _message; }
    public void SetInteractableState(EInteractableState _state) { state = _state; }
    // The player using it: hover, then the press when it is usable.
    public void Interact() { onHovered.Invoke(); if (state == EInteractableState.Default) onInteractStart.Invoke(); }
  }
}
namespace Il2CppScheduleOne.ItemFramework {
  public class ItemDefinition : ScriptableObject {
    public string ID = "";
    public string Name = "";
    public Sprite Icon;
    public int StackLimit = 10;
    public Equipping.Equippable Equippable;
    public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance { Definition = this, Quantity = quantity };
  }
  public class StorableItemDefinition : ItemDefinition {
    public override ItemInstance GetDefaultInstance(int quantity = 1) => new StorableItemInstance { Definition = this, Quantity = quantity };
  }
  public class WaterContainerDefinition : StorableItemDefinition {
    public float Capacity = 1f;
    public override ItemInstance GetDefaultInstance(int quantity = 1) => new WaterContainerInstance { Definition = this, Quantity = quantity };
  }
  public class ItemInstance : Il2CppSystem.Object {
    public ItemDefinition Definition;
    public int Quantity = 1;
    public string Name => Definition != null ? Definition.Name : "";
    public void ChangeQuantity(int change) { Quantity = System.Math.Max(0, Quantity + change); }
  }
  public class StorableItemInstance : ItemInstance { }
  public class WaterContainerInstance : StorableItemInstance {
    public float CurrentFillAmount { get; private set; }
    public WaterContainerDefinition WaterContainerDefinition => Definition as WaterContainerDefinition;
    public void SetFillAmount(float amount) {
      float cap = WaterContainerDefinition != null ? WaterContainerDefinition.Capacity : float.MaxValue;
      CurrentFillAmount = Mathf.Clamp(amount, 0f, cap);
    }
  }
}
namespace Il2CppScheduleOne.Map {
  public class POI : MonoBehaviour { }
  public class NPCEnterableBuilding : MonoBehaviour {
    public string BuildingName = "";
    public Il2CppReferenceArray<Doors.StaticDoor> Doors = new Il2CppReferenceArray<Doors.StaticDoor>(0);
    public IList.List<NPCs.NPC> Occupants = new IList.List<NPCs.NPC>();
  }
}
namespace Il2CppScheduleOne.Money {
  public class MoneyManager : MonoBehaviour {
    public class Transaction : Il2CppSystem.Object {
      public string Name, Note; public float UnitAmount, Quantity;
    }
    public float cashBalance { get; set; }
    public float onlineBalance { get; set; }
    public IList.List<Transaction> Transactions = new IList.List<Transaction>();
    public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) {
      cashBalance = Mathf.Max(0f, cashBalance + change);
    }
    public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note) {
      Transactions.Add(new Transaction { Name = _transaction_Name, Note = _transaction_Note, UnitAmount = _unit_Amount, Quantity = _quantity });
      onlineBalance += _unit_Amount * _quantity;
    }
  }
  public class ATM : MonoBehaviour { }
}
namespace Il2CppScheduleOne.NPCs {
  public class NPCMovement : MonoBehaviour {
    public enum WalkResult { Failed, Interrupted, Stopped, Partial, Success }
    public bool AgentEnabled = true;
    public bool IsMoving { get; private set; }
    public Vector3 CurrentDestination { get; private set; }
    public void SetAgentEnabled(bool enabled) {
      AgentEnabled = enabled;
      var ag = GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
      if (ag != null) ag.enabled = enabled;
    }
    public void SetDestination(Vector3 pos) { CurrentDestination = pos; IsMoving = true; }
    public void Stop() { IsMoving = false; }
    public void Warp(Vector3 position) { transform.position = position; CurrentDestination = position; IsMoving = false; }
    // Duration is how long the turn would take in game; the stand-in turns at once.
    public void FaceDirection(Vector3 forward, float duration = 0.5f) {
      forward.y = 0f;
      if (forward.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(forward);
    }
  }
  public class NPC : MonoBehaviour {
    public string FirstName = "", LastName = "";
    public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
    NPCMovement _movement;
    public NPCMovement Movement => _movement != null ? _movement : (_movement = GetComponentInChildren<NPCMovement>(true));
    public Map.NPCEnterableBuilding CurrentBuilding { get; private set; }
    public bool isInBuilding => CurrentBuilding != null;
    public void EnterBuilding(Map.NPCEnterableBuilding building) {
      if (building == null) return;
      if (CurrentBuilding != null) ExitBuilding(CurrentBuilding);
      CurrentBuilding = building;
      if (!building.Occupants.Contains(this)) building.Occupants.Add(this);
    }
    public void ExitBuilding(Map.NPCEnterableBuilding building = null) {
      var b = building ?? CurrentBuilding;
      if (b != null) b.Occupants.Remove(this);
      if (b == CurrentBuilding) CurrentBuilding = null;
    }
  }
}
namespace Il2CppScheduleOne.NPCs.CharacterClasses {
  public class Ray : NPC { }
}
namespace Il2CppScheduleOne.NPCs.Schedules {
  public class NPCAction : MonoBehaviour {
    public NPC npc;
    public int StartTime;
    public bool IsActive { get; protected set; }
    public bool HasStarted { get; protected set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Started() { IsActive = true; HasStarted = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void LateStarted() { IsActive = true; HasStarted = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void JumpTo() { IsActive = true; HasStarted = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void End() { IsActive = false; HasStarted = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Interrupt() { IsActive = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Resume() { IsActive = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Skipped() { IsActive = false; HasStarted = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnActiveTick() { }
    public virtual string GetTimeDescription() { return $"{StartTime / 100}:{StartTime % 100:00}"; }
  }
  public class NPCEvent : NPCAction {
    // Minutes.
    public int Duration = 60;
    public int EndTime {
      get { int m = (StartTime / 100 * 60 + StartTime % 100 + Duration) % 1440; return m / 60 * 100 + m % 60; }
    }
    public override string GetTimeDescription() { int e = EndTime; return base.GetTimeDescription() + $" - {e / 100}:{e % 100:00}"; }
  }
  public class NPCSignal : NPCAction { }
  public class NPCSignal_WalkToLocation : NPCSignal { public Transform Destination; }
  public class AvatarSeatSet : MonoBehaviour { }
  public class NPCEvent_Sit : NPCEvent { public AvatarSeatSet SeatSet; }
  public class NPCEvent_LocationDialogue : NPCEvent { public Transform Destination; }
  public class NPCEvent_LocationBasedAction : NPCEvent { public Transform Destination; }
  public class ConversationLocation : MonoBehaviour { }
  public class NPCEvent_Conversate : NPCEvent { public ConversationLocation Location; }
  public class NPCEvent_StayInBuilding : NPCEvent {
    public Map.NPCEnterableBuilding Building;
    public Doors.StaticDoor Door;
    public bool IsEntering { get; private set; }
    public bool InBuilding => npc != null && Building != null && npc.CurrentBuilding == Building;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Started() { base.Started(); WalkToDoor(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LateStarted() { base.LateStarted(); WalkToDoor(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void JumpTo() { base.JumpTo(); if (!InBuilding) EnterBuilding(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Resume() { base.Resume(); if (!InBuilding) WalkToDoor(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void End() { base.End(); if (InBuilding) ExitBuilding(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Skipped() { base.Skipped(); if (InBuilding) ExitBuilding(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActiveTick() {
      if (npc == null || InBuilding || IsEntering) return;
      var mv = npc.Movement;
      if (mv != null && !mv.IsMoving) WalkToDoor();
    }
    void WalkToDoor() {
      if (npc == null || npc.Movement == null || Door == null) return;
      npc.Movement.SetDestination(Door.transform.position);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WalkCallback(NPCMovement.WalkResult result) {
      if (!IsActive) return;
      if (result == NPCMovement.WalkResult.Success || result == NPCMovement.WalkResult.Partial) PlayEnterAnimation();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEnterAnimation() {
      IsEntering = true;
      if (npc != null && npc.Movement != null && Door != null) npc.Movement.FaceDirection(Door.transform.position - npc.transform.position, 0.5f);
      EnterBuilding();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelEnter() { IsEntering = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterBuilding() {
      IsEntering = false;
      if (npc != null && Building != null) npc.EnterBuilding(Building);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitBuilding() {
      IsEntering = false;
      if (npc != null) npc.ExitBuilding(Building);
    }
  }
}
namespace Il2CppScheduleOne.ObjectScripts {
  public class VendingMachine : MonoBehaviour { }
  public class Jukebox : MonoBehaviour { }
}
namespace Il2CppScheduleOne.Persistence {
  public class LoadManager : MonoBehaviour {
    public bool IsGameLoaded;
    public string LoadedGameFolderPath = "";
  }
}
namespace Il2CppScheduleOne.PlayerScripts {
  public class PlayerMovement : MonoBehaviour {
    public bool CanMove = true;
    public void Teleport(Vector3 position, bool ensureValidPosition = true) {
      var cc = GetComponentInParent<CharacterController>() ?? GetComponentInChildren<CharacterController>();
      var root = cc != null ? cc.transform : transform;
      root.position = position;
    }
  }
  public class PlayerInventory : MonoBehaviour {
    public bool EquippingEnabled = true;
    public bool InventoryEnabled { get; private set; } = true;
    public System.Collections.Generic.List<ItemFramework.ItemInstance> Items = new System.Collections.Generic.List<ItemFramework.ItemInstance>();
    ItemFramework.ItemInstance _equipped, _stored;
    // A used-up item leaves the inventory and the hand.
    public ItemFramework.ItemInstance EquippedItem {
      get { if (_equipped != null && _equipped.Quantity <= 0) { Items.Remove(_equipped); _equipped = null; } return _equipped; }
      set { _equipped = value; }
    }
    // Tops up a stack of the same item up to its stack limit, the rest goes in a new slot.
    public void AddItemToInventory(ItemFramework.ItemInstance item) {
      if (item == null || item.Quantity <= 0) return;
      Items.RemoveAll(i => i.Quantity <= 0);
      foreach (var i in Items) {
        if (item.Quantity <= 0) break;
        if (i.Definition != item.Definition || i.GetType() != item.GetType()) continue;
        int lim = i.Definition != null ? i.Definition.StackLimit : 1;
        int take = System.Math.Min(lim - i.Quantity, item.Quantity);
        if (take > 0) { i.Quantity += take; item.Quantity -= take; }
      }
      if (item.Quantity > 0) Items.Add(item);
      if (EquippedItem == null && EquippingEnabled && InventoryEnabled) EquippedItem = Items.LastOrDefault();
    }
    // The player picking a hotbar slot.
    public void Equip(int index) { if (index >= 0 && index < Items.Count) EquippedItem = Items[index]; }
    // Disabling puts the held item away; enabling takes it back out.
    public void SetInventoryEnabled(bool enabled) {
      if (InventoryEnabled == enabled) return;
      InventoryEnabled = enabled;
      if (!enabled) { _stored = EquippedItem; EquippedItem = null; }
      else { if (EquippedItem == null) EquippedItem = _stored; _stored = null; }
    }
  }
  public class PlayerCamera : MonoBehaviour { public bool CanLook = true; }
  public class Player : MonoBehaviour { }
}
namespace Il2CppScheduleOne.Property {
  public class PropertyDisposalArea : MonoBehaviour { }
  public class ForSaleSign : MonoBehaviour { }
  public class ParkingLot : MonoBehaviour { public string BakedGUID = ""; }
  public class LoadingDock : MonoBehaviour {
    public Property ParentProperty;
    public string BakedGUID = "";
    public ParkingLot Parking;
  }
  public class Property : MonoBehaviour {
    public static IList.List<Property> Properties = new IList.List<Property>();
    public static IList.List<Property> UnownedProperties = new IList.List<Property>();
    public static IList.List<Property> OwnedProperties = new IList.List<Property>();
    public string propertyName = "";
    public string propertyCode = "";
    public string PropertyName => propertyName;
    public string PropertyCode => propertyCode;
    public bool AvailableInDemo = true;
    public bool ContentCullingEnabled = true;
    public Il2CppReferenceArray<GameObject> ObjectsToCull = new Il2CppReferenceArray<GameObject>(0);
    public float Price;
    public bool OwnedByDefault;
    public bool IsOwned { get; protected set; }
    public IList.List<Tiles.Grid> Grids = new IList.List<Tiles.Grid>();
    public Transform ListingPoster;
    public ForSaleSign ForSaleSign;
    public Il2CppReferenceArray<LoadingDock> LoadingDocks = new Il2CppReferenceArray<LoadingDock>(0);
    public GameObject Container;
    public BoxCollider BoundingBox;
    public PropertyDisposalArea DisposalArea;
    public Map.POI PoI;
    public Transform SpawnPoint, InteriorSpawnPoint, NPCSpawnPoint;
    public Il2CppReferenceArray<Transform> EmployeeIdlePoints = new Il2CppReferenceArray<Transform>(0);
    public void SetOwned() { RecieveOwned(); }
    public virtual void RecieveOwned() {
      if (IsOwned) return;
      IsOwned = true;
      UnownedProperties.Remove(this);
      if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
      if (ForSaleSign != null) ForSaleSign.gameObject.SetActive(false);
    }
  }
  public class MotelRoom : Property { }
  public class Bungalow : Property { }
  public class Business : Property { }
}
namespace Il2CppScheduleOne.Tiles {
  public class Coordinate : Il2CppSystem.Object {
    public int x, y;
    public Coordinate() { }
    public Coordinate(int _x, int _y) { x = _x; y = _y; }
    public override bool Equals(object o) => o is Coordinate c && c.x == x && c.y == y;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
  }
  public class LightExposureNode : MonoBehaviour { }
  public class Tile : MonoBehaviour {
    public int x, y;
    public Grid OwnerGrid;
    public LightExposureNode LightExposureNode;
  }
  public class CoordinateTilePair : Il2CppSystem.Object {
    public Coordinate coord;
    public Tile tile;
  }
  public class Grid : MonoBehaviour {
    public const float TileSize = 0.5f;
    public IList.List<Tile> Tiles = new IList.List<Tile>();
    public IList.List<CoordinateTilePair> CoordinateTilePairs = new IList.List<CoordinateTilePair>();
    public Transform Container;
    public Property.Property _parentProperty;
    public Property.Property ParentProperty => _parentProperty;
    public string _guid = "";
    public int Width, Height;
    readonly System.Collections.Generic.Dictionary<Coordinate, Tile> _tileMap = new System.Collections.Generic.Dictionary<Coordinate, Tile>();
    public void SetGUID(Il2CppSystem.Guid guid) { _guid = guid.ToString(); }
    public void ProcessCoordinateDataPairs() {
      _tileMap.Clear();
      foreach (var p in CoordinateTilePairs) if (p != null && p.coord != null) _tileMap[p.coord] = p.tile;
    }
    // Size in tiles from the lowest to the highest coordinate.
    public void SetGridSize() {
      if (Tiles.Count == 0) { Width = Height = 0; return; }
      var t = Tiles.Where(q => q != null).ToList();
      Width = t.Max(q => q.x) - t.Min(q => q.x) + 1;
      Height = t.Max(q => q.y) - t.Min(q => q.y) + 1;
    }
    public Tile GetTile(Coordinate coord) {
      if (coord == null) return null;
      return _tileMap.TryGetValue(coord, out var tile) ? tile : null;
    }
  }
  public class GridItem : MonoBehaviour {
    public ItemFramework.ItemInstance ItemInstance;
    public Grid OwnerGrid;
    public Vector2 OriginCoordinate;
    public int Rotation;
    public string GUID = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void InitializeGridItem(ItemFramework.ItemInstance instance, Grid grid, Vector2 originCoordinate, int rotation, string GUID) {
      ItemInstance = instance;
      OwnerGrid = grid;
      OriginCoordinate = originCoordinate;
      Rotation = rotation;
      this.GUID = GUID;
      if (grid != null) transform.SetParent(grid.Container != null ? grid.Container : grid.transform, true);
    }
  }
}
namespace Il2CppScheduleOne.UI {
  public class NotificationsManager : MonoBehaviour {
    public class Notification : Il2CppSystem.Object {
      public string Title, Subtitle; public Sprite Icon; public float Duration;
    }
    public IList.List<Notification> Notifications = new IList.List<Notification>();
    public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) {
      Notifications.Add(new Notification { Title = title, Subtitle = subtitle, Icon = icon, Duration = duration });
    }
  }
}

/*
 * Runs a storage piece whose slots each hold one item type, an optional data string and a count,
 * all stored in the piece's ZDO under per-slot keys so every peer sees the same contents. Player
 * actions (Interact, UseItem, StoreFromInventory, Take) become requests that Send routes to the
 * ZDO owner, or applies locally after claiming ownership when the owner lacks the mod. The owner's
 * Apply changes the ZDO and returns overflow or removed items to the requester through Reply and
 * Receive, which fill the inventory or drop stacks. Update redraws the faces when the ZDO
 * revision, the stacks per slot or the front settings change. On destruction the owner spills the
 * contents into cargo crates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// A storage furniture: every face shows one stack of one item type, chosen by using the drawer with an item of that
    /// type, and the amount inside is synced to everyone through the piece's network object.
    /// </summary>
    public class Drawer : MonoBehaviour
    {
        /// <summary>
        /// Only drawers that had a ZDO in Awake are listed here. OnDestroy removes them.
        /// </summary>
        internal static readonly List<Drawer> All = new List<Drawer>();

        /// <summary>
        /// One-based: Tier clamps it, so 0 maps to the first tier and anything past the end maps to
        /// the last.
        /// </summary>
        public int m_tier = 1;
        /// <summary>
        /// Index in LayoutDef.All: decides how many faces it has and how they are laid out.
        /// </summary>
        public int m_layout;
        /// <summary>
        /// One face per slot, assigned in the prefab.
        /// </summary>
        public Transform[]? m_faces;
        public Vector2 m_cellSize = new Vector2(0.8f, 0.8f);
        public float m_scale = 1f;

        private const string RpcChange = "velsavik_drawer_change";
        private const string RpcGive = "velsavik_drawer_give";
        /// <summary>
        /// The key arrays have this many entries, so a layout's slot count has to stay within it.
        /// </summary>
        private const int MaxSlots = 4;

        /// <summary>
        /// One key per slot, through a stable hash of a string so the keys are the same on every peer.
        /// </summary>
        private static readonly int[] ItemKeys = Enumerable.Range(0, MaxSlots).Select(i => $"velsavik_drawer_item{i}".GetStableHashCode()).ToArray();
        private static readonly int[] CountKeys = Enumerable.Range(0, MaxSlots).Select(i => $"velsavik_drawer_count{i}".GetStableHashCode()).ToArray();
        private static readonly int[] DataKeys = Enumerable.Range(0, MaxSlots).Select(i => $"velsavik_drawer_data{i}".GetStableHashCode()).ToArray();

        private ZNetView? _nview;
        private Piece? _piece;
        private DrawerFace?[]? _faceViews;
        /// <summary>
        /// Compared with ModConfig.FrontVersion in Update: a difference rebuilds the face views.
        /// </summary>
        private int _frontVersion;
        /// <summary>
        /// uint.MaxValue and -1 are start values that differ from the real state, so the first
        /// Update draws every face.
        /// </summary>
        private uint _shownRevision = uint.MaxValue;
        private int _shownStacks = -1;

        internal TierDef Tier => TierDef.All[Mathf.Clamp(m_tier - 1, 0, TierDef.All.Length - 1)];
        internal LayoutDef Layout => LayoutDef.All[Mathf.Clamp(m_layout, 0, LayoutDef.All.Length - 1)];
        internal int Slots => Layout.Slots;
        internal bool IsValid => _nview != null && _nview.IsValid();
        internal string DisplayName => _piece != null ? _piece!.m_name : Layout.DisplayName(Tier);
        /// <summary>
        /// The tier's stacks are divided evenly among the slots with integer division, never below
        /// one. With 10 stacks and 4 slots that gives 2, and with 3 stacks and 4 slots it gives 1.
        /// </summary>
        internal int StacksPerSlot => Mathf.Max(1, ModConfig.Tier(Tier).Stacks.Value / Slots);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // Without a network view or ZDO the drawer is not listed, registers no RPCs and builds
            // no faces, and IsValid keeps it inert.
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);
            _nview.Register<ZPackage>(RpcChange, RPC_Change);
            _nview.Register<ZPackage>(RpcGive, RPC_Give);
            WearNTear? wear = GetComponent<WearNTear>();
            // Contents are spilled on the piece's WearNTear destruction, while Unity's OnDestroy
            // only removes the drawer from All.
            if (wear != null) wear.m_onDestroyed += OnDestroyed;
            BuildFaces();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Refreshes the faces when the contents or the front settings change.
        /// </summary>
        private void Update()
        {
            if (!IsValid || _faceViews == null) return;
            if (_frontVersion != ModConfig.FrontVersion)
            {
                // Old face views are destroyed before rebuilding, and the revision is reset so the
                // new faces are filled this frame.
                foreach (DrawerFace? face in _faceViews) face?.Destroy();
                BuildFaces();
                _shownRevision = uint.MaxValue;
            }
            uint revision = _nview!.GetZDO().DataRevision;
            int stacksPerSlot = StacksPerSlot;
            // Redrawing happens only when the ZDO data or the capacity per slot changed since the
            // last draw.
            if (revision == _shownRevision && stacksPerSlot == _shownStacks) return;
            _shownRevision = revision;
            _shownStacks = stacksPerSlot;
            for (int slot = 0; slot < _faceViews.Length; slot++)
            {
                ItemDrop? face = ItemInfo.Get(GetItem(slot));
                // A slot whose item is unknown is shown with a capacity of 0.
                _faceViews[slot]?.Show(face, GetCount(slot), face != null ? CapacityFor(face) : 0);
            }
        }

        /// <summary>
        /// Resizes a drawer: its model and its snap points.
        /// </summary>
        internal static void Resize(GameObject root, float size)
        {
            Transform? model = root.transform.Find("model");
            if (model != null) model.localScale = Vector3.one * size;
            foreach (Transform child in root.transform)
            {
                if (child.name != "_snappoint") continue;
                Vector3 position = child.localPosition;
                // X goes to half the size on the snap point's side, y to the full size or 0
                // depending on whether it was above the base, and z to a quarter of the size. With
                // size 2 that gives x ±1, y 2 or 0 and z ±0.5.
                child.localPosition = new Vector3(Mathf.Sign(position.x) * 0.5f * size, position.y > 0.001f ? size : 0f, Mathf.Sign(position.z) * 0.5f * 0.5f * size);
            }
            Drawer? drawer = root.GetComponent<Drawer>();
            if (drawer != null)
            {
                drawer.m_scale = size;
                // A value that differs from the current front version makes the next Update
                // rebuild the faces at the new scale.
                drawer._frontVersion = int.MinValue;
            }
        }

        /// <summary>
        /// An invalid drawer or an out-of-range slot reads as empty with a count of 0, so callers
        /// need no bounds check.
        /// </summary>
        internal string GetItem(int slot) => IsValid && slot >= 0 && slot < Slots ? _nview!.GetZDO().GetString(ItemKeys[slot]) : string.Empty;
        internal string GetData(int slot) => IsValid && slot >= 0 && slot < Slots ? _nview!.GetZDO().GetString(DataKeys[slot]) : string.Empty;
        internal int GetCount(int slot) => IsValid && slot >= 0 && slot < Slots ? _nview!.GetZDO().GetInt(CountKeys[slot]) : 0;
        internal bool IsFree(int slot) => string.IsNullOrEmpty(GetItem(slot));
        /// <summary>
        /// Both the prefab name and the data string must match, and null data is compared as empty.
        /// </summary>
        internal bool Holds(int slot, string prefabName, string data) => !IsFree(slot) && GetItem(slot) == prefabName && GetData(slot) == (data ?? string.Empty);

        /// <summary>
        /// Two stacks per slot of an item stacking to 50 give a capacity of 100.
        /// </summary>
        internal int CapacityFor(ItemDrop drop) => StacksPerSlot * drop.m_itemData.m_shared.m_maxStackSize;

        internal int RoomFor(int slot, string prefabName, string data)
        {
            ItemDrop? drop = ItemInfo.Get(prefabName);
            if (drop == null) return 0;
            if (IsFree(slot)) return CapacityFor(drop);
            if (!Holds(slot, prefabName, data)) return 0;
            // With a capacity of 100 and 70 inside, the room is 30. The clamp keeps it at 0 when
            // the count is above a lowered capacity.
            return Mathf.Max(0, CapacityFor(drop) - GetCount(slot));
        }

        /// <summary>
        /// Adds to a slot: goes to the owner. Whatever does not fit is delivered back, as if it came out of the drawer.
        /// </summary>
        /// <returns>Amount accepted.</returns>
        internal int RequestAdd(int slot, string prefabName, string data, int amount, Delivery overflow)
        {
            // Room is judged from this peer's view of the ZDO. The owner checks it again in Add
            // and sends back anything that no longer fits.
            int room = RoomFor(slot, prefabName, data);
            int accepted = Mathf.Min(amount, room);
            if (accepted > 0) Send(Op.Add, slot, prefabName, data, accepted, overflow);
            return accepted;
        }

        /// <summary>
        /// Removes from a slot: goes to the owner, which delivers them.
        /// </summary>
        /// <returns>Amount removed.</returns>
        internal int RequestRemove(int slot, int amount, Delivery delivery)
        {
            int count = GetCount(slot);
            int removed = Mathf.Min(amount, count);
            // The slot's current item and data travel with the request, so the owner removes
            // nothing if the slot changed in the meantime.
            if (removed > 0) Send(Op.Remove, slot, GetItem(slot), GetData(slot), removed, delivery);
            return removed;
        }

        /// <summary>
        /// Frees a slot: only an empty one is freed.
        /// </summary>
        internal void RequestClear(int slot) => Send(Op.Clear, slot, string.Empty, string.Empty, 0, Delivery.Discard);

        private void Send(Op op, int slot, string prefabName, string data, int amount, Delivery delivery)
        {
            ZPackage pkg = new ZPackage();
            // Layout: op, slot, prefab name, data, amount, delivery. Apply reads them in the same
            // order.
            pkg.Write((int)op);
            pkg.Write(slot);
            pkg.Write(prefabName ?? string.Empty);
            pkg.Write(data ?? string.Empty);
            pkg.Write(amount);
            pkg.Write((int)delivery);
            // Who is not the owner only sends it when the owner has the mod: otherwise it takes the ownership and applies here.
            if (!_nview!.IsOwner())
            {
                long owner = _nview.GetZDO().GetOwner();
                // An owner of 0 means no one owns the ZDO, so this peer takes it over.
                if (owner != 0 && ModNetwork.HasMod(owner))
                {
                    _nview.InvokeRPC(owner, RpcChange, pkg);
                    return;
                }
                _nview.ClaimOwnership();
            }
            // The package is rewound after writing, so Apply reads from the start.
            pkg.SetPos(0);
            // This peer's own session id is the sender, so Reply hands the result straight to
            // Receive.
            Apply(ZDOMan.GetSessionID(), pkg);
        }

        private void RPC_Change(long sender, ZPackage pkg)
        {
            Apply(sender, pkg);
        }

        private void Apply(long sender, ZPackage pkg)
        {
            if (!IsValid) return;
            Op op = (Op)pkg.ReadInt();
            int slot = pkg.ReadInt();
            string prefabName = pkg.ReadString();
            string data = pkg.ReadString();
            int amount = pkg.ReadInt();
            Delivery delivery = (Delivery)pkg.ReadInt();
            // Requests for a slot outside the current layout are dropped.
            if (slot < 0 || slot >= Slots) return;
            // Ownership is claimed so the ZDO writes below are made by the owner.
            if (!_nview!.IsOwner()) _nview.ClaimOwnership();
            switch (op)
            {
                case Op.Add:
                    int accepted = Add(slot, prefabName, data, amount);
                    // For example, a request of 40 with room for 30 stores 30, and the other 10 go
                    // back to the sender with the requested delivery.
                    if (accepted < amount) Reply(sender, prefabName, data, amount - accepted, delivery);
                    break;
                case Op.Remove:
                    // Nothing is removed if the slot no longer holds the item and data named in
                    // the request.
                    int removed = Holds(slot, prefabName, data) ? Remove(slot, amount) : 0;
                    if (removed > 0 && delivery != Delivery.Discard) Reply(sender, prefabName, data, removed, delivery);
                    break;
                case Op.Clear:
                    // Clear frees only a slot whose count is zero or less.
                    if (GetCount(slot) <= 0) Write(slot, string.Empty, string.Empty, 0);
                    break;
            }
        }

        /// <summary>
        /// Only fills what it has or a free slot: never changes the contents of a filled one.
        /// </summary>
        private int Add(int slot, string prefabName, string data, int amount)
        {
            int room = RoomFor(slot, prefabName, data);
            int accepted = Mathf.Min(amount, room);
            if (accepted <= 0) return 0;
            // A free slot starts from 0, so a count left in its ZDO key is ignored.
            int count = IsFree(slot) ? 0 : GetCount(slot);
            Write(slot, prefabName, data, count + accepted);
            return accepted;
        }

        private int Remove(int slot, int amount)
        {
            int count = GetCount(slot);
            int removed = Mathf.Min(amount, count);
            if (removed <= 0) return 0;
            Write(slot, GetItem(slot), GetData(slot), count - removed);
            return removed;
        }

        /// <summary>
        /// Writes a slot: without an item its data is cleared too.
        /// </summary>
        private void Write(int slot, string prefabName, string data, int count)
        {
            ZDO? zdo = _nview!.GetZDO();
            zdo.Set(ItemKeys[slot], prefabName ?? string.Empty);
            zdo.Set(DataKeys[slot], !string.IsNullOrEmpty(prefabName) ? data ?? string.Empty : string.Empty);
            // The count is clamped to zero or more, and the drawer network is invalidated after
            // every slot write.
            zdo.Set(CountKeys[slot], Mathf.Max(0, count));
            DrawerNetwork.Invalidate();
        }

        private void Reply(long target, string prefabName, string data, int amount, Delivery delivery)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(prefabName);
            pkg.Write(data);
            pkg.Write(amount);
            pkg.Write((int)delivery);
            // When the requester is this peer, Receive runs directly without an RPC.
            if (target == ZDOMan.GetSessionID())
            {
                pkg.SetPos(0);
                Receive(pkg);
            }
            else _nview!.InvokeRPC(target, RpcGive, pkg);
        }

        private void RPC_Give(long sender, ZPackage pkg)
        {
            Receive(pkg);
        }

        /// <summary>
        /// Runs on whoever touched the drawer: gives it to the inventory or drops it here and now.
        /// </summary>
        private void Receive(ZPackage pkg)
        {
            ItemDrop? drop = ItemInfo.Get(pkg.ReadString());
            string data = pkg.ReadString();
            int amount = pkg.ReadInt();
            Delivery delivery = (Delivery)pkg.ReadInt();
            if (drop == null || amount <= 0 || delivery == Delivery.Discard) return;
            Player? player = Player.m_localPlayer;
            // Items go in front of the drawer when asked or when there is no local player, 0.4
            // times the scale forward and 0.3 up.
            if (delivery == Delivery.DropHere || player == null)
            {
                DropStacks(drop, data, amount, transform.position + transform.forward * (0.4f * m_scale) + Vector3.up * 0.3f);
                return;
            }
            Inventory inventory = player!.GetInventory();
            int room = ItemInfo.Room(inventory, drop);
            int given = Mathf.Min(amount, room);
            // The value ItemInfo.Give returns is subtracted from given. With 60 items and room for
            // 50, 50 are given and 10 are dropped at the player.
            given -= ItemInfo.Give(inventory, drop, given, data);
            // Whatever does not fit in the inventory is dropped at the player: nothing is lost.
            if (amount > given) DropStacks(drop, data, amount - given, player.transform.position + Vector3.up);
            string name = drop.m_itemData.m_shared.m_name;
            // The message shows the full amount delivered, including any part that was dropped.
            if (delivery == Delivery.Inventory) player.Message(MessageHud.MessageType.TopLeft, $"$msg_added {name}", amount, drop.m_itemData.GetIcon());
            else player.Message(MessageHud.MessageType.TopLeft, $"No room in the drawer: {name} back", amount, drop.m_itemData.GetIcon());
        }

        private static void DropStacks(ItemDrop drop, string data, int amount, Vector3 position)
        {
            int max = drop.m_itemData.m_shared.m_maxStackSize;
            while (amount > 0)
            {
                // The amount is split into full stacks: 120 of an item stacking to 50 drops as 50,
                // 50 and 20, each scattered within 0.2 of the position.
                int stack = Mathf.Min(amount, max);
                amount -= stack;
                ItemDrop.DropItem(ItemInfo.NewStack(drop, stack, data), stack, position + Random.insideUnitSphere * 0.2f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }

        internal string GetHoverText(int slot)
        {
            if (!IsValid) return string.Empty;
            StringBuilder builder = new StringBuilder();
            builder.Append(DisplayName);
            ItemDrop? drop = ItemInfo.Get(GetItem(slot));
            if (drop == null)
            {
                builder.Append("\n<color=#a0a0a0>Empty</color>");
                builder.Append("\n[<color=yellow><b>1-8</b></color>] Store the hotbar item here");
                return ItemInfo.Localize(builder.ToString());
            }
            int count = GetCount(slot);
            int capacity = CapacityFor(drop);
            string holdOne = KeyName(ModConfig.TakeOneKey.Value);
            builder.Append($"\n<color=orange>{drop.m_itemData.m_shared.m_name}</color>  {count} / {capacity}");
            if (count > 0)
            {
                builder.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Take a stack");
                builder.Append($"\n[<color=yellow><b>{holdOne} + $KEY_Use</b></color>] Take one");
            }
            builder.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Store all from the inventory");
            if (count <= 0) builder.Append($"\n[<color=yellow><b>{holdOne} + $KEY_Use</b></color>] Free it for another item");
            return ItemInfo.Localize(builder.ToString());
        }

        /// <param name="slot">Index of the slot the ray hit.</param>
        /// <returns>True when something was done.</returns>
        internal bool Interact(int slot, Humanoid user, bool hold, bool alt)
        {
            // Held or repeated use does nothing, and the ward access check runs before anything
            // else.
            if (hold || !IsValid) return false;
            Player? player = user as Player;
            if (player == null || !PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
            if (IsFree(slot))
            {
                player.Message(MessageHud.MessageType.Center, "Empty: use an item from the hotbar on it to choose what it holds");
                return false;
            }
            if (alt) return StoreFromInventory(slot, player, GetItem(slot), GetData(slot));
            // Setting the take-one key to None turns off both taking one item and freeing the
            // slot.
            if (ModConfig.TakeOneKey.Value != KeyCode.None && Input.GetKey(ModConfig.TakeOneKey.Value))
            {
                if (GetCount(slot) <= 0)
                {
                    RequestClear(slot);
                    player.Message(MessageHud.MessageType.Center, "The drawer is free for another item");
                    return true;
                }
                return Take(slot, player, 1);
            }
            // A negative amount asks Take for one full stack.
            return Take(slot, player, -1);
        }

        /// <param name="slot">Index of the slot the ray hit.</param>
        /// <returns>True when something was done.</returns>
        internal bool UseItem(int slot, Humanoid user, ItemDrop.ItemData? item)
        {
            if (!IsValid) return false;
            Player? player = user as Player;
            if (player == null || item == null || !PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
            if (!ItemInfo.CanStore(item))
            {
                // Returning true marks the use as handled, so the message stands for the attempt.
                player.Message(MessageHud.MessageType.Center, item.m_equipped ? "Unequip it first" : "Drawers only take stackable items");
                return true;
            }
            string prefabName = item.m_dropPrefab!.name;
            string data = ItemInfo.DataKey(item);
            // A filled slot accepts only the same item with the same data.
            if (!IsFree(slot) && !Holds(slot, prefabName, data))
            {
                player.Message(MessageHud.MessageType.Center, "This drawer holds something else");
                return true;
            }
            StoreFromInventory(slot, player, prefabName, data);
            return true;
        }

        /// <param name="amount">Amount to take: a negative one takes a full stack.</param>
        private bool Take(int slot, Player player, int amount)
        {
            ItemDrop? drop = ItemInfo.Get(GetItem(slot));
            if (drop == null) return false;
            if (GetCount(slot) <= 0)
            {
                player.Message(MessageHud.MessageType.Center, $"No {drop.m_itemData.m_shared.m_name} left");
                return false;
            }
            // The request is limited by the inventory's room. With a stack size of 50 and room for
            // 20, 20 are requested, and the owner removes fewer if fewer are left.
            if (amount < 0) amount = drop.m_itemData.m_shared.m_maxStackSize;
            int room = ItemInfo.Room(player.GetInventory(), drop);
            int given = Mathf.Min(amount, room);
            if (given <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }
            return RequestRemove(slot, given, Delivery.Inventory) > 0;
        }

        /// <summary>
        /// Moves the items from the inventory into a slot: applied by the owner and the leftover is given back,
        /// so whatever does not fit is never lost.
        /// </summary>
        internal bool StoreFromInventory(int slot, Player player, string prefabName, string data)
        {
            ItemDrop? drop = ItemInfo.Get(prefabName);
            if (drop == null) return false;
            Inventory inventory = player.GetInventory();
            // The items leave the inventory before the owner confirms. Whatever the owner cannot
            // store comes back through the Return delivery.
            List<ItemDrop.ItemData> sources = ItemInfo.Matching(inventory, prefabName, data);
            if (sources.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, $"No {drop.m_itemData.m_shared.m_name} in your inventory");
                return false;
            }
            int room = RoomFor(slot, prefabName, data);
            if (room <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "This drawer is full");
                return false;
            }
            int taken = 0;
            foreach (ItemDrop.ItemData source in sources)
            {
                // Sources are drained in order until the room is used. With room for 100 and
                // stacks of 60 and 70, it takes 60 and then 40.
                int amount = Mathf.Min(room - taken, source.m_stack);
                if (amount <= 0) break;
                inventory.RemoveItem(source, amount);
                taken += amount;
            }
            RequestAdd(slot, prefabName, data, taken, Delivery.Return);
            // The message reports the amount taken from the inventory, not the amount the owner
            // ends up accepting.
            player.Message(MessageHud.MessageType.TopLeft, $"Stored {drop.m_itemData.m_shared.m_name}", taken, drop.m_itemData.GetIcon());
            return true;
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// When the piece is destroyed the owner puts the contents in cargo crates, or drops them when there is none.
        /// </summary>
        private void OnDestroyed()
        {
            // Only the owner spills, so each item is spilled once and not once by every peer.
            if (!IsValid || !_nview!.IsOwner()) return;
            GameObject? crate = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("CargoCrate") : null;
            Inventory? bin = null;
            for (int slot = 0; slot < Slots; slot++)
            {
                ItemDrop? drop = ItemInfo.Get(GetItem(slot));
                int count = GetCount(slot);
                string data = GetData(slot);
                if (drop == null || count <= 0) continue;
                int max = drop.m_itemData.m_shared.m_maxStackSize;
                while (count > 0)
                {
                    int stack = Mathf.Min(count, max);
                    count -= stack;
                    ItemDrop.ItemData item = ItemInfo.NewStack(drop, stack, data);
                    Vector3 position = transform.position + Vector3.up * 0.6f * m_scale + Random.insideUnitSphere * 0.4f;
                    if (crate == null)
                    {
                        ItemDrop.DropItem(item, stack, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                        continue;
                    }
                    // A new crate is made when there is none yet or the current one refuses the
                    // item. If the new one has no container or also refuses, the stack is dropped.
                    if (bin == null || !bin.AddItem(item))
                    {
                        bin = UnityEngine.Object.Instantiate(crate, position, Random.rotation).GetComponent<Container>()?.GetInventory();
                        if (bin == null || !bin.AddItem(item)) ItemDrop.DropItem(item, stack, position, Quaternion.identity);
                    }
                }
                // The slot is emptied after spilling, so its contents cannot be spilled a second
                // time.
                Write(slot, string.Empty, string.Empty, 0);
            }
        }

        /// <summary>
        /// Skipped without graphics (a dedicated server).
        /// </summary>
        private void BuildFaces()
        {
            // With no faces or no graphics device, _faceViews stays null and Update returns early.
            if (m_faces == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            _frontVersion = ModConfig.FrontVersion;
            _faceViews = new DrawerFace[m_faces.Length];
            for (int slot = 0; slot < m_faces.Length; slot++)
            {
                // Face transforms left empty in the prefab get no view, and Update skips those
                // slots with a null check.
                if (m_faces[slot] != null) _faceViews[slot] = DrawerFace.Create(m_faces[slot], m_cellSize, m_scale);
            }
        }

        private enum Op
        {
            Add,
            Remove,
            Clear
        }
    }
}

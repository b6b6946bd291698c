/*
 * Builds and drives the trade panels: two grids cloned from the game's chest panel, one for the
 * local offer and one mirroring the other side, plus confirm and close buttons. Debug mode lets
 * the player try the panels alone. Session mode sends confirm, cancel and every offer change to
 * TradeClient and takes mirror, confirm and delivery updates back. Items enter the offer through
 * the game's own drag, read by reflection. A separate held item with its own icon moves items
 * inside the offer or back out. Everything is built once, on first open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using GalviVik.Localization;
using GalviVik.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalviVik.UI
{
    internal static class TradeWindow
    {
        internal const int OfferColumns = 6;
        internal const int OfferRows = 3;

        /// <summary>
        /// InventoryGui keeps its drag state in private members, so they are read by reflection.
        /// This lets a drag started in the player grid be dropped into the offer grid.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragAmountField = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        private static readonly MethodInfo SetupDragItemMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>
        /// Closed hides everything. Debug is a local test with no partner. Session is a trade run
        /// through TradeClient.
        /// </summary>
        private enum Mode { Closed, Debug, Session }

        private static Mode _mode = Mode.Closed;

        private static GameObject _root;
        private static InventoryGrid _myOfferGrid;
        private static InventoryGrid _theirOfferGrid;
        private static CanvasGroup _myOfferGroup;
        private static TMP_Text _myTitle;
        private static TMP_Text _theirTitle;
        private static Button _confirmButton;
        private static Button _closeButton;

        /// <summary>
        /// Both inventories are created in Build, so they stay null until the window has been built
        /// once.
        /// </summary>
        private static Inventory _myOffer;
        private static Inventory _theirOfferMirror;

        /// <summary>
        /// An item picked up inside the own offer grid, separate from the game's drag. _heldIcon is
        /// its floating icon, and every SetHeld destroys it or replaces it.
        /// </summary>
        private static ItemDrop.ItemData _heldOfferItem;
        private static GameObject _heldIcon;

        /// <summary>
        /// While this is true, clicks and right-clicks on the own offer grid do nothing, and the
        /// grid is drawn faded.
        /// </summary>
        private static bool _locked;
        internal static Inventory MyOffer { get { return _myOffer; } }

        /// <summary>
        /// Refused during a session. A second call closes debug. Opening clears the mirror because
        /// debug has no partner.
        /// </summary>
        internal static void ToggleDebug()
        {
            if (_mode == Mode.Session)
            {
                TradeClient.ShowMessage(TradeText.Get("mt_in_real_trade"));
                return;
            }

            if (_mode == Mode.Debug)
            {
                CloseDebug();
                return;
            }

            if (!EnsureBuilt())
                return;

            _mode = Mode.Debug;
            _theirOfferMirror.RemoveAll();

            SetTitles(TradeText.Get("mt_debug_your_offer"), TradeText.Get("mt_debug_their_offer"));
            SetLocked(false);
            SetButtonText(_confirmButton, TradeText.Get("mt_debug_lock"));
            SetButtonText(_closeButton, TradeText.Get("mt_close"));
            SetButtonsInteractable(true);

            ShowPanels();
        }

        /// <summary>
        /// Moves each offer item back into the player's inventory. It loops over a copy because
        /// each move changes the offer's own list. Anything the move could not place stays in
        /// _myOffer, and OpenSession checks for that.
        /// </summary>
        private static void CloseDebug()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_myOffer.GetAllItems()))
                    player.GetInventory().MoveItemToThis(_myOffer, item);
            }

            _mode = Mode.Closed;
            HidePanels();
        }

        internal static void OpenSession(string otherName)
        {
            // Debug items, also those an earlier close could not return, go back to the player
            // first; otherwise RemoveAll below would drop them.
            if (_mode == Mode.Debug || (_myOffer != null && _myOffer.NrOfItems() > 0))
                CloseDebug();

            // What the inventory still cannot take cancels the trade instead; the cancel keeps it
            // for /tradeclaim, as it keeps a returned offer.
            if (_myOffer != null && _myOffer.NrOfItems() > 0)
            {
                TradeClient.RequestCancel();
                return;
            }

            // Build can fail when the chest panel is unavailable, and then no session view opens.
            if (!EnsureBuilt())
                return;

            _mode = Mode.Session;
            _myOffer.RemoveAll();
            _theirOfferMirror.RemoveAll();

            SetTitles(TradeText.Get("mt_your_offer"), TradeText.Get("mt_their_offer", otherName));
            SetLocked(false);
            SetButtonText(_confirmButton, TradeText.Get("mt_confirm"));
            SetButtonText(_closeButton, TradeText.Get("mt_cancel"));
            SetButtonsInteractable(true);

            ShowPanels();
        }

        /// <summary>
        /// Replaces the right grid with the package from the other side. It is ignored outside a
        /// session.
        /// </summary>
        internal static void SetMirror(ZPackage offer)
        {
            if (_mode != Mode.Session)
                return;

            _theirOfferMirror.Load(offer);
            RefreshAll();
        }

        /// <summary>
        /// Locking follows only the local confirmation, while the titles show both. For example,
        /// mine false and theirs true leaves the grid editable, keeps the confirm label and marks
        /// the other title as confirmed.
        /// </summary>
        internal static void SetConfirmState(bool mine, bool theirs, string otherName)
        {
            if (_mode != Mode.Session)
                return;

            SetLocked(mine);
            SetButtonText(_confirmButton, TradeText.Get(mine ? "mt_undo" : "mt_confirm"));
            SetTitles(
                TradeText.Get(mine ? "mt_your_offer_confirmed" : "mt_your_offer"),
                TradeText.Get(theirs ? "mt_their_offer_confirmed" : "mt_their_offer", otherName));
        }

        /// <summary>
        /// Freezes the grid and both buttons, so neither confirm nor cancel works until
        /// CloseSession.
        /// </summary>
        internal static void SetDepositing()
        {
            if (_mode != Mode.Session)
                return;

            SetLocked(true);
            SetButtonsInteractable(false);

            if (_myTitle != null)
                _myTitle.text = TradeText.Get("mt_delivering");

            RefreshAll();
        }

        /// <summary>
        /// Clears only the mirror. _myOffer keeps its items, and the next OpenSession returns them
        /// to the player or cancels if they don't fit.
        /// </summary>
        internal static void CloseSession()
        {
            if (_mode != Mode.Session)
                return;

            _mode = Mode.Closed;
            _theirOfferMirror.RemoveAll();
            HidePanels();
        }

        /// <summary>
        /// Drops any held item and puts the panels above the canvas's other children. It then opens
        /// the game inventory with no container and hides its crafting and info panels.
        /// </summary>
        private static void ShowPanels()
        {
            SetHeld(null);
            _root.SetActive(true);
            _root.transform.SetAsLastSibling();

            InventoryGui.instance.Show(null, 1);
            InventoryGui.instance.m_crafting.gameObject.SetActive(false);
            InventoryGui.instance.m_info.gameObject.SetActive(false);
            RefreshAll();
        }

        /// <summary>
        /// Works before the first build because a null _root is skipped. Crafting and info panels
        /// come back before the inventory is hidden.
        /// </summary>
        private static void HidePanels()
        {
            SetHeld(null);

            if (_root != null)
                _root.SetActive(false);

            InventoryGui instance = InventoryGui.instance;
            if (instance == null)
                return;

            instance.m_crafting.gameObject.SetActive(true);
            instance.m_info.gameObject.SetActive(true);

            if (InventoryGui.IsVisible())
                instance.Hide();
        }

        /// <summary>
        /// Build can return without creating _root, when the chest panel is missing, or it can
        /// throw. Both cases give false, and the next call tries again.
        /// </summary>
        private static bool EnsureBuilt()
        {
            if (_root != null)
                return true;

            try
            {
                Build();
            }
            catch (Exception e)
            {
                GalviVikPlugin.Log.LogError($"[GalviVik] Falha ao montar a janela de troca: {e}");
                return false;
            }

            return _root != null;
        }

        /// <summary>
        /// Layout comes from the chest panel height. For example, a height of 420 gives rowHeight
        /// 440, the own grid at y 220, the other grid at -220, and buttons at -220 - 210 - 45 =
        /// -475.
        /// </summary>
        private static void Build()
        {
            InventoryGui instance = InventoryGui.instance;
            RectTransform chestContainer = instance != null ? instance.m_container : null;
            if (chestContainer == null)
            {
                GalviVikPlugin.Log.LogWarning("[GalviVik] InventoryGui.instance.m_container indisponível.");
                return;
            }

            _myOffer = new Inventory("Sua oferta", null, OfferColumns, OfferRows);
            _theirOfferMirror = new Inventory("Oferta do outro jogador", null, OfferColumns, OfferRows);

            // The panels live on the same canvas as the chest panel, centred with zero size, so
            // children place themselves by offset from the centre.
            Transform canvasTransform = chestContainer.GetComponentInParent<Canvas>().transform;
            GameObject panels = new GameObject("GalviVikPanels", typeof(RectTransform));
            RectTransform panelsRect = (RectTransform)panels.transform;
            panelsRect.SetParent(canvasTransform, false);
            panelsRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelsRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelsRect.pivot = new Vector2(0.5f, 0.5f);
            panelsRect.anchoredPosition = Vector2.zero;
            panelsRect.sizeDelta = Vector2.zero;

            Button template = null;

            // 420 is used when the chest panel reports no positive height.
            float containerHeight = chestContainer.rect.height > 0 ? chestContainer.rect.height : 420f;
            float rowHeight = containerHeight + 20f;

            // The button template is passed by ref, so it is taken from the first clone only and
            // both buttons share it.
            _myOfferGrid = ClonePanel(chestContainer, panels.transform, new Vector2(0.5f, 0.5f), new Vector2(360f, rowHeight / 2f), out _myOfferGroup,
                out _myTitle, ref template);
            _theirOfferGrid = ClonePanel(chestContainer, panels.transform, new Vector2(0.5f, 0.5f), new Vector2(360f, -rowHeight / 2f), out _, out _theirTitle, ref template);

            // Only the own grid gets handlers. The mirror's selection handler is cleared, so
            // clicks there do nothing.
            _myOfferGrid.m_onSelected = OnMyOfferGridSelected;
            _myOfferGrid.m_onRightClick = OnMyOfferGridRightClicked;
            _theirOfferGrid.m_onSelected = null;

            float buttonY = -rowHeight / 2f - containerHeight / 2f - 45f;
            _confirmButton = CreateVanillaButton(template, panelsRect, new Vector2(230f, buttonY), "Confirmar", OnConfirmClicked);
            _closeButton = CreateVanillaButton(template, panelsRect, new Vector2(490f, buttonY), "Fechar", OnCloseClicked);

            _root = panels;
            _root.SetActive(false);
        }

        /// <summary>
        /// Copies the chest panel to the given spot and adds a CanvasGroup for fading. It hides all
        /// of the copy's buttons, keeping a hidden copy of the first one found as a button
        /// template. It takes the first text whose object name contains "name" as the title and
        /// hides the parent of any text named with "weight".
        /// </summary>
        private static InventoryGrid ClonePanel(RectTransform prefab, Transform parent, Vector2 anchor, Vector2 anchoredPosition, out CanvasGroup group, out TMP_Text title, ref Button buttonTemplate)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab.gameObject, parent, false);
            clone.SetActive(true);

            RectTransform cloneRect = (RectTransform)clone.transform;
            cloneRect.anchorMin = anchor;
            cloneRect.anchorMax = anchor;
            cloneRect.pivot = anchor;
            cloneRect.anchoredPosition = anchoredPosition;

            group = clone.AddComponent<CanvasGroup>();

            foreach (Button button in clone.GetComponentsInChildren<Button>(true))
            {
                if (buttonTemplate == null)
                {
                    buttonTemplate = UnityEngine.Object.Instantiate(button, parent, false);
                    buttonTemplate.gameObject.SetActive(false);
                    buttonTemplate.gameObject.name = "GalviVikButtonTemplate";
                }
                button.gameObject.SetActive(false);
            }

            title = null;
            foreach (TMP_Text text in clone.GetComponentsInChildren<TMP_Text>(true))
            {
                string name = text.gameObject.name.ToLowerInvariant();
                if (title == null && name.Contains("name"))
                {
                    title = text;
                }
                else if (name.Contains("weight"))
                {
                    text.transform.parent.gameObject.SetActive(false);
                }
            }

            InventoryGrid grid = clone.GetComponentInChildren<InventoryGrid>(true);
            // Any dragged item may be dropped onto any slot of this grid.
            grid.CanDropDragOntoItem = _ => true;
            return grid;
        }

        /// <summary>
        /// Returns null without a template. The button setters below check for null, so the window
        /// still works without buttons.
        /// </summary>
        private static Button CreateVanillaButton(Button template, RectTransform parent, Vector2 anchoredPosition, string text, UnityEngine.Events.UnityAction onClick)
        {
            if (template == null)
            {
                GalviVikPlugin.Log.LogWarning("[GalviVik] Nenhum botão-modelo no baú clonado - botões não criados.");
                return null;
            }

            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            clone.name = text + "Button";
            clone.SetActive(true);

            RectTransform rect = (RectTransform)clone.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.localScale = Vector3.one;

            Button button = clone.GetComponent<Button>();
            button.interactable = true;
            // The template's listeners are removed so only the given action runs on click.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            SetButtonText(button, text);
            return button;
        }

        private static void SetTitles(string mine, string theirs)
        {
            if (_myTitle != null)
                _myTitle.text = mine;
            if (_theirTitle != null)
                _theirTitle.text = theirs;
        }

        private static void SetLocked(bool locked)
        {
            _locked = locked;
            SetHeld(null);
            if (_myOfferGroup != null)
                _myOfferGroup.alpha = locked ? 0.6f : 1f;
            RefreshAll();
        }

        private static void SetButtonsInteractable(bool interactable)
        {
            if (_confirmButton != null)
                _confirmButton.interactable = interactable;
            if (_closeButton != null)
                _closeButton.interactable = interactable;
        }

        /// <summary>
        /// Prefers a TMP text child and falls back to a legacy UI Text. A button with neither keeps
        /// its label.
        /// </summary>
        private static void SetButtonText(Button button, string text)
        {
            if (button == null)
                return;

            TMP_Text tmp = button.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.text = text;
                return;
            }
            Text ui = button.GetComponentInChildren<Text>(true);
            if (ui != null)
                ui.text = text;
        }

        /// <summary>
        /// Redraws only while the panels are shown and a local player exists, so calls made while
        /// hidden do nothing.
        /// </summary>
        private static void RefreshAll()
        {
            if (_root == null || !_root.activeSelf || Player.m_localPlayer == null)
                return;

            _myOfferGrid.UpdateInventory(_myOffer, null, _heldOfferItem);
            _theirOfferGrid.UpdateInventory(_theirOfferMirror, null, null);
        }

        /// <summary>
        /// In debug, the button only toggles the local lock and its label. Nothing is sent.
        /// </summary>
        private static void OnConfirmClicked()
        {
            if (_mode == Mode.Session)
            {
                TradeClient.ToggleConfirm();
                return;
            }

            SetLocked(!_locked);
            SetButtonText(_confirmButton, TradeText.Get(_locked ? "mt_debug_unlock" : "mt_debug_lock"));
        }

        /// <summary>
        /// In a session, the close button asks TradeClient to cancel instead of closing at once.
        /// </summary>
        private static void OnCloseClicked()
        {
            if (_mode == Mode.Session)
            {
                TradeClient.RequestCancel();
                return;
            }

            CloseDebug();
        }

        /// <summary>
        /// Checks cases in this order. A game drag from any inventory drops into the clicked slot.
        /// With nothing held, clicking an item picks it up. Clicking the held item puts it down.
        /// Clicking an empty slot moves the held stack there. Clicking any other item moves the
        /// hold to that item.
        /// </summary>
        private static void OnMyOfferGridSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier modifier)
        {
            InventoryGui instance = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (instance == null || player == null || _locked)
                return;

            ItemDrop.ItemData dragItem = (ItemDrop.ItemData)DragItemField.GetValue(instance);
            Inventory dragInventory = (Inventory)DragInventoryField.GetValue(instance);

            if (dragItem != null && dragInventory != null)
            {
                // Quest items are refused, and the game's drag is left as it was.
                if (dragItem.m_shared.m_questItem)
                {
                    TradeClient.ShowMessage(TradeText.Get("mt_quest_item"));
                    return;
                }

                // The item is taken out of the player's equipment before it moves into the offer.
                if (player.IsItemEquiped(dragItem))
                    player.UnequipItem(dragItem, false);

                // Only the dragged amount moves, into the clicked slot. For example, dragging 5
                // split from a stack of 20 moves 5.
                int amount = (int)DragAmountField.GetValue(instance);
                _myOffer.MoveItemToThis(dragInventory, dragItem, amount, pos.x, pos.y);
                // Clears the game's drag by calling SetupDragItem with a null item and inventory.
                SetupDragItemMethod.Invoke(instance, new object[] { null, null, 1 });
                SetHeld(null);
                OfferChanged();
                return;
            }

            if (_heldOfferItem == null)
            {
                if (item != null)
                    SetHeld(item);
                RefreshAll();
                return;
            }

            if (item == _heldOfferItem)
            {
                SetHeld(null);
                RefreshAll();
                return;
            }

            if (item == null)
            {
                // Moving within the same inventory relocates the whole held stack to the empty
                // slot.
                _myOffer.MoveItemToThis(_myOffer, _heldOfferItem, _heldOfferItem.m_stack, pos.x, pos.y);
                SetHeld(null);
                OfferChanged();
                return;
            }

            SetHeld(item);
            RefreshAll();
        }

        /// <summary>
        /// Right-click sends the clicked item straight back to the player's inventory and drops any
        /// hold.
        /// </summary>
        private static void OnMyOfferGridRightClicked(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null || _locked)
                return;

            player.GetInventory().MoveItemToThis(_myOffer, item);
            SetHeld(null);
            OfferChanged();
        }

        /// <summary>
        /// Always destroys the old icon first, so at most one exists. A new icon is built from the
        /// game's drag prefab only when the window exists. Its icon, name and amount children are
        /// filled from the item, and the amount is blank for a single item.
        /// </summary>
        private static void SetHeld(ItemDrop.ItemData item)
        {
            _heldOfferItem = item;

            if (_heldIcon != null)
            {
                UnityEngine.Object.Destroy(_heldIcon);
                _heldIcon = null;
            }

            InventoryGui instance = InventoryGui.instance;
            if (item == null || instance == null || _root == null)
                return;

            _heldIcon = UnityEngine.Object.Instantiate(instance.m_dragItemPrefab, _root.transform);
            _heldIcon.transform.SetAsLastSibling();
            _heldIcon.transform.position = ZInput.pointerPosition;
            _heldIcon.transform.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
            _heldIcon.transform.Find("name").GetComponent<TMP_Text>().text = item.m_shared.m_name;
            _heldIcon.transform.Find("amount").GetComponent<TMP_Text>().text = item.m_stack > 1 ? item.m_stack.ToString() : "";
            UITooltip.HideTooltip();
        }

        /// <summary>
        /// Runs every frame from the plugin. A held item is dropped on the right mouse button, when
        /// the game starts its own drag, or when the panels are hidden. Otherwise its icon follows
        /// the pointer.
        /// </summary>
        internal static void FrameUpdate()
        {
            if (_heldIcon == null)
                return;

            InventoryGui instance = InventoryGui.instance;
            bool gameDragging = instance != null && DragItemField.GetValue(instance) != null;
            if (ZInput.GetMouseButton(1) || gameDragging || !IsVisibleNow())
            {
                SetHeld(null);
                RefreshAll();
                return;
            }

            _heldIcon.transform.position = ZInput.pointerPosition;
        }

        private static bool IsVisibleNow()
        {
            return _root != null && _root.activeSelf;
        }

        /// <summary>
        /// Returns true whenever an item is held and the panels are shown, so the prefix skips the
        /// game's click. That happens even when the target is an item of another type and nothing
        /// moves. On an empty slot or a same-type target, the whole held stack is moved.
        /// </summary>
        internal static bool TryDropHeldOnPlayerGrid(ItemDrop.ItemData target, Vector2i pos)
        {
            if (_heldOfferItem == null || !IsVisibleNow())
                return false;

            Player player = Player.m_localPlayer;
            if (player == null)
                return false;

            ItemDrop.ItemData heldItem = _heldOfferItem;
            if (target == null || target.IsSameType(heldItem))
            {
                player.GetInventory().MoveItemToThis(_myOffer, heldItem, heldItem.m_stack, pos.x, pos.y);
                // When the target slot takes only part of the stack, the rest stays in the offer
                // and stays held.
                if (_myOffer.ContainsItem(heldItem))
                    SetHeld(heldItem);
                else
                    SetHeld(null);
                OfferChanged();
            }
            return true;
        }

        /// <summary>
        /// Every edit of the own offer ends here. In a session TradeClient is told of the change.
        /// In debug there is only a redraw.
        /// </summary>
        private static void OfferChanged()
        {
            RefreshAll();

            if (_mode == Mode.Session)
                TradeClient.OnMyOfferChanged();
        }
    }
}

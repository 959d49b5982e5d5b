// Stand-in for the game's inventory window: InventoryGui with its player and container panels, the player's InventoryGrid and its InventoryElements.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;

    public RectTransform GetElementRectTransform() { return transform as RectTransform; }
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() { return m_inventory; }

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        UpdateGui();
    }

    /// Keeps one element per cell under the grid root, row by row, rebuilt when the grid's size changes.
    /// Each shows whether its cell holds an item and, on the first row, its hotbar number.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui()
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (var old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
            for (int i = 0; i < width * height; i++)
            {
                var go = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement));
                var rt = (RectTransform)go.transform;
                rt.SetParent(m_gridRoot, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
                rt.anchoredPosition = new Vector2((i % width + 0.5f) * m_elementSpace, -(i / width + 0.5f) * m_elementSpace);
                var element = go.GetComponent<InventoryElement>();
                element.m_icon = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                element.m_icon.transform.SetParent(rt, false);
                new GameObject("binding", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(rt, false);
                m_elements.Add(element);
            }
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            int x = i % width, y = i / width;
            m_elements[i].m_icon.enabled = m_inventory.GetItemAt(x, y) != null;
            var binding = m_elements[i].transform.Find("binding").GetComponent<TMP_Text>();
            binding.enabled = y == 0 && x < 8;
            binding.text = (x + 1).ToString();
        }
    }

    /// Moves the item onto the cell, swapping with what lies there; false when the cell is outside the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight()) return false;
        var there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there != null) there.m_gridPos = item.m_gridPos;
        item.m_gridPos = pos;
        m_inventory.m_onChanged?.Invoke();
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public RectTransform m_player;
    public RectTransform m_container;
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public TMP_Text m_playerName;
    public TMP_Text m_containerName;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private GameObject m_dragGo;
    private bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public void Show() { m_visible = true; }

    /// Closing the window lets go of a held item.
    public void Hide()
    {
        m_visible = false;
        EndDrag();
    }

    /// Builds the window: a player panel with the grid, the armor and weight readouts and the player's name,
    /// and a container panel with a large background image.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_player = Panel("Player", transform, 620f, 540f, 0f, 0f);
        var grid = Panel("PlayerGrid", m_player, 560f, 280f, 0f, 80f);
        m_playerGrid = grid.gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_gridRoot = Panel("Root", grid, 560f, 280f, 0f, 0f);
        m_armor = Text("ac_text", Panel("Armor", m_player, 120f, 40f, 230f, -230f));
        m_weight = Text("weight_text", Panel("Weight", m_player, 120f, 40f, 230f, -180f));
        m_playerName = Text("player_name", m_player);
        m_container = Panel("Container", transform, 620f, 420f, 0f, 520f);
        var background = Panel("Bkg", m_container, 600f, 400f, 0f, 0f).gameObject.AddComponent<Image>();
        background.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        background.sprite.name = "woodpanel";
        background.type = Image.Type.Sliced;
        m_containerName = Text("container_name", m_container);
    }

    private static RectTransform Panel(string name, Transform parent, float width, float height, float x, float y)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(x, y);
        return rt;
    }

    private static TMP_Text Text(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        return go.GetComponent<TMP_Text>();
    }

    /// A click on a cell: picks its item up when nothing is held, else drops the held item there.
    /// A drop the grid refuses leaves the item held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragGo == null)
        {
            if (item == null) return;
            m_dragItem = item;
            m_dragInventory = grid.GetInventory();
            m_dragGo = new GameObject("DragItem");
            return;
        }
        if (grid.DropItem(m_dragItem, pos)) EndDrag();
    }

    private void EndDrag()
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = null;
    }
}

namespace BRATAVIK.Byrding;

using BRATAVIK.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The Gear button in the inventory window's player panel, beside the armor readout. A click opens or
/// closes the gear panel.
internal static class SlotButton
{
   private const string ButtonName = "ByrdingGearButton";

   private static Button _button;

   /// Builds the button once; a button already in the panel under our name is adopted, never stacked.
   public static void Ensure(InventoryGui gui)
   {
      if (_button != null || gui == null || gui.m_player == null) return;
      try
      {
         var existing = gui.m_player.Find(ButtonName);
         if (existing != null)
         {
            _button = existing.GetComponent<Button>();
            return;
         }

         var go = new GameObject(ButtonName, typeof(RectTransform), typeof(Image), typeof(Button));
         go.transform.SetParent(gui.m_player, false);
         go.GetComponent<Image>().color = Theme.Stone;
         var rt = go.GetComponent<RectTransform>();
         rt.anchorMin = new Vector2(0.5f, 0.5f);
         rt.anchorMax = new Vector2(0.5f, 0.5f);
         rt.pivot = new Vector2(0f, 0.5f);
         rt.sizeDelta = new Vector2(64f, 26f);

         // Just right of the armor readout, in the player panel's own space; the anchor sits at
         // the panel's centre, hence the subtraction.
         if (gui.m_armor != null)
         {
            var corners = new Vector3[4];
            gui.m_armor.rectTransform.GetWorldCorners(corners);
            Vector2 right = gui.m_player.InverseTransformPoint(corners[2]);
            Vector2 bottom = gui.m_player.InverseTransformPoint(corners[3]);
            rt.anchoredPosition = new Vector2(right.x + 8f, (right.y + bottom.y) * 0.5f) - gui.m_player.rect.center;
         }

         var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
         label.transform.SetParent(go.transform, false);
         var text = label.GetComponent<TMP_Text>();
         text.text = "Gear";
         text.alignment = TextAlignmentOptions.Center;
         text.color = Theme.Brass;
         text.raycastTarget = false;

         _button = go.GetComponent<Button>();
         _button.onClick.AddListener(GearPanel.Toggle);
      }
      catch (System.Exception ex) { Safety.Failed("SlotButton.Ensure", ex); }
   }

   /// The window that held the button is gone; the next Ensure finds or builds one again.
   public static void Forget() { _button = null; }

   public static void Destroy()
   {
      if (_button != null) Object.Destroy(_button.gameObject);
      _button = null;
   }
}

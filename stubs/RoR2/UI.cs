// Stand-in for the game's UI pieces the project touches: HUD, scoreboard, item icons with their
// tooltips, the inspect panel, and token-driven text.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace RoR2
{
    public class UserProfile { public string name = "Player"; }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public GameObject targetBodyObject;
    }

    public class ScoreboardController : MonoBehaviour
    {
        public int rows;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable() => rows = 0;
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        private string tokenValue;
        public string token
        {
            get => tokenValue;
            set { tokenValue = value; TMP_Text text = GetComponent<TMP_Text>(); if (text) text.text = Language.GetString(value); }
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken, overrideBodyText;
        public string bodyText
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;
        }
    }

    public struct InspectInfo
    {
        public string TitleToken;
        public string DescriptionToken;
    }

    public class InspectPanelController : MonoBehaviour
    {
        [SerializeField] private LanguageTextMeshController InspectDescription;
        public InspectInfo shown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(InspectInfo ToShow, bool fromCommand, UserProfile userProfile)
        {
            shown = ToShow;
            gameObject.SetActive(true);
            if (InspectDescription) InspectDescription.token = ToShow.DescriptionToken;
        }
    }

    public class ItemIcon : MonoBehaviour
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public int itemCount;
        public InspectPanelController inspectPanel;
        private bool _isItemDisabled;

        /// <summary>
        /// Unlike the game's ItemIcon, which also redraws the icon image and the stack-count text,
        /// this stub only stores the index, count and disabled flag and copies the item's name and
        /// description tokens into a TooltipProvider on the same object.
        /// </summary>
        public void SetItemIndex(ItemIndex newItemIndex, int newItemCount, bool disabled)
        {
            itemIndex = newItemIndex;
            itemCount = newItemCount;
            _isItemDisabled = disabled;
            ItemDef item = ItemCatalog.GetItemDef(newItemIndex);
            TooltipProvider tooltip = GetComponent<TooltipProvider>();
            if (tooltip && item) { tooltip.titleToken = item.nameToken; tooltip.bodyToken = item.descriptionToken; }
        }

        /// <summary>Opens the inspect panel on this item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemClicked()
        {
            ItemDef item = ItemCatalog.GetItemDef(itemIndex);
            if (item && inspectPanel) inspectPanel.Show(new InspectInfo { TitleToken = item.nameToken, DescriptionToken = item.descriptionToken }, false, null);
        }
    }
}

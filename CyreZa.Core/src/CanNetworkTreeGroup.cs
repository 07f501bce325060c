/*
 * Provides a folder node in the CAN network tree that holds other items. It limits what it accepts
 * to one item type, or to anything when built with the Group type.
 */
using Valvario.Common;

using Valvario.CAN;

namespace CyreZa.Core
{
    public class CanNetworkTreeGroup : CanNetworkItemBase, ICanNetworkItem, IXmlReadWritable
    {
        private CanNetworkItemTypes _subItemType;
        public override string IconString => "\uF07B";
        public override string IconColour => "#FFFFFFFF";

        /// <summary>
        /// The base receives the label stripped of special characters, while the displayed Label
        /// keeps the original text.
        /// </summary>
        public CanNetworkTreeGroup(string label, CanNetworkItemTypes subItemType = CanNetworkItemTypes.Group) : base(CanNetworkItemTypes.Group, StringHelper.RemoveSpecialCharacters(label))
        {
            _subItemType = subItemType;
            Label = label;
        }

        public override bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType)
        {
            // Group means accept any type. Otherwise only the exact type is accepted: a group
            // built with Signal accepts signals only.
            if (_subItemType == CanNetworkItemTypes.Group) return true;
            return itemType == _subItemType;
        }

        public override bool AddItem(ICanNetworkItem item, ICanNetwork parentNetwork)
        {
            return base.AddItem(item, parentNetwork);
        }

        public override bool RemoveItem(ICanNetworkItem item)
        {
            return base.RemoveItem(item);
        }
    }
}

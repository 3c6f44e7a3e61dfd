/*
 * Supplies a dark palette to the tool-strip professional renderer. Drop-down backgrounds and image
 * margins use one slate color, hovered items and item borders a lighter blue-gray, and the menu
 * outline a darker shade.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelneNor.Distribution
{
    sealed class ClientMenuColors : ProfessionalColorTable
    {
        static readonly Color panel = Color.FromArgb(57,66,79), selected = Color.FromArgb(77,98,117);
        public override Color ToolStripDropDownBackground { get { return panel; } }
        public override Color ImageMarginGradientBegin { get { return panel; } }
        public override Color ImageMarginGradientMiddle { get { return panel; } }
        public override Color ImageMarginGradientEnd { get { return panel; } }
        public override Color MenuItemSelected { get { return selected; } }
        public override Color MenuItemSelectedGradientBegin { get { return selected; } }
        public override Color MenuItemSelectedGradientEnd { get { return selected; } }
        /// <summary>
        /// Pressed gradients reuse the panel color, so an item whose drop-down is open blends into
        /// that drop-down instead of keeping the hover color.
        /// </summary>
        public override Color MenuItemPressedGradientBegin { get { return panel; } }
        public override Color MenuItemPressedGradientMiddle { get { return panel; } }
        public override Color MenuItemPressedGradientEnd { get { return panel; } }
        public override Color MenuItemBorder { get { return selected; } }
        public override Color MenuBorder { get { return Color.FromArgb(37,44,55); } }
    }
}

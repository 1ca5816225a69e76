// Replacement for the Resco AdvancedComboBox, TouchTextBox and NumericUpDown controls (outside
// code, not shipped here): the members that SelveVik and BelreVia call, over the WinForms
// ComboBox, TextBox and NumericUpDown. Templates, cells and colours are kept for the designer only.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Resco.Controls.CommonControls
{
    public class TouchTextBox : TextBox
    {
    }
}

namespace Resco.Controls.AdvancedComboBox
{
    public enum Alignment { TopLeft, MiddleLeft, BottomLeft, TopCenter, MiddleCenter, BottomCenter, TopRight, MiddleRight, BottomRight }

    public class Mapping
    {
        internal readonly string[] names;

        public Mapping(string[] names)
        {
            this.names = names;
        }
    }

    // An item of named values; it shows, and stands for, its first value.
    public class ListItem
    {
        private readonly Mapping mapping;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public ListItem(Mapping mapping)
        {
            this.mapping = mapping;
        }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out object value) ? value : null; }
            set { values[name] = value; }
        }

        public override string ToString()
        {
            return mapping.names.Length > 0 ? System.Convert.ToString(this[mapping.names[0]]) : "";
        }
    }

    public class TextCell
    {
        public Alignment Alignment { get; set; }
        public Color BackColor { get; set; }
        public string DesignName { get; set; }
        public Point Location { get; set; }
        public Color SelectedBackColor { get; set; }
        public Size Size { get; set; }
        public Font TextFont { get; set; }
    }

    public class ItemTemplate
    {
        public Color BackColor { get; set; }
        public List<TextCell> CellTemplates { get; } = new List<TextCell>();
        public int Height { get; set; }
        public string Name { get; set; }
    }

    public class AdvancedComboBox : ComboBox
    {
        public AdvancedComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        public bool BorderShadow { get; set; }
        public List<ItemTemplate> Templates { get; } = new List<ItemTemplate>();
    }
}

namespace Resco.Controls.NumericUpDown
{
    public enum RescoBorderStyle { None, ThinSolid, ThickSolid }

    public enum UpDownAlignment { Left, Right }

    public class UpDownButton
    {
        public int AdornmentSize { get; set; }
        public Color BackColor { get; set; }
        public RescoBorderStyle BorderStyle { get; set; }
        public Color PressedBackColor { get; set; }
        public int RepeatIncreaseRate { get; set; }
        public int RepeatRate { get; set; }
    }

    public class NumericUpDown : System.Windows.Forms.NumericUpDown
    {
        public UpDownButton MinusButton { get; } = new UpDownButton();
        public UpDownButton PlusButton { get; } = new UpDownButton();
        public int SelectionLength { get; set; }
        public int SelectionStart { get; set; }
        public int UpDownWidth { get; set; }

        public new UpDownAlignment UpDownAlign
        {
            get { return base.UpDownAlign == LeftRightAlignment.Left ? UpDownAlignment.Left : UpDownAlignment.Right; }
            set { base.UpDownAlign = value == UpDownAlignment.Left ? LeftRightAlignment.Left : LeftRightAlignment.Right; }
        }
    }
}

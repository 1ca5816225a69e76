// Replacement for the Resco AdvancedTree control (outside code, not shipped here): the members that
// SelveVik calls, over a WinForms TreeView. A node holds named column values; it shows its first
// column. A node that may have children shows a plus sign until it is expanded, so that its
// children can be loaded then. Templates, cells and colours are kept for the designer only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Resco.Controls.AdvancedTree
{
    public enum Alignment { TopLeft, MiddleLeft, BottomLeft, TopCenter, MiddleCenter, BottomCenter, TopRight, MiddleRight, BottomRight }

    public enum FillDirection { Vertical, Horizontal }

    public delegate void NodeEventHandler(object sender, NodeEventArgs e);

    public class NodeEventArgs : EventArgs
    {
        public NodeEventArgs(Node node)
        {
            Node = node;
        }

        public Node Node { get; }
    }

    public class Mapping
    {
        internal readonly string[] names;

        public Mapping(string[] names)
        {
            this.names = names;
        }
    }

    public class Node
    {
        internal readonly TreeNode view = new TreeNode();
        private readonly Mapping mapping;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Node() : this(new Mapping(new string[0]))
        {
        }

        public Node(Mapping mapping)
        {
            this.mapping = mapping;
            view.Tag = this;
            Nodes = new NodeCollection(view.Nodes);
        }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out object value) ? value : null; }
            set
            {
                values[name] = value;
                if (mapping.names.Length > 0 && mapping.names[0] == name)
                    view.Text = Convert.ToString(value);
            }
        }

        public object Tag { get; set; }
        public int TemplateIndex { get; set; }
        public int SelectedTemplateIndex { get; set; }
        public NodeCollection Nodes { get; }

        // A node without the plus sign has no children to load.
        public bool HidePlusMinus { get; set; }

        public int Level
        {
            get { return view.Level; }
        }

        public Node Parent
        {
            get { return view.Parent?.Tag as Node; }
        }

        public void Expand()
        {
            view.Expand();
        }

        public void Collapse()
        {
            view.Collapse();
        }
    }

    public class NodeCollection : IEnumerable
    {
        private readonly TreeNodeCollection view;
        private readonly List<Node> nodes = new List<Node>();

        internal NodeCollection(TreeNodeCollection view)
        {
            this.view = view;
        }

        public int Count
        {
            get { return nodes.Count; }
        }

        public Node this[int index]
        {
            get { return nodes[index]; }
        }

        public void Add(Node node)
        {
            // drop the placeholder that stood for children not loaded yet
            if (nodes.Count == 0)
                view.Clear();
            nodes.Add(node);
            if (!node.HidePlusMinus && node.view.Nodes.Count == 0)
                node.view.Nodes.Add(new TreeNode());
            view.Add(node.view);
        }

        public void Clear()
        {
            nodes.Clear();
            view.Clear();
        }

        public int IndexOf(Node node)
        {
            return nodes.IndexOf(node);
        }

        public IEnumerator GetEnumerator()
        {
            return nodes.GetEnumerator();
        }
    }

    public class Header
    {
        private readonly string[] texts;
        internal Action changed = delegate { };

        public Header(int count, string[] texts)
        {
            this.texts = new string[Math.Max(count, texts.Length)];
            texts.CopyTo(this.texts, 0);
        }

        public string this[int index]
        {
            get { return texts[index]; }
            set { texts[index] = value; changed(); }
        }
    }

    public class GradientColor
    {
        public GradientColor(Color startColor, Color middleColor1, Color middleColor2, Color endColor, FillDirection direction)
        {
        }
    }

    public class TextCell
    {
        public Alignment Alignment { get; set; }
        public AnchorStyles Anchor { get; set; }
        public Color BackColor { get; set; }
        public Rectangle Bounds { get; set; }
        public string DesignName { get; set; }
        public Point Location { get; set; }
        public Color SelectedBackColor { get; set; }
        public Size Size { get; set; }
        public Font TextFont { get; set; }
    }

    public class NodeTemplate
    {
        public Color BackColor { get; set; }
        public List<TextCell> CellTemplates { get; } = new List<TextCell>();
        public Color ForeColor { get; set; }
        public GradientColor GradientBackColor { get; set; }
        public int Height { get; set; }
        public string Name { get; set; }
        public bool UseGradient { get; set; }
        public bool UseTemplateBackground { get; set; }
    }

    public class AdvancedTree : UserControl
    {
        private readonly TreeView view = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly Label headerLabel = new Label { Dock = DockStyle.Top, Height = 20, ForeColor = SystemColors.ControlText };
        private Header header = new Header(1, new[] { "" });

        public AdvancedTree()
        {
            Nodes = new NodeCollection(view.Nodes);
            Controls.Add(view);
            Controls.Add(headerLabel);
            view.AfterSelect += (s, e) => AfterNodeSelect?.Invoke(this, new NodeEventArgs(e.Node?.Tag as Node));
            view.AfterExpand += (s, e) => AfterExpand?.Invoke(this, new NodeEventArgs(e.Node.Tag as Node));
            view.KeyDown += (s, e) => OnKeyDown(e);
        }

        public event NodeEventHandler AfterNodeSelect;
        public event NodeEventHandler AfterExpand;

        public NodeCollection Nodes { get; }
        public List<NodeTemplate> Templates { get; } = new List<NodeTemplate>();

        /// <summary>
        /// Only column 0 of the header appears in the label, and only after a Header has been
        /// assigned, since the default header has no handler wired to the label; Resco's control
        /// draws a header cell for each column.
        /// </summary>
        public Header Header
        {
            get { return header; }
            set
            {
                header = value;
                header.changed = () => headerLabel.Text = header[0];
                header.changed();
            }
        }

        public Node SelectedNode
        {
            get { return view.SelectedNode?.Tag as Node; }
            set { view.SelectedNode = value?.view; }
        }

        public bool ShowHeader
        {
            get { return headerLabel.Visible; }
            set { headerLabel.Visible = value; }
        }

        /// <summary>
        /// These settings are only stored in this stub and do not change how the TreeView is drawn,
        /// whereas Resco's control uses them for its grid, indentation, plus/minus signs, scroll
        /// bar and tree lines.
        /// </summary>
        public Color GridColor { get; set; }
        public bool GridLines { get; set; }
        public int LevelIndentation { get; set; }
        public Size PlusMinusMargin { get; set; }
        public Size PlusMinusSize { get; set; }
        public int ScrollbarWidth { get; set; }
        public bool TreeNodeLines { get; set; }

        public void BeginUpdate()
        {
            view.BeginUpdate();
        }

        public void EndUpdate()
        {
            view.EndUpdate();
        }
    }
}

/*
 * Edits a three-component vertex, or a two-component point or size, as a row of underlined number
 * labels with a × drawn between them. Dragging a label horizontally changes its component by
 * pixels moved times the increment. Clicking a label opens the single shared text box over it.
 * Every change goes through the Value setter, which clamps, truncates or rounds, and is then
 * published with SetProperty. Label Tags link label1 to label2 to label3 so Tab can move the
 * editor along. The load flag stops the Leave and TabDown handlers from committing an edit a
 * second time while the text box is being hidden.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Controls
{
    /// <summary>
    /// VertexPropertyクラスのプロパティ編集のためのコントロールです。を表します。
    /// </summary>
    public class VertexPropertyEditControl : PropertyEditControlBase
    {
        /// <summary>
        /// ラベルの左肩とコントロールの左肩の間のオフセット値。
        /// </summary>
        private const int labelPadding = 6;

        /// <summary>
        /// テキストボックスの大きさのオフセット値。
        /// </summary>
        private const int textBoxPadding = 10;

        /// <summary>
        /// ×の文字の幅。
        /// </summary>
        private const int symbolWidth = 17;

        /// <summary>
        /// ドラッグ開始位置
        /// </summary>
        private int start;

        /// <summary>
        /// A value of -1 turns off the rounding in the Value setter; any other value is passed to
        /// Math.Round as the number of decimal places.
        /// </summary>
        private int dg = -1; //小数の有効桁
        /// <summary>
        /// 値変更の変化量
        /// </summary>
        private double inc;

        /// <summary>
        /// ラベルはクリックされているかどうか
        /// </summary>
        private bool click;

        /// <summary>
        /// 値。
        /// </summary>
        private Drawing.Vertex v = new NiVE2.Drawing.Vertex();

        /// <summary>
        /// 比率有効かどうか.
        /// </summary>
        private bool enableRatio;

        /// <summary>
        /// ラベルがドラッグされているかどうか
        /// </summary>
        private bool move;

        /// <summary>
        /// テキストボックスを読み込み中かどうか
        /// </summary>
        private bool load;

        /// <summary>
        /// X方向を表す比率。
        /// </summary>
        private Drawing.Vertex xRatio = new NiVE2.Drawing.Vertex();

        /// <summary>
        /// Y方向を表す比率。
        /// </summary>
        private Drawing.Vertex yRatio = new NiVE2.Drawing.Vertex();

        /// <summary>
        /// Z方向を表す比率。
        /// </summary>
        private Drawing.Vertex zRatio = new NiVE2.Drawing.Vertex();

        /// <summary>
        /// 最大値。
        /// </summary>
        private Drawing.Vertex max = new NiVE2.Drawing.Vertex();

        /// <summary>
        /// 最小値。
        /// </summary>
        private Drawing.Vertex min = new NiVE2.Drawing.Vertex();

        /// <summary>
        /// クリックされたオブジェクト
        /// </summary>
        private object clickObject;

        /// <summary>
        /// 編集対象。
        /// </summary>
        private VertexPropertyEditControlType ty;

        /// <summary>
        /// 編集時に使用するコンテクストメニュー。
        /// </summary>
        private ContextMenuStrip editMenu;

        private IContainer components = null;
        /// <summary>
        /// A single text box serves all three labels: its Tag holds the label being edited, and it
        /// is moved and resized over that label each time editing starts.
        /// </summary>
        private PropertyInputTextBox textBox;
        /// <summary>
        /// label1, label2 and label3 show X, Y and Z. Their Tags form the Tab chain, and the chain
        /// ends at whichever label has a null Tag.
        /// </summary>
        private Label label1;
        private Label label2;
        private Label label3;

        /// <summary>
        /// NiVE2.Plugin.Controls.VertexPropertyEditControlクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="name">名前。</param>
        /// <param name="increment">値の変化量。</param>
        /// <param name="type">編集対象。</param>
        public VertexPropertyEditControl(string name, double increment = 1, VertexPropertyEditControlType type = VertexPropertyEditControlType.Vertex)
            : this(name, increment,-1 ,type)
        { }

        /// <summary>
        /// NiVE2.Plugin.Controls.VertexPropertyEditControlクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="name">名前。</param>
        /// <param name="increment">値の変化量。</param>
        /// <param name="type">編集対象。</param>
        public VertexPropertyEditControl(string name, double increment, int digit, VertexPropertyEditControlType type)
        {
            // Runs first because the label and text box fields it creates are used right below.
            InitializeComponent();

            this.PropertyName = name;
            this.inc = increment;
            this.dg = digit;
            this.ty = type;

            // Links each label to the next one, so textBox_TabDown can move the editor from X to Y
            // to Z.
            this.label1.Tag = this.label2;
            this.label2.Tag = this.label3;

            // Two-component types hide Z and end the Tab chain at label2, so Tab on Y closes the
            // editor instead of moving to a hidden label.
            if (type == VertexPropertyEditControlType.PointFOrSizeF || type == VertexPropertyEditControlType.PointOrSize)
            {
                this.label3.Visible = false;
                this.label2.Tag = null;
            }

            // Takes the place of the text box's default context menu. Each item forwards to the
            // text box, and its shortcut keys are shown in the menu.
            this.editMenu = new ContextMenuStrip();

            ToolStripMenuItem menu元に戻す = new ToolStripMenuItem("元に戻す(&U)");
            ToolStripMenuItem menu切り取り = new ToolStripMenuItem("切り取り(&T)");
            ToolStripMenuItem menuコピー = new ToolStripMenuItem("コピー(&C)");
            ToolStripMenuItem menu貼り付け = new ToolStripMenuItem("貼り付け(&P)");
            ToolStripMenuItem menu削除 = new ToolStripMenuItem("削除(&D)");
            ToolStripMenuItem menu全て選択 = new ToolStripMenuItem("全て選択(&A)");

            menu元に戻す.ShortcutKeys = Keys.Control | Keys.Z;
            menu切り取り.ShortcutKeys = Keys.Control | Keys.X;
            menuコピー.ShortcutKeys = Keys.Control | Keys.C;
            menu貼り付け.ShortcutKeys = Keys.Control | Keys.V;
            menu削除.ShortcutKeys = Keys.Delete;
            menu全て選択.ShortcutKeys = Keys.Control | Keys.A;

            menu元に戻す.Click += new EventHandler(元に戻すUToolStripMenuItem_Click);
            menu切り取り.Click += new EventHandler(切り取りTToolStripMenuItem_Click);
            menuコピー.Click += new EventHandler(コピーCToolStripMenuItem_Click);
            menu貼り付け.Click += new EventHandler(貼り付けPToolStripMenuItem_Click);
            menu削除.Click += new EventHandler(削除DToolStripMenuItem_Click);
            menu全て選択.Click += new EventHandler(全て選択AToolStripMenuItem_Click);

            this.editMenu.Items.AddRange(new ToolStripItem[] { menu元に戻す, new ToolStripSeparator(), 
                menu切り取り, menuコピー, menu貼り付け ,menu削除, new ToolStripSeparator(),menu全て選択});

            // Only the text box gets this menu; the labels have none.
            this.textBox.ContextMenuStrip = this.editMenu;
        }

        /// <summary>
        /// 左側の領域に表示されているプロパティ名と右側に表示されているプロパティ値の分割割合。
        /// </summary>
        public override int SpliterDistance
        {
            get
            {
                return base.SpliterDistance;
            }
            set
            {
                // The layout is recomputed only while the control is visible;
                // VertexPropertyEditControl_VisibleChanged handles the control becoming visible
                // later.
                base.SpliterDistance = value;

                if (this.Visible == true)
                    this.RefreshControl();
            }
        }

        /// <summary>
        /// このコントロールの編集対象。
        /// </summary>
        public VertexPropertyEditControlType Type
        {
            get { return this.ty; }
            set
            {
                // Switching between three and two components has to change the Z label's
                // visibility and the Tab chain together with the type.
                this.ty = value;
                if (value == VertexPropertyEditControlType.PointFOrSizeF || value == VertexPropertyEditControlType.PointOrSize)
                {
                    this.label3.Visible = false;
                    this.label2.Tag = null;
                }
                else
                {
                    this.label3.Visible = true;
                    this.label2.Tag = this.label3;
                }

                // Assigning the property to itself runs the setter above, so the labels are laid
                // out again for the new number of components.
                SpliterDistance = SpliterDistance;
            }
        }

        /// <summary>
        /// 値。
        /// </summary>
        private Drawing.Vertex Value
        {
            get { return this.v; }
            set
            {
                // Every value is normalized here, so callers can assign raw sums or parsed text.
                // For example, with min.X 0 and max.X 100, an X of 150 becomes 100.
                this.v = value;


                // X and Y are clamped for every type. Z is clamped only in the Vertex case below,
                // so for two-component types Z keeps whatever value it was given.
                if (this.v.X < min.X)
                    this.v.X = min.X;
                else if (this.v.X > max.X)
                    this.v.X = max.X;

                if (this.v.Y < min.Y)
                    this.v.Y = min.Y;
                else if (this.v.Y > max.Y)
                    this.v.Y = max.Y;

                switch (ty)
                {
                    case VertexPropertyEditControlType.Vertex:
                        if (this.v.Z < min.Z)
                            this.v.Z = min.Z;
                        else if (this.v.Z > max.Z)
                            this.v.Z = max.Z;
                        break;
                    case VertexPropertyEditControlType.PointOrSize:
                        // The cast truncates toward zero, so 3.7 becomes 3 and -3.7 becomes -3.
                        // This happens after clamping, so the result still lies within the integer
                        // range of the bounds.
                        v.X = (int)v.X;
                        v.Y = (int)v.Y;
                        break;
                }

                // The rounding uses banker's rounding. With dg 1, a value of 0.25 becomes 0.2 and
                // 0.35 becomes 0.4. PointOrSize values are already whole numbers, so they skip
                // this step.
                if (ty != VertexPropertyEditControlType.PointOrSize && dg > -1)
                {
                    v.X = Math.Round(v.X, dg,MidpointRounding.ToEven);
                    v.Y = Math.Round(v.Y, dg, MidpointRounding.ToEven);
                    v.Z = Math.Round(v.Z, dg, MidpointRounding.ToEven);
                }
            }
        }

        /// <summary>
        /// コントロール上で描画。
        /// </summary>
        /// <param name="e">System.Windows.Forms.PaintEventArgs。</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            // The × is drawn 3 pixels to the right of label1. RefreshControl leaves a symbolWidth
            // gap there, so the × sits between the labels.
            g.DrawString("×", this.Font, SystemBrushes.ControlText, new PointF(this.label1.Left + this.label1.Width + 3, 3));
            // Only the three-component type needs a second × between Y and Z.
            if (ty == VertexPropertyEditControlType.Vertex)
                g.DrawString("×", this.Font, SystemBrushes.ControlText, new PointF(this.label2.Left + this.label2.Width + 3, 3));
        }

        /// <summary>
        /// プロパティ情報を使用期待しているNiVE2.Plugin.Property.PropertyBaseのサブクラスの型を返します。
        /// </summary>
        /// <returns>NiVE2.Plugin.Property.PropertyBaseのサブクラスの型。</returns>
        public override Type UseProperetyType()
        {
            return typeof(NiVE2.Plugin.Property.VertexProperty);
        }

        /// <summary>
        /// コントロールが示しているプロパティを変更します。
        /// </summary>
        /// <param name="property">プロパティ情報。</param>
        public override void ChangeProperty(PropertyBase property)
        {
            NiVE2.Plugin.Property.VertexProperty p = (NiVE2.Plugin.Property.VertexProperty)property;
            // Assigning through Value clamps and rounds the incoming vertex against the current
            // min and max before it is shown.
            this.Value = p.VertexValue;

            int da = dg;
            dg = -1;

            switch (ty)
            {
                case VertexPropertyEditControlType.Vertex:
                    // The round-trip "R" format keeps every digit, so when the label text is
                    // opened in the text box and committed unchanged, it parses back to the same
                    // double and TextToValue sees no change.
                    this.label1.Text = this.Value.X.ToString("R");
                    this.label2.Text = this.Value.Y.ToString("R");
                    this.label3.Text = this.Value.Z.ToString("R");
                    break;
                case VertexPropertyEditControlType.PointFOrSizeF:
                    this.label1.Text = this.Value.X.ToString("R");
                    this.label2.Text = this.Value.Y.ToString("R");
                    break;
                case VertexPropertyEditControlType.PointOrSize:
                    // Point and size values are shown as whole numbers, matching the truncation in
                    // the Value setter.
                    this.label1.Text = ((int)this.Value.X).ToString();
                    this.label2.Text = ((int)this.Value.Y).ToString();
                    break;
            }
            dg = da;
            // With AutoSize on, the label widths change with the new text, so the layout and the ×
            // positions are recomputed.
            SpliterDistance = SpliterDistance;
        }

        /// <summary>
        /// 初期値として使用するプロパティを変更します。
        /// </summary>
        /// <param name="property">プロパティ情報。</param>
        public override void SetDefaultProperty(PropertyBase property)
        {
            NiVE2.Plugin.Property.VertexProperty p = (NiVE2.Plugin.Property.VertexProperty)property;
            // The bounds are stored before ChangeProperty because the Value setter clamps against
            // them. Until this runs, they are the newly constructed Vertex values from the field
            // initializers.
            max = p.Max;
            min = p.Min;
            this.ChangeProperty(property);
        }

        /// <summary>
        /// 文字列をdoubleに変換します。
        /// </summary>
        /// <param name="text">数字の書かれた文字列。</param>
        /// <returns>変換した値。</returns>
        private double ToDouble(string text)
        {
            // Keeps the longest leading run of characters that can form a number: digits, a sign
            // only at the first position, and at most one dot. For example, "12.5px" keeps "12.5"
            // and "1.2.3" keeps "1.2".
            int cont = 0;
            bool dropped = false;
            string text2 = text;
            foreach (char c in text)
            {
                if ((('9' < c || c < '0') && c != '-' && c != '+' && c != '.') || ((c == '-' || c == '+') && cont != 0)||(c=='.' && dropped!=false))
                    break;

                if (c == '.')
                    dropped = true;
                cont++;
            }

            if (text.Length != cont) text = text.Substring(0, cont);

            // An E or e right after the number adds an exponent read by ToInt32. For example,
            // "-3e2" becomes "-3E2", which is -300. "1e" gets exponent 0 because ToInt32 of an
            // empty string returns 0.
            if (text2.Length > cont)
            {
                if (text2[cont] == 'E' || text2[cont] == 'e')
                {
                    text2 = text2.Substring(cont + 1, text2.Length - cont - 1);
                    int i = this.ToInt32(text2);
                    text = text + "E" + i;
                }
            }

            if (text.Length > 0)
            {
                // An empty prefix or a lone "-" or "." returns 0 without parsing. Any other prefix
                // that double.TryParse rejects, such as a lone "+", also falls through to 0.
                if (text.Length != 1 || (text[0] != '-' && text[0] != '.'))
                {
                    double result;
                    if (double.TryParse(text, out result))
                        return result;
                }
            }

            return 0;
        }

        /// <summary>
        /// 文字列をint変換します。
        /// </summary>
        /// <param name="text">数字の書かれた文字列。</param>
        /// <returns>変換した値。</returns>
        private int ToInt32(string text)
        {
            int cont = 0;
            foreach (char c in text)
            {
                if ((('9' < c || c < '0') && c != '-' && c != '+') || ((c == '-' || c == '+') && cont != 0))
                    break;

                cont++;
            }

            if (text.Length != cont) text = text.Substring(0, cont);

            if (text.Length > 0)
            {
                if (text.Length != 1 || text[0] != '-')
                {
                    int result;
                    if (int.TryParse(text, out result))
                        return result;
                }
            }

            return 0;
        }

        /// <summary>
        /// 値を比率値に変換します。。
        /// </summary>
        /// <param name="baseValue">基準値。</param>
        /// <param name="value">変化値。</param>
        /// <param name="axis">変化を加える軸0～2。</param>
        /// <returns>変換した値。</returns>
        private Drawing.Vertex ValueToRatio(Drawing.Vertex baseValue, double value, int axis)
        {
            // Adds to baseValue the ratio vector for the chosen axis, scaled by value through
            // Vertex.Multiple. One input can then move several components at once. An axis outside
            // 0 to 2 returns baseValue unchanged.
            switch (axis)
            {
                case 0:
                    return Drawing.Vertex.Add(baseValue, Drawing.Vertex.Multiple(this.xRatio, value));
                case 1:
                    return Drawing.Vertex.Add(baseValue, Drawing.Vertex.Multiple(this.yRatio, value));
                case 2:
                    return Drawing.Vertex.Add(baseValue, Drawing.Vertex.Multiple(this.zRatio, value));
                default:
                    return baseValue;
            }
        }

        /// <summary>
        /// 文字をValueに変換する。
        /// </summary>
        /// <param name="text">文字。</param>
        /// <param name="tag">対象のLabel。</param>
        private void TextToValue(string text, Label tag)
        {
            double d = this.ToDouble(text);
            // The tag picks the component. Any label other than label1 or label2 falls through to
            // the Z branch.
            if (label1 == tag)
            {
                // If the parsed number equals the current component, SetProperty is not called, so
                // committing an unchanged label publishes nothing.
                if (this.Value.X != d)
                {
                    // In ratio mode the typed number is handed to ValueToRatio as the scale for
                    // that axis's ratio vector, not stored as the component's new value.
                    if (enableRatio)
                        this.Value = ValueToRatio(this.Value, d, 0);
                    else
                    {
                        Drawing.Vertex v = this.Value;
                        v.X = d;
                        this.Value = v;
                    }

                    // A new VertexProperty carries the normalized value together with the current
                    // bounds.
                    this.SetProperty(new NiVE2.Plugin.Property.VertexProperty(this.PropertyName, this.Value, max, min));
                }

                // The label is shown again whether or not the value changed, which closes the edit
                // visually.
                label1.Visible = true;
            }
            else if (label2 == tag)
            {
                if (this.Value.Y != d)
                {
                    if (enableRatio)
                        this.Value = ValueToRatio(this.Value, d, 1);
                    else
                    {
                        Drawing.Vertex v = this.Value;
                        v.Y = d;
                        this.Value = v;
                    }

                    this.SetProperty(new NiVE2.Plugin.Property.VertexProperty(this.PropertyName, this.Value, max, min));
                }

                label2.Visible = true;
            }
            else
            {
                if (this.Value.Z != d)
                {
                    if (enableRatio)
                        this.Value = ValueToRatio(this.Value, d, 2);
                    else
                    {
                        Drawing.Vertex v = this.Value;
                        v.Z = d;
                        this.Value = v;
                    }

                    this.SetProperty(new NiVE2.Plugin.Property.VertexProperty(this.PropertyName, this.Value, max, min));
                }

                label3.Visible = true;
            }
        }

        /// <summary>
        /// コントロールのサイズに基づいて、ラベルとテキストボックスを配置する。
        /// </summary>
        private void RefreshControl()
        {
            // Lays out the value area to the right of the splitter. For example, with Width 236
            // and splitter 100, w = 236 - 100 - 6 = 130.
            int spl = base.SpliterDistance;

            int w = this.Width - spl-labelPadding;

            if (ty == VertexPropertyEditControlType.PointFOrSizeF || ty == VertexPropertyEditControlType.PointOrSize)
            {
                // With two components and w 130: s = (130 - 17 - 6) / 2 = 53, so each label is
                // capped at 53 pixels. A non-positive result is raised to 1 so widths stay
                // positive.
                int s = (w - symbolWidth - labelPadding) / 2;
                if (s <= 0) s = 1;

                // AutoSize is switched back on first, so each label returns to its text width
                // before being compared with the cap. A label narrowed on an earlier pass can then
                // grow again.
                this.label1.AutoSize = this.label2.AutoSize = true;
                if (s < this.label1.Width)
                {
                    this.label1.Width = s;
                    // With AutoSize off the fixed width holds, and AutoEllipsis from
                    // InitializeComponent shortens the text with an ellipsis.
                    this.label1.AutoSize = false;
                }
                if (s < this.label2.Width)
                {
                    this.label2.Width = s;
                    this.label2.AutoSize = false;
                }
                this.label1.Left = spl + labelPadding;
                this.label2.Left = this.label1.Left + this.label1.Width + symbolWidth + labelPadding;
            }
            else
            {
                // With three components and w 130: s = (130 - 34 - 12) / 3 = 28, then 28 - 10 =
                // 18. The cap leaves room for the text box, which opens textBoxPadding wider than
                // its label. At 11 or less, s becomes 1.
                int s = (w - symbolWidth - symbolWidth - labelPadding - labelPadding) / 3;
                if (s <= (textBoxPadding + 1)) s = 1;
                else s = s - textBoxPadding;
                this.label1.AutoSize = this.label2.AutoSize = this.label3.AutoSize = true;
                if (s < this.label1.Width)
                {
                    this.label1.Width = s;
                    this.label1.AutoSize = false;
                }
                if (s < this.label2.Width)
                {
                    this.label2.Width = s;
                    this.label2.AutoSize = false;
                }
                if (s < this.label3.Width)
                {
                    this.label3.Width = s;
                    this.label3.AutoSize = false;
                }
                // Each label starts after the previous label's width plus a symbolWidth gap for
                // the × drawn by OnPaint plus labelPadding.
                this.label1.Left = spl + labelPadding;
                this.label2.Left = this.label1.Left + this.label1.Width + symbolWidth + labelPadding;
                this.label3.Left = this.label2.Left + this.label2.Width + symbolWidth + labelPadding;
            }

            // The × positions in OnPaint depend on the label positions just set, so the whole
            // control is repainted.
            this.Refresh();
        }

        /// <summary>
        /// Control.Sizeが変化した時に背景の×を再描画。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void VertexPropertyEditControl_SizeChanged(object sender, EventArgs e)
        {
            this.RefreshControl();
        }

        /// <summary>
        /// ラベルをクリックした時にテキストボックスを表示。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void label_MouseClick(object sender, MouseEventArgs e)
        {
            // move is still true right after a drag, so the click that follows a drag does not
            // open the editor.
            if (!move)
            {
                // An edit already open on another label is committed first. load keeps
                // textBox_Leave from committing it again when hiding the box moves focus.
                if (this.textBox.Visible) 
                {
                    load = true;
                    this.textBox.Visible = false;
                    this.textBox.Enabled = false;
                    TextToValue(this.textBox.Text, (Label)this.textBox.Tag);
                    load = false;
                }

                // Clearing click ends the press started in label_MouseDown, so the next MouseDown
                // can record a new start.
                this.click = false;

                if (sender == label1)
                {
                    this.label1.Visible = false;
                    this.textBox.Text = this.label1.Text;
                    this.textBox.Left = this.label1.Left;
                    // The text box opens textBoxPadding pixels wider than the label, which is the
                    // room RefreshControl reserves for three components.
                    this.textBox.Width = this.label1.Width + textBoxPadding;
                    this.textBox.Tag = this.label1;
                }
                else if (sender == label2)
                {
                    this.label2.Visible = false;
                    this.textBox.Text = this.label2.Text;
                    this.textBox.Left = this.label2.Left;
                    this.textBox.Width = this.label2.Width + textBoxPadding;
                    this.textBox.Tag = this.label2;
                }
                else
                {
                    this.label3.Visible = false;
                    this.textBox.Text = this.label3.Text;
                    this.textBox.Left = this.label3.Left;
                    this.textBox.Width = this.label3.Width + textBoxPadding;
                    this.textBox.Tag = this.label3;
                }

                // The box is enabled and shown before Focus, because a hidden or disabled control
                // cannot take focus. SelectAll then lets typing replace the old value.
                this.textBox.Enabled = true;
                this.textBox.Visible = true;
                this.textBox.Focus();
                this.textBox.SelectAll();
            }
        }

        /// <summary>
        /// ラベルをクリックした時に。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void label_MouseDown(object sender, MouseEventArgs e)
        {
            // Records the press only for the left button and only when no press is active.
            // clickObject lets MouseMove and MouseUp ignore events from other labels.
            if (e.Button == MouseButtons.Left && click == false)
            {
                this.start = e.X;
                this.clickObject = sender;
                click = true;
                move = false;
            }
        }

        /// <summary>
        /// ラベルをクリックしたまま動かした時。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void label_MouseMove(object sender, MouseEventArgs e)
        {
            if (click == true && clickObject == sender && this.start != e.X)
            {
                // Moving the mouse while pressing any label first commits an open text edit.
                if (this.textBox.Visible)
                {
                    load = true;
                    this.textBox.Visible = false;
                    this.textBox.Enabled = false;
                    TextToValue(this.textBox.Text, (Label)this.textBox.Tag);
                    load = false;
                }

                // A drag begins only after more than 3 pixels of movement, and StartPropertyChange
                // runs once per drag. For example, from start 50, a move to 52 does nothing, and a
                // move to 54 starts the drag.
                if (!move && (int)Math.Abs(this.start - e.X) > 3)
                {
                    this.StartPropertyChange();
                    move = true;
                }

                if (move)
                {
                    // Axis index for ValueToRatio: 0 for label1, 1 for label2, 2 for label3.
                    int retio = 0;
                    if (sender == label2)
                    {
                        retio = 1;
                    }
                    else if (sender == label3)
                    {
                        retio = 2;
                    }
                    if (this.enableRatio)
                    {
                        // The delta is pixels moved times inc. For the example above with inc 0.5,
                        // the first step adds (54 - 50) × 0.5 = 2.
                        Drawing.Vertex p = ValueToRatio(this.Value, (e.X - this.start) * this.inc, retio);
                        this.Value = p;
                    }
                    else
                    {
                        Drawing.Vertex p = this.Value;
                        if (sender == label1)
                        {
                            p.X += (e.X - this.start) * this.inc;
                        }
                        else if (sender == label2)
                        {
                            p.Y += (e.X - this.start) * this.inc;
                        }
                        else
                        {
                            p.Z += (e.X - this.start) * this.inc;
                        }
                        this.Value = p;
                    }
                    this.SetProperty(new NiVE2.Plugin.Property.VertexProperty(this.PropertyName, this.Value, max, min));
                    // Resetting start makes each later event add only the movement since the last
                    // one, so a drag adds up without counting a pixel twice.
                    this.start = e.X;
                }
            }
        }

        private void label_MouseUp(object sender, MouseEventArgs e)
        {
            // Acts only at the end of a real drag. A plain press and release is ended by
            // label_MouseClick, which clears click.
            if (click == true && clickObject == sender && move)
            {
                // Movement between the last MouseMove and the release is applied in the same way
                // before the drag is closed.
                if (this.start != e.X)
                {
                    int retio = 0;
                    if (sender == label2)
                    {
                        retio = 1;
                    }
                    else if (sender == label3)
                    {
                        retio = 2;
                    }
                    if (this.enableRatio)
                    {
                        Drawing.Vertex p = ValueToRatio(this.Value, (e.X - this.start) * this.inc, retio);
                        this.Value = p;
                    }
                    else
                    {
                        Drawing.Vertex p = this.Value;
                        if (sender == label1)
                        {
                            p.X += (e.X - this.start) * this.inc;
                        }
                        else if (sender == label2)
                        {
                            p.Y += (e.X - this.start) * this.inc;
                        }
                        else
                        {
                            p.Z += (e.X - this.start) * this.inc;
                        }
                        this.Value = p;
                    }
                    this.SetProperty(new NiVE2.Plugin.Property.VertexProperty(this.PropertyName, this.Value, max, min));
                }
                this.click = false;
                // Pairs with the StartPropertyChange that began the drag. It runs only when move
                // was set, so the two calls always match.
                this.EndPropertyChange();
            }
        }

        /// <summary>
        /// テキストボックスからフォーカスが離れた時に元のラベルに戻す。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void textBox_Leave(object sender, EventArgs e)
        {
            // Commits the edit when focus leaves the text box. load is true when another handler
            // is already committing and hiding the box, and this check stops a second commit.
            if (!load && this.textBox.Visible)
            {
                Label l = (Label)this.textBox.Tag;
                load = true;
                this.textBox.Visible = false;
                this.textBox.Enabled = false;
                TextToValue(this.textBox.Text, l);
                load = false;
            }
        }

        /// <summary>
        /// テキストボックスからEntarキーとESCキーに反応してフォーカスを変更する。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The text box's Tag is the label it is editing.
            Label l = (Label)this.textBox.Tag;
            if (e.KeyCode == Keys.Enter)
            {
                // Enter commits the typed text to that label's component and closes the editor.
                load = true;
                this.textBox.Visible = false;
                this.textBox.Enabled = false;
                TextToValue(this.textBox.Text, l);
                load = false;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Escape puts the label's own text back before hiding the box, so the shown value
                // stays unchanged and any later commit reads the label's text.
                this.textBox.Text = l.Text;
                this.textBox.Visible = false;
                this.textBox.Enabled = false;
                l.Visible = true;
            }
        }

        /// <summary>
        /// テキストボックスからTabキーに反応して関連するテキストボックスにフォーカスを移す。
        /// </summary>
        /// <param name="sender">送信元オブジェクト。</param>
        /// <param name="e">イベント情報。</param>
        private void textBox_TabDown(object sender, EventArgs e)
        {
            // Runs when the text box raises TabDown. Keys.Tab is checked through DownKey, and the
            // commit is guarded by load like textBox_Leave.
            if (!load && this.textBox.Visible)
            {
                Label l = (Label)this.textBox.Tag;
                load = true;
                // A label with a successor in the Tag chain commits its value, shows itself again,
                // and hands the editor to the next label, using the same placement as
                // label_MouseClick.
                if (PluginUtils.DownKey(Keys.Tab) && l.Tag != null)
                {
                    TextToValue(this.textBox.Text, l);
                    l.Visible = true;
                    l = (Label)l.Tag;
                    l.Visible = false;
                    this.textBox.Text = l.Text;
                    this.textBox.Left = l.Left;
                    this.textBox.Width = l.Width + textBoxPadding;
                    this.textBox.Tag = l;
                    this.textBox.Focus();
                    this.textBox.SelectAll();
                }
                else
                {
                    // The last label in the chain, or a TabDown without DownKey(Keys.Tab), commits
                    // and closes the editor.
                    this.textBox.Visible = false;
                    this.textBox.Enabled = false;
                    TextToValue(this.textBox.Text, l);
                }
                load = false;
            }
        }

        #region StripMenu

        /// <summary>
        /// The menu handlers below forward to the shared text box.
        /// </summary>
        private void 全て選択AToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.textBox.SelectAll();
        }
        private void 削除DToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // With no selection, one character after the caret is selected, so the message sent
            // below acts on that character.
            if (this.textBox.SelectionLength < 1)
                this.textBox.SelectionLength = 1;
            // Sends message 0x0303 to the text box's window through InternalUtils.SendMessage.
            Utils.InternalUtils.SendMessage(new System.Runtime.InteropServices.HandleRef(this.textBox, this.textBox.Handle), 0x0303, 0, 0);
        }
        private void 貼り付けPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.textBox.Paste();
        }
        private void コピーCToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.textBox.Copy();
        }
        private void 切り取りTToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.textBox.Cut();
        }
        private void 元に戻すUToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.textBox.Undo();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.editMenu != null)
                {
                    // The menu items are created in the constructor, not in components, so they
                    // are disposed here. Each item is removed from the menu before it is disposed,
                    // starting from the last, and the menu itself is disposed last.
                    ToolStripItem[] tools = new ToolStripItem[this.editMenu.Items.Count];
                    this.editMenu.Items.CopyTo(tools, 0);
                    for (int i = tools.Length - 1; i > -1; i--)
                    {
                        this.editMenu.Items.Remove(tools[i]);
                        tools[i].Dispose();
                    }
                    this.editMenu.Dispose();
                }
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void VertexPropertyEditControl_VisibleChanged(object sender, EventArgs e)
        {
            // Layout changes made while the control was hidden are skipped by the SpliterDistance
            // setter, so the layout is computed here when the control becomes visible.
            if (this.Visible)
                RefreshControl();
        }

        /// <summary>
        /// All three labels share the same four mouse handlers, which tell the labels apart by
        /// sender. The SetChildIndex calls end with the text box at index 0, so it draws on top of
        /// the label it covers.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox = new PropertyInputTextBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.BorderStyle = BorderStyle.None;
            this.textBox.Location = new Point(131, 3);
            this.textBox.Name = "textBox";
            this.textBox.Size = new Size(11, 12);
            this.textBox.TabIndex = 2;
            this.textBox.TabStop = false;
            this.textBox.Text = "0";
            this.textBox.Visible = false;
            this.textBox.TabDown += new EventHandler(this.textBox_TabDown);
            this.textBox.KeyDown += new KeyEventHandler(this.textBox_KeyDown);
            this.textBox.Leave += new EventHandler(this.textBox_Leave);
            // 
            // label1
            // 
            this.label1.AutoEllipsis = true;
            this.label1.AutoSize = true;
            this.label1.Cursor = Cursors.SizeWE;
            this.label1.Font = new Font("MS UI Gothic", 9F, FontStyle.Underline, GraphicsUnit.Point, ((byte)(128)));
            this.label1.Location = new Point(131, 3);
            this.label1.Name = "label1";
            this.label1.Size = new Size(11, 12);
            this.label1.TabIndex = 5;
            this.label1.Text = "0";
            this.label1.TextAlign = ContentAlignment.MiddleLeft;
            this.label1.MouseClick += new MouseEventHandler(this.label_MouseClick);
            this.label1.MouseDown += new MouseEventHandler(this.label_MouseDown);
            this.label1.MouseMove += new MouseEventHandler(this.label_MouseMove);
            this.label1.MouseUp += new MouseEventHandler(this.label_MouseUp);
            // 
            // label2
            // 
            this.label2.AutoEllipsis = true;
            this.label2.AutoSize = true;
            this.label2.Cursor = Cursors.SizeWE;
            this.label2.Font = new Font("MS UI Gothic", 9F, FontStyle.Underline, GraphicsUnit.Point, ((byte)(128)));
            this.label2.Location = new Point(170, 3);
            this.label2.Name = "label2";
            this.label2.Size = new Size(11, 12);
            this.label2.TabIndex = 6;
            this.label2.Text = "0";
            this.label2.TextAlign = ContentAlignment.MiddleLeft;
            this.label2.MouseClick += new MouseEventHandler(this.label_MouseClick);
            this.label2.MouseDown += new MouseEventHandler(this.label_MouseDown);
            this.label2.MouseMove += new MouseEventHandler(this.label_MouseMove);
            this.label2.MouseUp += new MouseEventHandler(this.label_MouseUp);
            // 
            // label3
            // 
            this.label3.AutoEllipsis = true;
            this.label3.AutoSize = true;
            this.label3.Cursor = Cursors.SizeWE;
            this.label3.Font = new Font("MS UI Gothic", 9F, FontStyle.Underline, GraphicsUnit.Point, ((byte)(128)));
            this.label3.Location = new Point(209, 3);
            this.label3.Name = "label3";
            this.label3.Size = new Size(11, 12);
            this.label3.TabIndex = 7;
            this.label3.Text = "0";
            this.label3.TextAlign = ContentAlignment.MiddleLeft;
            this.label3.MouseClick += new MouseEventHandler(this.label_MouseClick);
            this.label3.MouseDown += new MouseEventHandler(this.label_MouseDown);
            this.label3.MouseMove += new MouseEventHandler(this.label_MouseMove);
            this.label3.MouseUp += new MouseEventHandler(this.label_MouseUp);
            // 
            // VertexPropertyEditControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "VertexPropertyEditControl";
            this.Size = new Size(236, 19);
            this.SizeChanged += new EventHandler(this.VertexPropertyEditControl_SizeChanged);
            this.VisibleChanged += new EventHandler(this.VertexPropertyEditControl_VisibleChanged);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.textBox, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * Edits a RadianProperty as a whole-turn count in label1 and a degree angle in label2, drawn as "N
 * × A°". A label can be dragged sideways, one turn or one degree per pixel. It can also be
 * clicked, which covers it with a shared PropertyInputTextBox whose text is committed on Enter,
 * Tab, loss of focus or another click. The fields rot and ang hold the current value, and
 * CheckValue renormalizes them before each SetProperty. The load flag marks when code is hiding
 * the text box, so the Leave and TabDown handlers do not commit the text a second time.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Controls
{
	public class RadianPropertyEditControl : PropertyEditControlBase
	{
		/// <summary>
		/// Pixel offsets. Labels start labelPadding right of the splitter, and the text box is
		/// textBoxPadding wider than the label it covers. leftPadding is kept free when label
		/// widths are capped, and symbolWidth leaves room for the drawn "×".
		/// </summary>
		private const int labelPadding = 6;
		private const int textBoxPadding = 10;
		private const int leftPadding = 11;
		private const int symbolWidth = 17;

		/// <summary>
		/// start is the last mouse x seen in a drag. click is set on a left press, move is set once
		/// the drag passes 3 pixels, and clickObject is the label that was pressed.
		/// </summary>
		private int start;
		private int rot;
		private double ang;
		private bool click = false;
		private bool move = false;
		private bool load = false;
		private object clickObject;

		private ContextMenuStrip editMenu;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private PropertyInputTextBox textBox;

		public RadianPropertyEditControl(string name) : this( name, -1 )
		{

		}



		/// <summary>
		/// Number of decimal places CheckValue rounds ang to; -1, as passed by the one-argument
		/// constructor, turns rounding off.
		/// </summary>
		private int dg = -1;
		public RadianPropertyEditControl( string name, int digit )
			: base()
		{
			InitializeComponent();
			dg = digit;
			PropertyName = name;
			// label1.Tag points to label2 so that Tab can move the text box from the turn count to
			// the angle. label2 has no Tag, so Tab there commits and closes the edit.
			label1.Tag = label2;

			this.editMenu = new ContextMenuStrip();
			ToolStripMenuItem undo = new ToolStripMenuItem("元に戻す(&U)");
			ToolStripMenuItem cut = new ToolStripMenuItem("切り取り(&T)");
			ToolStripMenuItem copy = new ToolStripMenuItem("コピー(&C)");
			ToolStripMenuItem paste = new ToolStripMenuItem("貼り付け(&P)");
			ToolStripMenuItem delete = new ToolStripMenuItem("削除(&D)");
			ToolStripMenuItem selectAll = new ToolStripMenuItem("全て選択(&A)");

			undo.ShortcutKeys = Keys.Control | Keys.Z;
			cut.ShortcutKeys = Keys.Control | Keys.X;
			copy.ShortcutKeys = Keys.Control | Keys.C;
			paste.ShortcutKeys = Keys.Control | Keys.V;
			delete.ShortcutKeys = Keys.Delete;
			selectAll.ShortcutKeys = Keys.Control | Keys.A;

			undo.Click += new System.EventHandler(this.元に戻すUToolStripMenuItem_Click);
			cut.Click += new System.EventHandler(this.切り取りTToolStripMenuItem_Click);
			copy.Click += new System.EventHandler(this.コピーCToolStripMenuItem_Click);
			paste.Click += new System.EventHandler(this.貼り付けPToolStripMenuItem_Click);
			delete.Click += new System.EventHandler(this.削除DToolStripMenuItem_Click);
			selectAll.Click += new System.EventHandler(this.全て選択AToolStripMenuItem_Click);
			this.editMenu.Items.AddRange(new ToolStripItem[] {
												 undo,
												 new ToolStripSeparator(),
												 cut,
												 copy,
												 paste,
												 delete,
												 new ToolStripSeparator(),
												 selectAll});

			this.textBox.ContextMenuStrip = this.editMenu;

		}

		public override int SpliterDistance
		{
			get
			{
				return base.SpliterDistance;
			}
			set
			{
				base.SpliterDistance = value;
				if (this.Visible)
				{
					RefreshControl();
				}

			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			
			base.OnPaint (e);
			Graphics g = e.Graphics;
			// The glyphs are painted just after each label; RefreshControl spaces label2 by
			// symbolWidth to leave room for the "×".
			g.DrawString("×",Font, System.Drawing.SystemBrushes.ControlText, new PointF(label1.Left + label1.Width +3, 3));
			g.DrawString("°",Font, System.Drawing.SystemBrushes.ControlText, new PointF(label2.Left + label2.Width +3, 3));
		}

		public override Type UseProperetyType()
		{
			return typeof(RadianProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			RadianProperty p = (RadianProperty)property;
			this.rot = p.Rotation;
			this.ang = p.Angle;
			this.label1.Text = p.Rotation.ToString();
			this.label2.Text = p.Angle.ToString("R");
			this.SpliterDistance = this.SpliterDistance; //ラベルサイズの調整
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		/// <summary>
		/// Folds rot and ang into one angle, then splits it into whole turns truncated toward zero
		/// plus a remainder with the same sign. Example: rot 1 and ang 400 give a = 760, rot = 2,
		/// ang = 40, while ang -400 gives rot = -1, ang = -40. The remainder is taken in decimal,
		/// so 360.1 - 360 gives 0.1 rather than a double approximation.
		/// </summary>
		private void CheckValue()
		{
			double a = this.rot * 360d + this.ang;

			if( a > 0 )
			{
				this.rot = (int)Math.Floor( a / 360);
			}
			else
			{
				this.rot = (int)Math.Ceiling(a / 360);
			}
			this.ang = Convert.ToDouble( (decimal)a - ( (decimal)this.rot * 360 ) );
			if (this.dg > -1)
			{
				this.ang = Math.Round(this.ang, dg, MidpointRounding.ToEven);
			}
		}

		/// <summary>
		/// Keeps the longest leading run of digits, with a sign allowed only as the first character
		/// and at most one dot. A run that stops at 'E' or 'e' gets its exponent read by ToInt32
		/// and appended, so "1.5e3x" becomes "1.5E3", which parses to 1500. Empty text or text that
		/// will not parse gives 0.
		/// </summary>
		private double ToDouble(string text)
		{
			int count = 0;
			bool firstDot = false;
			string oldText = text;

			foreach (char chr in text)
			{
				if ((chr > '9' || chr < '0') && chr != '-' && chr != '+' && chr != '.' ||
					 (chr == '-' || chr == '+') && count != 0 ||
					 chr == '.' && firstDot != false)
					break;

				if (chr == '.')
					firstDot = true;

				count++;
			}

			if (text.Length != count)
			{
				text = text.Substring(0, count);
			}
			if (oldText.Length > count)
			{
				if (oldText[count] == 'E' || oldText[count] == 'e')
				{
					oldText = oldText.Substring(count + 1, oldText.Length - count - 1);
					int digit = ToInt32(oldText);
					text = text + "E" + digit.ToString();
				}
			}

			if (text.Length > 0)
			{
				// A lone "-" or "." would throw in double.Parse, so it is read as 0. Other text that
				// does not parse, such as a lone "+", is read as 0 too.
				if (text.Length != 1 || (text[0] != '-' && text[0] != '.'))
				{
					double value;
					if (double.TryParse(text, out value))
					{
						return value;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Same leading-run scan without the dot, so "-12ab" gives -12. Empty text, a lone sign or
		/// a value that overflows int gives 0.
		/// </summary>
		private int ToInt32(string text)
		{
			int count = 0;

			foreach (char chr in text)
			{
				if ((chr > '9' || chr < '0') && chr != '-' && chr != '+' ||
					 (chr == '-' || chr == '+') && count != 0)
					break;

				count++;
			}

			if (text.Length != count)
			{
				text = text.Substring(0, count);
			}

			if (text.Length > 0)
			{
				if (text.Length != 1 || text[0] != '-')
				{
					int value;
					if (int.TryParse(text, out value))
					{
						return value;
					}
				}
			}
			return 0;
		}

		private void RefreshControl()
		{
			// Labels first auto-size to their text, then are clipped to the room right of the
			// splitter less leftPadding, where label1's AutoEllipsis marks the cut. Example: Width
			// 236 and splitter 120 give w = 105.
			int w = this.Width - base.SpliterDistance - leftPadding;

			this.label1.AutoSize = this.label2.AutoSize = true;
			if (this.label1.Width > w)
			{
				this.label1.AutoSize = false;
				this.label1.Width = w;
			}
			if (this.label2.Width > w)
			{
				this.label2.AutoSize = false;
				this.label2.Width = w;
			}
			this.label1.Left = base.SpliterDistance + labelPadding;
			this.label2.Left = this.label1.Left + label1.Width + symbolWidth + labelPadding;

			this.Refresh();
		}

		/// <summary>
		/// Commits the text typed for the given label. A turn count is applied only if it differs
		/// from rot. An angle is applied only if it differs from ang and the combined turn count
		/// stays below int.MaxValue in magnitude, which keeps the int cast in CheckValue in range;
		/// otherwise nothing changes. The label is shown again in every case, since the text box
		/// had hidden it.
		/// </summary>
		private void TextToValue(string text,Label tag)
		{
			int digit;
			if (tag == this.label1)
			{
				digit = ToInt32(text);
				if (this.rot != digit)
				{
					this.rot = digit;
					CheckValue();
					SetProperty(new RadianProperty(PropertyName, this.rot, this.ang));
				}

				this.label1.Visible = true;
			}
			else
			{
				double angle = ToDouble(text);
				if (this.ang != angle && Math.Abs((this.rot * 360d + angle) / 360) < int.MaxValue)
				{
					this.ang = angle;
					CheckValue();
					SetProperty(new RadianProperty(PropertyName, this.rot, this.ang));
				}

				this.label2.Visible = true;
			}
		}

		private void RadialPropertyEditControl_SizeChanged(object sender, System.EventArgs e)
		{
			this.SpliterDistance = this.SpliterDistance;
		}

		/// <summary>
		/// Acts only when the press did not become a drag. Any edit still open is committed first,
		/// with load raised, then the text box is laid over the clicked label and tagged with it.
		/// click is cleared here because label_MouseUp clears it only after a drag.
		/// </summary>
		private void label_MouseClick( object sender, MouseEventArgs e)
		{
			if (this.move == false)
			{
				if (this.textBox.Visible == true)
				{
					this.load = true;
					this.textBox.Visible = false;
					this.textBox.Enabled = false;
					this.TextToValue(this.textBox.Text, (Label)this.textBox.Tag);
					this.load = false;
				}
				this.click = false;
				if (this.label1 == sender)
				{
					this.label1.Visible = false;
					this.textBox.Text = this.label1.Text;
					this.textBox.Width = this.label1.Width + textBoxPadding;
					this.textBox.Left = this.label1.Left;
					this.textBox.Tag = this.label1;
				}
				else
				{
					this.label2.Visible = false;
					this.textBox.Text = this.label2.Text;
					this.textBox.Width = this.label2.Width + textBoxPadding;
					this.textBox.Left = this.label2.Left;
					this.textBox.Tag = this.label2;
				}
				this.textBox.Visible = true;
				this.textBox.Enabled = true;
				this.textBox.Focus();
				this.textBox.SelectAll();

			}
		}

		private void label_MouseDown( object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				if (this.click == false)
				{
					this.start = e.X;
					this.clickObject = sender;
					this.click = true;
					this.move = false;
				}
			}
		}

		private void label_MouseMove( object sender, MouseEventArgs e)
		{
			if (this.click == true)
			{
				if (this.clickObject == sender)
				{
					if (this.start != e.X)
					{
						if (this.textBox.Visible == true)
						{
							this.load = true;
							this.textBox.Visible = false;
							this.textBox.Enabled = false;
							TextToValue(this.textBox.Text, (Label)this.textBox.Tag);
							this.load = false;
						}
						// A drag begins once the pointer is more than 3 pixels from the press.
						// StartPropertyChange is called once and is paired with EndPropertyChange
						// in label_MouseUp.
						if (this.move == false && Math.Abs(this.start - e.X) > 3)
						{
							StartPropertyChange();
							this.move = true;
						}
						if (this.move == true)
						{
							if (this.label1 == sender)
							{
								// Each pixel adds one turn or one degree, and start is then reset
								// so the next move adds only its own delta. Example: dragging an
								// angle of 350 by 15 pixels gives 365, which CheckValue turns into
								// one more turn and 5 degrees.
								this.rot += e.X - this.start;
							}
							else
							{
								this.ang += e.X - this.start;
							}
							CheckValue();
							SetProperty(new RadianProperty(PropertyName, this.rot, this.ang));
							this.start = e.X;
						}
					}
				}
			}
		}

		private void label_MouseUp( object sender, MouseEventArgs e)
		{
			if (this.click == true)
			{
				if (this.clickObject == sender)
				{
					if (move == true)
					{

						if (this.start != e.X)
						{
							if (this.label1 == sender)
							{
								this.rot += e.X - this.start;
							}
							else
							{
								this.ang += e.X - this.start;
							}
							CheckValue();
							SetProperty(new RadianProperty(PropertyName, this.rot, this.ang));
						}

						this.click = false;
						EndPropertyChange();
					}
				}
			}
		}

		private void textBox_Leave(object sender, System.EventArgs e)
		{
			if (this.load == false)
			{
				if (this.textBox.Visible == true)
				{
					Label label = (Label)this.textBox.Tag;
					this.load = true;
					this.textBox.Visible = false;
					this.textBox.Enabled = false;
					TextToValue(this.textBox.Text, label);
					this.load = false;
				}
			}
		}

		private void textBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				this.load = true;
				this.textBox.Visible = false;
				this.textBox.Enabled = false;
				this.TextToValue(this.textBox.Text, (Label)this.textBox.Tag);
				this.load = false;
				return;
			}
			if (e.KeyCode == Keys.Escape)
			{
				this.load = true;
				// Escape restores the label's text and shows the label again without calling
				// TextToValue, so the value stays as it was.
				this.textBox.Text = ((Label)this.textBox.Tag).Text;
				this.textBox.Visible = false;
				this.textBox.Enabled = false;
				((Label)this.textBox.Tag).Visible = true;
				this.load = false;
			}
		}

		private void textBox_TabDown( object sender, EventArgs e)
		{
			if (this.load == false)
			{
				if (this.textBox.Visible == true)
				{
					Label label = (Label)this.textBox.Tag;
					this.load = true;
					// Tab on a label that has a following one commits the current text and moves
					// the text box onto label2. Otherwise the edit is committed and the box is
					// closed.
					if (PluginUtils.DownKey(Keys.Tab) && label.Tag != null)
					{
						TextToValue(this.textBox.Text, label);

						label.Visible = true;
						label = (Label)label.Tag;

						label.Visible = false;
						this.textBox.Text = label.Text;
						this.textBox.Left = label.Left;
						this.textBox.Width = label.Width + textBoxPadding;
						this.textBox.Tag = label;
						this.textBox.Focus();
						this.textBox.SelectAll();
					}
					else
					{
						this.textBox.Visible = false;
						this.textBox.Enabled = false;
						TextToValue(this.textBox.Text, label);
					}
					this.load = false;
				}
			}

		}

		private void 全て選択AToolStripMenuItem_Click(object sender, EventArgs e)
		{

			this.textBox.SelectAll();
		}

		private void 削除DToolStripMenuItem_Click(object sender, EventArgs e)
		{

			if (this.textBox.SelectionLength < 1)
			{
				this.textBox.SelectionLength = 1;
			}
			// An empty selection is widened to one character first, so the clear message removes
			// the character after the caret, like the Delete key.
			InternalUtils.SendMessage(new HandleRef(this.textBox, this.textBox.Handle), 771, 0, 0); //WM_CLEAR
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

		protected override void Dispose(bool disposing)
		{

			if (disposing)
			{
				if (this.editMenu != null)
				{
					// Items are copied out first, then removed and disposed from last to first, so
					// the collection is not walked while it changes.
					ToolStripItem[] items = new ToolStripItem[this.editMenu.Items.Count];
					this.editMenu.Items.CopyTo(items, 0);
					for (int i = items.Length - 1; i > -1; i--)
					{
						this.editMenu.Items.Remove(items[i]);
						items[i].Dispose();
					}

					this.editMenu.Dispose();

				}
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void RadianPropertyEditControl_VisibleChanged(object sender, EventArgs e)
		{
			if (this.Visible)
			{
				RefreshControl();
			}
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox = new PropertyInputTextBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoEllipsis = true;
			this.label1.AutoSize = true;
			this.label1.Cursor = System.Windows.Forms.Cursors.SizeWE;
			this.label1.Font = new System.Drawing.Font("MS UI Gothic", 9F, (System.Drawing.FontStyle.Underline), System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.label1.Location = new System.Drawing.Point(131, 3);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(11, 12);
			this.label1.TabIndex = 4;
			this.label1.Text = "0";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.label1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.label_MouseClick);
			this.label1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.label_MouseDown);
			this.label1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.label_MouseMove);
			this.label1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.label_MouseUp);
			this.label2.AutoSize = true;
			this.label2.Cursor = System.Windows.Forms.Cursors.SizeWE;
			this.label2.Font = new System.Drawing.Font("MS UI Gothic", 9F, (System.Drawing.FontStyle.Underline), System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.label2.Location = new System.Drawing.Point(178, 3);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(11, 12);
			this.label2.TabIndex = 5;
			this.label2.Text = "0";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.label2.MouseClick += new System.Windows.Forms.MouseEventHandler(this.label_MouseClick);
			this.label2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.label_MouseDown);
			this.label2.MouseMove += new System.Windows.Forms.MouseEventHandler(this.label_MouseMove);
			this.label2.MouseUp += new System.Windows.Forms.MouseEventHandler(this.label_MouseUp);
			this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;

			this.textBox.Location = new System.Drawing.Point(131, 3);
			this.textBox.Name = "textBox";
			this.textBox.Size = new System.Drawing.Size(24, 12);
			this.textBox.TabIndex = 2;
			this.textBox.Text = "0";
			this.textBox.Visible = false;
			this.textBox.TabDown += new System.EventHandler(this.textBox_TabDown);
			this.textBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_KeyDown);
			this.textBox.Leave += new System.EventHandler(this.textBox_Leave);
			// 
			// RadianPropertyEditControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.textBox);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Name = "RadianPropertyEditControl";
			this.Size = new System.Drawing.Size(236, 19);
			this.SizeChanged += new System.EventHandler(this.RadialPropertyEditControl_SizeChanged);
			this.VisibleChanged += new System.EventHandler(this.RadianPropertyEditControl_VisibleChanged);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.textBox, 0);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}

	class PropertyInputTextBox : TextBox
	{
		public event EventHandler TabDown;

		public override bool PreProcessMessage(ref System.Windows.Forms.Message msg)
		{

			// 256 is WM_KEYDOWN. While Tab is down, TabDown is raised and false is returned
			// without calling the base, so the form's own Tab focus handling does not run and
			// textBox_TabDown decides where the edit goes.
			if (msg.Msg == 256 && PluginUtils.DownKey(Keys.Tab))
			{
				OnTabDown();
				return false;
			}
			else
			{
				return base.PreProcessMessage(ref msg);
			}
		}


		private void OnTabDown()
		{

			if (this.TabDown != null)
			{
				this.TabDown(this, EventArgs.Empty);
			}
		}
	}
}

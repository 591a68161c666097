/*
 * Edits a BooleanProperty through one check box placed to the right of the splitter.
 * ChangeProperty loads a value into the box while the load flag is raised, so the CheckedChanged
 * event this causes is ignored. Only a user toggle builds a new BooleanProperty under PropertyName
 * and passes it to SetProperty.
 */
using System;
using System.ComponentModel;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;

namespace NiVE2.Plugin.Controls
{
	public class BooleanPropertyEditControl : PropertyEditControlBase
	{
		private System.Windows.Forms.CheckBox checkBox1;
		private bool load = false;
		private System.ComponentModel.IContainer components;

		public BooleanPropertyEditControl( string name)
		{
			InitializeComponent();
			PropertyName = name;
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
				// The check box follows the splitter. SetCheckBoxLeft skips this while the control
				// is hidden, and the VisibleChanged handler repeats it when the control is shown.
				this.SetCheckBoxLeft();
			}
		}

		//継承メソッド

		public override Type UseProperetyType()
		{
			return typeof(BooleanProperty);
		}

		public override void ChangeProperty(PropertyBase property)
		{
			this.load = true;
			this.checkBox1.Checked = ((BooleanProperty)property).Boolean;
			this.load = false;
		}

		public override void SetDefaultProperty(PropertyBase property)
		{
			ChangeProperty(property);
		}

		private void SetCheckBoxLeft()
		{
			if (this.Visible)
			{
				// Example: a splitter distance of 108 puts the box at x = 114, the position
				// InitializeComponent gives it.
				this.checkBox1.Left = this.SpliterDistance + 6;
			}
		}

		private void checkBox1_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.load == false)
			{
				this.SetProperty(new BooleanProperty( PropertyName, checkBox1.Checked));
			}
		}

		private void BooleanPropertyEditControl_VisibleChanged(object sender, System.EventArgs e)
		{
			SetCheckBoxLeft();
		}


		#region このクラスに固有
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// checkBox1
			// 
			this.checkBox1.AutoSize = true;
			this.checkBox1.Location = new System.Drawing.Point(114, 3);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(15, 14);
			this.checkBox1.TabIndex = 2;
			this.checkBox1.UseVisualStyleBackColor = true;
			this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			// 
			// BooleanPropertyEditControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.checkBox1);
			this.Name = "BooleanPropertyEditControl";
			this.VisibleChanged += new System.EventHandler(this.BooleanPropertyEditControl_VisibleChanged);
			this.Controls.SetChildIndex(this.checkBox1, 0);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}

/*
 * Stores a font setting as plain fields (family name, size, style flags, unit, character set,
 * vertical) so it can be serialized, keyframed and rebuilt into a System.Drawing.Font on demand.
 * SetFont copies a Font into the fields and GetFont rebuilds one. On the first read of FontFamily
 * or GetFont, CheckFont tests whether the family exists with the stored style. If it fails, the
 * DefaultFontFamily is used. Interpolation animates only Size between keyframes; every other field
 * comes from the keyframe at or before the requested time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Text;

namespace NiVE2.Plugin.Property
{
	[Serializable()]
	public class FontProperty : Interface.PropertyBase
	{
		/// <summary>
		/// Resolved once by the static constructor and used wherever the stored family can't be
		/// used; it stays the empty string only if both lookups below throw.
		/// </summary>
		public static readonly string DefaultFontFamily;
		static FontProperty()
		{
			DefaultFontFamily = "";
			// Constructing a FontFamily for a name that isn't installed throws, so the catch falls
			// back to the name of the generic monospace family.
			try
			{
				using (FontFamily ff = new FontFamily("ＭＳ ゴシック"))
				{
					DefaultFontFamily = ff.Name;
				}
			}
			catch
			{
				using (FontFamily ff2 = System.Drawing.FontFamily.GenericMonospace)
				{
					DefaultFontFamily = ff2.Name;
				}
			}
		}

		/// <summary>
		/// Raw stored values; fontfamily holds the name exactly as set, even when it can't be
		/// resolved on this system.
		/// </summary>
		private string fontfamily = "";
		private float size;
		private bool bold;
		private bool italic;
		private bool strikeout;
		private bool underline;
		private GraphicsUnit unit;
		private byte charset;
		private bool vertical;

		/// <summary>
		/// Both flags are left out of serialization, so after loading they are false and the family
		/// check runs again on first use.
		/// </summary>
		[NonSerialized()]
		private bool noFont;
		[NonSerialized()]
		private bool checkFamily;

		public FontProperty(string name, Font font)
			: base(name)
		{
			this.SetFont(font);
		}
		/// <summary>
		/// Copies the raw fontfamily field rather than the resolved FontFamily property, so a copy
		/// keeps the saved name and checks it again itself.
		/// </summary>
		private FontProperty(string name, FontProperty setting)
			: base(name)
		{
			this.fontfamily = setting.fontfamily;
			this.size = setting.Size;
			this.bold = setting.Bold;
			this.italic = setting.Italic;
			this.strikeout = setting.Strikeout;
			this.underline = setting.Underline;
			this.unit = setting.Unit;
			this.charset = setting.CharSet;
			this.vertical = setting.Vertical;
		}

		public byte CharSet
		{
			get{ return this.charset; }
			set{ this.charset = value; }
		}
		public float Size
		{
			get{ return this.size; }
			set{ this.size = value; }
		}
		public bool Bold
		{
			get{ return this.bold; }
			set{ this.bold = value; }
		}
		public bool Italic
		{
			get{ return this.italic; }
			set{ this.italic = value; }
		}
		public bool Strikeout
		{
			get{ return this.strikeout; }
			set{ this.strikeout = value; }
		}
		public bool Underline
		{
			get{ return this.underline; }
			set{ this.underline = value; }
		}
		public bool Vertical
		{
			get{ return this.vertical; }
			set{ this.vertical = value; }
		}

		/// <summary>
		/// The check runs at most once per instance; when it fails, this returns DefaultFontFamily
		/// while the stored name is left unchanged.
		/// </summary>
		public string FontFamily
		{
			get
			{
				if (this.checkFamily == false)
				{
					this.CheckFont();
					this.checkFamily = true;
				}

				if (this.noFont)
					return DefaultFontFamily;
				else
					return this.fontfamily;
			}
			// Clears noFont but not checkFamily, so once the check has run, a newly set name is
			// used by GetFont as given and isn't checked again.
			set
			{
				this.noFont = false;
				this.fontfamily = value;
			}
		}

		/// <summary>
		/// Each get builds a new Font from the fields; set requires a Font and throws
		/// InvalidCastException for any other type.
		/// </summary>
		public override object Value
		{
			get{ return GetFont(); }
			set{ this.SetFont((Font)value); }
		}

		public GraphicsUnit Unit
		{
			get{ return this.unit; }
			set{ this.unit = value; }
		}

		/// <summary>
		/// Combines the four flags; for example, bold and underline give Bold | Underline, and all
		/// false gives Regular.
		/// </summary>
		public FontStyle Style
		{
			get
			{
				FontStyle ret = FontStyle.Regular;

				if (bold) ret |= FontStyle.Bold;
				if (italic) ret |= FontStyle.Italic;
				if (strikeout) ret |= FontStyle.Strikeout;
				if (underline) ret |= FontStyle.Underline;

				return ret;
			}
			set
			{
				this.bold = (value & FontStyle.Bold) != 0;
				this.italic = (value & FontStyle.Italic) != 0;
				this.strikeout = (value & FontStyle.Strikeout) != 0;
				this.underline = (value & FontStyle.Underline) != 0;
			}
		}

		public override Utils.PropertyInterpolationType SupportInterpolationType
		{
			get{ return Utils.PropertyInterpolationType.CatmullRom | Utils.PropertyInterpolationType.Liner | Utils.PropertyInterpolationType.Fixed; }
		}

		/// <summary>
		/// Step-holds every field except Size, which is interpolated according to the Type of the
		/// keyframe at or before time. At least one keyframe is required.
		/// </summary>
		public override Interface.PropertyBase Interpolation(Utils.KeyFrame[] keyFrame, double time)
		{
			// Finds the last keyframe not later than time; for keyframes at 0, 1 and 2 and time
			// 1.5 this gives index 1.
			int index = Array.FindLastIndex(keyFrame, delegate(Utils.KeyFrame x) { return x.Time <= time; });

			// A negative index means time is before the first keyframe, so the first keyframe's
			// property is copied unchanged.
			if (index >= 0)
			{
				Utils.KeyFrame current = keyFrame[index];

				// At the last keyframe there is no next value to blend toward, so its property is
				// copied as it is.
				if (index < keyFrame.Length - 1)
				{
					float num = 0f;

					switch (current.Type)
					{
						case Utils.PropertyInterpolationType.Liner:
							{
								Utils.KeyFrame next = keyFrame[index + 1];
								num = (float)Utils.ValueInterpolationMethod.Linear(
									current.Time,
									((FontProperty)current.Property).Size,
									next.Time,
									((FontProperty)next.Property).Size,
									time);
							}break;

						case Utils.PropertyInterpolationType.CatmullRom:
							{
								double time0 = current.Time;
								double time1 = (keyFrame[index + 1]).Time;

								FontProperty pre = null;
								FontProperty curr = (FontProperty)current.Property;
								FontProperty next = (FontProperty)(keyFrame[index + 1]).Property;
								FontProperty post = null;

								// The first segment has no earlier keyframe, so the current one
								// stands in for it.
								if (index > 0)
									pre = (FontProperty)(keyFrame[index - 1]).Property;
								else
									pre = curr;

								// With three keyframes and index 1, index + 2 is out of range, so
								// post repeats next.
								if (index < keyFrame.Length - 2)
									post = (FontProperty)(keyFrame[index + 2]).Property;
								else
									post = next;

								num = (float)Utils.ValueInterpolationMethod.CatmullRom(
									pre.Size,
									curr.Size,
									next.Size,
									post.Size,
									time0, time1,
									time);
							} break;

						// Fixed and any other type hold the current keyframe's size until the next
						// keyframe.
						default:
							num = ((FontProperty)current.Property).Size;
							break;
					}

					// The copy supplies family, style, unit, character set and vertical from the
					// current keyframe; only Size is replaced.
					FontProperty prop = (FontProperty)current.Property.Copy();
					prop.Size = num;

					return prop;
				}
				else
					return current.Property.Copy();
			}
			else
				return keyFrame[0].Property.Copy();
		}

		public override Interface.PropertyBase Copy()
		{
			return new FontProperty(this.PropertyName, this);
		}
		/// <summary>
		/// Returns null when the source isn't a FontProperty; the new property keeps this
		/// property's name and the source's font values.
		/// </summary>
		public override Interface.PropertyBase PasteProperty(Interface.PropertyBase property)
		{
			FontProperty src = property as FontProperty;
			if (src != null)
				return new FontProperty(this.PropertyName, src);
			else
				return null;
		}
		/// <summary>
		/// Skips entries that aren't FontProperty, so the result can be shorter than the input.
		/// </summary>
		public override Interface.PropertyBase[] PasteProperty(Interface.PropertyBase[] property)
		{
			List<Interface.PropertyBase> list = new List<Interface.PropertyBase>();
			for(int i = 0; i < property.Length; i++)
			{
				FontProperty src = property[i] as FontProperty;
				if (src != null)
					list.Add(new FontProperty(this.PropertyName, src));
			}

			return list.ToArray();
		}

		public override Interface.PropertyBase ValidateLoadProperty(Interface.PropertyBase property)
		{
			return property;
		}

		/// <summary>
		/// Triggers the same one-time family check as the FontFamily getter before building the
		/// font.
		/// </summary>
		public Font GetFont()
		{
			if (this.checkFamily == false)
			{
				this.CheckFont();
				this.checkFamily = true;
			}

			// In the fallback case only size, unit and character set are kept; the style becomes
			// Regular and vertical becomes false.
			if (this.noFont == false)
			{
				FontStyle style = FontStyle.Regular;
				if (bold) style |= FontStyle.Bold;
				if (italic) style |= FontStyle.Italic;
				if (strikeout) style |= FontStyle.Strikeout;
				if (underline) style |= FontStyle.Underline;

				return new Font(this.fontfamily, size, style, unit, charset, vertical);
			}
			else
				return new Font(DefaultFontFamily, size, FontStyle.Regular, unit, charset, false);
		}

		/// <summary>
		/// Resets noFont so the copied family counts as valid, but leaves checkFamily as it was.
		/// </summary>
		public void SetFont(Font font)
		{
			this.noFont = false;
			this.fontfamily = font.FontFamily.Name;
			this.size = font.Size;
			this.bold = font.Bold;
			this.italic = font.Italic;
			this.strikeout = font.Strikeout;
			this.underline = font.Underline;
			this.unit = font.Unit;
			this.charset = font.GdiCharSet;
			this.vertical = font.GdiVerticalFont;
		}

		public override bool Equals(Interface.PropertyBase obj)
		{
			if (obj is FontProperty)
			{
				FontProperty other = (FontProperty)obj;
				// Compares this instance's raw name with the other's FontFamily property, which
				// can run CheckFont on the other and return DefaultFontFamily.
				return this.fontfamily.Equals(other.FontFamily)
					&& this.size == other.Size
					&& this.bold == other.Bold
					&& this.italic == other.Italic
					&& this.strikeout == other.Strikeout
					&& this.underline == other.Underline
					&& this.unit == other.Unit
					&& this.charset == other.CharSet
					&& this.vertical == other.Vertical;
			}
			else
				return false;
		}
		public override bool Equals(object obj)
		{
			if (obj is FontProperty)
				return this.Equals((Interface.PropertyBase)obj);
			else
				return false;
		}
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(this.fontfamily + ", ");
			sb.Append(this.size.ToString());
			// Only Pixel and Point get a suffix; for example, family X, 12, Point and bold gives
			// "X, 12pt, 太字".
			switch (unit)
			{
				case GraphicsUnit.Pixel:
					sb.Append("px");break;

				case GraphicsUnit.Point:
					sb.Append("pt"); break;
			}
			if (this.bold) sb.Append(", 太字");
			if (this.italic) sb.Append(", 斜体");
			if (this.strikeout) sb.Append(", 取り消し");
			if (this.underline) sb.Append(", 下線");
			if (this.vertical) sb.Append(", 縦書き");

			return sb.ToString();
		}

		/// <summary>
		/// Any exception while opening the family counts as a missing font.
		/// </summary>
		private void CheckFont()
		{
			try
			{
				using (FontFamily ff = new FontFamily(this.fontfamily))
				{
					FontStyle style = FontStyle.Regular;
					if (bold) style |= FontStyle.Bold;
					if (italic) style |= FontStyle.Italic;
					if (strikeout) style |= FontStyle.Strikeout;
					if (underline) style |= FontStyle.Underline;

					// A family that exists but lacks the stored style combination, such as bold,
					// also falls back to the default.
					noFont = ff.IsStyleAvailable(style) == false;
				}
			}
			catch
			{
				this.noFont = true;
			}
		}
	}
}

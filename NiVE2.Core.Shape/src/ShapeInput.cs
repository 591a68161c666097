using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// シェイプレイヤーのソース
	/// Built into InputManager. It is its own parent and only child, and draws the shape contents
	/// of the layer into an image of the composition's size.
	/// </summary>
	public class ShapeInput : InputChild
	{
		private const string ContentsName = "コンテンツ";

		public ShapeInput()
		{
		}

		public override string PluginName
		{
			get { return "ShapeInput"; }
		}
		public override string Author
		{
			get { return "NiVE2"; }
		}
		public override string InfoLink
		{
			get { return ""; }
		}
		public override string Description
		{
			get { return "ShapeInput"; }
		}
		/// <summary>
		/// Child code 1 together with FileName "Shape" is what GetInputFromData matches on.
		/// </summary>
		public override int ChildCode
		{
			get { return 1; }
		}
		public override string MediaName
		{
			get { return "シェイプ"; }
		}
		public override bool HaveVideo
		{
			get { return false; }
		}
		public override bool HaveAudio
		{
			get { return false; }
		}
		/// <summary>
		/// Like a still image the layer lasts as long as the composition; the image changes only
		/// with the properties.
		/// </summary>
		public override bool IsImage
		{
			get { return true; }
		}
		public override double Length
		{
			get { return 0; }
		}
		public override InputBase Parent
		{
			get { return this; }
		}
		public override string CorrespondingType
		{
			get { return ""; }
		}
		public override string FileName
		{
			get { return "Shape"; }
		}
		public override void Initialize()
		{
		}
		public override bool Load(string file)
		{
			return true;
		}
		public override InputChild[] GetChildInput()
		{
			return new InputChild[] { this };
		}
		/// <summary>
		/// The shapes are layer properties, saved with the layer, so the input itself has no state.
		/// </summary>
		public override object SaveInnerData()
		{
			return null;
		}
		public override void LoadInnerData(object data)
		{
		}
		/// <summary>
		/// The size depends on the composition, which is not known here, so it is empty.
		/// </summary>
		public override MediaInfo GetMedaiInfo()
		{
			return new MediaInfo(0, 1, false, false, true, new Size());
		}
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[] { new ShapeAddableProperty(ContentsName) { Properties = new PropertySetBase[0] } };
		}
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] { new AddablePropertyEditControl(ContentsName, typeof(ShapeAddableProperty)) };
		}
		public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
		{
			return new RectangleF(new PointF(), GetImageSize(composition));
		}
		/// <summary>
		/// The contents are one group: its fills and lines are drawn in the order PathTree met
		/// them, so a later one is drawn over an earlier one. Coordinates are composition pixels.
		/// </summary>
		public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
		{
			Size size = GetImageSize(composition);
			ShapeGroupPropertySet root = new ShapeGroupPropertySet(ContentsName);
			root.Group = (ShapeAddableProperty)property[ContentsName];

			List<Tuple<int, GraphicsPath, PropertyBase>> draw = new List<Tuple<int, GraphicsPath, PropertyBase>>();
			NBitmap image;
			CacheManager.Manager.DemandTemporalMemory(size.Width * size.Height * 4);
			using (PathTree tree = PathTree.CreateTree(root))
			using (Bitmap bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
			{
				AddDrawList(tree, draw);
				draw.Sort((x, y) => x.Item1.CompareTo(y.Item1));

				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.ScaleTransform((float)composition.ResolutionRate, (float)composition.ResolutionRate);
					foreach (Tuple<int, GraphicsPath, PropertyBase> d in draw)
					{
						if (d.Item3 is FillPropertySet)
						{
							using (Brush brush = new SolidBrush(((FillPropertySet)d.Item3).Color.Color))
							{
								g.FillPath(brush, d.Item2);
							}
						}
						else
						{
							LinePropertySet line = (LinePropertySet)d.Item3;
							using (Pen pen = new Pen(line.Color.Color, line.Width.SingleValue))
							{
								g.DrawPath(pen, d.Item2);
							}
						}
					}
				}
				image = new NBitmap(bitmap);
			}
			CacheManager.Manager.AddWeakCache(image, image.DataSize);
			return image;
		}
		public override byte[] GetAudio(double time, int length, IComposition composition)
		{
			throw new NotSupportedException();
		}
		public override void Dispose()
		{
		}

		/// <summary>
		/// Same rounding as ColorImageInput: the composition size at the preview rate, rounded up.
		/// </summary>
		private static Size GetImageSize(IComposition composition)
		{
			return new Size((int)Math.Ceiling(composition.Size.Width * composition.ResolutionRate), (int)Math.Ceiling(composition.Size.Height * composition.ResolutionRate));
		}

		/// <summary>
		/// Collects the draw targets of the node and of all its children.
		/// </summary>
		private static void AddDrawList(PathTree tree, List<Tuple<int, GraphicsPath, PropertyBase>> draw)
		{
			draw.AddRange(tree.GetDrawList());
			foreach (PathTree node in tree.GetTree())
			{
				AddDrawList(node, draw);
			}
		}
	}
}

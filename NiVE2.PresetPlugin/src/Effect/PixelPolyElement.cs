/*
 * Mutable holder for one element's transform, motion values and polygon, with no logic of its own.
 */
namespace NiVE2.PresetPlugin.Effect
{
	using NiVE2.Drawing;
	using NiVE2.Utils;
	using NiVE2.Plugin;
	using NiVE2.Plugin.Interface;
	using NiVE2.Plugin.Property;
	using NiVE2.Plugin.Controls;
	using NiVE2.PresetPlugin.Utils;
	
	class PixelPolyElement
	{
		/// <summary>
		/// Vertex fields start as new instances and are never null, while Polygon stays null until
		/// assigned.
		/// </summary>
		public Vertex AnchorPoint = new Vertex();
		public Vertex Position = new Vertex();
		public Vertex Rotate = new Vertex();
		public Vertex RandomVector = new Vertex();
		public Vertex RotateVector = new Vertex();

		public double Width;
		public double Height;
		public double RandomMoveSpeed;
		public double RandomRotateSpeed;

		public UVVertex[] Polygon;

		public PixelPolyElement()
		{

		}
	}
}

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// 図形の種類
	/// </summary>
	enum ShapeType
	{
		/// <summary>
		/// 多角形
		/// </summary>
		Polygon = 0,

		/// <summary>
		/// 星
		/// </summary>
		Star = 1,

		/// <summary>
		/// 円
		/// </summary>
		Circle = 2,
	}
}

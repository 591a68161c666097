/*
 * Builds a tree of GDI+ paths from a shape group property set and records which fill or line
 * properties are drawn with which accumulated outline. CreateTree walks the group's properties in
 * order: point sets add segments to the node's path, nested groups become child nodes, transform
 * and repeater sets rewrite every path already built in the node and its children, and each fill
 * or line set stores a merged snapshot of everything so far. Because steps run in list order, a
 * transform or repeater affects only shapes and draw entries that come before it. The tree owns
 * every path it holds, and Dispose releases them recursively.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core.Shape
{
	/// <summary>
	/// パスの木構造
	/// </summary>
	class PathTree : System.IDisposable
	{
		public PathTree()
		{
			node = new System.Collections.Generic.List<PathTree>();
			draw = new System.Collections.Generic.List<Tuple<int, System.Drawing.Drawing2D.GraphicsPath, PropertyBase>>();
		}

		/// <summary>
		/// Created on the first AddPath call; stays null for a node with no point sets, which the
		/// other methods check.
		/// </summary>
		System.Drawing.Drawing2D.GraphicsPath nowPath;
		System.Collections.Generic.List<PathTree> node;
		/// <summary>
		/// Each entry is (execution order number, merged outline snapshot, fill or line property);
		/// the snapshot path is owned by this node and disposed with it.
		/// </summary>
		System.Collections.Generic.List<Tuple<int, System.Drawing.Drawing2D.GraphicsPath, PropertyBase>> draw;

		/// <summary>
		/// 現在保持しているパス
		/// </summary>
		public System.Drawing.Drawing2D.GraphicsPath NowPath
		{
			get { return this.nowPath; }
		}

		/// <summary>
		/// ツリーを取得
		/// </summary>
		public PathTree[] GetTree()
		{
			return this.node.ToArray();
		}

		/// <summary>
		/// 描画リストを取得
		/// </summary>
		public Tuple<int, GraphicsPath, PropertyBase>[] GetDrawList()
		{
			return this.draw.ToArray();
		}

		/// <summary>
		/// 描画対象があるか
		/// </summary>
		public bool HaveDrawElement()
		{
			// Checks this node's entries first, then searches children depth-first, stopping at
			// the first subtree with any entry.
			if(this.draw.Count > 0) return true;
			for (int i = 0; i < this.node.Count; i++)
			{
				if(this.node[i].HaveDrawElement()) return true;
			}

			return false;
		}

		/// <summary>
		/// 指定されたパスに自身の持つパスを結合する(再帰的処理)
		/// </summary>
		/// <param name="path">結合する先</param>
		public void MergePath(System.Drawing.Drawing2D.GraphicsPath path)
		{
			// Paths with fewer than two points are skipped; children are appended after this node,
			// so the merged result follows pre-order.
			if (this.nowPath != null && this.nowPath.PointCount > 1)
			{
				path.AddPath(this.nowPath, false);
			}

			for (int i = 0; i < this.node.Count; i++)
			{
				this.node[i].MergePath(path);
			}
		}

		/// <summary>
		/// 現在保持しているパスに指定されたプロパティからパスを生成し結合する
		/// </summary>
		/// <param name="property">元になるプロパティ</param>
		public void AddPath(ShapePointPropertySet property)
		{
			if (this.nowPath == null) this.nowPath = new System.Drawing.Drawing2D.GraphicsPath();

			// Each segment starts where the previous one ended: start (0,0), linear to (10,0),
			// bezier to (10,10) gives a line (0,0)-(10,0), then a curve from (10,0). Elements of
			// other types add nothing and leave the pen in place.
			System.Drawing.PointF currentPoint		 = property.StartPoint.PointFValue;
			System.Drawing.PointF beforePoint = currentPoint;

			foreach (PropertyBase p in property.PointList.Properties)
			{
				if (p is LinearPointPropertySet)
				{
					LinearPointPropertySet lp = (LinearPointPropertySet)p;
					beforePoint = lp.Point.PointFValue;
					this.nowPath.AddLine(currentPoint, beforePoint);
				}
				else if (p is BezierPointPropertySet)
				{
					BezierPointPropertySet bp = (BezierPointPropertySet)p;
					beforePoint = bp.Point.PointFValue;
					this.nowPath.AddBezier(currentPoint, bp.ControlPoint1.PointFValue, bp.ControlPoint2.PointFValue, beforePoint);
				}
				currentPoint = beforePoint;
			}

			// Flattening replaces curves with line segments at tolerance 0.01 and acts on the
			// whole accumulated path, including figures from earlier point sets.
			if (property.Flatten.Boolean)
			{
				this.nowPath.Flatten(null, 0.01f);
			}

			// Polygon closes the figure back to its start; other types leave it open. Either way
			// the next point set begins a new figure instead of joining this one.
			if (property.ShapeType.Selected == (int)ShapeType.Polygon)
			{
				this.nowPath.CloseFigure();
			}
			else
			{
				this.nowPath.StartFigure();
			}
		}

		/// <summary>
		/// 新たなノードを追加
		/// </summary>
		/// <param name="tree">追加するノード</param>
		public void AddNode(PathTree tree)
		{
			this.node.Add(tree);
		}

		/// <summary>
		/// 描画対象を追加
		/// </summary>
		/// <param name="path">保持するパス</param>
		/// <param name="drawProperty">プロパティ</param>
		/// <param name="num">実行順番号</param>
		public void AddDraw(System.Drawing.Drawing2D.GraphicsPath path, PropertyBase drawProperty, int num)
		{
			this.draw.Add(new Tuple<int,GraphicsPath,PropertyBase>(num, path, drawProperty));
		}

		/// <summary>
		/// パスに変形移動フィルタを適用
		/// </summary>
		/// <param name="property">プロパティ</param>
		public void ApplyTransform(TransformPropertySet property)
		{
			using(Matrix matrix = new Matrix())
			{
				// Appended in order: move anchor to origin, scale by percent (100 means 1.0),
				// rotate by degrees, move to position. Anchor (5,5), scale 200, angle 0, position
				// (0,0) maps (6,5) to (2,0).
				PointF anchor = property.AnchorPoint.PointFValue;
				SizeF scale = property.Scale.SizeFValue;
				float angle = (float)property.Angle.ToAngle();
				PointF pos = property.Position.PointFValue;

				matrix.Translate(-anchor.X, -anchor.Y, MatrixOrder.Append);
				matrix.Scale(scale.Width * 0.01f, scale.Height * 0.01f, MatrixOrder.Append);
				matrix.Rotate(angle, MatrixOrder.Append);
				matrix.Translate(pos.X, pos.Y, MatrixOrder.Append);

				this.ApplyTransform(matrix);
			}
		}

		/// <summary>
		/// パスにMatrixを適用
		/// </summary>
		/// <param name="matrix">適用するMatrix</param>
		public void ApplyTransform(Matrix matrix)
		{
			// Transforms in place: own path, each draw snapshot, then all descendants, so fills
			// and lines already recorded move with the outline.
			if (this.nowPath != null) { this.nowPath.Transform(matrix); }
			for(int i = 0; i < this.draw.Count; i++)
			{
				this.draw[i].Item2.Transform(matrix);
			}
			for (int i = 0; i < this.node.Count; i++)
			{
				this.node[i].ApplyTransform(matrix);
			}
		}

		/// <summary>
		/// パスにパスの複製フィルタを適用
		/// </summary>
		/// <param name="property">プロパティ</param>
		public void ApplyRepeater(RepeaterPropertySet property)
		{
			int count = property.CopyCount.Int32Value;
			float offset = property.Offset.SingleValue;

			// With count 0 and offset 0 nothing changes; otherwise count+1 copies are made, the
			// first at the given offset.
			if (count > 0 || offset > 0.0f)
			{
				PointF anchor = property.AnchorPoint.PointFValue;
				PointF pos = property.Position.PointFValue;
				SizeF scale = property.Scale.SizeFValue;
				float angle = (float)property.Angle.ToAngle();

				// Copy i uses step k = offset + i: scale to the power k, rotation angle*k,
				// translation position*k, all around the anchor. Offset 0, count 2, scale 50%
				// gives factors 1, 0.5, 0.25, the first copy unchanged.
				Matrix[] matrixlist = new Matrix[count + 1];
				scale.Width *= 0.01f;scale.Height *= 0.01f;
				SizeF nowscale = new SizeF(1.0f,1.0f);
				nowscale.Width *= (float)System.Math.Pow(scale.Width,offset);
				nowscale.Height *= (float)System.Math.Pow(scale.Height, offset);
				for (int i = 0; i < matrixlist.Length; i++)
				{
					Matrix matrix = new Matrix();

					matrix.Translate(-anchor.X, -anchor.Y, MatrixOrder.Append);
					matrix.Scale(nowscale.Width, nowscale.Height, MatrixOrder.Append);
					matrix.Rotate(angle * offset,MatrixOrder.Append);
					matrix.Translate((pos.X * offset) + anchor.X, (pos.Y * offset) + anchor.Y, MatrixOrder.Append);
					matrixlist[i] = matrix;

					offset += 1.0f;
					nowscale.Width *= scale.Width;
					nowscale.Height *= scale.Height;
				}

				if (this.nowPath != null)
				{
					// Cloned before Reset so every copy is built from the untransformed outline,
					// not from copies already appended.
					using(System.Drawing.Drawing2D.GraphicsPath bpath = (GraphicsPath)this.nowPath.Clone())
					{
						this.nowPath.Reset();
						for (int i = 0; i < matrixlist.Length; i++)
						{
							using (System.Drawing.Drawing2D.GraphicsPath newPath = (System.Drawing.Drawing2D.GraphicsPath)bpath.Clone())
							{
								newPath.Transform(matrixlist[i]);
								this.nowPath.AddPath(newPath,false);
							}
						}
					}
				}

				// Draw snapshots are repeated the same way, so fills and lines recorded earlier
				// are duplicated with the outline.
				for(int i = 0; i < this.draw.Count; i++)
				{
					using (System.Drawing.Drawing2D.GraphicsPath bpath = (GraphicsPath)this.draw[i].Item2.Clone())
					{
						this.draw[i].Item2.Reset();
						for (int j = 0; j < matrixlist.Length; j++)
						{
							using (System.Drawing.Drawing2D.GraphicsPath newPath = (System.Drawing.Drawing2D.GraphicsPath)bpath.Clone())
							{
								newPath.Transform(matrixlist[j]);
								this.draw[i].Item2.AddPath(newPath, false);
							}
						}
					}
				}

				// Matrices are released before recursing; each child builds its own list from the
				// same property.
				for(int i = 0; i < matrixlist.Length; i++)
				{
					matrixlist[i].Dispose();
				}

				for(int i = 0; i < this.node.Count; i++)
				{
					this.node[i].ApplyRepeater(property);
				}
			}
		}

		/// <summary>
		/// オブジェクトを破棄する
		/// </summary>
		public void Dispose()
		{
			// Releases own path, children recursively, and each draw snapshot.
			if(this.nowPath != null) this.nowPath.Dispose();
			if(this.node != null)
			{
				for (int i = 0; i < this.node.Count; i++)
				{
					this.node[i].Dispose();
				}
			}

			if(this.draw != null)
			{
				for(int i = 0; i < this.draw.Count; i++)
				{
					this.draw[i].Item2.Dispose();
				}
			}
		}

		/// <summary>
		/// Starts the draw counter at 0; the ref parameter lets nested groups continue one
		/// sequence, so numbers are unique in tree order.
		/// </summary>
		public static PathTree CreateTree(ShapeGroupPropertySet property)
		{
			int num = 0;
			return CreateTree(property, ref num);
		}

		private static PathTree CreateTree(ShapeGroupPropertySet property, ref int num)
		{
			PathTree root = new PathTree();

			foreach (PropertyBase p in property.Group.Properties)
			{
				if (p is ShapeGroupPropertySet)
				{
					// The child is fully built, including its own transforms and draws, before
					// being attached, so later steps in this group act on it too.
					root.AddNode(CreateTree((ShapeGroupPropertySet)p, ref num));
				}
				else if (p is ShapePointPropertySet)
				{
					root.AddPath((ShapePointPropertySet)p);
				}
				else if (p is TransformPropertySet)
				{
					root.ApplyTransform((TransformPropertySet)p);
				}
				else if (p is RepeaterPropertySet)
				{
					root.ApplyRepeater((RepeaterPropertySet)p);
				}
				else if(p is FillPropertySet || p is LinePropertySet)
				{
					// The snapshot merges this node and all children; it is kept only with at
					// least two points, and num advances only then.
					System.Drawing.Drawing2D.GraphicsPath drawPath = new System.Drawing.Drawing2D.GraphicsPath();
					root.MergePath(drawPath);
					if( drawPath.PointCount > 1 )
					{
						root.AddDraw(drawPath, p, num++);
					}
				}
			}

			return root;
		}
	}
}

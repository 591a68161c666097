/*
 * Screen-space hit testing for a layer's geometry. Triangles or rectangles go through a model
 * matrix, are clipped against the near plane z = -NearZ, then go through a world matrix with a
 * perspective divide, and end up in a 0..2 coordinate space. Each accepted shape is stored as
 * PickerTriangle objects that hold precomputed edge terms. The first HitTest call freezes the list
 * and computes the union bounds, so every SetTriangle and SetRectangle call must come before it;
 * later calls return false. HitTest scales pixel coordinates into the same 0..2 space and asks
 * each triangle's Trace for a barycentric hit and an interpolated depth.
 */
using System.Collections.Generic;

namespace NiVE2.Plugin.Utils
{
    using NiVE2.Plugin.Interface;
    using NiVE2.Drawing;

    // 裏取りをしていないので、環境によっては微妙な判定になると思うので、予告しておく

    /// <summary>
    /// オブジェクト選択のための計算クラスです
    /// </summary>
    internal class PickerObject
    {
        /// <summary>
        /// 当たっていない場合のZの値です
        /// </summary>
        public static readonly double ClipZ = -2;
        /// <summary>
        /// カメラから近い平面の距離
        /// </summary>
        public static readonly double NearZ = 0.000001;
        /// <summary>
        /// 交差判定で使用する誤差
        /// </summary>
        public static readonly double Epsilon = 0.0000000001;
        /// <summary>
        /// 交差判定で使用する空間判定の誤差
        /// </summary>
        public static readonly double ToleranceZ = PickerObject.ClipZ + 1;
        /// <summary>
        /// Near-plane normal; its dot product with a point is the negated Z, which the clipping
        /// step uses to test edge crossings and solve intersection points.
        /// </summary>
        private static readonly NiVE2.Drawing.Vertex nZ = new NiVE2.Drawing.Vertex(0, 0, -1);
        /// <summary>
        /// 当たっていないことを示す値です
        /// </summary>
        public static readonly NiVE2.Drawing.Vertex NullVertex = new NiVE2.Drawing.Vertex(0, 0, PickerObject.ClipZ);

        private int width;
        private int height;

        /// <summary>
        /// Bounds start inverted so the first Min or Max in HitTest takes a triangle's own value;
        /// with no triangles they stay inverted and every box test fails.
        /// </summary>
        private double top = double.MaxValue;
        private double bottom = double.MinValue;
        private double left = double.MaxValue;
        private double right = double.MinValue;
        private double addx;
        private double addy;

        /// <summary>
        /// Set by the first HitTest; once true, no more shapes can be registered.
        /// </summary>
        private bool preprocessed = false;

        private ILayer l;
        /// <summary>
        /// Triangles collected during registration; copied into fixedTriangle when HitTest
        /// preprocesses.
        /// </summary>
        private List<PickerTriangle> triangle;
        private PickerTriangle[] fixedTriangle;

        public PickerObject(int w, int h, ILayer layer)
        {
            this.width = w;
            this.height = h;
            this.l = layer;
            // Scale from pixels to the 0..2 space produced by TransformVertex: with w = 640, x =
            // 320 maps to 320 * 2 / 640 = 1.0, the horizontal center.
            this.addx = 2.0 / w;
            this.addy = 2.0 / h;
            this.triangle = new List<PickerTriangle>();
        }

        /// <summary>
        /// オブジェクトの参照元レイヤーを取得します
        /// </summary>
        public ILayer Layer {
            get { return this.l; }
        }

        /// <summary>
        /// 指定された頂点とmodelとworldから境界を取得します
        /// 変換できない場合にはEmptyを返します
        /// </summary>
        public static System.Drawing.RectangleF GetBounds(Vertex4D[] vertex, Matrix4D model, Matrix4D world)
        {
            // Bounds are in the 0..2 space, not pixels. A triangle clipped at one vertex becomes
            // four points and is measured as two triangles. A null result, or any other vertex
            // count, gives Empty.
            vertex = TransformVertex(vertex, model, world);
            if (vertex != null) {
                if (vertex.Length == 3) {
                    PickerTriangle a = new PickerTriangle(vertex[0], vertex[1], vertex[2]);
                    return new System.Drawing.RectangleF(
                        (float)a.GetLeft(),
                        (float)a.GetTop(),
                        (float)(a.GetRight() - a.GetLeft()),
                        (float)(a.GetBottom() - a.GetTop()));
                }
                else if (vertex.Length == 4) {
                    PickerTriangle a = new PickerTriangle(vertex[0], vertex[1], vertex[2]);
                    PickerTriangle b = new PickerTriangle(vertex[0], vertex[2], vertex[3]);
                    double l = InternalUtils.Min(a.GetLeft(), b.GetLeft());
                    double t = InternalUtils.Min(a.GetTop(), b.GetTop());
                    double r = InternalUtils.Max(a.GetRight(), b.GetRight());
                    double bm = InternalUtils.Max(a.GetBottom(), b.GetBottom());
                    return new System.Drawing.RectangleF(
                        (float)l,
                        (float)t,
                        (float)(r - l),
                        (float)(bm - t));
                }
            }
            return System.Drawing.RectangleF.Empty;
        }

        /// <summary>
        /// 長方形を登録します
        /// </summary>
        /// <param name="vertex">長方形の頂点座標です</param>
        /// <param name="model">長方形のモデル変換行列です</param>
        /// <param name="world">長方形のワールド変換行列です</param>
        public bool SetRectangle(Vertex4D[] vertex, Matrix4D model, Matrix4D world)
        {
            // Accepts only four vertices, and only before the first HitTest; splits along the a–c
            // diagonal so each half is transformed and clipped on its own.
            if (!preprocessed && vertex.Length == 4) {
                Vertex4D a = vertex[0];
                Vertex4D b = vertex[1];
                Vertex4D c = vertex[2];
                Vertex4D d = vertex[3];
                bool flag = this.SetTriangle(new Vertex4D[] { a, b, c }, model, world);
                // Non-short-circuit | registers the second half even when the first already
                // succeeded; the result is true if either half was added.
                return flag | this.SetTriangle(new Vertex4D[] { a, c, d }, model, world);
            }
            return false;
        }

        /// <summary>
        /// 三角形を登録します
        /// </summary>
        /// <param name="vertex">三角形の頂点座標です</param>
        /// <param name="model">三角形のモデル変換行列です</param>
        /// <param name="world">三角形のワールド変換行列です</param>
        public bool SetTriangle(Vertex4D[] vertex, Matrix4D model, Matrix4D world)
        {
            if (!preprocessed && vertex.Length == 3) {
                vertex = TransformVertex(vertex, model, world);
                if (vertex != null) {
                    if (vertex.Length == 3) {
                        double miny = InternalUtils.Min(vertex[0].Y, vertex[1].Y, vertex[2].Y);
                        // Drops shapes whose transformed box lies wholly outside the 0..2 square:
                        // Y values 2.1, 2.5 and 3 give miny 2.1 and are rejected, and a box
                        // touching only an edge, such as maxy exactly 0, is rejected too.
                        if (miny < 2) {
                            double maxy = InternalUtils.Max(vertex[0].Y, vertex[1].Y, vertex[2].Y);
                            if (maxy > 0) {
                                double minx = InternalUtils.Min(vertex[0].X, vertex[1].X, vertex[2].X);
                                if (minx < 2) {
                                    if (InternalUtils.Max(vertex[0].X, vertex[1].X, vertex[2].X) > 0) {
                                        this.triangle.Add(new PickerTriangle(vertex[0], vertex[1], vertex[2]));
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    else if (vertex.Length == 4) {
                        double miny = InternalUtils.Min(vertex[0].Y, vertex[1].Y, vertex[2].Y, vertex[3].Y);
                        if (miny < 2) {
                            double maxy = InternalUtils.Max(vertex[0].Y, vertex[1].Y, vertex[2].Y, vertex[3].Y);
                            if (maxy > 0) {
                                double minx = InternalUtils.Min(vertex[0].X, vertex[1].X, vertex[2].X, vertex[3].X);
                                if (minx < 2) {
                                    if (InternalUtils.Max(vertex[0].X, vertex[1].X, vertex[2].X, vertex[3].X) > 0) {
                                        this.triangle.Add(new PickerTriangle(vertex[0], vertex[1], vertex[2]));
                                        this.triangle.Add(new PickerTriangle(vertex[0], vertex[2], vertex[3]));
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the polygon in 0..2 screen space with depth in Z and 1 / |W| in W. Returns null
        /// when every vertex is past the near plane after model, or every vertex is outside the
        /// depth range after world. Clipping can return more vertices than it was given.
        /// </summary>
        private static Vertex4D[] TransformVertex(Vertex4D[] vertex, Matrix4D model, Matrix4D world)
        {
            int nearCount = 0;
            Matrix4D m = null;

            // model と clip
            m = model;
            List<Vertex4D> tmpVertex = new List<Vertex4D>(vertex.Length);
            for (int i = 0; i < vertex.Length; i++) {
                Vertex4D v = vertex[i];
                // Row-vector convention: component j is the sum over i of input component i times
                // m[i, j], so translation sits in row 3.
                v = new Vertex4D(
                    m[0, 0] * v.X + m[1, 0] * v.Y + m[2, 0] * v.Z + m[3, 0] * v.W,
                    m[0, 1] * v.X + m[1, 1] * v.Y + m[2, 1] * v.Z + m[3, 1] * v.W,
                    m[0, 2] * v.X + m[1, 2] * v.Y + m[2, 2] * v.Z + m[3, 2] * v.W,
                    m[0, 3] * v.X + m[1, 3] * v.Y + m[2, 3] * v.Z + m[3, 3] * v.W);
                tmpVertex.Add(v);
                // Counts vertices with Z above -NearZ; the clipping step below removes these.
                if (v.Z > -NearZ) nearCount++;
            }
            if (nearCount >= vertex.Length) {
                return null;
            }

            // near面のクリッピング
            vertex = tmpVertex.ToArray();
            tmpVertex.Clear();
            // True while the previous vertex was also removed; its next-edge step already handled
            // the shared edge, so the previous-edge step is skipped.
            bool flag = false;

            for (int i = 0; i < vertex.Length; i++) {
                // Vertices at or beyond the near plane are kept unchanged.
                if (vertex[i].Z <= -NearZ) {
                    tmpVertex.Add(vertex[i]);
                    flag = false;
                    continue;
                }

                Vertex4D sv = vertex[i];
                Vertex4D ev = new Vertex4D();
                Vertex v = new Vertex();
                double t = 0.0;

                // Edge to the previous vertex, wrapping from index 0 to the last; its crossing is
                // added before the next-edge crossing, so polygon order is kept.
                if (!flag) {
                    if (i - 1 < 0) {
                        ev = vertex[vertex.Length - 1];
                    } else {
                        ev = vertex[i - 1];
                    }
                    v = new Vertex(ev.X - sv.X, ev.Y - sv.Y, ev.Z - sv.Z);

                    // The product of both endpoints' signed distances from the test plane is at
                    // most Epsilon when they straddle it. d then solves -(sv.Z + v.Z * d) = NearZ,
                    // so the added point lies on z = -NearZ.
                    if (PickerObject.nZ.DotProduct(new Vertex(sv.X, sv.Y, sv.Z - PickerObject.NearZ)) *
                        PickerObject.nZ.DotProduct(new Vertex(ev.X, ev.Y, ev.Z - PickerObject.NearZ))
                        <= PickerObject.Epsilon) {
                        Vertex n = PickerObject.nZ;
                        t = n.DotProduct(v);
                        double d = (PickerObject.NearZ - PickerObject.nZ.DotProduct(sv.Vertex)) / t;
                        // Intersection points use the three-argument constructor, so their W is 1.
                        tmpVertex.Add(new Vertex4D(sv.X + v.X * d, sv.Y + v.Y * d, sv.Z + v.Z * d));
                    }
                }

                {
                    // Edge to the following vertex, wrapping to index 0 after the last.
                    ev = vertex[(i + 1) % vertex.Length];
                    v = new Vertex(ev.X - sv.X, ev.Y - sv.Y, ev.Z - sv.Z);

                    Vertex n = nZ;
                    t = n.DotProduct(v);
                    if (PickerObject.nZ.DotProduct(new Vertex(sv.X, sv.Y, sv.Z - PickerObject.NearZ)) *
                        PickerObject.nZ.DotProduct(new Vertex(ev.X, ev.Y, ev.Z - PickerObject.NearZ))
                        <= PickerObject.Epsilon) {
                        double d = (NearZ - nZ.DotProduct(sv.Vertex)) / t;
                        tmpVertex.Add(new Vertex4D(sv.X + v.X * d, sv.Y + v.Y * d, sv.Z + v.Z * d));
                    }
                    flag = true;
                }
            }

            // world
            vertex = tmpVertex.ToArray();
            nearCount = 0;
            m = world;
            for (int i = 0; i < vertex.Length; i++) {
                Vertex4D v = vertex[i];
                v = new Vertex4D(
                    m[0, 0] * v.X + m[1, 0] * v.Y + m[2, 0] * v.Z + m[3, 0] * v.W,
                    m[0, 1] * v.X + m[1, 1] * v.Y + m[2, 1] * v.Z + m[3, 1] * v.W,
                    m[0, 2] * v.X + m[1, 2] * v.Y + m[2, 2] * v.Z + m[3, 2] * v.W,
                    m[0, 3] * v.X + m[1, 3] * v.Y + m[2, 3] * v.Z + m[3, 3] * v.W);
                // Taking |W| keeps the signs of X, Y and Z through the divide, and clamping to
                // Epsilon prevents division by zero.
                v.W = InternalUtils.Abs(v.W);
                if (v.W <= PickerObject.Epsilon) v.W = PickerObject.Epsilon;
                v.X /= v.W;
                v.Y /= v.W;
                v.Z /= v.W;
                // ToleranceZ is -1, so this counts vertices whose divided Z lies outside [-1, 1];
                // the shape is dropped only when all of them do.
                if (v.Z < ToleranceZ || v.Z > -ToleranceZ) nearCount++;
                // Shifts X and Y from -1..1 to 0..2, matching HitTest's 2 / w scale, and keeps 1 /
                // |W| in W.
                vertex[i] = new Vertex4D(v.X + 1, v.Y + 1, v.Z, 1 / v.W);
            }
            if (nearCount >= vertex.Length) {
                return null;
            }

            return vertex;
        }

        /// <summary>
        /// 当たり判定をして、もし当たっている場合には3D空間での衝突地点を返します。
        /// 当たっていない場合には衝突判定は PickerObject.ClipZ を返します
        /// </summary>
        /// <param name="x">2D空間でのxです</param>
        /// <param name="y">2D空間でのyです</param>
        public Vertex HitTest(double x, double y)
        {
            // First call only: builds the union of triangle bounds and freezes the list into an
            // array; registration fails from here on.
            if (!this.preprocessed) {
                if (!this.preprocessed) {
                    for (int i = 0; i < this.triangle.Count; i++) {
                        this.top = InternalUtils.Min(this.top, this.triangle[i].GetTop());
                        this.bottom = InternalUtils.Max(this.bottom, this.triangle[i].GetBottom());
                        this.left = InternalUtils.Min(this.left, this.triangle[i].GetLeft());
                        this.right = InternalUtils.Max(this.right, this.triangle[i].GetRight());
                    }
                    this.fixedTriangle = this.triangle.ToArray();
                    this.preprocessed = true;
                }
            }
            double cy = y * this.addy;
            double cx = x * this.addx;

            // Cheap box test against the union bounds before any triangle is traced.
            if (top <= cy && bottom >= cy && right >= cx && left <= cx && right >= cx) {
                Vertex v = NullVertex;
                // Stops at the first triangle in registration order that reports a hit, not the
                // nearest one; a miss from Trace has Z equal to ClipZ.
                for (int i = 0; i < this.fixedTriangle.Length; i++) {
                    v = this.fixedTriangle[i].Trace(cx, cy);
                    if (v.Z > ClipZ) break;
                }
                if (!(v.Z > ClipZ) || v.X < 0 || v.X > 1 || v.Y < 0 || v.Y > 1) {
                    return NullVertex;
                }
                // A hit is (0, 0, depth) as built by PickerTriangle.Trace.
                return v;
            }
            return NullVertex;
        }
    }

    /// <summary>
    /// オブジェクト選択のための三角形計算クラスです
    /// </summary>
    internal class PickerTriangle
    {
        /// <summary>
        /// Edge vectors t2 - t1 and t3 - t1, fixed at construction so each Trace call needs only
        /// multiplications.
        /// </summary>
        private double tbax, tbay, tbaz;
        private double tcax, tcay, tcaz;
        /// <summary>
        /// Constant terms of the depth formula, each scaled by -NearZ - t1.Z; together they add
        /// NearZ + t1.Z to Trace's result.
        /// </summary>
        private double tozxy, tozyx;
        /// <summary>
        /// Reciprocal of the negated 2D cross product of the two edges; a triangle with zero screen
        /// area makes it infinite, since double division by zero does not throw.
        /// </summary>
        private double adet;

        private Vertex4D t1 = new Vertex4D();
        private Vertex4D t2 = new Vertex4D();
        private Vertex4D t3 = new Vertex4D();

        public PickerTriangle(
            Vertex4D v1,
            Vertex4D v2,
            Vertex4D v3)
        {
            this.t1 = v1;
            this.t2 = v2;
            this.t3 = v3;

            tbax = v2.X - v1.X;
            tbay = v2.Y - v1.Y;
            tbaz = v2.Z - v1.Z;
            tcax = v3.X - v1.X;
            tcay = v3.Y - v1.Y;
            tcaz = v3.Z - v1.Z;

            double C = -PickerObject.NearZ - v1.Z;
            tozxy = C * tbax * tcay;
            tozyx = C * tbay * tcax;
            adet = 1 / (tbay * tcax - tbax * tcay);
        }

        /// <summary>
        /// v1の値です
        /// </summary>
        public Vertex4D Vertex1 {
            get { return this.t1; }
        }

        /// <summary>
        /// v2の値です
        /// </summary>
        public Vertex4D Vertex2 {
            get { return this.t2; }
        }
        
        /// <summary>
        /// v3の値です
        /// </summary>
        public Vertex4D Vertex3 {
            get { return this.t3; }
        }

        /// <summary>
        /// 三角形の一番上の値を取得します
        /// </summary>
        public double GetTop()
        {
            // Top means smallest Y, matching the Min-based bounds in HitTest; GetBottom, GetLeft
            // and GetRight follow the same pattern.
            if (this.t1.Y < this.t2.Y) {
                if (this.t1.Y < this.t3.Y) {
                    return this.t1.Y;
                }
                return this.t3.Y;
            }
            if (this.t2.Y < this.t3.Y) {
                return this.t2.Y;
            }
            return this.t3.Y;
        }

        /// <summary>
        /// 三角形の一番下の値を取得します
        /// </summary>
        public double GetBottom()
        {
            if (this.t1.Y > this.t2.Y) {
                if (this.t1.Y > this.t3.Y) {
                    return this.t1.Y;
                }
                return this.t3.Y;
            }
            if (this.t2.Y > this.t3.Y) {
                return this.t2.Y;
            }
            return this.t3.Y;
        }

        /// <summary>
        /// 三角形の一番左の値を取得します
        /// </summary>
        public double GetLeft()
        {
            if (this.t1.X < this.t2.X) {
                if (this.t1.X < this.t3.X) {
                    return this.t1.X;
                }
                return this.t3.X;
            }
            if (this.t2.X < this.t3.X) {
                return this.t2.X;
            }
            return this.t3.X;
        }

        /// <summary>
        /// 三角形の一番右の値を取得します
        /// </summary>
        public double GetRight()
        {
            if (this.t1.X > this.t2.X) {
                if (this.t1.X > this.t3.X) {
                    return this.t1.X;
                }
                return this.t3.X;
            }
            if (this.t2.X > this.t3.X) {
                return this.t2.X;
            }
            return this.t3.X;
        }

        /// <summary>
        /// 三角形との当たり判定を取ります。当たっていない場合は PickerObject.NullVertex を返します
        /// </summary>
        public Vertex Trace(double x, double y)
        {
            // Solves t1 + b * (t2 - t1) + c * (t3 - t1) = (x, y) for b and c; the point is inside
            // when b and c are at least 0 and b + c is at most 1.
            double A = x - this.t1.X;
            double B = y - this.t1.Y;
            // C works out to the depth interpolated at (x, y), t1.Z + b * tbaz + c * tcaz, plus
            // NearZ. A hit therefore needs interpolated Z above -NearZ.
            double C =
                (A * tbay * tcaz
                + B * tbaz * tcax
                + tozxy
                - (tozyx
                + A * tbaz * tcay
                + B * tbax * tcaz))
                * adet;
            if (C > 0) {
                // Example: t1 (0,0), t2 (1,0), t3 (0,1) give adet = -1; at (0.25, 0.25) b = 0.25
                // and c = 0.25, sum 0.5, a hit; with every Z 0.5, C is 0.500001.
                double b = (B * tcax - A * tcay) * adet;
                double c = (tbay * A - tbax * B) * adet;
                if (b >= 0 && c >= 0 && (b + c) <= 1) {
                    return new Vertex(0, 0, C);
                }
            }

            // Misses carry Z = ClipZ, which HitTest uses as its stop test.
            return PickerObject.NullVertex;
        }
    }


    /// <summary>
    /// Homogeneous point with mutable components; its default value is all zeros, W included, while
    /// the three-argument constructor sets W to 1.
    /// </summary>
    internal struct Vertex4D
    {
        private double tx, ty, tz, tw;

        public Vertex4D(double x, double y, double z, double w)
        {
            this.tx = x;
            this.ty = y;
            this.tz = z;
            this.tw = w;
        }

        public Vertex4D(double x, double y, double z)
        {
            this.tx = x;
            this.ty = y;
            this.tz = z;
            this.tw = 1;
        }

        /// <summary>
        /// X成分の値です
        /// </summary>
        public double X {
            get { return tx; }
            set { tx = value; }
        }

        /// <summary>
        /// Y成分の値です
        /// </summary>
        public double Y {
            get { return ty; }
            set { ty = value; }
        }

        /// <summary>
        /// Z成分の値です
        /// </summary>
        public double Z {
            get { return tz; }
            set { tz = value; }
        }

        /// <summary>
        /// 同時座標系での四成分目の値です
        /// </summary>
        public double W {
            get { return tw; }
            set { tw = value; }
        }

        /// <summary>
        /// Vertex用の値を返します
        /// </summary>
        public NiVE2.Drawing.Vertex Vertex {
            // Drops W without dividing by it.
            get {
                return new NiVE2.Drawing.Vertex(tx, ty, tz);
            }
        }
    }
}

/*
 * Builds axis-aligned boxes around groups of primitives and splits a set of primitives into such
 * boxes for ray tests. Each BoundingBox takes its extents from its primitives' corner points. It
 * classes itself as a plane or a point when one or more axes have zero thickness, and it keeps a
 * ShadowBox as the region used for further splitting. Traverse tests a ray against the box or
 * plane. Three static strategies produce box lists: fixed-size chunks in input order
 * (SimpleDivideSpace), a uniform grid of cells (UniformDivideSpace), and repeated octant splitting
 * (OctreeDivideSpace through DivideOctree), which falls back to chunking when a split makes no
 * progress.
 */
using System;
using System.Collections.Generic;
using NiVE2.Drawing;
using NiVE2.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// MinX through MaxZ always come from the primitives' corners. ShadowBox may be a different
    /// region when the second constructor is used, for example an octant cell that primitives
    /// extend past.
    /// </summary>
    internal class BoundingBox
    {
        /// <summary>
        /// These start at the opposite extremes so that the first primitive's coordinates replace
        /// them; with an empty primitive array they keep these values.
        /// </summary>
        private double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        private double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        /// <summary>
        /// The plane's coordinate along its normal axis, that is the shared minX, minY or minZ; it
        /// is set only when isPlane is true.
        /// </summary>
        private double td;
        /// <summary>
        /// Set by the constructors from the number of zero-thickness axes: one flat axis makes a
        /// plane, and two or three make a point, so a segment along one axis also counts as a
        /// point.
        /// </summary>
        private bool isPlane, isPoint;
        private Vertex planeNormal = new Vertex();
        /// <summary>
        /// The region DivideOctree halves; the first constructor builds it from the extents, and
        /// the second takes it from the caller.
        /// </summary>
        private ShadowBox sb;
        private IGetBoundingBox[] pri = null;

        public BoundingBox(IGetBoundingBox[] primitive)
        {
            pri = primitive;
            for (int i = 0; i < primitive.Length; i++)
            {
                // Both corners feed both the minimum and the maximum, so the extents hold even
                // when a primitive's MinPoint exceeds its MaxPoint on some axis.
                Vertex min = primitive[i].MinPoint;
                Vertex max = primitive[i].MaxPoint;
                this.minX = Util.Min(this.minX, min.X, max.X);
                this.minY = Util.Min(this.minY, min.Y, max.Y);
                this.minZ = Util.Min(this.minZ, min.Z, max.Z);
                this.maxX = Util.Max(this.maxX, min.X, max.X);
                this.maxY = Util.Max(this.maxY, min.Y, max.Y);
                this.maxZ = Util.Max(this.maxZ, min.Z, max.Z);
            }
            // A zero or negative volume means at least one axis is flat. Example: extents 0..2,
            // 1..1 and 0..3 give 2*0*3 = 0; only Y matches, count is 1, so the box is a plane with
            // normal (0,1,0) and td = 1. With an empty array every difference is negative infinity
            // and no axis matches, so the Z branch makes it a plane at double.MaxValue.
            if ((maxX - minX) * (maxY - minY) * (maxZ - minZ) <= 0)
            {
                int count = 0;
                if (minX == maxX) count++;
                if (minY == maxY) count++;
                if (minZ == maxZ) count++;
                if (count > 1) isPoint = true;
                else
                {
                    isPlane = true;
                    if (minX == maxX)
                    {
                        planeNormal = new Vertex(1, 0, 0);
                        td = minX;
                    }
                    else if (minY == maxY)
                    {
                        planeNormal = new Vertex(0, 1, 0);
                        td = minY;
                    }
                    else
                    {
                        planeNormal = new Vertex(0, 0, 1);
                        td = minZ;
                    }
                }
            }
            // Here the ShadowBox spans exactly the primitive extents, unlike in the second
            // constructor.
            sb = new ShadowBox(minX, maxX, minY, maxY, minZ, maxZ);
        }

        /// <summary>
        /// Uses the same extent and plane/point logic as the first constructor but keeps the given
        /// box as ShadowBox. DivideOctree passes the octant cell, so the next split halves that
        /// cell rather than the primitives' extents.
        /// </summary>
        public BoundingBox(IGetBoundingBox[] primitive, ShadowBox box)
        {
            pri = primitive;
            sb = box;
            for (int i = 0; i < primitive.Length; i++)
            {
                Vertex min = primitive[i].MinPoint;
                Vertex max = primitive[i].MaxPoint;
                this.minX = Util.Min(this.minX, min.X, max.X);
                this.minY = Util.Min(this.minY, min.Y, max.Y);
                this.minZ = Util.Min(this.minZ, min.Z, max.Z);
                this.maxX = Util.Max(this.maxX, min.X, max.X);
                this.maxY = Util.Max(this.maxY, min.Y, max.Y);
                this.maxZ = Util.Max(this.maxZ, min.Z, max.Z);
            }
            if ((maxX - minX) * (maxY - minY) * (maxZ - minZ) <= 0)
            {
                int count = 0;
                if (minX == maxX) count++;
                if (minY == maxY) count++;
                if (minZ == maxZ) count++;
                if (count > 1) isPoint = true;
                else
                {
                    isPlane = true;
                    if (minX == maxX)
                    {
                        planeNormal = new Vertex(1, 0, 0);
                        td = minX;
                    }
                    else if (minY == maxY)
                    {
                        planeNormal = new Vertex(0, 1, 0);
                        td = minY;
                    }
                    else
                    {
                        planeNormal = new Vertex(0, 0, 1);
                        td = minZ;
                    }
                }
            }
        }

        public bool IsPoint
        {
            get { return isPoint; }
        }

        public bool IsPlane
        {
            get { return isPlane; }
        }

        public Vertex PlaneNormal
        {
            get { return planeNormal; }
        }

        public ShadowBox ShadowBox
        {
            get { return sb; }
        }

        public IGetBoundingBox[] Primitive
        {
            get { return pri; }
        }
        public double MinX
        {
            get { return minX; }
        }
        public double MinY
        {
            get { return minY; }
        }
        public double MinZ
        {
            get { return minZ; }
        }
        public double MaxX
        {
            get { return maxX; }
        }
        public double MaxY
        {
            get { return maxY; }
        }
        public double MaxZ
        {
            get { return maxZ; }
        }

        /// <summary>
        /// Tests whether the ray from org along dir meets the box using slabs: each axis narrows
        /// one parameter interval [tnear, tfar], and the ray misses as soon as that interval is
        /// empty.
        /// </summary>
        public bool Traverse(Vertex org, Vertex dir)
        {
            // For a plane, the test only asks whether the infinite plane lies ahead of the origin;
            // the extents within the plane are not checked.
            if (isPlane)
            {
                double d = dir.DotProduct(PlaneNormal);
                if (Util.Abs(d) > ScanlineRenderingObject.Epsilon)
                {
                    // Solves (org + dis*dir)·n = td for dis. Example: normal (0,0,1), td = 5,
                    // org.Z = 1 and dir.Z = 2 give dis = -(1-5)/2 = 2, which is a hit.
                    double dis = -(org.DotProduct(PlaneNormal) - td) / d;
                    return dis > 0;
                }
                // A ray parallel to the plane within the epsilon counts as a miss, even if it lies
                // in the plane.
                return false;
            }
            double tnear = Double.MinValue;
            double tfar = Double.MaxValue;
            // With no X component the ray never crosses an X face, so it can hit only if the
            // origin already lies between minX and maxX.
            if (Util.Abs(dir.X) < Double.Epsilon)
            {
                if (org.X < this.minX || org.X > this.maxX) return false;
            } else {
                // Entry and exit parameters for the two X faces. Example: minX 0, maxX 2, org.X -1
                // and dir.X 0.5 give t1 = 2 and t2 = 6; a negative direction would reverse them,
                // hence the swap.
                double inv_dx = 1f / dir.X;
                double t1 = (this.minX - org.X) * inv_dx;
                double t2 = (this.maxX - org.X) * inv_dx;
                if (t1 > t2) {
                    double temp = t1;
                    t1 = t2;
                    t2 = temp;
                }
                tnear = Util.Max(tnear, t1);
                tfar = Util.Min(tfar, t2);
                // An interval that has shrunk to a single value (tnear == tfar) also counts as a
                // miss.
                if (tnear >= tfar) return false;
            }

            // Y and Z repeat the X step, each further narrowing the same interval.
            if (Util.Abs(dir.Y) < Double.Epsilon) {
                if (org.Y < this.minY || org.Y > this.maxY) return false;
            } else {
                double inv_dy = 1f / dir.Y;
                double t1 = (this.minY - org.Y) * inv_dy;
                double t2 = (this.maxY + 0.01 - org.Y) * inv_dy;
                if (t1 > t2) {
                    double temp = t1;
                    t1 = t2;
                    t2 = temp;
                }
                tnear = Util.Max(tnear, t1);
                tfar = Util.Min(tfar, t2);
                if (tnear >= tfar) return false;
            }

            if (Util.Abs(dir.Z) < Double.Epsilon) {
                if (org.Z < this.minZ || org.Z > this.maxZ) return false;
            } else {
                double inv_dz = 1f / dir.Z;
                double t1 = (this.minZ - org.Z) * inv_dz;
                double t2 = (this.maxZ - org.Z) * inv_dz;
                if (t1 > t2) {
                    double temp = t1;
                    t1 = t2;
                    t2 = temp;
                }
                tnear = Util.Max(tnear, t1);
                tfar = Util.Min(tfar, t2);
                if (tnear >= tfar) return false;
            }
            // All three slab intervals overlap, so the ray's line passes through the box.
            return true;
        }

        /// <summary>
        /// Splits the primitives into consecutive groups of at most count, in input order, with one
        /// box per group. Example: 10 primitives and count 4 give Ceiling(2.5) = 3 groups of 4, 4
        /// and 2, starting at k = 0, 4 and 8. Point boxes are dropped from the split result, but
        /// the single box returned when Length &lt;= count is kept as it is.
        /// </summary>
        internal static BoundingBox[] SimpleDivideSpace(IGetBoundingBox[] primitive, int count)
        {
            if (primitive.Length > count)
            {
                BoundingBox[] res = new BoundingBox[Util.Ceiling((double)primitive.Length / count)];
                for (int i = 0, k = 0; i < res.Length; i++, k += count) {
                    // The last group takes whatever remains, primitive.Length - k.
                    IGetBoundingBox[] primitives = new IGetBoundingBox[Math.Min(count, primitive.Length - k)];
                    for (int j = 0, m = k; j < primitives.Length; j++, m++) {
                        primitives[j] = primitive[m];
                    }
                    res[i] = new BoundingBox(primitives);
                }
                return Array.FindAll(res, delegate(BoundingBox x) { return !x.IsPoint; });
            } else {
                return new BoundingBox[] { new BoundingBox(primitive) };
            }
        }

        /// <summary>
        /// Splits by octants until every box holds at most count primitives. A work list of boxes
        /// is split in rounds. A box whose split gives back one box with all its primitives cannot
        /// be narrowed further and is chunked by SimpleDivideSpace instead.
        /// </summary>
        internal static BoundingBox[] OctreeDivideSpace(IGetBoundingBox[] primitive, int count)
        {
            if (primitive.Length <= count) return new BoundingBox[] { new BoundingBox(primitive) };
            List<BoundingBox> box = new List<BoundingBox>(DivideOctree(new BoundingBox(primitive)));
            List<BoundingBox> cantDivide = new List<BoundingBox>();
            object boxSync = new Object();
            object cdSync = new Object();
            while (box.Count > 0)
            {
                // Each round iterates over a snapshot, because the body removes entries from box
                // and adds new ones to it.
                BoundingBox[] bs = box.ToArray();
                // The body may run for several boxes at once, so every change to box and
                // cantDivide is made under that list's lock.
                Parallel.ForEach(bs,
                    delegate(BoundingBox bb)
                    {
                        BoundingBox[] sep = DivideOctree(bb);
                        // No progress was made: DivideOctree returned a single box with the same
                        // number of primitives, for example a plane or point box returned
                        // unchanged.
                        if (sep.Length == 1 && bb.Primitive.Length == sep[0].Primitive.Length)
                        {
                            BoundingBox[] sp = SimpleDivideSpace(sep[0].Primitive, count);
                            lock (cdSync)
                            {
                                cantDivide.AddRange(

                                    sp
                                );
                            }
                            lock (boxSync)
                            {
                                box.Remove(bb);
                            }
                        }
                        else
                        {
                            lock (boxSync)
                            {
                                box.Remove(bb);
                                // The children join the work list and are split again in the next
                                // round.
                                box.AddRange(

                                    sep
                                );
                            }
                        }
                    }
                 );
                BoundingBox[] _box = box.ToArray();
                // Iterates over a copy while removing from box. Boxes already at or under count
                // are finished and move to cantDivide, so they are not split again.
                foreach (BoundingBox ch in EnumerableUtil.Where(_box, delegate(BoundingBox x) { return x.Primitive.Length <= count; }))
                {
                    box.Remove(ch);
                    cantDivide.Add(ch);
                }
            }
            // The loop only ends when box is empty, so this returns just the finished boxes.
            box.AddRange(cantDivide);
            return box.ToArray();
        }

        /// <summary>
        /// Cuts the overall box into divide × divide × divide equal cells and makes one box per
        /// non-empty cell from the primitives that touch it; a primitive touching several cells
        /// appears in the box of each.
        /// </summary>
        internal static BoundingBox[] UniformDivideSpace(IGetBoundingBox[] primitive, int divide)
        {
            BoundingBox Box = new BoundingBox(primitive);
            ShadowBox Sb = Box.ShadowBox;
            double dx = (Sb.MaxX - Sb.MinX) / divide;
            double dy = (Sb.MaxY - Sb.MinY) / divide;
            double dz = (Sb.MaxZ - Sb.MinZ) / divide;

            List<IGetBoundingBox>[] pri = new List<IGetBoundingBox>[divide * divide * divide];
            ShadowBox[] ot = new ShadowBox[divide * divide * divide];
            // Each x slice is handled by its own call, which may run in parallel; every (x, y, z)
            // writes only its own array slot.
            Parallel.For(0, divide,
                (int x) => {
                    for (int y = 0; y < divide; y++) {
                        for (int z = 0; z < divide; z++) {
                            // Row-major cell index. Example: with divide 2, cell (1, 0, 1) gives
                            // 1*4 + 0*2 + 1 = 5.
                            int index = x * divide * divide + y * divide + z;
                            ShadowBox tb = new ShadowBox(Sb.MinX + x * dx, Sb.MinX + (x + 1) * dx,
                                Sb.MinY + y * dy, Sb.MinY + (y + 1) * dy, Sb.MinZ + z * dz, Sb.MinZ + (z + 1) * dz);
                            List<IGetBoundingBox> l =
                                new List<IGetBoundingBox>();
                            l.AddRange(
                                EnumerableUtil.Where(primitive, delegate(IGetBoundingBox a) { return a.CheckHitBox(tb); })
                            );
                            ot[index] = tb;
                            pri[index] = l;
                        }
                    }
                }
            );

            // Empty cells are skipped. Each remaining list gets a box sized to its primitives' own
            // extents rather than to the cell, and point boxes are dropped.
            return EnumerableUtil.ToArray(EnumerableUtil.Where(EnumerableUtil.Select(EnumerableUtil.Where(pri,
                    delegate(List<IGetBoundingBox> x) { return x.Count > 0; }),
                    delegate(List<IGetBoundingBox> x) { return new BoundingBox(x.ToArray()); }),
                    delegate(BoundingBox x) { return x != null && !x.IsPoint; }
           ));
        }

        /// <summary>
        /// Splits the box's ShadowBox into octants and returns one box per non-empty octant, or a
        /// single box holding all the primitives when some octant received every one of them. Plane
        /// and point boxes are returned unchanged without splitting.
        /// </summary>
        private static BoundingBox[] DivideOctree(BoundingBox box)
        {
            if (box.IsPlane || box.IsPoint) return new BoundingBox[] { box };
            int count = box.Primitive.Length;
            int index = 0;
            List<IGetBoundingBox>[] pri = null;
            ShadowBox[] ot = null;
            int result = 0;
            do
            {
                ot = new ShadowBox[8];
                pri = new List<IGetBoundingBox>[8];
                for (int i = 0; i < pri.Length; i++) {
                    pri[i] = new List<IGetBoundingBox>();
                }
                ShadowBox Bb = box.ShadowBox;
                double dx = (Bb.MaxX - Bb.MinX) * 0.5;
                double dy = (Bb.MaxY - Bb.MinY) * 0.5;
                double dz = (Bb.MaxZ - Bb.MinZ) * 0.5;
                // Octant index bits: 1 selects the upper X half, 2 the upper Y half and 4 the
                // upper Z half. Example: an X span of 0..4 gives dx = 2, so ot[1] covers X from 2
                // to 4.
                ot[0] = new ShadowBox(Bb.MinX, Bb.MinX + dx, Bb.MinY, Bb.MinY + dy, Bb.MinZ, Bb.MinZ + dz);
                ot[1] = new ShadowBox(Bb.MinX + dx, Bb.MaxX, Bb.MinY, Bb.MinY + dy, Bb.MinZ, Bb.MinZ + dz);
                ot[2] = new ShadowBox(Bb.MinX, Bb.MinX + dx, Bb.MinY + dy, Bb.MaxY, Bb.MinZ, Bb.MinZ + dz);
                ot[3] = new ShadowBox(Bb.MinX + dx, Bb.MaxX, Bb.MinY + dy, Bb.MaxY, Bb.MinZ, Bb.MinZ + dz);
                ot[4] = new ShadowBox(Bb.MinX, Bb.MinX + dx, Bb.MinY, Bb.MinY + dy, Bb.MinZ + dz, Bb.MaxZ);
                ot[5] = new ShadowBox(Bb.MinX + dx, Bb.MaxX, Bb.MinY, Bb.MinY + dy, Bb.MinZ + dz, Bb.MaxZ);
                ot[6] = new ShadowBox(Bb.MinX, Bb.MinX + dx, Bb.MinY + dy, Bb.MaxY, Bb.MinZ + dz, Bb.MaxZ);
                ot[7] = new ShadowBox(Bb.MinX + dx, Bb.MaxX, Bb.MinY + dy, Bb.MaxY, Bb.MinZ + dz, Bb.MaxZ);
                foreach (IGetBoundingBox a in box.Primitive)
                {
                    for (int i = 0; i < ot.Length; i++) {
                        // A primitive is added to every octant it touches, so the counts can add
                        // up to more than the total.
                        if (a.CheckHitBox(ot[i])) pri[i].Add(a);
                    }
                }
                index = 0;
                // On a tie, the first octant with the largest count wins.
                int maxCount = pri[0].Count;
                for (int i = 1; i < pri.Length; i++) {
                    if (maxCount < pri[i].Count) {
                        maxCount = pri[i].Count;
                        index = i;
                    }
                }
                // The next pass continues inside the fullest octant, keeping the octant as the
                // ShadowBox so that the cell itself is halved.
                box = new BoundingBox(pri[index].ToArray(), ot[index]);
                // result counts the octants that received every primitive. The loop repeats while
                // exactly one octant holds all of them and at least two octants are non-empty.
                result = EnumerableUtil.Count(EnumerableUtil.Where(pri, delegate(List<IGetBoundingBox> x) { return x.Count == count; }));
            } while (pri[index].Count == count && result == 1 &&
                    EnumerableUtil.Count(EnumerableUtil.Where(pri, delegate(List<IGetBoundingBox> x) { return x.Count == 0; })) < 7);
            // If any octant still holds every primitive, one box is built from that octant's list
            // with the first constructor, so its ShadowBox fits the primitives again;
            // OctreeDivideSpace treats this as no progress.
            if (result > 0)
            {
                return new BoundingBox[] { new BoundingBox(
                    EnumerableUtil.First(pri, delegate(List<IGetBoundingBox> x) { return x.Count == count; }).ToArray()
                    ) };
            }
            else
            {
                // Otherwise every octant holds fewer than count primitives. Each non-empty octant
                // becomes a box sized to its primitives, and point boxes are dropped.
                return EnumerableUtil.ToArray(EnumerableUtil.Where(EnumerableUtil.Select(EnumerableUtil.Where(pri,
                    delegate(List<IGetBoundingBox> x) { return x.Count > 0; }),
                    delegate(List<IGetBoundingBox> x) { return new BoundingBox(x.ToArray()); }),
                    delegate(BoundingBox x) { return x != null && !x.IsPoint; }
               ));
            }
        }
    }
}

/*
 * Breaks a video layer into a grid of triangles or rectangles that fly apart over time, and draws
 * them back onto the layer's own image in 3D with a camera, an extra layer transform and optional
 * composition lights. The pieces' positions and rotations are a running simulation kept in fields
 * between calls. ProcessingImage either advances it by one step, when asked for the step right
 * after the last one it drew, or rebuilds every piece from the stored seed and replays all earlier
 * steps with the property values those steps had. Positions and speeds are held in units of the
 * layer's full-resolution width, so 1.0 spans the whole layer. GetDefaultProperty reads the layer
 * stored by Initialize, so Initialize has to run first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// Properties are looked up by their exact name strings in GetDefaultProperty, GetControl and
    /// ProcessingImage, so a rename must be made in all three places, including the shorter keys
    /// built for the camera and transform helpers.
    /// </summary>
    [SimulationEffect]
    [UseLayer]
    public class PixelPoly : EffectBase
    {
        public override string PluginName
        {
            get { return "Pixel Poly"; }
        }

        public override string Author
        {
            get { return "Effect Author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "レイヤーを指定した形状で分割し、拡散させます。"; }
        }

        public override string Category
        {
            get { return "シミュレーション"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        /// <summary>
        /// Builds the property list, placing the force point, anchor, position and camera target
        /// defaults at the centre of the layer.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            var s = l.GetImageBounds(0).Size;
            // Bounds are divided by ResolutionRate to get full-resolution sizes. For example,
            // bounds of 320x240 at a rate of 0.5 give 640x480, so the centred defaults become
            // (320, 240).
            s = new SizeF((float)(s.Width / l.ResolutionRate), (float)(s.Height / l.ResolutionRate));
            // The option order matters: 形状 index 0 builds triangles and index 1 builds rectangles,
            // and the スーパーサンプリング index plus one becomes the renderer's sample factor.
            return new PropertyBase[]{ new NumberProperty("分割数", 10, 100, 1),
                                       new SelectableProperty("形状", 0, new string[]{ "三角形", "四角形" }),
                                       new NumberProperty("力", 100, double.MaxValue, 0),
                                       new NumberProperty("ランダム拡散速度", 20, double.MaxValue, 0),
                                       new VertexProperty("力点", new Vertex(s.Width * 0.5, s.Height * 0.5), double.MaxValue, double.MinValue),
                                       new NumberProperty("ランダム拡散方向", 20, 180, 0),
                                       new RadianProperty("回転", 1, 0),
                                       new NumberProperty("ランダム回転速度", 10, 360, 0),
                                       new NumberProperty("重力", 120, double.MaxValue, double.MinValue),
                                       new RadianProperty("重力X方向", 0, 0),
                                       new RadianProperty("重力Y方向", 0, 0),
                                       new RadianProperty("重力Z方向", 0, 180),
                                       new VertexProperty("トランスフォームアンカーポイント", new Vertex(s.Width * 0.5, s.Height * 0.5), double.MaxValue, double.MinValue),
                                       new VertexProperty("トランスフォーム位置", new Vertex(s.Width * 0.5, s.Height * 0.5), double.MaxValue, double.MinValue),
                                       new VertexProperty("トランスフォームスケール", new Vertex(100, 100, 100), double.MaxValue, double.MinValue),
                                       new RadianProperty("トランスフォームX回転", 0, 0),
                                       new RadianProperty("トランスフォームY回転", 0, 0),
                                       new RadianProperty("トランスフォームZ回転", 0, 0),
                                       new BooleanProperty("コンポジションカメラ", false),
                                       new VertexProperty("カメラ目標点", new Vertex(s.Width * 0.5, s.Height * 0.5), double.MaxValue, double.MinValue),
                                       new VertexProperty("カメラ位置", new Vertex(s.Width * 0.5, s.Height * 0.5, -888.9), double.MaxValue, double.MinValue),
                                       new RadianProperty("カメラX回転", 0, 0),
                                       new RadianProperty("カメラY回転", 0, 0),
                                       new RadianProperty("カメラZ回転", 0, 0),
                                       new NumberProperty("ズーム", 888.9, double.MaxValue, 1),
                                       new BooleanProperty("ライトを使用する", false),
                                       new BooleanProperty("Stop the world", false),
                                       new SelectableProperty("スーパーサンプリング", 0, new string[]{ "なし", "x2", "x3", "x4" }) };
        }

        /// <summary>
        /// Layer passed to Initialize; it is null until then, and every other method reads it.
        /// </summary>
        ILayer l;
        /// <summary>
        /// Motion blur setting seen on the previous ProcessingImage call, used to detect a toggle
        /// that changes the simulation step rate.
        /// </summary>
        bool motionBlur;

        /// <summary>
        /// Seed for the per-piece random values; it is the only state SaveInnerData persists, so
        /// pieces are rebuilt from it rather than saved.
        /// </summary>
        int seed;
        /// <summary>
        /// Step index that element currently reflects.
        /// </summary>
        int nowTime;
        /// <summary>
        /// Shape index that element was built for.
        /// </summary>
        int nowShape;

        /// <summary>
        /// Simulated pieces; they persist across calls and TransformElement changes them in place.
        /// </summary>
        PixelPolyElement[] element;

        public override void Initialize(ILayer layer)
        {
            // The hash code only serves as a starting seed; loading a project replaces it through
            // LoadInnerData.
            this.seed = this.GetHashCode();
            l = layer;
        }

        /// <summary>
        /// Returns the editor controls in display order. Each PropertyNestBeginControl opens a
        /// group that the next unmatched PropertyNestEndControl closes, so the オプション group sits
        /// inside the カメラ group.
        /// </summary>
        public override NiVE2.Plugin.Interface.PropertyEditControlBase[] GetControl()
        {
            var cameraPosition = new NiVE2.Plugin.Controls.VertexPropertyEditControl("カメラ位置", 1);
            var cameraTarget = new NiVE2.Plugin.Controls.VertexPropertyEditControl("カメラ目標点", 1);
            var transformPin = new NiVE2.Plugin.Controls.VertexPropertyEditControl("トランスフォームアンカーポイント", 1);
            var transformTranslate = new NiVE2.Plugin.Controls.VertexPropertyEditControl("トランスフォーム位置", 1);
            var transformScale = new NiVE2.Plugin.Controls.VertexPropertyEditControl("トランスフォームスケール", 1);

            var g_dir_x = new RadianPropertyEditControl("重力X方向");
            var g_dir_y = new RadianPropertyEditControl("重力Y方向");
            var g_dir_z = new RadianPropertyEditControl("重力Z方向");
            var camera_rotate_x = new RadianPropertyEditControl("カメラX回転");
            var camera_rotate_y = new RadianPropertyEditControl("カメラY回転");
            var camera_rotate_z = new RadianPropertyEditControl("カメラZ回転");
            var transform_rotate_x = new RadianPropertyEditControl("トランスフォームX回転");
            var transform_rotate_y = new RadianPropertyEditControl("トランスフォームY回転");
            var transform_rotate_z = new RadianPropertyEditControl("トランスフォームZ回転");

            // These controls bind to the full property names but show shorter labels, because they
            // appear inside a named group.
            cameraPosition.LabelName = "位置";
            cameraTarget.LabelName = "目標点";
            transformPin.LabelName = "アンカーポイント";
            transformTranslate.LabelName = "位置";
            transformScale.LabelName = "スケール";

            g_dir_x.LabelName = "X方向";
            g_dir_y.LabelName = "Y方向";
            g_dir_z.LabelName = "Z方向";
            camera_rotate_x.LabelName = "X回転";
            camera_rotate_y.LabelName = "Y回転";
            camera_rotate_z.LabelName = "Z回転";
            transform_rotate_x.LabelName = "X回転";
            transform_rotate_y.LabelName = "Y回転";
            transform_rotate_z.LabelName = "Z回転";

            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("分割数"),
                new SelectablePropertyEditControl("形状"),
                new NumberPropertyEditControl("力", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("ランダム拡散速度", 1, NumberPropertyEditControlType.Double),
                new VertexPropertyEditControl("力点"),
                new NumberPropertyEditControl("ランダム拡散方向", 1, NumberPropertyEditControlType.Double),
                new RadianPropertyEditControl("回転"),
                new NumberPropertyEditControl("ランダム回転速度", 1, NumberPropertyEditControlType.Double),
                new PropertyNestBeginControl("重力"),
                new NumberPropertyEditControl("重力", 1, NumberPropertyEditControlType.Double),
                new PropertyNestBeginControl("重力方向"),
                g_dir_x,
                g_dir_y,
                g_dir_z,
                new PropertyNestEndControl(),
                new PropertyNestEndControl(),
                new PropertyNestBeginControl("トランスフォーム"),
                transformPin,
                transformTranslate,
                transformScale,
                transform_rotate_x,
                transform_rotate_y,
                transform_rotate_z,
                new PropertyNestEndControl(),
                new PropertyNestBeginControl("カメラ"),
                new BooleanPropertyEditControl("コンポジションカメラ"),
                cameraTarget,
                cameraPosition,
                camera_rotate_x,
                camera_rotate_y,
                camera_rotate_z,
                new PropertyNestBeginControl("オプション"),
                new NumberPropertyEditControl("ズーム", 1, NumberPropertyEditControlType.Double),
                new PropertyNestEndControl(),
                new PropertyNestEndControl(),
                new BooleanPropertyEditControl("ライトを使用する"),
                new BooleanPropertyEditControl("Stop the world"),
                new SelectablePropertyEditControl("スーパーサンプリング")
            };
        }

        /// <summary>
        /// Rendering only writes inside the incoming region, so it is returned unchanged.
        /// </summary>
        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, NiVE2.Plugin.Interface.PropertyBase> property, double time)
        {
            return roi;
        }

        /// <summary>エフェクト内部状態を保存するデータを作成します。</summary>
        /// <returns></returns>
        public override object SaveInnerData()
        {
            // The seed is returned as a boxed int, the form LoadInnerData casts back.
            return seed;
        }

        /// <summary>エフェクト内部状態を保存したデータから状態を読み込みます。</summary>
        public override void LoadInnerData(object data)
        {
            // The cast throws InvalidCastException if data is not a boxed int.
            seed = (int)data;
        }

        /// <summary>
        /// 音声データを処理します
        /// </summary>
        /// <param name="audio">入力される音声データをGetAudioDataでデータ長毎に区切って渡します</param>
        /// <param name="property">プロパティ一覧を渡します</param>
        /// <param name="time">そのオーディオデータの配置されている時間を渡します</param>
        /// <returns>音声データを返します</returns>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // IsAudioEffect is false, so audio processing is rejected outright.
            throw new NotSupportedException();
        }

        /// <summary>
        /// 画像を処理します
        /// </summary>
        /// <param name="image">入力される画像データです</param>
        /// <param name="property">プロパティ一覧を渡します</param>
        /// <param name="time">時間を渡します</param>
        /// <returns>出力する画像を返します</returns>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            //1000FPS以上の時に条件を満たせないので
            //極端なFPSを指定しない限りほぼ起こりうることはない。
            if (motionBlur != l.Composition.EnableMotionBlur)
            {
                // Rewinding nowTime makes the continuation check below fail for almost every time.
                // The pieces are then rebuilt and replayed at the new step rate instead of
                // continuing from steps taken at the old rate.
                nowTime = 0;
            }
            motionBlur = l.Composition.EnableMotionBlur;

            var shape = ((SelectableProperty)property["形状"]).Selected; //0:Triangle 1:Rectangle
            var split = ((NumberProperty)property["分割数"]).Int32Value;

            // Each simulation step lasts one frame, or one motion blur sub-sample when motion blur
            // is on. For example, 30 fps with 8 samples gives 240 steps per second and a frameTime
            // of about 0.00417 seconds.
            var frame = l.CompositionSetting.FrameRate;
            if (motionBlur) frame *= l.Composition.MotionBlurSampling;

            var frameTime = 1.0 / frame;

            ReadOnlyDictionary<string, PropertyBase> colProperty = null;
            var camera = new Matrix4D();
            var imgSize = image.Size;
            // ms is the image width at full resolution and is the unit for all piece coordinates.
            // A 320-pixel image at rate 0.5 gives 640, so a force of 100 per second becomes 100 /
            // 640 ≈ 0.156 layer widths per second.
            var ms = imgSize.Width / l.ResolutionRate;

            // Memory is requested before the copy is made. The copy is the texture the pieces
            // sample, and it is disposed only after rasterizing.
            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            var img = image.Copy();
            CacheManager.Manager.AddWeakCache(img, img.DataSize);
            // The output's region of interest is cleared to transparent so only the drawn pieces
            // show; the copy made just before keeps the original pixels.
            Util.FillRect(image.GetData(), System.Drawing.Color.Transparent.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width * 4);

            // Current step index; for example, time 1.0 s at 30 fps without motion blur gives 30.
            var nt = Util.RoundToEvenInt32(time * frame); //現在のフレーム

            //ポリゴン初期化
            if (element == null || nowShape != shape || (shape == 0 && element.Length != split * split * 2) ||
                (shape == 1 && element.Length != split * split) || Math.Round((nowTime + 1) * frameTime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven) != time)
            {
                // A rebuild happens in any of these cases: there are no pieces, the shape changed,
                // the piece count no longer fits the split (split² rectangles or 2·split²
                // triangles), or time is not exactly the step after nowTime once rounded to
                // MinimumTimeDigit. At 30 fps with nowTime 29, time 1.0 continues the simulation,
                // while scrubbing back to 0.5 rebuilds and replays 15 steps. Each rebuild creates
                // a new generator from the stored seed, and every piece draws its values in the
                // same order.
                XorShift random = new XorShift(seed);
                if (shape == 1)
                {//Rectangle
                    // Rectangles: one piece per grid cell, stored row by row, so row i, column j
                    // is at index i*split + j.
                    element = new PixelPolyElement[split * split];
                    // Because ms equals Width / ResolutionRate, w reduces to 1 / split and h to
                    // (Height / Width) / split. A 640x480 layer with split 10 gives w = 0.1 and h
                    // = 0.075 layer widths.
                    var w = (double)imgSize.Width / (double)split / ms / l.ResolutionRate;
                    var h = (double)imgSize.Height / (double)split / ms / l.ResolutionRate;
                    var uvw = 1.0 / split;

                    {
                        // Positions start at cell centres, matching the (0.5, 0.5) anchor of the
                        // unit square.
                        var y = h * 0.5;
                        var v = 0.0;
                        for (int i = 0, k = 0; i < split; i++)
                        {
                            var x = w * 0.5;
                            var u = 0.0;
                            for (int j = 0; j < split; j++, k++)
                            {
                                // Each random draw is shifted by 0.5 and doubled, mapping [0, 1)
                                // to [-1, 1) if NextDouble returns that range. The polygon is a
                                // unit square whose UVs cover this cell's 1/split share of the
                                // texture.
                                element[k] = new PixelPolyElement()
                                {
                                    Width = w,
                                    Height = h,
                                    AnchorPoint = new Vertex(0.5, 0.5),
                                    Position = new Vertex(x, y),
                                    RandomMoveSpeed = (random.NextDouble() - 0.5) * 2.0,
                                    RandomVector = new Vertex((random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0),
                                    RandomRotateSpeed = (random.NextDouble() - 0.5) * 2.0,
                                    RotateVector = new Vertex((random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0),
                                    Polygon = new UVVertex[]{
                                        new UVVertex(0, 0, 0, u, v),
                                        new UVVertex(0, 1, 0, u, v + uvw),
                                        new UVVertex(1, 1, 0, u + uvw, v + uvw),
                                        new UVVertex(1, 0, 0, u + uvw, v) },
                                };
                                // x and u advance together so each piece's position and its
                                // texture cell stay aligned.
                                x += w;
                                u += uvw;
                            }
                            y += h;
                            v += uvw;
                        }
                    }
                }
                else
                {//Triangle
                    // Triangles: each cell is cut along its diagonal from (0, 0) to (1, 1) into
                    // two pieces, so the array holds 2·split² entries.
                    element = new PixelPolyElement[split * split * 2];
                    var w = (double)imgSize.Width / (double)split / ms / l.ResolutionRate;
                    var h = (double)imgSize.Height / (double)split / ms / l.ResolutionRate;
                    var uvw = 1.0 / split;

                    {
                        // Unlike the rectangle loop, x and y start at the cell corner, because
                        // each triangle adds its own centroid offset.
                        var y = 0.0;
                        var v = 0.0;
                        for (int i = 0, k = 0; i < split; i++)
                        {
                            var x = 0.0;
                            var u = 0.0;
                            for (int j = 0; j < split; j++)
                            {
                                // Corners (0,0), (0,1) and (1,1) have their centroid at (1/3,
                                // 2/3). Using it as both anchor and position offset makes the
                                // triangle turn about its centre; at w = 0.1 the first triangle
                                // starts at x ≈ 0.0333.
                                element[k] = new PixelPolyElement()
                                {
                                    Width = w,
                                    Height = h,
                                    AnchorPoint = new Vertex(1.0 / 3.0, 2.0 / 3.0),
                                    Position = new Vertex(x + w / 3.0, y + h * 2.0 / 3.0),
                                    RandomMoveSpeed = (random.NextDouble() - 0.5) * 2.0,
                                    RandomVector = new Vertex((random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0),
                                    RandomRotateSpeed = (random.NextDouble() - 0.5) * 2.0,
                                    RotateVector = new Vertex((random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0),
                                    Polygon = new UVVertex[]{
                                              new UVVertex(0, 0, 0, u, v),
                                              new UVVertex(0, 1, 0, u, v + uvw),
                                              new UVVertex(1, 1, 0, u + uvw, v + uvw),
                                    }
                                };
                                // k advances here, once per triangle, because the for header only
                                // advances j.
                                k++;
                                // The second triangle, with corners (0,0), (1,1) and (1,0), has
                                // its centroid at (2/3, 1/3) and uses it the same way.
                                element[k] = new PixelPolyElement()
                                {
                                    Width = w,
                                    Height = h,
                                    AnchorPoint = new Vertex(2.0 / 3.0, 1.0 / 3.0),
                                    Position = new Vertex(x + w * 2.0 / 3.0, y + h * 1.0 / 3.0),
                                    RandomMoveSpeed = (random.NextDouble() - 0.5) * 2.0,
                                    RandomVector = new Vertex((random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0),
                                    RandomRotateSpeed = (random.NextDouble() - 0.5) * 2.0,
                                    RotateVector = new Vertex((random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0, (random.NextDouble() - 0.5) * 2.0),
                                    Polygon = new UVVertex[]{
                                              new UVVertex(0, 0, 0, u, v),
                                              new UVVertex(1, 1, 0, u + uvw, v + uvw),
                                              new UVVertex(1, 0, 0, u + uvw, v) },
                                };

                                k++;
                                x += w;
                                u += uvw;
                            }
                            y += h;
                            v += uvw;
                        }
                    }
                }

                // Replays steps 0 to nt-1 on the fresh pieces, so the work grows with the frame
                // number; the one-step branch below avoids this during sequential playback.
                var count = nt;
                for (int i = 0; i < count; i++)
                {//過去フレームのデータを最新フレームになるまで計算するループ
                    // Properties are read at each past step's time, converted to world time, so
                    // animated values move the pieces as they did at that step. Stop the world
                    // skips only the steps where it is on.
                    var pp = l.GetEffectProperty(this, l.ToWorldTime(Math.Round((i) * frameTime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven)));
                    if (!((BooleanProperty)pp["Stop the world"]).Boolean)
                    {
                        // Per-second distances are divided by ms and multiplied by frameTime to
                        // give layer widths per step: a force of 100 on a 640-wide layer at 30 fps
                        // gives 100 / 640 / 30 ≈ 0.0052. Spin values are only multiplied by
                        // frameTime, since angles do not depend on layer size.
                        var power = ((NumberProperty)pp["力"]).DoubleValue / ms * frameTime;
                        var powerPos = Vertex.Multiple(((VertexProperty)pp["力点"]).VertexValue, 1 / ms);
                        var dir = ((NumberProperty)pp["ランダム拡散方向"]).DoubleValue;
                        var speed = ((NumberProperty)pp["ランダム拡散速度"]).DoubleValue / ms * frameTime;
                        var rot = ((RadianProperty)pp["回転"]).ToAngle() * frameTime;
                        var rotSpeed = ((NumberProperty)pp["ランダム回転速度"]).DoubleValue * frameTime;
                        var gra = ((NumberProperty)pp["重力"]).DoubleValue / ms * frameTime;
                        var gAngle = new Vertex(((RadianProperty)pp["重力X方向"]).Angle, ((RadianProperty)pp["重力Y方向"]).Angle, ((RadianProperty)pp["重力Z方向"]).Angle);
                        for (int j = 0; j < element.Length; j++)
                        {
                            TransformElement(element[j], power, powerPos, dir, speed, rot, rotSpeed, gra, gAngle);
                        }
                    }
                }

                // nowShape changes only here, so a shape switch keeps forcing the rebuild until
                // one has run.
                nowShape = shape;
            }
            else if (nowTime + 1 == nt && !((BooleanProperty)property["Stop the world"]).Boolean)
            {//最新のデータを計算
                // Sequential playback takes one step using the property values of the requested
                // time, with the same scaling as the replay loop.
                var power = ((NumberProperty)property["力"]).DoubleValue / ms * frameTime;
                var powerPos = Vertex.Multiple(((VertexProperty)property["力点"]).VertexValue, 1 / ms);
                var dir = ((NumberProperty)property["ランダム拡散方向"]).DoubleValue;
                var speed = ((NumberProperty)property["ランダム拡散速度"]).DoubleValue / ms * frameTime;
                var rot = ((RadianProperty)property["回転"]).ToAngle() * frameTime;
                var rotSpeed = ((NumberProperty)property["ランダム回転速度"]).DoubleValue * frameTime;
                var gra = ((NumberProperty)property["重力"]).DoubleValue / ms * frameTime;
                var gAngle = new Vertex(((RadianProperty)property["重力X方向"]).Angle, ((RadianProperty)property["重力Y方向"]).Angle, ((RadianProperty)property["重力Z方向"]).Angle);
                for (int j = 0; j < element.Length; j++)
                {
                    TransformElement(element[j], power, powerPos, dir, speed, rot, rotSpeed, gra, gAngle);
                }
            }

            // nowTime advances even when Stop the world skipped the step, so the next frame is
            // still treated as a continuation.
            nowTime = nt;

            //カメラ
            if (((BooleanProperty)property["コンポジションカメラ"]).Boolean)
            {//コンポジションカメラ
                // colProperty has to come from whichever camera is used, because its ズーム value
                // also sets the projection below.
                var c = l.Composition.GetActiveCamera(time);
                if (c != null)
                {
                    colProperty = c.GetLayerProperty(time);

                    // For the active camera, the parent's 3D transform is inverted and passed to
                    // CreateCameraMatrix along with the camera's parent matrix.
                    var cinv = new Matrix4D();
                    MatrixUtil.TransformLayer3D(c.ParentLayer, cinv, ms, time);
                    //逆行列にして後でMultipleで適応
                    cinv.Invert();
                    camera.Multiple(MatrixUtil.CreateCameraMatrix(colProperty, ms, cinv, c.GetParentMatrix3D()));
                }
                else
                {
                    // With no active camera at this time, the composition's default camera
                    // properties are used instead.
                    colProperty = l.Composition.GetDefaultCameraProperty();
                    camera.Multiple(MatrixUtil.CreateCameraMatrix(colProperty, ms, null));
                }
            }
            else
            {//通常カメラ
                // The effect's own camera properties are copied under the shorter keys that
                // CreateCameraMatrix reads, including ズーム for the projection.
                colProperty = new ReadOnlyDictionary<string, PropertyBase>(new Dictionary<string, PropertyBase>() {
                    {"位置", property["カメラ位置"] },
                    {"目標点",property["カメラ目標点"]},
                    {"X回転",property["カメラX回転"]},
                    {"Y回転",property["カメラY回転"]},
                    {"Z回転",property["カメラZ回転"]},
                    {"ズーム",property["ズーム"]},
                });
                camera.Multiple(MatrixUtil.CreateCameraMatrix(colProperty, ms, null));
            }

            //トランスフォーム
            var tProperty = new Dictionary<string, PropertyBase>();
            // The transform properties are renamed the same way for the layer transform helper;
            // Add throws if a key is added twice.
            tProperty.Add("アンカーポイント", property["トランスフォームアンカーポイント"]);
            tProperty.Add("位置", property["トランスフォーム位置"]);
            tProperty.Add("スケール", property["トランスフォームスケール"]);
            tProperty.Add("X回転", property["トランスフォームX回転"]);
            tProperty.Add("Y回転", property["トランスフォームY回転"]);
            tProperty.Add("Z回転", property["トランスフォームZ回転"]);

            var transform = new Matrix4D();
            // The layer transform uses the full-resolution layer width, matching the
            // layer-width units the pieces are sized in.
            MatrixUtil.TransformLayer3D(transform, ms, new ReadOnlyDictionary<string, PropertyBase>(tProperty));
            // The vertical field of view in degrees is 2·atan((full height / 2) / zoom). A
            // 480-pixel-high layer at zoom 888.9 gives 2·atan(0.27) ≈ 30.2 degrees. The far plane
            // is double.MaxValue and the near plane comes from ScanlineRenderingObject.NearZ.
            var projection = MatrixUtil.Perspective(Math.Atan((imgSize.Height / l.ResolutionRate) / ((NumberProperty)colProperty["ズーム"]).DoubleValue * 0.5) / (Math.PI / 180.0) * 2.0, (double)imgSize.Width / (double)imgSize.Height, double.MaxValue, ScanlineRenderingObject.NearZ);

            var renderer = new ScanlineRenderer(image, projection);
            // The option index 0 to 3 becomes a sample factor of 1 to 4.
            renderer.SuperSample = ((SelectableProperty)property["スーパーサンプリング"]).Selected + 1;

            //ライト
            if (((BooleanProperty)property["ライトを使用する"]).Boolean)
            {
                // Every composition layer is scanned; only light layers with video enabled that
                // are active at this time add a light.
                var lights = l.Composition.GetLayer();
                for (int i = 0; i < lights.Length; i++)
                {//シーンからライト取得
                    if (lights[i].EnableVideo && lights[i].SpecialItemType == SpecialItemType.Light && lights[i].IsActive(time))
                    {
                        // Light settings are read at the light layer's local time, while its
                        // position and angles are read at composition time.
                        var lp = lights[i].GetLightProperty(lights[i].ToLocalTime(time));
                        var lcameraAngleOpt = lights[i].GetLayerProperty(time);

                        // linv stays the identity for a light with no parent.
                        var linv = new Matrix4D();
                        if (lights[i].ParentLayer != null)
                        {
                            MatrixUtil.TransformLayer3D(lights[i].ParentLayer, linv, ms, time);
                            linv.Invert();
                        }
                        // The light's camera-style matrix is inverted, multiplied by the scene
                        // camera and set as Model before the light is added. Each Add call passes
                        // the light's own origin and, where a direction is needed, its -Z axis.
                        var linvcamera = MatrixUtil.CreateCameraMatrix(lcameraAngleOpt, ms, linv, lights[i].GetParentMatrix3D());
                        linvcamera.Invert();
                        linvcamera.Multiple(camera);
                        renderer.Model = linvcamera;

                        switch (((SelectableProperty)lp["種類"]).Selected)
                        {
                            case 0://平行光源
                                // Intensity is a percentage scaled by 0.01, so 100 gives 1.0. The
                                // spot light's cone blur is scaled the same way, while its cone
                                // angle is passed unscaled.
                                renderer.AddDirectionalLight(new Vertex(), new Vertex(0, 0, -1),
                                    ((NumberProperty)lp["強度"]).SingleValue * 0.01f, ((ColorProperty)lp["カラー"]).Color, ((BooleanProperty)lp["シャドウを落とす"]).Boolean);
                                break;
                            case 1://スポットライト
                                renderer.AddSpotLight(new Vertex(), new Vertex(0, 0, -1),
                                    ((NumberProperty)lp["円錐頂角"]).SingleValue, ((NumberProperty)lp["円錐ぼかし"]).SingleValue * 0.01f, ((NumberProperty)lp["強度"]).SingleValue * 0.01f,
                                    ((ColorProperty)lp["カラー"]).Color, ((BooleanProperty)lp["シャドウを落とす"]).Boolean);
                                break;
                            case 2://点光源
                                renderer.AddPointLight(new Vertex(), ((NumberProperty)lp["強度"]).SingleValue * 0.01f, ((ColorProperty)lp["カラー"]).Color, ((BooleanProperty)lp["シャドウを落とす"]).Boolean);
                                break;
                            default://アンビエントライト
                                renderer.AddAmbientLight(((NumberProperty)lp["強度"]).SingleValue * 0.01f, ((ColorProperty)lp["カラー"]).Color);
                                break;
                        }
                    }
                }
            }

            // model is reused for every piece and reset with LoadIdentity each time.
            var model = new Matrix4D();
            //形状
            if (shape == 1)
            {
                for (int i = 0; i < element.Length; i++)
                {
                    var obj = element[i];

                    // Anchor points are in unit-polygon coordinates, so the anchor shift comes
                    // before the scale: a rectangle's (0.5, 0.5) becomes its centre and a
                    // triangle's anchor is its centroid. The zero Z scale flattens the piece. Then
                    // rotation, the simulated position, the layer transform and finally the camera
                    // are applied.
                    model.LoadIdentity();
                    model.Translate(-obj.AnchorPoint.X, -obj.AnchorPoint.Y, -obj.AnchorPoint.Z);//中心合わせ
                    model.Scale(obj.Width, obj.Height, 0);
                    model.Rotate(-obj.Rotate.X, -obj.Rotate.Y, obj.Rotate.Z, true);
                    model.Translate(obj.Position.X, obj.Position.Y, obj.Position.Z);
                    model.Multiple(transform);//トランスフォームを適応
                    model.Multiple(camera);
                    renderer.Model = model;
                    // Each piece samples the untouched copy img through its UVs, so it keeps the
                    // original pixels even though image was cleared.
                    renderer.AddRectangle(obj.Polygon, img, new BlendMethod(Blend.Normal), -1, 1);
                }
            }
            else
            {
                // Triangles use the same matrix chain; only the draw call differs.
                for (int i = 0; i < element.Length; i++)
                {
                    var obj = element[i];

                    model.LoadIdentity();
                    model.Translate(-obj.AnchorPoint.X, -obj.AnchorPoint.Y, -obj.AnchorPoint.Z);//中心合わせ
                    model.Scale(obj.Width, obj.Height, 0);
                    model.Rotate(-obj.Rotate.X, -obj.Rotate.Y, obj.Rotate.Z, true);
                    model.Translate(obj.Position.X, obj.Position.Y, obj.Position.Z);
                    model.Multiple(transform);//トランスフォームを適応
                    model.Multiple(camera);
                    renderer.Model = model;
                    renderer.AddTriangle(obj.Polygon, img, new BlendMethod(Blend.Normal), -1, 1);
                }
            }

            //ラスタライズ&描画
            renderer.Clip = roi.Interest;
            // Pieces are only queued until this call, which draws them into image inside the clip.
            // img has to stay alive until it returns.
            renderer.Rasterize();
            img.Dispose();

            // The input bitmap is returned, filled in place.
            return image;
        }

        /// <summary>オーバーライドして終了時の処理を記述します。</summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Moves one piece by one step. The piece is pushed along the direction from the force
        /// point to its position, turned by its own random vector times randomDir, at a speed of
        /// power plus its random share. Gravity is added as a fixed offset per step, not
        /// accumulated as a velocity, and the spin grows by the rotation vector times the base plus
        /// random spin.
        /// </summary>
        private void TransformElement(PixelPolyElement element,double power,Vertex powerPosition,double randomDir,double randomSpeed,double rotate,double randomRotate,double gravity,Vertex gAngle)
        {
            Matrix4D rotateMatrix = new Matrix4D();
            // Gravity starts as (0, -gravity, 0) and is turned by the three direction angles, so
            // with all angles at zero it only changes Y.
            rotateMatrix.Rotate(gAngle.X, gAngle.Y, gAngle.Z, true);
            Vertex gravityPower = rotateMatrix.Transform(new Vertex(0,-gravity,0));

            rotateMatrix.LoadIdentity();
            // The same matrix is reset and reused for the per-piece deflection; a randomDir of 0
            // leaves the outward direction unchanged.
            rotateMatrix.Rotate(element.RandomVector.X * randomDir, element.RandomVector.Y * randomDir, element.RandomVector.Z * randomDir,true);

            // The outward direction is normalized, so distance from the force point changes only
            // the direction of the push, not its strength.
            Vertex dir = Vertex.Subtract(element.Position, powerPosition);
            dir.Normalize();

            // Worked step: power 0.0052, RandomMoveSpeed 0.5 and a random speed of 20 / 640 / 30 ≈
            // 0.00104 give 0.0052 + 0.0005 ≈ 0.0057 layer widths along the deflected direction,
            // plus the gravity offset. A negative random share larger than power moves the piece
            // toward the force point.
            element.Position = Vertex.Add(Vertex.Add(element.Position,gravityPower),Vertex.Multiple(rotateMatrix.Transform(dir),power + element.RandomMoveSpeed * randomSpeed));
            // Rotation accumulates without wrapping. RotateVector sets each piece's fixed mix of
            // axes, while rotate and randomRotate set the amount per step.
            element.Rotate = Vertex.Add(element.Rotate, Vertex.Multiple(element.RotateVector,rotate + (element.RandomRotateSpeed * randomRotate)));
        }
    }
}

/*
 * Renders a three-dimensional grid of spheres into a video frame. ProcessingImage reads the grid
 * counts and spacing from the property set. It builds a z-by-y-by-x jagged array of SphereData
 * whose positions are scaled so that the frame width is 1. It then changes those entries in a
 * fixed order: graph maps, the four layer-map slots through ApplyLayerMap, fractal noise, and
 * finally random dispersion as each sphere is handed to a SphereRenderer. The layer stored by
 * Initialize is used by every later method, so Initialize must run first, and the noise generator
 * persists between frames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

using NiVE2.Utils;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    [UseLayer]
    [SimulationEffect]
    public class SphereGrid : EffectBase
    {
        /// <summary>
        /// Host layer captured in Initialize. GetDefaultProperty reads its image bounds, GetControl
        /// and ApplyLayerMap read its composition, and ProcessingImage uses its ResolutionRate to
        /// turn pixel sizes into frame-width units.
        /// </summary>
        private ILayer l;

        /// <summary>
        /// Fractal noise source kept across frames. It starts with seed 0 and is rebuilt in
        /// ProcessingImage only when the フラクタルランダムシード property differs from its Seed, so unchanged
        /// frames reuse the same instance.
        /// </summary>
        private PerlinNoise4 noise;

        public override string PluginName
        {
            get
            {
                return "スフィアグリッド";
            }
        }

        public override string Author
        {
            get
            {
                return "Yuki Sample";
            }
        }

        public override string InfoLink
        {
            get
            {
                return "";
            }
        }

        public override string Description
        {
            get
            {
                return "格子状に配置した球を描画します。";
            }
        }

        public override string Category
        {
            get
            {
                return "シミュレーション";
            }
        }

        public override bool IsAudioEffect
        {
            get
            {
                return false;
            }
        }

        public override bool IsVideoEffect
        {
            get
            {
                return true;
            }
        }

        public override void Initialize(ILayer layer)
        {
            l = layer;
            // The seed here is only a starting value. It is replaced as soon as a frame asks for a
            // different fractal seed.
            noise = new PerlinNoise4(0);
        }

        /// <summary>
        /// Nothing is persisted per instance. The noise generator is rebuilt from the seed
        /// property, and everything else comes from the property set on each call.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {

        }

        /// <summary>
        /// Builds the default property list. The names given here are the keys that GetControl,
        /// ProcessingImage and ApplyLayerMap look up. Renaming one breaks those lookups, and each
        /// マップN slot must keep the suffixes レイヤー, マップ方向 and マップ that ApplyLayerMap appends to its
        /// prefix.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            SizeF size;
            {
                // Bounds at time 0 divided by ResolutionRate give the layer size in composition
                // pixels. For example, 320x240 at a rate of 0.5 gives 640x480. Those numbers
                // centre the default camera target, camera position and transform anchor and
                // position.
                RectangleF r = l.GetImageBounds(0.0);
                size = r.Size;
                size.Width /= (float)l.ResolutionRate;
                size.Height /= (float)l.ResolutionRate;
            }
            // Percent-style values (柔らかさ, 不透明度 and the フラクタル適用 amounts) are capped at 100 and
            // scaled by 0.01 or 2.55 in ProcessingImage. The particle counts allow 0, which makes
            // ProcessingImage return the image unchanged.
            return new PropertyBase[]
            {
                new VertexProperty("配置サイズ", new Vertex(300.0,300.0,100.0), double.MaxValue, 0.0),

                new NumberProperty("パーティクルX", 25, int.MaxValue, 0),
                new NumberProperty("パーティクルY", 25, int.MaxValue, 0),
                new NumberProperty("パーティクルZ", 1, int.MaxValue, 0),
                new RadianProperty("ねじれ", 0, 0.0),
                new NumberProperty("拡散", 0.0, double.MaxValue, 0.0),
                new NumberProperty("ランダムシード", 0, int.MaxValue, 0),

                new NumberProperty("パーティクルサイズ", 5.0, double.MaxValue, 0.0),

                new NumberProperty("柔らかさ", 50.0, 100.0, 0.0),
                new ColorProperty("カラー", Color.White),
                new NumberProperty("不透明度", 100.0, 100.0, 0.0),
                new SelectableProperty("ブレンドモード", 2, Util.BlendMode),

                new NumberProperty("フラクタル適用サイズ", 0.0, 100.0, 0.0),
                new VertexProperty("フラクタル適用ディスプレースメント", new Vertex(), double.MaxValue, double.MinValue),
                new NumberProperty("フラクタル適用不透明度", 0.0, 100.0, 0.0),
                new NumberProperty("フラクタル適用拡散", 0.0, 100.0, 0.0),

                new NumberProperty("複雑度", 6, 20, 1),
                new VertexProperty("フラクタルスケール", new Vertex(100.0,100.0,100.0), double.MaxValue, double.MinValue),
                new VertexProperty("フラクタル位置", new Vertex(), double.MaxValue, double.MinValue),
                new RadianProperty("展開", 0, 0.0),
                new NumberProperty("振幅調整", 1.0, 2.0, 0.0001),
                new NumberProperty("基準値", 0.0, 20.0, -20.0),
                new NumberProperty("最大", 1.0, 10.0, 0.0),
                new NumberProperty("最小", -1.0, 0.0, -10.0),
                new NumberProperty("フラクタルランダムシード", 0, int.MaxValue, 0),

                new GraphValueMapAddableProperty("グラフマップ"),
                new LayerSelectableProperty("マップ1レイヤー"),
                new SelectableProperty("マップ1マップ方向", 0, "なし", "XY", "XZ", "YZ"),
                new LayerMapAddableProperty("マップ1マップ"),
                new LayerSelectableProperty("マップ2レイヤー"),
                new SelectableProperty("マップ2マップ方向", 0, "なし", "XY", "XZ", "YZ"),
                new LayerMapAddableProperty("マップ2マップ"),
                new LayerSelectableProperty("マップ3レイヤー"),
                new SelectableProperty("マップ3マップ方向", 0, "なし", "XY", "XZ", "YZ"),
                new LayerMapAddableProperty("マップ3マップ"),
                new LayerSelectableProperty("マップ4レイヤー"),
                new SelectableProperty("マップ4マップ方向", 0, "なし", "XY", "XZ", "YZ"),
                new LayerMapAddableProperty("マップ4マップ"),

                new BooleanProperty("コンポジションカメラ", false),
                new VertexProperty("カメラ目標点", new Vertex(size.Width * 0.5, size.Height * 0.5, 0.0), double.MaxValue, double.MinValue),
                new VertexProperty("カメラ位置", new Vertex(size.Width * 0.5, size.Height * 0.5, -888.9), double.MaxValue, double.MinValue),
                new RadianProperty("カメラX回転", 0, 0.0),
                new RadianProperty("カメラY回転", 0, 0.0),
                new RadianProperty("カメラZ回転", 0, 0.0),
                new NumberProperty("ズーム", 888.9, double.MaxValue, 1.0),

                new VertexProperty("トランスフォームアンカーポイント", new Vertex(size.Width * 0.5, size.Height * 0.5, 0.0), double.MaxValue, double.MinValue),
                new VertexProperty("トランスフォーム位置", new Vertex(size.Width * 0.5, size.Height * 0.5, 0.0), double.MaxValue, double.MinValue),
                new VertexProperty("トランスフォームスケール", new Vertex(100.0, 100.0, 100.0), double.MaxValue, double.MinValue),
                new RadianProperty("トランスフォームX回転", 0, 0.0),
                new RadianProperty("トランスフォームY回転", 0, 0.0),
                new RadianProperty("トランスフォームZ回転", 0, 0.0),

                new SelectableProperty("スーパーサンプリング", 0, "x1", "x2", "x3", "x4"),
                new BooleanProperty("イメージと合成", false)
            };
        }

        /// <summary>
        /// Builds the editor controls. Each control is bound to a property by the same name, and
        /// LabelName sets a shorter caption shown inside its nest. Every PropertyNestBeginControl
        /// needs a matching PropertyNestEndControl in the returned array; the フラクタルノイズ group
        /// contains a nested 設定 group, and the レイヤーマップ group contains one nested group per map
        /// slot.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            VertexPropertyEditControl cSize = new VertexPropertyEditControl("配置サイズ", 1.0, VertexPropertyEditControlType.Vertex);
            VertexPropertyEditControl cAnc = new VertexPropertyEditControl("トランスフォームアンカーポイント");
            VertexPropertyEditControl cPos = new VertexPropertyEditControl("トランスフォーム位置");
            VertexPropertyEditControl cScale = new VertexPropertyEditControl("トランスフォームスケール");
            VertexPropertyEditControl cAimPos = new VertexPropertyEditControl("カメラ目標点");
            VertexPropertyEditControl cPos1 = new VertexPropertyEditControl("カメラ位置");
            VertexPropertyEditControl cfPos = new VertexPropertyEditControl("フラクタル位置");
            VertexPropertyEditControl cfScale = new VertexPropertyEditControl("フラクタルスケール");
            VertexPropertyEditControl cfdp = new VertexPropertyEditControl("フラクタル適用ディスプレースメント");
            NumberPropertyEditControl cfSeed = new NumberPropertyEditControl("フラクタルランダムシード");
            NumberPropertyEditControl cfsize = new NumberPropertyEditControl("フラクタル適用サイズ", 1.0, NumberPropertyEditControlType.Double);
            NumberPropertyEditControl cfeff = new NumberPropertyEditControl("フラクタル適用不透明度", 1.0, NumberPropertyEditControlType.Double);
            NumberPropertyEditControl cfdisperse = new NumberPropertyEditControl("フラクタル適用拡散", 1.0, NumberPropertyEditControlType.Double);
            RadianPropertyEditControl cAngX = new RadianPropertyEditControl("トランスフォームX回転");
            RadianPropertyEditControl cAngY = new RadianPropertyEditControl("トランスフォームY回転");
            RadianPropertyEditControl cAngZ = new RadianPropertyEditControl("トランスフォームZ回転");
            RadianPropertyEditControl cAngX1 = new RadianPropertyEditControl("カメラX回転");
            RadianPropertyEditControl cAngY1 = new RadianPropertyEditControl("カメラY回転");
            RadianPropertyEditControl cAngZ1 = new RadianPropertyEditControl("カメラZ回転");
            // The four layer pickers list layers of the host layer's composition, which is why
            // Initialize must have set l before this runs.
            LayerSelectablePropertyEditControl cTransparent = new LayerSelectablePropertyEditControl("マップ1レイヤー", l.Composition, true, false, true, false);
            LayerSelectablePropertyEditControl cTransparent2 = new LayerSelectablePropertyEditControl("マップ2レイヤー", l.Composition, true, false, true, false);
            LayerSelectablePropertyEditControl cTransparent3 = new LayerSelectablePropertyEditControl("マップ3レイヤー", l.Composition, true, false, true, false);
            LayerSelectablePropertyEditControl cTransparent4 = new LayerSelectablePropertyEditControl("マップ4レイヤー", l.Composition, true, false, true, false);
            SelectablePropertyEditControl ctransparentsdr = new SelectablePropertyEditControl("マップ1マップ方向");
            SelectablePropertyEditControl ctransparentsdr2 = new SelectablePropertyEditControl("マップ2マップ方向");
            SelectablePropertyEditControl ctransparentsdr3 = new SelectablePropertyEditControl("マップ3マップ方向");
            SelectablePropertyEditControl ctransparentsdr4 = new SelectablePropertyEditControl("マップ4マップ方向");
            AddablePropertyEditControl ctransparentmap = new AddablePropertyEditControl("マップ1マップ", typeof(LayerMapAddableProperty));
            AddablePropertyEditControl ctransparentmap2 = new AddablePropertyEditControl("マップ2マップ", typeof(LayerMapAddableProperty));
            AddablePropertyEditControl ctransparentmap3 = new AddablePropertyEditControl("マップ3マップ", typeof(LayerMapAddableProperty));
            AddablePropertyEditControl ctransparentmap4 = new AddablePropertyEditControl("マップ4マップ", typeof(LayerMapAddableProperty));
            cSize.LabelName = "サイズ";
            cAnc.LabelName = "アンカーポイント";
            cPos.LabelName = "位置";
            cScale.LabelName = "スケール";
            cAimPos.LabelName = "目標点";
            cPos1.LabelName = "位置";
            cfdp.LabelName = "ディスプレースメント";
            cfPos.LabelName = "位置";
            cfScale.LabelName = "スケール";
            cfSeed.LabelName = "ランダムシード";
            cfdisperse.LabelName = "拡散";
            cfsize.LabelName = "サイズ";
            cfeff.LabelName = "不透明度";
            cAngX.LabelName = "X回転";
            cAngY.LabelName = "Y回転";
            cAngZ.LabelName = "Z回転";
            cAngX1.LabelName = "X回転";
            cAngY1.LabelName = "Y回転";
            cAngZ1.LabelName = "Z回転";
            cTransparent.LabelName = "マップレイヤー";
            cTransparent2.LabelName = "マップレイヤー";
            cTransparent3.LabelName = "マップレイヤー";
            cTransparent4.LabelName = "マップレイヤー";
            ctransparentsdr.LabelName = "マップ方向";
            ctransparentsdr2.LabelName = "マップ方向";
            ctransparentsdr3.LabelName = "マップ方向";
            ctransparentsdr4.LabelName = "マップ方向";
            ctransparentmap.LabelName = "マップ";
            ctransparentmap2.LabelName = "マップ";
            ctransparentmap3.LabelName = "マップ";
            ctransparentmap4.LabelName = "マップ";
            // Controls appear in array order. Those created above are inserted by variable, so the
            // caption changes made on them take effect.
            return new PropertyEditControlBase[]
            {
                new PropertyNestBeginControl("配置"),
                cSize,
                new NumberPropertyEditControl("パーティクルX", 1.0, NumberPropertyEditControlType.Int),
                new NumberPropertyEditControl("パーティクルY", 1.0, NumberPropertyEditControlType.Int),
                new NumberPropertyEditControl("パーティクルZ", 1.0, NumberPropertyEditControlType.Int),
                new RadianPropertyEditControl("ねじれ"),
                new NumberPropertyEditControl("拡散", 1.0, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("ランダムシード", 1.0, NumberPropertyEditControlType.Int),
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("パーティクル"),
                new NumberPropertyEditControl("パーティクルサイズ", 1.0, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("柔らかさ", 1.0, NumberPropertyEditControlType.Double),
                new ColorPropertyEditControl("カラー"),
                new NumberPropertyEditControl("不透明度", 1.0, NumberPropertyEditControlType.Double),
                new SelectablePropertyEditControl("ブレンドモード"),
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("フラクタルノイズ"),
                cfsize,
                cfdp,
                cfeff,
                cfdisperse,

                new PropertyNestBeginControl("設定"),
                new NumberPropertyEditControl("複雑度", 1.0, NumberPropertyEditControlType.Int),
                cfScale,
                cfPos,
                new RadianPropertyEditControl("展開"),
                new NumberPropertyEditControl("振幅調整", 0.01, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("基準値", 0.01, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("最大", 0.01, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("最小", 0.01, NumberPropertyEditControlType.Double),
                cfSeed,
                new PropertyNestEndControl(),

                new PropertyNestEndControl(),

                new AddablePropertyEditControl("グラフマップ", typeof(GraphValueMapAddableProperty)),

                new PropertyNestBeginControl("レイヤーマップ"),

                new PropertyNestBeginControl("マップ1"),
                cTransparent,
                ctransparentsdr,
                ctransparentmap,
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("マップ2"),
                cTransparent2,
                ctransparentsdr2,
                ctransparentmap2,
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("マップ3"),
                cTransparent3,
                ctransparentsdr3,
                ctransparentmap3,
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("マップ4"),
                cTransparent4,
                ctransparentsdr4,
                ctransparentmap4,
                new PropertyNestEndControl(),

                new PropertyNestEndControl(),

                new PropertyNestBeginControl("カメラ"),
                new BooleanPropertyEditControl("コンポジションカメラ"),
                cAimPos,
                cPos1,
                cAngX1,
                cAngY1,
                cAngZ1,
                new NumberPropertyEditControl("ズーム", 0.1, NumberPropertyEditControlType.Double),
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("トランスフォーム"),
                cAnc,
                cPos,
                cScale,
                cAngX,
                cAngY,
                cAngZ,
                new PropertyNestEndControl(),
                
                new SelectablePropertyEditControl("スーパーサンプリング"),
                new BooleanPropertyEditControl("イメージと合成")
            };
        }

        /// <summary>
        /// The region of interest is returned unchanged, so this effect neither grows nor shrinks
        /// the area the host asks it to render.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string,PropertyBase> property, double time)
        {
            return roi;
        }

        /// <summary>
        /// Renders the sphere grid for one frame. Positions, radii and dispersion distances are
        /// expressed in units where the frame width is 1, which is why pixel-based properties are
        /// divided by drawableSizeX. Each later stage multiplies or offsets the per-sphere factors
        /// left by the earlier ones, so the order graph maps, layer maps, fractal, then dispersion
        /// is part of the result.
        /// </summary>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            int x = ((NumberProperty)property["パーティクルX"]).Int32Value;
            int y = ((NumberProperty)property["パーティクルY"]).Int32Value;
            int z = ((NumberProperty)property["パーティクルZ"]).Int32Value;
            double size = ((NumberProperty)property["パーティクルサイズ"]).DoubleValue;
            // A zero count on any axis, or a zero particle size, skips rendering entirely and
            // returns the input image untouched, without clearing it.
            if (x > 0 && y > 0 && z > 0 && size > 0.0)
            {
                NBitmap work = null;
                // When compositing with the image, spheres are drawn into a fresh transparent
                // bitmap of the same size. That bitmap is drawn over the input at the end and
                // disposed.
                if (((BooleanProperty)property["イメージと合成"]).Boolean)
                {
                    //画像合成が有効な場合はイメージと同じサイズで作成し直す。
                    CacheManager.Manager.DemandTemporalMemory((long)image.DataSize);
                    work = new NBitmap(image.Width, image.Height);
                    CacheManager.Manager.AddWeakCache(work, work.DataSize);
                }
                else
                {
                    // Without compositing, the renderer draws straight into the input. Only the
                    // ROI is cleared to transparent first, using a stride of Width << 2 for four
                    // bytes per pixel.
                    work = image;
                    image.GetData().FillRect(Color.Transparent.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width << 2);
                }

                //カメラ
                ReadOnlyDictionary<string, PropertyBase> cameraProp = null;
                Matrix4D view = new Matrix4D();
                SizeF imageSize = image.Size;
                // The width-to-height ratio goes to the perspective projection. Its inverse,
                // height over width, is used below as the renderer's aspect and as the vertical
                // extent of the placement space.
                double aspect = (double)imageSize.Width / (double)imageSize.Height;
                // The frame width in composition pixels. For example, a 320-pixel-wide image at
                // ResolutionRate 0.5 gives 640. This is the divisor that turns pixel properties
                // into frame-width units.
                double drawableSizeX = imageSize.Width / l.ResolutionRate;
                // 柔らかさ is 0 to 100 and becomes 0 to 1, passed unchanged to every AddSphere call.
                double softness = ((NumberProperty)property["柔らかさ"]).DoubleValue * 0.01;
                Color color = ((ColorProperty)property["カラー"]).Color;
                // Opacity percent becomes an alpha on the 0 to 255 scale: 100 gives 255 and 50
                // gives 127.5. Later stages multiply this value, and it is rounded to a byte only
                // when the sphere is added.
                float alpha = ((NumberProperty)property["不透明度"]).SingleValue * 2.55f;
                double twist = ((RadianProperty)property["ねじれ"]).ToAngle();
                // 拡散 is given in composition pixels. With 拡散 = 64 and width 640, each sphere may
                // be offset by up to ±0.05 frame widths per axis before per-sphere scaling.
                double disperse = ((NumberProperty)property["拡散"]).DoubleValue / drawableSizeX;
                // Particle size is treated as a diameter in pixels and becomes a radius in
                // frame-width units. For example, 5 / (640 × 2) = 0.0039.
                size /= drawableSizeX * 2.0;
                // Three camera sources are possible: the composition's active camera layer, the
                // composition's default camera when none is active, or the effect's own カメラ
                // properties. Every branch must leave a dictionary containing ズーム, because the
                // projection below reads cameraProp["ズーム"].
                if (((BooleanProperty)property["コンポジションカメラ"]).Boolean)
                {
                    // For a camera layer, the parent chain's 3D transform is inverted and passed
                    // to CreateCameraMatrix together with the camera's parent matrix. This lets a
                    // parented camera's placement affect the view.
                    ILayer cLayer = l.Composition.GetActiveCamera(time);
                    if (cLayer != null)
                    {
                        cameraProp = cLayer.GetLayerProperty(time);
                        Matrix4D camera = new Matrix4D();
                        MatrixUtil.TransformLayer3D(cLayer.ParentLayer, camera, drawableSizeX, time);
                        camera.Invert();
                        view.Multiple(MatrixUtil.CreateCameraMatrix(cameraProp, drawableSizeX, camera, cLayer.GetParentMatrix3D()));
                    }
                    else
                    {
                        cameraProp = l.Composition.GetDefaultCameraProperty();
                        view.Multiple(MatrixUtil.CreateCameraMatrix(cameraProp, drawableSizeX, null));
                    }
                }
                else
                {
                    // The effect's camera properties are re-keyed to the names a camera layer's
                    // properties use (位置, 目標点, X回転 and so on), so the same CreateCameraMatrix call
                    // can read them.
                    cameraProp = new ReadOnlyDictionary<string, PropertyBase>
                        (
                            new Dictionary<string, PropertyBase>
                            {
                                {"位置", property["カメラ位置"]},
                                {"目標点", property["カメラ目標点"]},
                                {"X回転", property["カメラX回転"]},
                                {"Y回転", property["カメラY回転"]},
                                {"Z回転", property["カメラZ回転"]},
                                {"ズーム", property["ズーム"]}
                            }
                        );
                    view.Multiple(MatrixUtil.CreateCameraMatrix(cameraProp, drawableSizeX, null));
                }

                //トランスフォーム
                Matrix4D model;
                {
                    // The transform properties are re-keyed to layer property names for
                    // TransformLayer3D in the same way.
                    Dictionary<string, PropertyBase> tProp = new Dictionary<string, PropertyBase>();
                    tProp.Add("アンカーポイント", property["トランスフォームアンカーポイント"]);
                    tProp.Add("位置", property["トランスフォーム位置"]);
                    tProp.Add("スケール", property["トランスフォームスケール"]);
                    tProp.Add("X回転", property["トランスフォームX回転"]);
                    tProp.Add("Y回転", property["トランスフォームY回転"]);
                    tProp.Add("Z回転", property["トランスフォームZ回転"]);
                    model = new Matrix4D();
                    MatrixUtil.TransformLayer3D(model, drawableSizeX, new ReadOnlyDictionary<string, PropertyBase>(tProp));
                    // The view is multiplied in after the model transform, so the renderer
                    // receives one combined matrix for transform and camera.
                    model.Multiple(view);
                }

                //描画設定
                SphereRenderer renderer = new SphereRenderer(work);
                renderer.Model = model;
                // The vertical field of view is derived from zoom. For example, with a height of
                // 480 pixels at rate 1 and zoom 888.9, atan(240 / 888.9) ≈ 15.1°, and doubling
                // gives about 30.2°. The constant is π/180, converting radians to degrees. The far
                // plane is double.MaxValue, so depth is only limited by NearZ.
                renderer.World = MatrixUtil.Perspective(Math.Atan(imageSize.Height / l.ResolutionRate / ((NumberProperty)cameraProp["ズーム"]).DoubleValue * 0.5) / 0.017453292519943295 * 2.0, aspect, double.MaxValue, ScanlineRenderingObject.NearZ);
                renderer.Blend = Util.GetBlendMethod(((SelectableProperty)property["ブレンドモード"]).Selected);
                renderer.Clip = roi.Interest;
                // The renderer's aspect is height over width, for example 0.75 for 640x480,
                // matching the vertical span used for oy below.
                renderer.Aspect = (double)imageSize.Height / (double)imageSize.Width;
                // The selected index 0 to 3 becomes a sampling factor of 1 to 4.
                renderer.SuperSampling = ((SelectableProperty)property["スーパーサンプリング"]).Selected + 1;

                //配置サイズから距離を計算
                Vertex v = ((VertexProperty)property["配置サイズ"]).VertexValue;
                // Spacing per cell in frame-width units. For 配置サイズ X = 300, width 640 and 25
                // columns, dx = 300 / 640 / 25 = 0.01875. dy is additionally multiplied by
                // height/width; for a 480-pixel height that gives 0.0140625.
                double dx = v.X / drawableSizeX / (double)x;
                double dy = v.Y / drawableSizeX / (double)y * imageSize.Height / imageSize.Width;
                double dz = v.Z / drawableSizeX / (double)z;
                // ox centres the columns horizontally. For example, (1 − 0.01875 × 25) × 0.5 =
                // 0.265625, so column 0 sits at 0.265625 + 0.009375.
                double ox = (1.0 - dx * (double)x) * 0.5;
                // oy centres the rows inside a vertical span of height/width. For example, (0.75 −
                // 0.0140625 × 25) × 0.5 ≈ 0.1992.
                double oy = ((double)imageSize.Height / (double)imageSize.Width - dy * (double)y) * 0.5;
                // Depth layers start at −dz·z/2 and step by dz. With 100 pixels depth, one layer
                // and width 640, oz = −0.078125 and that single layer sits there.
                double oz = dz * (double)z * -0.5;

                //色
                byte blue = color.R;
                byte green = color.G;
                byte red = color.B;

                // The layout is data[z][y][x]. Every later stage indexes in that order, and
                // ApplyLayerMap derives grid dimensions from data.Length, data[0].Length and
                // data[0][0].Length.
                SphereData[][][] data = new SphereData[z][][];
                // A nonzero twist rotates each column about the X axis by an angle that depends on
                // its column index. Without twist, positions are simply offset by ox, oy and oz.
                if (twist != 0.0)
                {
                    // This divides the twist by −x, giving the per-column step. Column tx is then
                    // rotated by that step times (x − tx − 0.5). With twist T and 25 columns,
                    // column 0 turns −0.98T and column 24 turns −0.02T.
                    twist /= (double)-x;
                    // One matrix per column. It moves the vertical centre of the grid to the
                    // origin, rotates, then applies ox, oy and oz and moves the centre back. The
                    // rotation pivot is therefore the grid's vertical centre at the first depth
                    // layer.
                    Matrix4D[] twerper = new Matrix4D[x];
                    for (int tx = 0; tx < twerper.Length; tx++)
                    {
                        twerper[tx] = new Matrix4D();
                        twerper[tx].Translate(0.0, dy * (double)y * -0.5, 0.0);
                        twerper[tx].Rotate(twist * ((double)x - (double)tx - 0.5), 0.0, 0.0);
                        twerper[tx].Translate(ox, dy * (double)y * 0.5 + oy, oz);
                    }
                    for (int tz = 0; tz < z; tz++)
                    {
                        SphereData[][] zd = new SphereData[y][];
                        // In the twisted path, lz and ly omit oz and oy, because the column matrix
                        // applies them after rotating.
                        double lz = dz * (double)tz;
                        for (int ty = 0; ty < y; ty++)
                        {
                            SphereData[] yd = new SphereData[x];
                            double ly = dy * ((double)ty + 0.5);
                            for (int tx = 0; tx < x; tx++)
                            {
                                yd[tx] = new SphereData();
                                // Colour bytes are stored blue, green, red, alpha, because the
                                // variable called red holds color.B. This matches the pixel bytes
                                // ApplyLayerMap block-copies in, and the AddSphere calls read them
                                // back as Color[2], [1], [0] for R, G, B.
                                yd[tx].Color = new byte[] { red, green, blue, 255 };
                                // Disperse and Fractal start at 1 as multipliers. Graph and layer
                                // maps scale them per sphere, and the fractal and dispersion
                                // stages use them as per-sphere strength.
                                yd[tx].Disperse = 1.0;
                                yd[tx].Fractal = 1.0;
                                yd[tx].Position = twerper[tx].Transform(new Vertex(dx * ((double)tx + 0.5), ly, lz));
                                yd[tx].Radius = size;
                                yd[tx].Transparent = alpha;
                            }
                            zd[ty] = yd;
                        }
                        data[tz] = zd;
                    }
                }
                else
                {
                    for (int tz = 0; tz < z; tz++)
                    {
                        SphereData[][] z1 = new SphereData[y][];
                        double lz = dz * (double)tz + oz;
                        for (int ty = 0; ty < y; ty++)
                        {
                            SphereData[] y1 = new SphereData[x];
                            double ly = dy * ((double)ty + 0.5) + oy;
                            for (int tx = 0; tx < x; tx++)
                            {
                                y1[tx] = new SphereData();
                                y1[tx].Color = new byte[] { red, green, blue, 255 };
                                y1[tx].Disperse = 1.0;
                                y1[tx].Fractal = 1.0;
                                y1[tx].Position = new Vertex(dx * ((double)tx + 0.5) + ox, ly, lz);
                                y1[tx].Radius = size;
                                y1[tx].Transparent = alpha;
                            }
                            z1[ty] = y1;
                        }
                        data[tz] = z1;
                    }
                }

                // Graph maps are applied in list order. Each set picks an axis and gets one
                // interpolated value per sphere along that axis; every sphere in the same column,
                // row or layer receives the same value.
                foreach (PropertySetBase gps in ((GraphValueMapAddableProperty)property["グラフマップ"]).Properties)
                {
                    // Each supported set type builds one per-sphere action taking an index along
                    // the chosen axis. It stays null for unknown set types or direction 0, and
                    // then the set is skipped.
                    Action<int, SphereData> sort = null;
                    int map = 0;
                    if (gps is TransparentMapPropertySet)
                    {
                        TransparentMapPropertySet prop = (TransparentMapPropertySet)gps;
                        float[] transparent = null;
                        // The direction is stored in map so the loop below knows which grid index
                        // to pass. Here 1 means x, 2 means y, 3 means z, and the array length
                        // matches that axis's count.
                        switch (map = prop.MapDirection.Selected)
                        {
                            case 1:
                                transparent = prop.GraphValue.GetInterpolatedValue(x, 1f);
                                break;
                            case 2:
                                transparent = prop.GraphValue.GetInterpolatedValue(y, 1f);
                                break;
                            case 3:
                                transparent = prop.GraphValue.GetInterpolatedValue(z, 1f);
                                break;
                        }
                        if (transparent != null)
                        {
                            Action<int, SphereData> a = delegate(int index, SphereData d)
                            {
                                // Multiplies rather than replaces, so several opacity graph sets
                                // compound. A graph value of 0.5 halves the 0 to 255 alpha.
                                d.Transparent *= transparent[index];
                            };
                            sort = a;
                        }
                    }
                    else if (gps is SizeMapPropertySet)
                    {
                        SizeMapPropertySet prop = (SizeMapPropertySet)gps;
                        float[] transparent = null;
                        switch (map = prop.MapDirection.Selected)
                        {
                            case 1:
                                transparent = prop.GraphValue.GetInterpolatedValue(x, 1f);
                                break;
                            case 2:
                                transparent = prop.GraphValue.GetInterpolatedValue(y, 1f);
                                break;
                            case 3:
                                transparent = prop.GraphValue.GetInterpolatedValue(z, 1f);
                                break;
                        }
                        if (transparent != null)
                        {
                            Action<int, SphereData> a = delegate(int index, SphereData d)
                            {
                                d.Radius *= transparent[index];
                            };
                            sort = a;
                        }
                    }
                    else if (gps is DisperseMapPropertySet)
                    {
                        DisperseMapPropertySet prop = (DisperseMapPropertySet)gps;
                        float[] transparent = null;
                        switch (map = prop.MapDirection.Selected)
                        {
                            case 1:
                                transparent = prop.GraphValue.GetInterpolatedValue(x, 1f);
                                break;
                            case 2:
                                transparent = prop.GraphValue.GetInterpolatedValue(y, 1f);
                                break;
                            case 3:
                                transparent = prop.GraphValue.GetInterpolatedValue(z, 1f);
                                break;
                        }
                        if (transparent != null)
                        {
                            Action<int, SphereData> a = delegate(int index, SphereData d)
                            {
                                d.Disperse *= transparent[index];
                            };
                            sort = a;
                        }
                    }
                    else if (gps is FractalMapPropertySet)
                    {
                        FractalMapPropertySet prop = (FractalMapPropertySet)gps;
                        float[] transparent = null;
                        switch (map = prop.MapDirection.Selected)
                        {
                            case 1:
                                transparent = prop.GraphValue.GetInterpolatedValue(x, 1f);
                                break;
                            case 2:
                                transparent = prop.GraphValue.GetInterpolatedValue(y, 1f);
                                break;
                            case 3:
                                transparent = prop.GraphValue.GetInterpolatedValue(z, 1f);
                                break;
                        }
                        if (transparent != null)
                        {
                            Action<int, SphereData> a = delegate(int index, SphereData d)
                            {
                                d.Fractal *= transparent[index];
                            };
                            sort = a;
                        }
                    }
                    else if (gps is ColorMapPropertySet)
                    {
                        ColorMapPropertySet prop = (ColorMapPropertySet)gps;
                        byte lred = prop.Color.R;
                        byte lgreen = prop.Color.G;
                        byte lblue = prop.Color.B;
                        byte[] transparent = null;
                        switch (map = prop.MapDirection.Selected)
                        {
                            case 1:
                                // Colour graph values are sampled on a 0 to 255 scale and rounded
                                // to bytes, giving a blend amount per index instead of a
                                // multiplier.
                                transparent = Array.ConvertAll<float, byte>(prop.GraphValue.GetInterpolatedValue(x, 255f), (Converter<float, byte>)Util.RoundToEvenByte);
                                break;
                            case 2:
                                transparent = Array.ConvertAll<float, byte>(prop.GraphValue.GetInterpolatedValue(y, 255f), (Converter<float, byte>)Util.RoundToEvenByte);
                                break;
                            case 3:
                                transparent = Array.ConvertAll<float, byte>(prop.GraphValue.GetInterpolatedValue(z, 255f), (Converter<float, byte>)Util.RoundToEvenByte);
                                break;
                        }
                        if (transparent != null)
                        {
                            Action<int, SphereData> a = delegate(int index, SphereData d)
                            {
                                // Blends the sphere's colour bytes with this set's colour, using
                                // the graph byte at this index as the amount. The sphere's alpha,
                                // held in Transparent, is not changed.
                                Blend.Normal(d.Color, lred, lgreen, lblue, transparent[index], 0);
                            };
                            sort = a;
                        }
                    }
                    // Walks the whole grid once per set. The index handed to the action depends on
                    // the direction captured in map.
                    if (sort != null)
                    {
                        for (int zz = 0; zz < data.Length; zz++)
                        {
                            SphereData[][] data1 = data[zz];
                            for (int yy = 0; yy < data1.Length; yy++)
                            {
                                SphereData[] data2 = data1[yy];
                                for (int xx = 0; xx < data2.Length; xx++)
                                {
                                    switch (map)
                                    {
                                        case 1:
                                            sort(xx, data2[xx]);
                                            break;
                                        case 2:
                                            sort(yy, data2[xx]);
                                            break;
                                        case 3:
                                            sort(zz, data2[xx]);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                //レイヤーマスク&フラクタル調整を適用
                ApplyLayerMap(data, property, "マップ1", time, drawableSizeX);
                // All four layer-map slots run after the graph maps and before the fractal stage.
                // A slot whose direction is 0 or whose map list is empty does nothing.
                ApplyLayerMap(data, property, "マップ2", time, drawableSizeX);
                ApplyLayerMap(data, property, "マップ3", time, drawableSizeX);
                ApplyLayerMap(data, property, "マップ4", time, drawableSizeX);
                {
                    // The fractal stage runs after the maps because it scales its effect by each
                    // sphere's Fractal factor, which graph and layer maps may have set.
                    double fsize = ((NumberProperty)property["フラクタル適用サイズ"]).DoubleValue * 0.01;
                    double fdisperse = ((NumberProperty)property["フラクタル適用拡散"]).DoubleValue * 0.01;
                    float feff = ((NumberProperty)property["フラクタル適用不透明度"]).SingleValue * 0.01f;
                    Vertex fdp = ((VertexProperty)property["フラクタル適用ディスプレースメント"]).VertexValue;
                    // All the fractal strengths at zero skip noise evaluation entirely.
                    if (fsize > 0.0 || fdisperse > 0.0 || feff > 0f || fdp.X != 0.0 || fdp.Y != 0.0 || fdp.Z != 0.0)
                    {
                        int fractalSeed = ((NumberProperty)property["フラクタルランダムシード"]).Int32Value;
                        // Rebuilding only on a seed change keeps the same generator across frames.
                        // The noise field therefore stays stable until the seed property is
                        // edited.
                        if (noise.Seed != fractalSeed)
                        {
                            noise = new PerlinNoise4(fractalSeed);
                        }
                        // The Z displacement is negated, as is the layer-map Z move, and then
                        // converted from pixels to frame-width units.
                        fdp.Z *= -1.0;
                        fdp.Multiple(1.0 / drawableSizeX);
                        // The scale factor for noise coordinates, from the larger ROI image side
                        // in composition pixels. For example, a size of 640 gives ceil(log2 640) =
                        // 10, and 10 / 640 = 0.015625.
                        double widthRate = Util.Ceiling(Math.Log(Util.Max(roi.ImageWidth, roi.ImageHeight) / l.ResolutionRate, 2.0)) / (Util.Max(roi.ImageWidth, roi.ImageHeight) / l.ResolutionRate);
                        double spread = ((RadianProperty)property["展開"]).Angle;
                        double baseValue = ((NumberProperty)property["基準値"]).DoubleValue;
                        double amp = ((NumberProperty)property["振幅調整"]).DoubleValue;
                        double max = ((NumberProperty)property["最大"]).DoubleValue;
                        double min = ((NumberProperty)property["最小"]).DoubleValue;
                        int complexity = ((NumberProperty)property["複雑度"]).Int32Value;
                        Vertex fPos = ((VertexProperty)property["フラクタル位置"]).VertexValue;
                        double fScaleX = ((VertexProperty)property["フラクタルスケール"]).X * 0.01;
                        double fScaleY = ((VertexProperty)property["フラクタルスケール"]).Y * 0.01;
                        double fScaleZ = ((VertexProperty)property["フラクタルスケール"]).Z * 0.01;
                        // The fractal position is scaled by the same factor, then offset by 1 on
                        // each axis.
                        fPos.Multiple(widthRate);
                        fPos.Add(new Vertex(1, 1, 1));
                        // Noise step per grid cell. For example, 300 / 25 × 0.015625 = 0.1875 in
                        // X. Because it is based on 配置サイズ rather than pixel positions, the noise
                        // pattern follows grid cells, not screen placement.
                        double cx = v.X / x * widthRate;
                        double cy = v.Y / y * widthRate;
                        double cz = v.Z / z * widthRate;
                        for (int zz = 0; zz < z; zz++)
                        {
                            double zzz = (fPos.Z + zz * cz) * fScaleZ;
                            SphereData[][] data1 = data[zz];
                            for (int yy = 0; yy < y; yy++)
                            {
                                double yyy = (fPos.Y + yy * cy) * fScaleY;
                                SphereData[] data2 = data1[yy];
                                for (int xx = 0; xx < x; xx++)
                                {
                                    // The noise minus 基準値 is clamped to the range −max to −min.
                                    // The defaults max = 1 and min = −1 give [−1, 1]. The result
                                    // is then scaled by the sphere's Fractal factor, so a map
                                    // value of 0 removes the fractal effect for that sphere.
                                    double fractal = Util.Max(Util.Min(noise.Fractal((fPos.X + xx * cx) * fScaleX, yyy, zzz, spread, complexity, amp) - baseValue, -min), -max) * data2[xx].Fractal;
                                    // Each strength reduces its target by fractal × amount and is
                                    // floored at 0. For example, fractal 0.5 with 100% size leaves
                                    // half the radius, and fractal −0.5 makes it 1.5 times larger.
                                    data2[xx].Disperse *= Util.Max(1.0 - fractal * fdisperse, 0.0);
                                    data2[xx].Transparent *= Util.Max(1f - (float)fractal * feff, 0f);
                                    // Spheres move opposite the displacement vector for positive
                                    // noise and along it for negative noise.
                                    data2[xx].Position = Vertex.Add(data2[xx].Position, Vertex.Multiple(fdp, -fractal));
                                    data2[xx].Radius *= Util.Max(1.0 - fractal * fsize, 0.0);
                                }
                            }
                        }
                    }
                }


                //ディスパース
                if (disperse > 0.0)
                {
                    // The generator is reseeded from ランダムシード on every frame, so offsets repeat
                    // identically from frame to frame for the same seed.
                    XorShift randomer = new XorShift(((NumberProperty)property["ランダムシード"]).Int32Value);
                    for (int zz = 0; zz < z; zz++)
                    {
                        SphereData[][] data1 = data[zz];
                        for (int yy = 0; yy < y; yy++)
                        {
                            SphereData[] data2 = data1[yy];
                            for (int xx = 0; xx < x; xx++)
                            {
                                // Random values are drawn only for spheres with alpha above 0.
                                // Changing one sphere's visibility therefore shifts the offsets of
                                // every sphere after it in z, y, x order.
                                if (data2[xx].Transparent > 0f)
                                {
                                    // Each component is centred on zero by subtracting 0.5, then
                                    // scaled by the sphere's Disperse factor and the global
                                    // disperse distance.
                                    Vertex v1 = new Vertex(randomer.NextDouble() - 0.5, randomer.NextDouble() - 0.5, randomer.NextDouble() - 0.5);
                                    v1.Multiple(data2[xx].Disperse * disperse);
                                    // Alpha is rounded from the accumulated Transparent value. RGB
                                    // comes from the B, G, R byte order. The offset position is
                                    // passed, and the stored Position is the starting point.
                                    renderer.AddSphere(VertexUtil.Add(ref data2[xx].Position, ref v1), data2[xx].Radius, softness, Color.FromArgb(Util.RoundToEvenByte(data2[xx].Transparent), (int)data2[xx].Color[2], (int)data2[xx].Color[1], (int)data2[xx].Color[0]));
                                }
                            }
                        }
                    }
                }
                else
                {
                    for (int zz = 0; zz < z; zz++)
                    {
                        SphereData[][] data1 = data[zz];
                        for (int yy = 0; yy < y; yy++)
                        {
                            SphereData[] data2 = data1[yy];
                            for (int xx = 0; xx < x; xx++)
                            {
                                // Without dispersion, spheres are skipped when either alpha or
                                // radius is not positive.
                                if (data2[xx].Transparent > 0f && data2[xx].Radius > 0.0)
                                {
                                    renderer.AddSphere(data2[xx].Position, data2[xx].Radius, softness, Color.FromArgb(Util.RoundToEvenByte(data2[xx].Transparent), (int)data2[xx].Color[2], (int)data2[xx].Color[1], (int)data2[xx].Color[0]));
                                }
                            }
                        }
                    }
                }
                // The spheres added above are drawn into the bitmap passed to the renderer's
                // constructor.
                renderer.Rasterize();

                if (((BooleanProperty)property["イメージと合成"]).Boolean)
                {
                    // The separate work bitmap is drawn over the input inside the ROI clip,
                    // without interpolation, and then disposed, since the input image is what is
                    // returned.
                    BlendableGraphics g = new BlendableGraphics(image) {Clip = roi.Interest, Interpolation = false};
                    g.DrawImage(work, new PointF());
                    work.Dispose();
                }
            }
            return image;
        }

        public override Byte[] ProcessingAudio(Byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {

        }

        /// <summary>
        /// Applies one layer-map slot to the grid. It fetches the chosen layer's image at this
        /// frame and resizes it so that one pixel corresponds to one sphere on the selected plane.
        /// It then runs every map set in the slot against those pixels. width is the frame width in
        /// composition pixels, used to scale displacement amounts.
        /// </summary>
        private void ApplyLayerMap(SphereData[][][] data, ReadOnlyDictionary<string, PropertyBase> property, string propertyName, double time, double width)
        {
            int map = ((SelectableProperty)property[propertyName + "マップ方向"]).Selected;
            // Direction 0 or an empty map list returns early, before any layer image is fetched.
            if (map > 0 && ((LayerMapAddableProperty)property[propertyName + "マップ"]).Properties.Length > 0)
            {
                // The effect time is converted to world time for fetching the source. If no image
                // is available, the slot does nothing.
                NBitmap layer = Util.GetSourceImage(l.Composition, ((LayerSelectableProperty)property[propertyName + "レイヤー"]).ItemCode, l.ToWorldTime(time));
                if (layer != null)
                {
                    //レイヤーサイズをパーティクルサイズに調整。
                    {
                        int x = 0;
                        int y = 0;
                        // Picks the plane's dimensions. Direction 1 (XY) uses columns by rows, 2
                        // (XZ) uses columns by depth layers, and 3 (YZ) uses rows by depth layers.
                        // The same pairing drives the final loops.
                        switch (map)
                        {
                            case 2:
                                x = data[0][0].Length;
                                y = data.Length;
                                break;
                            case 3:
                                x = data[0].Length;
                                y = data.Length;
                                break;
                            default:
                                x = data[0][0].Length;
                                y = data[0].Length;
                                break;
                        }
                        // Enlarging runs when the grid exceeds the image on either axis. Each axis
                        // is scaled by at most its own ratio and never below 1. For example, a
                        // 200x10 grid with a 100x50 layer gives a 200x50 bitmap with the layer
                        // stretched 2x horizontally. The shrink step below then reduces it to
                        // 200x10.
                        if (x > layer.Width || y > layer.Height) //拡大
                        {
                            //コーナー中央寄せ、中央復元時はマスクの意味がなくなるため
                            int tx = Util.Max(x, layer.Width);
                            int ty = Util.Max(y, layer.Height);
                            // Asks for 4 bytes per pixel of the enlarged bitmap before allocating
                            // it.
                            CacheManager.Manager.DemandTemporalMemory((long)(tx * ty * 4));
                            NBitmap i = new NBitmap(tx, ty);
                            CacheManager.Manager.AddWeakCache(i, i.DataSize);
                            BlendableGraphics g = new BlendableGraphics(i);
                            Matrix3D transform = new Matrix3D();
                            // The per-axis scale stays at least 1, so an axis where the layer is
                            // already large enough is not reduced here.
                            transform.Scale(Util.Max((float)x / (float)layer.Width, 1f), Util.Max((float)y / (float)layer.Height, 1f));
                            g.Transform = transform;
                            g.BlendMethod = 1;
                            g.DrawImage(layer, new PointF(Util.Min((float)(i.Width - layer.Width) * 0.5f, 0f), Util.Min((float)(i.Height - layer.Height) * 0.5f, 0f)));
                            layer.Dispose();
                            layer = i;
                        }
                        // Shrinking is a box average: every source pixel is added to one grid
                        // cell, and each cell is divided by its sample count.
                        if (layer.Width > x || layer.Height > y) //縮小
                        {
                            // 20 bytes per cell cover the four int channel sums (16 bytes) plus
                            // one int sample counter (4 bytes).
                            CacheManager.Manager.DemandTemporalMemory((long)(x * y * 20));
                            int[] csa = new int[x * y * 4];
                            int[] samplerCount = new int[csa.Length >> 2];
                            CacheManager.Manager.AddWeakCache(csa, (long)(csa.Length << 2));
                            CacheManager.Manager.AddWeakCache(samplerCount, (long)(samplerCount.Length << 2));
                            // xRate is grid width over layer width. For example, with a 100-pixel
                            // layer and 25 columns, xRate is 0.25, so source columns 0 to 3 land
                            // in cell 0 and columns 4 to 7 in cell 1.
                            float xRate = 1f / ((float)layer.Width / (float)x);
                            float yRate = 1f / ((float)layer.Height / (float)y);
                            byte[] srcData = layer.GetData();
                            float ly = 0f;
                            int ty = 0;
                            while (ty < layer.Height)
                            {
                                // Byte offset of the destination row, from the truncated
                                // accumulated y position.
                                int ta = ((int)ly * x) << 2;
                                float lx = 0f;
                                int tx = 0;
                                int srcArrayIndex = (ty * layer.Width) << 2;
                                while (tx < layer.Width)
                                {
                                    // The destination cell is the truncated accumulated x
                                    // position. Its four bytes receive this source pixel's four
                                    // bytes, and the counter at index/4 records one more sample.
                                    int index = ta + ((int)lx << 2);
                                    csa[index] += srcData[srcArrayIndex];
                                    csa[index + 1] += srcData[srcArrayIndex + 1];
                                    csa[index + 2] += srcData[srcArrayIndex + 2];
                                    csa[index + 3] += srcData[srcArrayIndex + 3];
                                    samplerCount[index >> 2]++;
                                    tx++;
                                    srcArrayIndex += 4;
                                    lx += xRate;
                                }
                                ty++;
                                ly += yRate;
                            }
                            CacheManager.Manager.DemandTemporalMemory((long)(csa.Length * 4));
                            NBitmap shrunk = new NBitmap(x, y);
                            CacheManager.Manager.AddWeakCache(shrunk, shrunk.DataSize);
                            byte[] lc = shrunk.GetData();
                            // Writes each cell's averaged channels. Integer division truncates, so
                            // sums of 255 + 254 over two samples give 254.
                            for (int cx = 0, sampIndex=0; cx < lc.Length; cx += 4,++sampIndex)
                            {
                                int samp = samplerCount[sampIndex];
                                lc[cx] = (byte)(csa[cx] / samp);
                                lc[cx + 1] = (byte)(csa[cx + 1] / samp);
                                lc[cx + 2] = (byte)(csa[cx + 2] / samp);
                                lc[cx + 3] = (byte)(csa[cx + 3] / samp);
                            }
                            layer.Dispose();
                            layer = shrunk;
                        }
                    }
                    // Pixel bytes of the resized image. The actions below index it as (y × Width +
                    // x) × 4 with the plane coordinates, and they read layer.Width after the
                    // resizing above so they see the final bitmap.
                    byte[] sourceData = layer.GetData();
                    foreach (PropertySetBase ps in ((LayerMapAddableProperty)property[propertyName + "マップ"]).Properties)
                    {
                        Action<int, int, SphereData> sort = null;
                        if (ps is ImageLayerMapPropertySet)
                        {
                            ImageLayerMapPropertySet prop = (ImageLayerMapPropertySet)ps;
                            // Channel choice: 1 copies colour and alpha, 2 only colour, 3 only
                            // alpha. Alpha replaces the sphere's Transparent rather than
                            // multiplying it, so opacity built up by graph maps is overwritten.
                            switch (prop.ApplyChannel.Selected)
                            {
                                case 1:
                                    Action<int, int, SphereData> a1 = delegate(int x, int y, SphereData sd)
                                    {
                                        int index = (y * layer.Width + x) << 2;
                                        // Copies three bytes into sphere colour bytes 0 to 2,
                                        // which here are the B, G, R positions, leaving the fourth
                                        // colour byte untouched.
                                        System.Buffer.BlockCopy(sourceData, index, sd.Color, 0, 3);
                                        sd.Transparent = sourceData[index + 3];
                                    };
                                    sort = a1;
                                    break;
                                case 2:
                                    Action<int, int, SphereData> a2 = delegate(int x, int y, SphereData sd)
                                    {
                                        int index = (y * layer.Width + x) << 2;
                                        System.Buffer.BlockCopy(sourceData, index, sd.Color, 0, 3);
                                    };
                                    sort = a2;
                                    break;
                                case 3:
                                    Action<int, int, SphereData> a3 = delegate(int x, int y, SphereData sd)
                                    {
                                        int index = (y * layer.Width + x) << 2;
                                        sd.Transparent = sourceData[index + 3];
                                    };
                                    sort = a3;
                                    break;
                            }
                        }
                        else if (ps is DisplacementLayerMapPropertySet)
                        {
                            DisplacementLayerMapPropertySet prop = (DisplacementLayerMapPropertySet)ps;
                            // Each axis reads its own channel through a chosen getter, so one
                            // image can drive X, Y and Z displacement from different channels.
                            GetMapData xgmp = ChannelData.GetMethod(prop.XSource.Selected);
                            GetMapData ygmp = ChannelData.GetMethod(prop.YSource.Selected);
                            GetMapData zgmp = ChannelData.GetMethod(prop.ZSource.Selected);
                            // Move amounts are pixels converted to frame-width units. Z is
                            // negated, as the fractal displacement Z is, so positive values use
                            // the same sign convention for both.
                            double xm = prop.XMove.DoubleValue / width;
                            double ym = prop.YMove.DoubleValue / width;
                            double zm = -prop.ZMove.DoubleValue / width;
                            Action<int, int, SphereData> a4 = delegate(int x, int y, SphereData sd)
                            {
                                int index = (y * layer.Width + x) << 2;
                                Vertex v = new Vertex(xgmp(sourceData, index) * xm, ygmp(sourceData, index) * ym, zgmp(sourceData, index) * zm);
                                sd.Position = VertexUtil.Add(ref sd.Position, ref v);
                            };
                            sort = a4;
                        }
                        else if (ps is SizeLayerMapPropertySet)
                        {
                            SizeLayerMapPropertySet prop = (SizeLayerMapPropertySet)ps;
                            GetMapData gmd = ChannelData.GetMethod(prop.Source.Selected);
                            Action<int, int, SphereData> a5 = delegate(int x, int y, SphereData sd)
                            {
                                int index = (y * layer.Width + x) << 2;
                                // Size, dispersion and fractal maps use a factor of (v + 1) / 2. A
                                // channel value of 1 keeps the factor, 0 halves it and −1 zeroes
                                // it.
                                sd.Radius *= (gmd(sourceData, index) + 1f) * 0.5f;
                            };
                            sort = a5;
                        }
                        else if (ps is DisperseLayerMapPropertySet)
                        {
                            DisperseLayerMapPropertySet prop = (DisperseLayerMapPropertySet)ps;
                            GetMapData gmd = ChannelData.GetMethod(prop.Source.Selected);
                            Action<int, int, SphereData> a6 = delegate(int x, int y, SphereData sd)
                            {
                                int index = (y * layer.Width + x) << 2;
                                sd.Disperse *= (gmd(sourceData, index) + 1f) * 0.5f;
                            };
                            sort = a6;
                        }
                        else if (ps is FractalLayerMapPropertySet)
                        {
                            FractalLayerMapPropertySet prop = (FractalLayerMapPropertySet)ps;
                            GetMapData gmd = ChannelData.GetMethod(prop.Source.Selected);
                            Action<int, int, SphereData> a7 = delegate(int x, int y, SphereData sd)
                            {
                                int index = (y * layer.Width + x) << 2;
                                sd.Fractal *= (gmd(sourceData, index) + 1f) * 0.5f;
                            };
                            sort = a7;
                        }
                        if (sort != null)
                        {
                            // The loops pass the plane coordinates that match the dimensions
                            // chosen for the resize, so pixel (x, y) of the resized image maps to
                            // the sphere at those indices.
                            switch (map)
                            {
                                // On the XZ plane every row y shares the same pixel, which is
                                // chosen by column and depth layer.
                                case 2:
                                    for (int zz = 0; zz < data.Length; zz++)
                                    {
                                        SphereData[][] data1 = data[zz];
                                        foreach (SphereData[] data2 in data1)
                                        {
                                            for (int xx = 0; xx < data2.Length; xx++)
                                            {
                                                sort(xx, zz, data2[xx]);
                                            }
                                        }
                                    }
                                    break;
                                // On the YZ plane every column shares the same pixel, which is
                                // chosen by row and depth layer.
                                case 3:
                                    for (int zz = 0; zz < data.Length; zz++)
                                    {
                                        SphereData[][] data1 = data[zz];
                                        for (int yy = 0; yy < data1.Length; yy++)
                                        {
                                            SphereData[] data2 = data1[yy];
                                            for (int xx = 0; xx < data2.Length; xx++)
                                            {
                                                sort(yy, zz, data2[xx]);
                                            }
                                        }
                                    }
                                    break;
                                default:
                                    for (int zz = 0; zz < data.Length; zz++)
                                    {
                                        SphereData[][] data1 = data[zz];
                                        for (int yy = 0; yy < data1.Length; yy++)
                                        {
                                            SphereData[] data2 = data1[yy];
                                            for (int xx = 0; xx < data2.Length; xx++)
                                            {
                                                sort(xx, yy, data2[xx]);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    // The source or resized bitmap is disposed only after every map set in the
                    // slot has run, because the actions read its width and data.
                    layer.Dispose();
                }
            }
        }
    }
}

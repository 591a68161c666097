/*
 * Renders a video layer as a grid of flat cards in 3D, and moves, turns and scales each card by
 * colour or alpha values sampled from up to two other layers of the composition. Initialize stores
 * the host layer, and GetDefaultProperty, GetControl and ProcessingImage all read it. The
 * properties built in GetDefaultProperty are looked up by the same names in ProcessingImage and
 * tied to edit controls in GetControl. ProcessingImage copies the frame as a texture, clears the
 * region of interest, and builds a camera, a perspective projection and a per-card model matrix.
 * It then has a ScanlineRenderer draw every card back into the frame, using Rotate for the axis
 * order and GetValue for the sampled values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// The effect draws a layer split into cards. It keeps no per-instance state apart from the
    /// layer handed to Initialize.
    /// </summary>
    [UseLayer]
    public class CardDance : EffectBase
    {
        /// <summary>
        /// Host layer, set by Initialize. GetDefaultProperty, GetControl and ProcessingImage all
        /// dereference it, so Initialize must run before any of them.
        /// </summary>
        ILayer l;

        public override string PluginName
        {
            get
            {
                return "カードダンス";
            }
        }

        public override string Author
        {
            get
            {
                return "sample-author";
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
                return "他のレイヤーを参照して分割したレイヤーをアニメーションします。";
            }
        }

        public override string Category
        {
            get
            {
                return "シミュレーション";
            }
        }

        /// <summary>
        /// Video only, so ProcessingAudio just returns its input.
        /// </summary>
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

        /// <summary>
        /// Keeps the layer for the later calls. Nothing else is prepared here.
        /// </summary>
        public override void Initialize(ILayer layer)
        {
            l = layer;
        }

        /// <summary>
        /// Builds the default property set. Each name here is the key ProcessingImage reads and the
        /// name a control in GetControl binds to, so renaming one means renaming it in all three
        /// places.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            // Takes the layer's bounds at time 0 and divides by ResolutionRate to get the size at
            // full resolution. The anchor point, position and camera target default to its centre.
            RectangleF rect = l.GetImageBounds(0);
            SizeF size = rect.Size;
            size = new SizeF((float)(size.Width / l.ResolutionRate), (float)(size.Height / l.ResolutionRate));
            // Shared source menu for all eight driven channels. The index chosen is passed to
            // GetValue: 0 gives no value, 1–5 read luminance, red, green, blue or alpha from
            // gradient layer 1, and 6–10 read the same from layer 2.
            string[] item3 = new string[]{ "なし", "輝度1", "赤1", "緑1", "青1", "アルファ1", "輝度2", "赤2", "緑2", "青2", "アルファ2" };

            // Multipliers and offsets combine with GetValue's result (in −1…1) as offset +
            // multiplier × value. Position multipliers default to 1 and rotation multipliers to
            // 90, so a white sample turns a card by 90 in Rotate's units. Scale offsets default to
            // 1, so a card with no source keeps its size.
            return new PropertyBase[]
            {
                new SelectableProperty("行と列", 0, new string[]{ "独立", "列が行に従う" }),
                new NumberProperty("行", 10, 1000, 1),
                new NumberProperty("列", 10, 1000, 1),
                new LayerSelectableProperty("グラデーションレイヤー1", -1),
                new LayerSelectableProperty("グラデーションレイヤー2", -1),
                new SelectableProperty("回転順序", 0, new string[]{ "XYZ", "XZY", "YXZ", "YZX", "ZXY", "ZYX" }),
                new SelectableProperty("トランスフォーム順序", 5, new string[]{ "位置, 回転, スケール", "位置, スケール, 回転", "回転, 位置, スケール", "回転, スケール. 位置", "スケール, 位置, 回転", "スケール, 回転, 位置" }),
                new SelectableProperty("X位置ソース", 0, item3),
                new NumberProperty("X位置乗数", 1, Single.MaxValue, Single.MinValue),
                new NumberProperty("X位置オフセット", 0, Single.MaxValue, Single.MinValue),
                new SelectableProperty("Y位置ソース", 0, item3),
                new NumberProperty("Y位置乗数", 1, Single.MaxValue, Single.MinValue),
                new NumberProperty("Y位置オフセット", 0, Single.MaxValue, Single.MinValue),
                new SelectableProperty("Z位置ソース", 0, item3),
                new NumberProperty("Z位置乗数", 1, Single.MaxValue, Single.MinValue),
                new NumberProperty("Z位置オフセット", 0, Single.MaxValue, Single.MinValue),
                new SelectableProperty("X回転ソース", 0, item3),
                new NumberProperty("X回転乗数", 90, Single.MaxValue, Single.MinValue),
                new NumberProperty("X回転オフセット", 0, Single.MaxValue, Single.MinValue),
                new SelectableProperty("Y回転ソース", 0, item3),
                new NumberProperty("Y回転乗数", 90, Single.MaxValue, Single.MinValue),
                new NumberProperty("Y回転オフセット", 0, Single.MaxValue, Single.MinValue),
                new SelectableProperty("Z回転ソース", 0, item3),
                new NumberProperty("Z回転乗数", 90, Single.MaxValue, Single.MinValue),
                new NumberProperty("Z回転オフセット", 0, Single.MaxValue, Single.MinValue),
                new SelectableProperty("Xスケールソース", 0, item3),
                new NumberProperty("Xスケール乗数", 1, Single.MaxValue, Single.MinValue),
                new NumberProperty("Xスケールオフセット", 1, Single.MaxValue, Single.MinValue),
                new SelectableProperty("Yスケールソース", 0, item3),
                new NumberProperty("Yスケール乗数", 1, Single.MaxValue, Single.MinValue),
                new NumberProperty("Yスケールオフセット", 1, Single.MaxValue, Single.MinValue),
                
                new VertexProperty("トランスフォームアンカーポイント", new Vertex(size.Width / 2, size.Height / 2, 0), Double.MaxValue, Double.MinValue),
                new VertexProperty("トランスフォーム位置", new Vertex(size.Width / 2, size.Height / 2, 0), Double.MaxValue, Double.MinValue),
                new VertexProperty("トランスフォームスケール", new Vertex(100, 100, 100), Double.MaxValue, Double.MinValue),
                new RadianProperty("トランスフォームX回転", 0, 0),
                new RadianProperty("トランスフォームY回転", 0, 0),
                new RadianProperty("トランスフォームZ回転", 0, 0),
                new BooleanProperty("コンポジションカメラ", false),
                new VertexProperty("カメラ目標点", new Vertex(size.Width / 2, size.Height / 2, 0), Double.MaxValue, Double.MinValue),
                new VertexProperty("カメラ位置", new Vertex(size.Width / 2, size.Height / 2, -888.9), Double.MaxValue, Double.MinValue),
                new RadianProperty("カメラX回転", 0, 0),
                new RadianProperty("カメラY回転", 0, 0),
                new RadianProperty("カメラZ回転", 0, 0),
                new NumberProperty("ズーム", 888.9, Double.MaxValue, 1),
                new SelectableProperty("スーパーサンプリング", 0, new string[]{ "なし", "x2", "x3", "x4" })
            };
        }

        /// <summary>
        /// Builds the property panel. Each control names the property it edits, and every
        /// PropertyNestBeginControl in the returned array is closed by a PropertyNestEndControl, so
        /// groups must be added or removed as whole begin/end pairs.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            VertexPropertyEditControl cameraPosition = new VertexPropertyEditControl("カメラ位置", 1, VertexPropertyEditControlType.Vertex) { LabelName = "位置" };
            VertexPropertyEditControl cameraTarget = new VertexPropertyEditControl("カメラ目標点", 1, VertexPropertyEditControlType.Vertex) { LabelName = "目標点" };
            VertexPropertyEditControl transformAnchorPoint = new VertexPropertyEditControl("トランスフォームアンカーポイント", 1, VertexPropertyEditControlType.Vertex) { LabelName = "アンカーポイント" };
            VertexPropertyEditControl transformPosition = new VertexPropertyEditControl("トランスフォーム位置", 1, VertexPropertyEditControlType.Vertex) { LabelName = "位置" };
            VertexPropertyEditControl transformScale = new VertexPropertyEditControl("トランスフォームスケール", 1, VertexPropertyEditControlType.Vertex) { LabelName = "スケール" };
            RadianPropertyEditControl cameraRatotateX = new RadianPropertyEditControl("カメラX回転") { LabelName = "X回転" };
            RadianPropertyEditControl cameraRatotateY = new RadianPropertyEditControl("カメラY回転") { LabelName = "Y回転" };
            RadianPropertyEditControl cameraRatotateZ = new RadianPropertyEditControl("カメラZ回転") { LabelName = "Z回転" };
            RadianPropertyEditControl transformRotateX = new RadianPropertyEditControl("トランスフォームX回転") { LabelName = "X回転" };
            RadianPropertyEditControl transformRotateY = new RadianPropertyEditControl("トランスフォームY回転") { LabelName = "Y回転" };
            RadianPropertyEditControl transformRotateZ = new RadianPropertyEditControl("トランスフォームZ回転") { LabelName = "Z回転" };
            
            // Each of the eight driven channels gets a source menu, a multiplier and an offset.
            // The panel shows them under the short labels "ソース", "乗数" and "オフセット" inside a group
            // named for the channel.
            SelectablePropertyEditControl x位置ソース = new SelectablePropertyEditControl("X位置ソース") { LabelName = "ソース" };
            NumberPropertyEditControl x位置乗数 = new NumberPropertyEditControl("X位置乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl x位置オフセット = new NumberPropertyEditControl("X位置オフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl y位置ソース = new SelectablePropertyEditControl("Y位置ソース") { LabelName = "ソース" };
            NumberPropertyEditControl y位置乗数 = new NumberPropertyEditControl("Y位置乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl y位置オフセット = new NumberPropertyEditControl("Y位置オフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl z位置ソース = new SelectablePropertyEditControl("Z位置ソース") { LabelName = "ソース" };
            NumberPropertyEditControl z位置乗数 = new NumberPropertyEditControl("Z位置乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl z位置オフセット = new NumberPropertyEditControl("Z位置オフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl x回転ソース = new SelectablePropertyEditControl("X回転ソース") { LabelName = "ソース" };
            NumberPropertyEditControl x回転乗数 = new NumberPropertyEditControl("X回転乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl x回転オフセット = new NumberPropertyEditControl("X回転オフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl y回転ソース = new SelectablePropertyEditControl("Y回転ソース") { LabelName = "ソース" };
            NumberPropertyEditControl y回転乗数 = new NumberPropertyEditControl("Y回転乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl y回転オフセット = new NumberPropertyEditControl("Y回転オフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl z回転ソース = new SelectablePropertyEditControl("Z回転ソース") { LabelName = "ソース" };
            NumberPropertyEditControl z回転乗数 = new NumberPropertyEditControl("Z回転乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl z回転オフセット = new NumberPropertyEditControl("Z回転オフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl xスケールソース = new SelectablePropertyEditControl("Xスケールソース") { LabelName = "ソース" };
            NumberPropertyEditControl xスケール乗数 = new NumberPropertyEditControl("Xスケール乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl xスケールオフセット = new NumberPropertyEditControl("Xスケールオフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };
            
            SelectablePropertyEditControl yスケールソース = new SelectablePropertyEditControl("Yスケールソース") { LabelName = "ソース" };
            NumberPropertyEditControl yスケール乗数 = new NumberPropertyEditControl("Yスケール乗数", 1.0, NumberPropertyEditControlType.Double) { LabelName = "乗数" };
            NumberPropertyEditControl yスケールオフセット = new NumberPropertyEditControl("Yスケールオフセット", 1.0, NumberPropertyEditControlType.Double) { LabelName = "オフセット" };

            // The array order is the order shown in the panel. The two layer pickers list layers
            // of the host layer's composition.
            return new PropertyEditControlBase[]
            {
                new SelectablePropertyEditControl("行と列"),
                new NumberPropertyEditControl("行", 1, NumberPropertyEditControlType.Int),
                new NumberPropertyEditControl("列", 1, NumberPropertyEditControlType.Int),
                new LayerSelectablePropertyEditControl("グラデーションレイヤー1", l.Composition, true, false, true, false),
                new LayerSelectablePropertyEditControl("グラデーションレイヤー2", l.Composition, true, false, true, false),
                new SelectablePropertyEditControl("回転順序"),
                new SelectablePropertyEditControl("トランスフォーム順序"),
                new PropertyNestBeginControl("X位置"), x位置ソース, x位置乗数, x位置オフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("Y位置"), y位置ソース, y位置乗数, y位置オフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("Z位置"), z位置ソース, z位置乗数, z位置オフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("X回転"), x回転ソース, x回転乗数, x回転オフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("Y回転"), y回転ソース, y回転乗数, y回転オフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("Z回転"), z回転ソース, z回転乗数, z回転オフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("Xスケール"), xスケールソース, xスケール乗数, xスケールオフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("Yスケール"), yスケールソース, yスケール乗数, yスケールオフセット, new PropertyNestEndControl(),
                new PropertyNestBeginControl("トランスフォーム"), transformAnchorPoint, transformPosition, transformScale, transformRotateX, transformRotateY, transformRotateZ, new PropertyNestEndControl(),
                
                new PropertyNestBeginControl("カメラ"),
                new BooleanPropertyEditControl("コンポジションカメラ"),
                cameraTarget,
                cameraPosition,
                cameraRatotateX,
                cameraRatotateY,
                cameraRatotateZ,
                new PropertyNestBeginControl("オプション"), new NumberPropertyEditControl("ズーム", 1, NumberPropertyEditControlType.Double), new PropertyNestEndControl(),
                new PropertyNestEndControl(),
                new SelectablePropertyEditControl("スーパーサンプリング"),
            };
        }

        /// <summary>
        /// The effect draws only inside the region it is given, so the ROI is returned unchanged.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }
        
        /// <summary>
        /// Every setting lives in properties, so there is no inner data to save, and LoadInnerData
        /// ignores what it receives.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// Audio passes through untouched.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            return audio;
        }

        /// <summary>
        /// Draws the grid of cards into image itself and returns the same bitmap. The pixels read
        /// as texture come from a copy taken before the region of interest is cleared.
        /// </summary>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Reserves cache memory for the copy before it is made. The copy is registered as a
            // weak cache entry, and every card samples from it.
            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            NBitmap copy = image.Copy();
            CacheManager.Manager.AddWeakCache(copy, copy.DataSize);
            
            // Clears the region of interest of the destination to transparent. The row stride is
            // Width × 4 bytes (four bytes per pixel).
            Util.FillRect(image.GetData(), Color.Transparent.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width * 4);

            ReadOnlyDictionary<string, PropertyBase> cameraProperty = null;
            Matrix4D cameraMatrix = new Matrix4D();
            Size size = image.Size;
            // Layer width at full resolution. Position values are divided by it, so model space
            // runs 0…1 across the layer's width. For example, a 1920-wide layer with X position
            // multiplier 192 moves a card by at most 0.1 of the width.
            double parentSize = size.Width / (double)(l.ResolutionRate);
            int row = ((NumberProperty)property["行"]).Int32Value;
            int column = 0;
            
            // Menu entry 0 keeps rows and columns independent. Any other entry ignores "列" and
            // makes the grid square, with column = row.
            if(((SelectableProperty)property["行と列"]).Selected == 0)
            {
                column = ((NumberProperty)property["列"]).Int32Value;
            }
            else
            {
                column = row;
            }

            // Both gradient layers are sampled at the composition's world time. Either may come
            // back null, and the loop and GetValue then treat that source as giving 0.
            NBitmap sourceImage1 = Util.GetSourceImage(l.Composition, ((LayerSelectableProperty)property["グラデーションレイヤー1"]).ItemCode, l.ToWorldTime(time));
            NBitmap sourceImage2 = Util.GetSourceImage(l.Composition, ((LayerSelectableProperty)property["グラデーションレイヤー2"]).ItemCode, l.ToWorldTime(time));

            // Menu indexes into item3, passed straight to GetValue for each card.
            int sourceX = ((SelectableProperty)property["X位置ソース"]).Selected;
            int sourceY = ((SelectableProperty)property["Y位置ソース"]).Selected;
            int sourceZ = ((SelectableProperty)property["Z位置ソース"]).Selected;
            int sourceRX = ((SelectableProperty)property["X回転ソース"]).Selected;
            int sourceRY = ((SelectableProperty)property["Y回転ソース"]).Selected;
            int sourceRZ = ((SelectableProperty)property["Z回転ソース"]).Selected;
            int sourceSX = ((SelectableProperty)property["Xスケールソース"]).Selected;
            int sourceSY = ((SelectableProperty)property["Yスケールソース"]).Selected;

            // Position multipliers and offsets are divided by parentSize so that the values
            // entered act as pixels of the full-resolution width.
            double mulX = ((NumberProperty)property["X位置乗数"]).DoubleValue / parentSize;
            double mulY = ((NumberProperty)property["Y位置乗数"]).DoubleValue / parentSize;
            double mulZ = ((NumberProperty)property["Z位置乗数"]).DoubleValue / parentSize;
            // Rotation and scale values are used as entered, with no rescaling.
            double mulRX = ((NumberProperty)property["X回転乗数"]).DoubleValue;
            double mulRY = ((NumberProperty)property["Y回転乗数"]).DoubleValue;
            double mulRZ = ((NumberProperty)property["Z回転乗数"]).DoubleValue;
            double mulSX = ((NumberProperty)property["Xスケール乗数"]).DoubleValue;
            double mulSY = ((NumberProperty)property["Yスケール乗数"]).DoubleValue;

            double offsetX = ((NumberProperty)property["X位置オフセット"]).DoubleValue / parentSize;
            double offsetY = ((NumberProperty)property["Y位置オフセット"]).DoubleValue / parentSize;
            double offsetZ = ((NumberProperty)property["Z位置オフセット"]).DoubleValue / parentSize;
            double offsetRX = ((NumberProperty)property["X回転オフセット"]).DoubleValue;
            double offsetRY = ((NumberProperty)property["Y回転オフセット"]).DoubleValue;
            double offsetRZ = ((NumberProperty)property["Z回転オフセット"]).DoubleValue;
            double offsetSX = ((NumberProperty)property["Xスケールオフセット"]).DoubleValue;
            double offsetSY = ((NumberProperty)property["Yスケールオフセット"]).DoubleValue;

            // Both are menu indexes. translateType picks one of the six cases in the card loop,
            // and rotateType is passed to Rotate.
            int translateType = ((SelectableProperty)property["トランスフォーム順序"]).Selected;
            int rotateType = ((SelectableProperty)property["回転順序"]).Selected;

            // Three camera sources exist. With the flag on, the composition's active camera is
            // used, or the composition's default camera if none is active. With the flag off, the
            // effect's own camera properties are used.
            if(((BooleanProperty)property["コンポジションカメラ"]).Boolean)
            {
                ILayer cameraLayer = l.Composition.GetActiveCamera(time);
                if(cameraLayer != null)
                {
                    cameraProperty = cameraLayer.GetLayerProperty(time);
                    Matrix4D layerMatrix = new Matrix4D();
                    // Builds the transform of the camera layer's parent and inverts it.
                    // CreateCameraMatrix receives this inverse together with the camera's parent
                    // matrix.
                    MatrixUtil.TransformLayer3D(cameraLayer.ParentLayer, layerMatrix, parentSize, time);
                    layerMatrix.Invert();
                    cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, parentSize, layerMatrix, cameraLayer.GetParentMatrix3D()));
                }
                else
                {
                    cameraProperty = l.Composition.GetDefaultCameraProperty();
                    cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, parentSize, null));
                }
            }
            else
            {
                // Renames the effect's own camera properties to the short keys the composition
                // camera uses, so the same CreateCameraMatrix call and the zoom lookup further
                // down work for all three sources.
                cameraProperty = new ReadOnlyDictionary<string, PropertyBase>(
                new Dictionary<string, PropertyBase>(){
                    { "位置", property["カメラ位置"] },
                    { "目標点", property["カメラ目標点"] },
                    { "X回転", property["カメラX回転"] },
                    { "Y回転", property["カメラY回転"] },
                    { "Z回転", property["カメラZ回転"] },
                    { "ズーム", property["ズーム"] },
                });
                cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, parentSize, null));
            }

            {
                // Same renaming for the overall transform: the effect's "トランスフォーム…" properties are
                // handed to TransformLayer3D under ordinary layer keys. The result places the
                // whole grid, and every card is multiplied by it.
                Dictionary<string, PropertyBase> pr = new Dictionary<string, PropertyBase>();
                pr.Add("アンカーポイント", property["トランスフォームアンカーポイント"]);
                pr.Add("位置", property["トランスフォーム位置"]);
                pr.Add("スケール", property["トランスフォームスケール"]);
                pr.Add("X回転", property["トランスフォームX回転"]);
                pr.Add("Y回転", property["トランスフォームY回転"]);
                pr.Add("Z回転", property["トランスフォームZ回転"]);
                
                Matrix4D layerMatrix = new Matrix4D();
                MatrixUtil.TransformLayer3D(layerMatrix, parentSize, new ReadOnlyDictionary<string,PropertyBase>(pr));
                
                // Field of view in degrees, 2·atan(h / (2·zoom)), with h the full-resolution
                // height. A 1080-high layer at the default zoom 888.9 gives atan(0.6075) ≈ 31.3°,
                // so about 62.6°. The aspect ratio is width/height, and the far plane is
                // Double.MaxValue.
                Matrix4D projectionMatrix = MatrixUtil.Perspective((Math.Atan(size.Height / (double)(l.ResolutionRate) / ((NumberProperty)cameraProperty["ズーム"]).DoubleValue * 0.5) / (Math.PI / 180.0)) * 2.0, size.Width / (double)size.Height, Double.MaxValue, ScanlineRenderingObject.NearZ);
                
                // The renderer draws straight into image, which now holds a transparent hole where
                // the ROI was.
                ScanlineRenderer sr = new ScanlineRenderer(image, projectionMatrix);
                // Menu index 0–3 becomes a supersampling factor of 1–4.
                sr.SuperSample = ((SelectableProperty)property["スーパーサンプリング"]).Selected + 1;
                Matrix4D modelMatrix = new Matrix4D();

                // stepX is one row's share of the texture height and stepY one column's share of
                // its width, both used as UV steps. stepZ equals stepY and is used as the card
                // width in model units.
                double stepX = (1.0 / row);
                double stepY = (1.0 / column);
                double stepZ = (1.0 / column);
                // Card height in model units, where the full width is 1. The expression reduces to
                // (height / width) / row. For 1920×1080 with 10 rows it is 0.5625 / 10 = 0.05625.
                double miniHeight = (size.Height / parentSize / (double)(l.ResolutionRate)) / row;
                // Half a card's width and half its height. The card is shifted by minus these
                // values before its own transforms and by plus these values afterwards, so
                // rotation and scaling act about the card's centre.
                double addTX = (0.5) / column;
                double addTY = (miniHeight * 0.5);
                
                for(int i = 0; i < row; i++)
                {
                    for(int j = 0; j < column; j++)
                    {
                        // The matrix is reused, so it must be reset for each card, or transforms
                        // from earlier cards would pile up.
                        modelMatrix.LoadIdentity();

                        // translateX is the row fraction (i / row) and is used as the texture V
                        // coordinate. translateY is the column fraction (j / column) and is used
                        // as U.
                        double translateX = (i * stepX);
                        double translateY = (j * stepY);
                        modelMatrix.Translate(-addTX, -addTY, 0);
                        
                        byte[] source1 = null;
                        byte[] source2 = null;
                        // Each gradient layer is sampled at the top-left corner of the card's cell
                        // in its own pixel size, with row i choosing y and column j choosing x.
                        // The card at row 0, column 0 therefore reads pixel (0, 0).
                        if (sourceImage1 != null)
                        {
                            source1 = InterpolationMethods.Bilinear(sourceImage1.GetData(), new PointF((float)(sourceImage1.Width * translateY), (float)(sourceImage1.Height * translateX)), sourceImage1.Width, sourceImage1.Height);
                        }
                        if (sourceImage2 != null)
                        {
                            source2 = InterpolationMethods.Bilinear(sourceImage2.GetData(), new PointF((float)(sourceImage2.Width * translateY), (float)(sourceImage2.Height * translateX)), sourceImage2.Width, sourceImage2.Height);
                        }
                        
                        // Applies translate, rotate and scale in the order chosen by "トランスフォーム順序".
                        // The six cases follow that menu's entries, and the default 5 is scale,
                        // rotate, position. A value outside 0–5 applies none of the three.
                        switch(translateType)
                        {
                        case 0:
                            // Z translation and the X and Y rotation angles enter negated, and Z
                            // rotation does not. With every source set to "なし" each component
                            // reduces to its offset, for example Z translation = −offsetZ.
                            modelMatrix.Translate(offsetX + mulX * GetValue(source1, source2, sourceX), offsetY + mulY * GetValue(source1, source2, sourceY), -offsetZ + (-mulZ * GetValue(source1, source2, sourceZ)));
                            Rotate(modelMatrix, -offsetRX + (-mulRX * GetValue(source1, source2, sourceRX)), -offsetRY + (-mulRY * GetValue(source1, source2, sourceRY)), offsetRZ + (+mulRZ * GetValue(source1, source2, sourceRZ)), rotateType);
                            modelMatrix.Scale(offsetSX + mulSX * GetValue(source1, source2, sourceSX), offsetSY + mulSY * GetValue(source1, source2, sourceSY), 1);
                            break;
                        case 1:
                            modelMatrix.Translate(offsetX + mulX * GetValue(source1, source2, sourceX), offsetY + mulY * GetValue(source1, source2, sourceY), -offsetZ + (-mulZ * GetValue(source1, source2, sourceZ)));
                            modelMatrix.Scale(offsetSX + mulSX * GetValue(source1, source2, sourceSX), offsetSY + mulSY * GetValue(source1, source2, sourceSY), 1);
                            Rotate(modelMatrix, -offsetRX + (-mulRX * GetValue(source1, source2, sourceRX)), -offsetRY + (-mulRY * GetValue(source1, source2, sourceRY)), offsetRZ + (+mulRZ * GetValue(source1, source2, sourceRZ)), rotateType);
                            break;
                        case 2:
                            Rotate(modelMatrix, -offsetRX + (-mulRX * GetValue(source1, source2, sourceRX)), -offsetRY + (-mulRY * GetValue(source1, source2, sourceRY)), offsetRZ + (+mulRZ * GetValue(source1, source2, sourceRZ)), rotateType);
                            modelMatrix.Translate(offsetX + mulX * GetValue(source1, source2, sourceX), offsetY + mulY * GetValue(source1, source2, sourceY), -offsetZ + (-mulZ * GetValue(source1, source2, sourceZ)));
                            modelMatrix.Scale(offsetSX + mulSX * GetValue(source1, source2, sourceSX), offsetSY + mulSY * GetValue(source1, source2, sourceSY), 1);
                            break;
                        case 3:
                            Rotate(modelMatrix, -offsetRX + (-mulRX * GetValue(source1, source2, sourceRX)), -offsetRY + (-mulRY * GetValue(source1, source2, sourceRY)), offsetRZ + (+mulRZ * GetValue(source1, source2, sourceRZ)), rotateType);
                            modelMatrix.Scale(offsetSX + mulSX * GetValue(source1, source2, sourceSX), offsetSY + mulSY * GetValue(source1, source2, sourceSY), 1);
                            modelMatrix.Translate(offsetX + mulX * GetValue(source1, source2, sourceX), offsetY + mulY * GetValue(source1, source2, sourceY), -offsetZ + (-mulZ * GetValue(source1, source2, sourceZ)));
                            break;
                        case 4:
                            modelMatrix.Scale(offsetSX + mulSX * GetValue(source1, source2, sourceSX), offsetSY + mulSY * GetValue(source1, source2, sourceSY), 1);
                            modelMatrix.Translate(offsetX + mulX * GetValue(source1, source2, sourceX), offsetY + mulY * GetValue(source1, source2, sourceY), -offsetZ + (-mulZ * GetValue(source1, source2, sourceZ)));
                            Rotate(modelMatrix, -offsetRX + (-mulRX * GetValue(source1, source2, sourceRX)), -offsetRY + (-mulRY * GetValue(source1, source2, sourceRY)), offsetRZ + (+mulRZ * GetValue(source1, source2, sourceRZ)), rotateType);
                            break;
                        case 5:
                            modelMatrix.Scale(offsetSX + mulSX * GetValue(source1, source2, sourceSX), offsetSY + mulSY * GetValue(source1, source2, sourceSY), 1);
                            Rotate(modelMatrix, -offsetRX + (-mulRX * GetValue(source1, source2, sourceRX)), -offsetRY + (-mulRY * GetValue(source1, source2, sourceRY)), offsetRZ + (+mulRZ * GetValue(source1, source2, sourceRZ)), rotateType);
                            modelMatrix.Translate(offsetX + mulX * GetValue(source1, source2, sourceX), offsetY + mulY * GetValue(source1, source2, sourceY), -offsetZ + (-mulZ * GetValue(source1, source2, sourceZ)));
                            break;
                        }
                        
                        // Moves the centred card back and out to its cell: column j starts at x =
                        // j × stepZ and row i at y = i × miniHeight, each plus the half-card
                        // shift.
                        modelMatrix.Translate(addTX + stepZ * j, addTY + miniHeight * i, 0);
                        // Grid transform first, then the camera. The projection matrix was given
                        // to the renderer separately.
                        modelMatrix.Multiple(layerMatrix);
                        modelMatrix.Multiple(cameraMatrix);

                        // The renderer reads Model when a rectangle is added, which is why it is
                        // set before every AddRectangle call.
                        sr.Model = modelMatrix;

                        // Corners span stepZ × miniHeight in model units. Their UVs cover the same
                        // cell of copy, from (j/column, i/row) to ((j+1)/column, (i+1)/row), so
                        // the cards, when untransformed, tile the original image with normal
                        // blending, a white tint and full opacity.
                        sr.AddRectangle(new UVVertex[]{ new UVVertex(0, 0, 0, translateY, translateX),
                            new UVVertex(0, miniHeight, 0, translateY, translateX + stepX),
                            new UVVertex(stepZ, miniHeight, 0, translateY + stepY, translateX + stepX),
                            new UVVertex(stepZ, 0, 0, translateY + stepY, translateX), }, copy, new BlendMethod(Blend.Normal), Color.White.ToArgb(), 1);
                    }
                }

                // The clip is set only after all cards are queued, and limits rasterizing to the
                // region cleared earlier.
                sr.Clip = roi.Interest;
                sr.Rasterize();
                // All cards are drawn by this point, so the texture copy and the sampled gradient
                // images are released.
                copy.Dispose();
                if (sourceImage1 != null)
                {
                    sourceImage1.Dispose();
                }
                if (sourceImage2 != null)
                {
                    sourceImage2.Dispose();
                }

                return image;
            }
        }

        /// <summary>
        /// No resources are held between calls, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Applies the three angles to matrix in the axis order picked by "回転順序". Cases 1–4 split
        /// the rotation into single-axis calls issued in the menu's order. A type outside 0–5
        /// leaves the matrix unrotated.
        /// </summary>
        void Rotate(Matrix4D matrix, double x, double y, double z, int type)
        {
            switch(type)
            {
            // XYZ, the first menu entry, is a single three-angle call.
            case 0:
                matrix.Rotate(x, y, z);
                break;
            // XZY: first X, then Z, then Y.
            case 1:
                matrix.Rotate(x, 0, 0);
                matrix.Rotate(0, 0, z);
                matrix.Rotate(0, y, 0);
                break;
            // YXZ: first Y, then X, then Z.
            case 2:
                matrix.Rotate(0, y, 0);
                matrix.Rotate(x, 0, 0);
                matrix.Rotate(0, 0, z);
                break;
            // YZX: first Y, then Z, then X.
            case 3:
                matrix.Rotate(0, y, 0);
                matrix.Rotate(0, 0, z);
                matrix.Rotate(x, 0, 0);
                break;
            // ZXY: first Z, then X, then Y.
            case 4:
                matrix.Rotate(0, 0, z);
                matrix.Rotate(x, 0, 0);
                matrix.Rotate(0, y, 0);
                break;
            // ZYX, the last entry, passes all three angles in one call with Matrix4D.Rotate's
            // extra flag set.
            case 5:
                matrix.Rotate(x, y, z, true);
                break;
            }
        }
        
        /// <summary>
        /// Turns the menu choice into a number in −1…1. It scales a byte by about 1/255, then maps
        /// 0…1 to −1…1, so 0 gives −1, 255 gives 1 and 128 gives about 0.004. Choice 0, an unknown
        /// index or a null sample all return 0, so only the offset then acts.
        /// </summary>
        double GetValue(byte[] source1, byte[] source2, int type)
        {
            switch(type)
            {
            case 1:
                if(source1 != null)
                {
                    // Luminance: weights 0.298912, 0.586611 and 0.114478 for bytes 2, 1 and 0
                    // (red, green, blue, as read here), summing to 1. White therefore gives 1 and
                    // black −1.
                    return ((source1[0] * 0.114478f + source1[1] * 0.586611f + source1[2] * 0.298912f) * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            // The red choice reads byte 2 of the sample, green reads byte 1, blue byte 0 and alpha
            // byte 3.
            case 2:
                if(source1 != null)
                {
                    return (source1[2] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 3:
                if(source1 != null)
                {
                    return (source1[1] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 4:
                if(source1 != null)
                {
                    return (source1[0] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 5:
                if(source1 != null)
                {
                    return (source1[3] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            // Choices 6–10 repeat 1–5 with the sample from gradient layer 2.
            case 6:
                if(source2 != null)
                {
                    return ((source2[0] * 0.114478f + source2[1] * 0.586611f + source2[2] * 0.298912f) * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 7:
                if(source2 != null)
                {
                    return (source2[2] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 8:
                if(source2 != null)
                {
                    return (source2[1] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 9:
                if(source2 != null)
                {
                    return (source2[0] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            case 10:
                if(source2 != null)
                {
                    return (source2[3] * 0.0039215684f) * 2 - 1;
                }
                else
                {
                    return 0;
                }
            // "なし" (index 0) lands here and gives 0.
            default:
                return 0;
            }
        }
    }
}

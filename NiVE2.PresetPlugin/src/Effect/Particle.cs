/*
 * Simulates a particle system on a layer and draws each particle as a quad through a
 * ScanlineRenderer, using either a selected source layer's image or a solid color. ProcessingImage
 * advances the simulation by one step when called for the frame right after the previous one. For
 * any other frame it clears the particles, reseeds the XorShift generator from the stored seed and
 * replays every step from frame 0, so a given seed and set of properties yield the same particles
 * for a frame. Each step first ages, moves and culls existing particles in DecrementParticleLife,
 * then appends new ones in CreateParticles. The particle list, the fractional emission carry and
 * the last simulated frame index are state shared between calls. Initialize must run before the
 * property and control builders, since both read the layer it stores.
 */
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NiVE2.PresetPlugin.Effect
{
    [SimulationEffect]
    [UseLayer]
    public class Particle : EffectBase
    {
        /// <summary>
        /// Corners of a unit square shared by every particle; the per-particle model matrix
        /// centers, scales, rotates and places it.
        /// </summary>
        private readonly UVVertex[] rect = new UVVertex[] { new UVVertex(0, 0, 0, 0, 0), new UVVertex(0, 1, 0, 0, 1),
        new UVVertex(1, 1, 0, 1, 1), new UVVertex(1, 0, 0, 1, 0)};

        /// <summary>
        /// Layer passed to Initialize; the property builder, the control builder and
        /// ProcessingImage all read it.
        /// </summary>
        private ILayer l;
        /// <summary>
        /// Taken from GetHashCode in Initialize and persisted through SaveInnerData and
        /// LoadInnerData; every replay reseeds the generator from it.
        /// </summary>
        private int seed;
        /// <summary>
        /// Simulation frame index reached by the last ProcessingImage call; the next call uses it
        /// to decide between a single step and a full replay.
        /// </summary>
        private int nowTime;
        /// <summary>
        /// Fractional particle count carried to the next step. At 60 per second and 24 fps a step
        /// yields 2.5: the first step emits 2 and carries 0.5, and the second gets 3.0 and emits 3.
        /// </summary>
        private double error;
        /// <summary>
        /// Motion blur state seen on the previous call; when it changes, the step length changes,
        /// so nowTime and error are reset.
        /// </summary>
        private bool motionBlur;
        /// <summary>
        /// Every particle draws its random values from this generator in a fixed order, so a replay
        /// only matches earlier results if draws happen in the same sequence.
        /// </summary>
        private XorShift random;

        /// <summary>
        /// Live particles in creation order; DecrementParticleLife removes expired ones in place.
        /// </summary>
        private List<ParticleElement> particles = new List<ParticleElement>();

        public Particle() { }

        public override string PluginName { get { return "パーティクル"; } }
        public override string Author { get { return "Preset Author"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "パーティクルを発生させます。"; } }
        public override string Category { get { return "シミュレーション"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }

        /// <summary>
        /// The seed comes from the instance hash code, so two new instances usually get different
        /// particle patterns.
        /// </summary>
        public override void Initialize(ILayer layer)
        {
            this.seed = GetHashCode();

            this.l = layer;
            this.random = new XorShift(seed);
        }
        /// <summary>
        /// The cannon and camera defaults sit at the center of the layer bounds at time 0, divided
        /// by ResolutionRate. For example, bounds of 960x540 at rate 0.5 give 1920x1080 and a
        /// center of (960, 540). ProcessingImage reads these properties by the exact key strings
        /// defined here.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            SizeF size = l.GetImageBounds(0).Size;

            size = new SizeF((float)(size.Width / l.ResolutionRate), (float)(size.Height / l.ResolutionRate));

            return new PropertyBase[] {
                new VertexProperty("キャノン位置", new Vertex(size.Width * 0.5, size.Height * 0.5, 0), double.MaxValue, double.MinValue),
                new NumberProperty("円筒半径", 0, double.MaxValue, 0),
                new NumberProperty("パーティクル/秒", 60, double.MaxValue, 0),
                new RadianProperty("発射X方向"),
                new RadianProperty("発射Y方向"),
                new RadianProperty("発射Z方向"),
                new NumberProperty("ランダム拡散方向", 20, 180, 0),
                new NumberProperty("速度", 100, double.MaxValue, 0),
                new NumberProperty("ランダム拡散速度", 20, double.MaxValue, 0),
                new NumberProperty("X回転", 0, double.MaxValue, 0),
                new NumberProperty("Y回転", 0, double.MaxValue, 0),
                new NumberProperty("Z回転", 0, double.MaxValue, 0),
                new NumberProperty("ランダム回転速度", 20, double.MaxValue, 0),
                new NumberProperty("パーティクル半径", 5, double.MaxValue, 0),
                new NumberProperty("パーティクル生存期間", 10, double.MaxValue, 0),
                new ColorProperty("色", Color.White),

                new NumberProperty("重力", 120, double.MaxValue, double.MinValue),
                new RadianProperty("重力X方向"),
                new RadianProperty("重力Y方向"),
                new RadianProperty("重力Z方向", 0, 180),

                new BooleanProperty("コンポジションカメラ", false),
                new VertexProperty("カメラ目標点", new Vertex(size.Width * 0.5, size.Height * 0.5, 0), double.MaxValue, double.MinValue),
                new VertexProperty("カメラ位置", new Vertex(size.Width * 0.5, size.Height * 0.5, -888.9), double.MaxValue, double.MinValue),
                new RadianProperty("カメラX回転"),
                new RadianProperty("カメラY回転"),
                new RadianProperty("カメラZ回転"),
                new NumberProperty("ズーム", 888.9, double.MaxValue, 1),

                new BooleanProperty("ライトを使用する", false),

                new LayerSelectableProperty("ソースレイヤー"),
                new BooleanProperty("Stop the world", false),

                new SelectableProperty("スーパーサンプリング",0,new string[]{"なし","x2","x3","x4"}),
            };
        }
        /// <summary>
        /// Builds the editor controls, bound to properties by the same keys as GetDefaultProperty.
        /// Each PropertyNestBeginControl is closed by a PropertyNestEndControl, and the groups nest
        /// as listed.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            VertexPropertyEditControl vECannon = new VertexPropertyEditControl("キャノン位置");
            VertexPropertyEditControl vECamPos = new VertexPropertyEditControl("カメラ位置");
            VertexPropertyEditControl vECamTarget = new VertexPropertyEditControl("カメラ目標点");

            RadianPropertyEditControl rEDir = new RadianPropertyEditControl("発射X方向");
            RadianPropertyEditControl rEDir2 = new RadianPropertyEditControl("発射Y方向");
            RadianPropertyEditControl rEDir3 = new RadianPropertyEditControl("発射Z方向");

            RadianPropertyEditControl rEGrav = new RadianPropertyEditControl("重力X方向");
            RadianPropertyEditControl rEGrav2 = new RadianPropertyEditControl("重力Y方向");
            RadianPropertyEditControl rEGrav3 = new RadianPropertyEditControl("重力Z方向");

            RadianPropertyEditControl rECamRot = new RadianPropertyEditControl("カメラX回転");
            RadianPropertyEditControl rECamRot2 = new RadianPropertyEditControl("カメラY回転");
            RadianPropertyEditControl rECamRot3 = new RadianPropertyEditControl("カメラZ回転");

            // Shorter labels for display inside their groups; the property keys given to the
            // constructors stay unchanged.
            vECannon.LabelName = "位置";
            vECamPos.LabelName = "位置";
            vECamTarget.LabelName = "目標点";

            rEDir.LabelName = "X方向";
            rEDir2.LabelName = "Y方向";
            rEDir3.LabelName = "Z方向";

            rEGrav.LabelName = "X方向";
            rEGrav2.LabelName = "Y方向";
            rEGrav3.LabelName = "Z方向";

            rECamRot.LabelName = "X回転";
            rECamRot2.LabelName = "Y回転";
            rECamRot3.LabelName = "Z回転";

            return new PropertyEditControlBase[] {

                new PropertyNestBeginControl("キャノン"),
                vECannon,
                new NumberPropertyEditControl("円筒半径", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("パーティクル/秒", 1,NumberPropertyEditControlType.Double),


                new PropertyNestBeginControl("方向"),
                rEDir,
                rEDir2,
                rEDir3,

                new PropertyNestEndControl(),
                new NumberPropertyEditControl("ランダム拡散方向", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("速度", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("ランダム拡散速度", 1,NumberPropertyEditControlType.Double),

                new PropertyNestBeginControl("回転"),
                new NumberPropertyEditControl("X回転", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("Y回転", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("Z回転", 1,NumberPropertyEditControlType.Double),
                new PropertyNestEndControl(),

                new NumberPropertyEditControl("ランダム回転速度", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("パーティクル半径", 1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("パーティクル生存期間", 1,NumberPropertyEditControlType.Double),
                new ColorPropertyEditControl("色"),
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("重力"),
                new NumberPropertyEditControl("重力", 1,NumberPropertyEditControlType.Double),
                new PropertyNestBeginControl("重力方向"),
                rEGrav,
                rEGrav2,
                rEGrav3,
                new PropertyNestEndControl(),
                new PropertyNestEndControl(),

                new PropertyNestBeginControl("カメラ"),
                new BooleanPropertyEditControl("コンポジションカメラ"),
                vECamTarget,
                vECamPos,
                rECamRot,
                rECamRot2,
                rECamRot3,
                new PropertyNestBeginControl("オプション"),
                new NumberPropertyEditControl("ズーム", 1, NumberPropertyEditControlType.Double),
                new PropertyNestEndControl(),
                new PropertyNestEndControl(),

                new BooleanPropertyEditControl("ライトを使用する"),
                new LayerSelectablePropertyEditControl("ソースレイヤー", l.Composition, true, false, true, false),
                new BooleanPropertyEditControl("Stop the world"),

                new SelectablePropertyEditControl("スーパーサンプリング"),
            };
        }
        /// <summary>
        /// The region of interest is returned unchanged.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        /// <summary>
        /// Only the seed is persisted; the particle state is rebuilt by replay whenever a
        /// non-consecutive frame is requested.
        /// </summary>
        public override object SaveInnerData()
        {
            return seed;
        }
        /// <summary>
        /// Expects the boxed int written by SaveInnerData. The generator is not reseeded here; the
        /// next replay picks up the loaded seed.
        /// </summary>
        public override void LoadInnerData(object data)
        {
            seed = (int)data;
        }

        /// <summary>
        /// The effect is video only, so audio processing throws.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Advances or replays the simulation, builds camera, projection and lights, queues one
        /// quad per particle, then rasterizes into the passed bitmap and returns that same bitmap.
        /// </summary>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            double fps = l.CompositionSetting.FrameRate;
            ReadOnlyDictionary<string, PropertyBase> camera = null;
            Matrix4D cameraMatrix = new Matrix4D();
            Size compoSize = image.Size;
            // Image width in full-resolution units. Particle positions and sizes are divided by it
            // to get renderer units.
            double imgOffsetFix = compoSize.Width / l.ResolutionRate;

            // Zeroing nowTime makes the continuity check below fail, except when time happens to
            // equal one step, so the simulation is rebuilt at the new step rate.
            if (motionBlur != l.Composition.EnableMotionBlur)
            {
                nowTime = 0;
                error = 0;
            }

            motionBlur = l.Composition.EnableMotionBlur;

            if (motionBlur)
            {
                // With motion blur, the simulation steps once per blur sample. For example, 30 fps
                // with 4 samples gives 120 steps per second and mTime of 1/120.
                fps *= l.Composition.MotionBlurSampling;
            };

            double mTime = 1.0 / fps;
            // Step index of the requested time, rounded to even; time 0.5 at 30 steps per second
            // gives 15.
            int now = Util.RoundToEvenInt32(time * fps);


            // A single step is taken only when time equals the time of step nowTime + 1, rounded
            // to MinimumTimeDigit. For example, nowTime 14 at 30 fps gives 15/30 = 0.5, which
            // matches a request for 0.5. Seeking, going backwards, skipping ahead or re-rendering
            // the same frame all trigger a replay, as does the first call at time 0.
            if (Math.Round((nowTime + 1) * mTime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven) != time)
            {
                particles.Clear();
                random = new XorShift(seed);
                error = 0;
                // Steps 0 through now inclusive run, giving now + 1 steps. Later consecutive
                // frames each add one more, so both paths reach the same step count.
                for (int i = 0; i <= now; i++)
                {
                    // Properties are looked up at each replayed step's time, after passing through
                    // l.ToWorldTime, so animated values are applied along the way.
                    ReadOnlyDictionary<string, PropertyBase> pr = l.GetEffectProperty(this, l.ToWorldTime(Math.Round(i * mTime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven)));
                    // A stopped step skips aging, motion and emission and leaves error untouched,
                    // freezing the particles.
                    if (!((BooleanProperty)pr["Stop the world"]).Boolean)
                    {
                        // Emission count for this step, including the carry from the previous
                        // step.
                        double emit = ((NumberProperty)pr["パーティクル/秒"]).DoubleValue * mTime + error;
                        error = emit - (int)emit;
                        // Existing particles age and move before new ones are added, so newborn
                        // particles keep their start position for their first step.
                        DecrementParticleLife(mTime, ((NumberProperty)pr["重力"]).DoubleValue, new Vertex(((RadianProperty)pr["重力X方向"]).Angle, ((RadianProperty)pr["重力Y方向"]).Angle, ((RadianProperty)pr["重力Z方向"]).Angle));
                        CreateParticles(((VertexProperty)pr["キャノン位置"]).VertexValue,
                            ((NumberProperty)pr["円筒半径"]).DoubleValue,
                            new Vertex(((RadianProperty)pr["発射X方向"]).Angle, ((RadianProperty)pr["発射Y方向"]).Angle, ((RadianProperty)pr["発射Z方向"]).Angle),
                            new Vertex(((NumberProperty)pr["X回転"]).DoubleValue, ((NumberProperty)pr["Y回転"]).DoubleValue, ((NumberProperty)pr["Z回転"]).DoubleValue),
                            ((NumberProperty)pr["速度"]).DoubleValue,
                            ((NumberProperty)pr["ランダム拡散方向"]).DoubleValue,
                            ((NumberProperty)pr["ランダム拡散速度"]).DoubleValue,
                            ((NumberProperty)pr["ランダム回転速度"]).DoubleValue,
                            ((NumberProperty)pr["パーティクル半径"]).DoubleValue,
                            ((NumberProperty)pr["パーティクル生存期間"]).DoubleValue,
                            ((ColorProperty)pr["色"]).Color,
                            (int)emit);
                    }
                }
            }
            else
            {
                // The consecutive path reads the properties passed in for this frame, with the
                // same call order as a replay step.
                if (!((BooleanProperty)property["Stop the world"]).Boolean)
                {
                    double emit = ((NumberProperty)property["パーティクル/秒"]).DoubleValue * mTime + error;
                    error = emit - (int)emit;
                    DecrementParticleLife(mTime, ((NumberProperty)property["重力"]).DoubleValue, new Vertex(((RadianProperty)property["重力X方向"]).Angle, ((RadianProperty)property["重力Y方向"]).Angle, ((RadianProperty)property["重力Z方向"]).Angle));
                    CreateParticles(((VertexProperty)property["キャノン位置"]).VertexValue,
                        ((NumberProperty)property["円筒半径"]).DoubleValue,
                        new Vertex(((RadianProperty)property["発射X方向"]).Angle, ((RadianProperty)property["発射Y方向"]).Angle, ((RadianProperty)property["発射Z方向"]).Angle),
                        new Vertex(((NumberProperty)property["X回転"]).DoubleValue, ((NumberProperty)property["Y回転"]).DoubleValue, ((NumberProperty)property["Z回転"]).DoubleValue),
                        ((NumberProperty)property["速度"]).DoubleValue,
                        ((NumberProperty)property["ランダム拡散方向"]).DoubleValue,
                        ((NumberProperty)property["ランダム拡散速度"]).DoubleValue,
                        ((NumberProperty)property["ランダム回転速度"]).DoubleValue,
                        ((NumberProperty)property["パーティクル半径"]).DoubleValue,
                        ((NumberProperty)property["パーティクル生存期間"]).DoubleValue,
                        ((ColorProperty)property["色"]).Color,
                        (int)emit);
                }
            }
            // Recorded after both paths, so the next call can test for continuity.
            nowTime = now;

            // Uses the composition's active camera, falling back to its default camera when none
            // is active, or else the effect's own camera properties.
            if (((BooleanProperty)property["コンポジションカメラ"]).Boolean)
            {
                ILayer camlayer = l.Composition.GetActiveCamera(time);
                if (camlayer != null)
                {
                    // The camera's parent transform is built and inverted, then combined with the
                    // camera's own properties by CreateCameraMatrix.
                    camera = camlayer.GetLayerProperty(time);
                    Matrix4D view = new Matrix4D();
                    MatrixUtil.TransformLayer3D(camlayer.ParentLayer, view, imgOffsetFix, time);
                    view.Invert();

                    cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(camera, imgOffsetFix, view, camlayer.GetParentMatrix3D()));
                }
                else
                {
                    camera = l.Composition.GetDefaultCameraProperty();
                    cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(camera, imgOffsetFix, null));
                }
            }
            else
            {
                // Rewraps the effect's own camera properties under the key names that camera
                // property sets use, so CreateCameraMatrix and the zoom lookup below can read
                // them.
                camera = new ReadOnlyDictionary<string, PropertyBase>(new Dictionary<string, PropertyBase>
                {
                    {"位置",property["カメラ位置"] },
                    {"目標点",property["カメラ目標点"] },
                    {"X回転",property["カメラX回転"] },
                    {"Y回転",property["カメラY回転"] },
                    {"Z回転",property["カメラZ回転"] },
                    {"ズーム",property["ズーム"] }
                });
                cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(camera, imgOffsetFix, null));
            }

            // Vertical field of view in degrees is 2·atan(height / zoom / 2), with height in
            // full-resolution units. For a height of 1080 and zoom 888.9, that is about
            // 2·atan(0.6075) ≈ 62.6°.
            Matrix4D projMatrix = MatrixUtil.Perspective(Math.Atan(compoSize.Height / l.ResolutionRate / ((NumberProperty)(camera["ズーム"])).DoubleValue * 0.5) / (Math.PI / 180) * 2, compoSize.Width / (double)compoSize.Height, double.MaxValue, ScanlineRenderingObject.NearZ);

            ScanlineRenderer sRender = new ScanlineRenderer(image, projMatrix);
            // Selection index 0 to 3 maps to a supersample factor of 1 to 4.
            sRender.SuperSample = ((SelectableProperty)property["スーパーサンプリング"]).Selected + 1;

            // When this is null, particles are drawn in their solid color; otherwise they are
            // textured with this image, which is disposed after rasterizing.
            NBitmap sourceImage = Util.GetSourceImage(l.Composition, ((LayerSelectableProperty)property["ソースレイヤー"]).ItemCode, l.ToWorldTime(time));

            if (((BooleanProperty)property["ライトを使用する"]).Boolean)
            {
                // Only layers that have video enabled, are lights and are active at the frame's
                // time contribute.
                foreach (ILayer a in l.Composition.GetLayer())
                {
                    if (a.EnableVideo && a.SpecialItemType == SpecialItemType.Light)
                    {
                        if (a.IsActive(time))
                        {
                            // Light settings are read at the layer's local time, while its
                            // transform is read at the composition time.
                            ReadOnlyDictionary<string, PropertyBase> lightproperty = a.GetLightProperty(a.ToLocalTime(time));
                            ReadOnlyDictionary<string, PropertyBase> lproperty = a.GetLayerProperty(time);

                            // The light's parent transform is inverted, used with the light's own
                            // properties as a camera matrix, then inverted again and followed by
                            // cameraMatrix. The light is added at the origin, and for directional
                            // and spot lights facing -Z, with Model set to this matrix.
                            Matrix4D light = new Matrix4D();

                            if (a.ParentLayer != null)
                            {
                                MatrixUtil.TransformLayer3D(a.ParentLayer, light, imgOffsetFix, time);

                                light.Invert();
                            }
                            light = MatrixUtil.CreateCameraMatrix(lproperty, imgOffsetFix, light, a.GetParentMatrix3D());
                            light.Invert();

                            light.Multiple(cameraMatrix);
                            sRender.Model = light;

                            // Index 0 is a directional light, 1 a spot and 2 a point light; any
                            // other value adds an ambient light. Intensity is a percentage scaled
                            // by 0.01, so 100 becomes 1.0.
                            switch (((SelectableProperty)lightproperty["種類"]).Selected)
                            {
                                //平行光源

                                case 0:

                                    sRender.AddDirectionalLight(new Vertex(0, 0, 0), new Vertex(0, 0, -1), ((NumberProperty)lightproperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightproperty["カラー"]).Color, ((BooleanProperty)lightproperty["シャドウを落とす"]).Boolean);
                                    break;

                                //スポットライト

                                case 1:

                                    // Only the cone blur and the intensity are scaled by 0.01; the
                                    // cone angle is passed as stored.
                                    sRender.AddSpotLight(new Vertex(0, 0, 0), new Vertex(0, 0, -1), ((NumberProperty)lightproperty["円錐頂角"]).SingleValue, ((NumberProperty)lightproperty["円錐ぼかし"]).SingleValue * 0.01f, ((NumberProperty)lightproperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightproperty["カラー"]).Color, ((BooleanProperty)lightproperty["シャドウを落とす"]).Boolean);
                                    break;

                                //ポイント光源

                                case 2:

                                    sRender.AddPointLight(new Vertex(0, 0, 0), ((NumberProperty)lightproperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightproperty["カラー"]).Color, ((BooleanProperty)lightproperty["シャドウを落とす"]).Boolean);
                                    break;

                                //環境光源

                                default:

                                    sRender.AddAmbientLight(((NumberProperty)lightproperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightproperty["カラー"]).Color);
                                    break;
                            }
                        }
                    }
                }
            }
            // One matrix is reset with LoadIdentity and rebuilt for each particle before it is
            // assigned to Model.
            Matrix4D model = new Matrix4D();
            if(sourceImage!=null)
            {
                for(int i=0;i<particles.Count;i++)
                {
                    ParticleElement pe = particles[i];
                    Vertex v = pe.Rotate;

                    model.LoadIdentity();
                    // The transforms run in order: center the quad, scale it to the particle
                    // diameter, rotate, move to the particle position with Z negated, shift for
                    // the ROI, then apply the camera.
                    model.Translate(-0.5, -0.5, 0);
                    // Height follows the source aspect ratio. A Size of 10 with a 200x100 source
                    // gives 10 by 5 before dividing by imgOffsetFix.
                    model.Scale(pe.Size / imgOffsetFix, pe.Size / imgOffsetFix * ((double)sourceImage.Height / (double)sourceImage.Width), 1);
                    model.Rotate(v.X, v.Y, v.Z);

                    v = pe.Position;
                    model.Translate(v.X / imgOffsetFix, v.Y / imgOffsetFix, -v.Z / imgOffsetFix);
                    // ROI shift for textured particles. It uses the interest size and divides both
                    // axes by twice the image width.
                    model.Translate((roi.ImageX - Util.Max(roi.InterestWidth - roi.ImageX - roi.ImageWidth, 0)) / (compoSize.Width * 2d), (roi.ImageY - Util.Max(roi.InterestHeight - roi.ImageY - roi.ImageHeight, 0)) / (compoSize.Width * 2d), 0);
                    model.Multiple(cameraMatrix);
  
                    sRender.Model = model;
                    // Queues the quad textured with the source image.
                    sRender.AddRectangle(rect, sourceImage, new BlendMethod(Blend.Normal), -1, 0);
                }
            }
            else
            {
                for(int i=0;i<particles.Count;i++)
                {
                    ParticleElement pe = particles[i];
                    Vertex v = pe.Rotate;

                    model.LoadIdentity();
                    model.Translate(-0.5, -0.5, 0);
                    model.Scale(pe.Size / imgOffsetFix, pe.Size / imgOffsetFix,1);
                    model.Rotate(v.X,v.Y,v.Z);
                    v = pe.Position;
                    model.Translate(v.X / imgOffsetFix, v.Y / imgOffsetFix, -v.Z / imgOffsetFix);
                    // ROI shift for solid particles. It uses the image size and also divides both
                    // axes by twice the image width.
                    model.Translate((roi.ImageX - Util.Max(compoSize.Width - roi.ImageX - roi.ImageWidth, 0)) / (compoSize.Width * 2d), (roi.ImageY - Util.Max(compoSize.Height - roi.ImageY - roi.ImageHeight, 0)) / (compoSize.Width * 2d), 0);
                    model.Multiple(cameraMatrix);
                    
                    sRender.Model = model;
                    // Queues the quad filled with the particle's color.
                    sRender.AddRectangle(rect, pe.Color, new BlendMethod(Blend.Normal),-1, 0);
                }
            }
            // Every light and quad is queued first; the clip to the interest region is set before
            // the single Rasterize pass.
            sRender.Clip = roi.Interest;
            sRender.Rasterize();

            if (sourceImage != null)
            {
                // Disposed only after Rasterize, since the queued rectangles were given this
                // image.
                sourceImage.Dispose();
            }
            return image;
        }

        /// <summary>
        /// Emits nothing when life or size is not positive; in that case no random values are
        /// drawn, so the generator's sequence stays unchanged. Each emitted particle draws twelve
        /// values: two for spread, three for position, one for speed, three for the start rotation
        /// and three for the rotation speed.
        /// </summary>
        private void CreateParticles(Vertex pos,double randEmitPos, Vertex emitAngle, Vertex rotation, double speed, double randVec,double randSpeed, double randRad, double size, double life, Color color,int emit)
        {
            if (life > 0)
            {
                if (size > 0)
                {
                    for (int i = 0; i < emit; i++)
                    {
                        ParticleElement particle = new ParticleElement();
                        // Size is stored as a diameter, so a radius of 5 becomes 10.
                        particle.Size = size * 2;
                        particle.Life = life;

                        Matrix4D direction = new Matrix4D();
                        // The random spread on X and Z is applied before the emission angle
                        // rotation.
                        direction.Rotate(random.Next() / (double)int.MaxValue * randVec, 0, random.Next() / (double)int.MaxValue * randVec);
                        direction.Rotate(emitAngle.X, emitAngle.Y, emitAngle.Z);

                        // Each axis gets its own random offset from pos, scaled by randEmitPos.
                        particle.Position = Vertex.Add(pos, new Vertex(random.Next() / (double)int.MaxValue * randEmitPos, random.Next() / (double)int.MaxValue * randEmitPos, random.Next() / (double)int.MaxValue * randEmitPos));
                        // Base velocity points along -Y at the given speed. The random term is
                        // added to -speed, and the result is rotated into the emission direction.
                        particle.MoveVector = (direction.Transform(new Vertex(0, -speed + random.Next() / (double)int.MaxValue * randSpeed, 0)));
                        particle.Rotate = new Vertex(random.Next() / (double)int.MaxValue * randRad, random.Next() / (double)int.MaxValue * randRad, random.Next() / (double)int.MaxValue * randRad);
                        particle.RotateVector = Vertex.Add(rotation, new Vertex(random.Next() / (double)int.MaxValue * randRad, random.Next() / (double)int.MaxValue * randRad, random.Next() / (double)int.MaxValue * randRad));
                        particle.Color = color;

                        particles.Add(particle);
                    }
                }
            }
        }

        /// <summary>
        /// Gravity is turned into a per-step velocity change along -Y, rotated by gAngle. For
        /// example, gravity 120 with a step of 1/30 adds 4 per step. Velocity is updated before
        /// position.
        /// </summary>
        private void DecrementParticleLife(double time, double gravity, Vertex gAngle)
        {
            Matrix4D gravityMatrix = new Matrix4D();
            gravityMatrix.Rotate(gAngle.X, gAngle.Y, gAngle.Z);
            Vertex gravityVector = gravityMatrix.Transform(new Vertex(0, -gravity * time, 0));

            for (int i = 0; i < particles.Count; i++)
            {
                ParticleElement particle = particles[i];

                // Life is in seconds and drops by one step length per call.
                particle.Life -= time;
                if (particle.Life <= 0)
                {
                    // After RemoveAt, decrementing i keeps the next particle from being skipped.
                    particles.RemoveAt(i);
                    i--;
                    continue;
                }

                particle.MoveVector = Vertex.Add(particle.MoveVector, gravityVector);
                particle.Position = Vertex.Add(particle.Position, Vertex.Multiple(particle.MoveVector, time));
                particle.Rotate = Vertex.Add(particle.Rotate, Vertex.Multiple(particle.RotateVector, time));
            }
        }
        /// <summary>
        /// Holds no resources that need releasing.
        /// </summary>
        public override void Dispose() { }
    }
}

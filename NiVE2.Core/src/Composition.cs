/*
 * Keeps one composition's layers in Turn order and turns them into frames and audio for a given
 * time. GetExpressionProperty evaluates every layer's properties, scripts and expressions into a
 * snapshot keyed by layer code. RenderingImage hands that snapshot to the pluggable renderer,
 * together with shutter-sampled snapshots when motion blur is on, and caches the frame with them.
 * CheckCache reuses a frame only while the stored snapshots still compare equal. RenderingAudio
 * mixes audible layers with per-frame volume. Layer edits keep each layer's Turn equal to its list
 * index, refresh the summary flags, clear caches and raise events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Drawing;
using NiVE2.Utils.Cache;
using NiVE2.Data.Project;
using NiVE2.Drawing;
using NiVE2.Core.Input;
using NiVE2.Core.Text;
using NiVE2.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.CodeDom.Expression;
using CameraInput = NiVE2.Core.Input.CameraInput;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;

namespace NiVE2.Core
{
    /// <summary>
    /// Every layer added through this class is subscribed to its CacheResetRequest event, and every
    /// removed one is unsubscribed. A layer's own reset request therefore clears this composition's
    /// frame cache only while the layer belongs to it.
    /// </summary>
    internal class Composition : IComposition, ICompositionProperty, IDisposable, IExpressionComposition, IExpressionItem
    {
        //イベント
        public event EventHandler CompositionStateChanged;
        public event EventHandler LayerCountChanged;

        //変数
        private int itemCode;
        /// <summary>
        /// Preview scale, kept between 0.1 and 1 by ResolutionRate. It is pushed into every layer
        /// in Preview state, while Rendering forces 1 on the layers without overwriting this value.
        /// </summary>
        private double resolution;

        private bool enableMotionBlur;
        private bool enableFrameBlend;
        private bool enableShy;
        /// <summary>
        /// These three flags summarize the layers: each is true when at least one layer has the
        /// matching feature. useExpression decides whether GetExpressionProperty runs expressions,
        /// and inheritInputPreCheck makes CheckCache ask each layer's CheckInput. Adding a layer
        /// ORs its values in. Removal resets all three and rescans the remaining layers, while a
        /// cache reset request rescans only the first two.
        /// </summary>
        private bool useExpression;
        private bool haveUseLayerEffect;
        private bool inheritInputPreCheck;
        private bool enableCache = true;
        /// <summary>
        /// Switches the renderer reports as supported, read once at construction. GetSupport asks
        /// the renderer again instead of returning this copy.
        /// </summary>
        private LayerSwitch tswitch;
        private CompositionSetting csetting;

        /// <summary>
        /// Set directly to None while constructing or loading, so that the later assignment of
        /// Preview through the State property counts as a change and runs its side effects.
        /// </summary>
        private CompositionState state;

        /// <summary>
        /// Layers ordered by Turn. The add, remove and turn methods keep layered[i].Turn equal to
        /// i, and several of them index this list by a layer's Turn, so the two must not drift
        /// apart.
        /// </summary>
        private List<Layer> layered;

        private RendererBase renderer;
        private LayerPickerBase layerPicker;
        private Project proj;

        /// <summary>
        /// Rendered frames keyed by the rounded composition time. RenderingImage writes each entry
        /// together with a snapshot entry in cachedLayerProperty.
        /// </summary>
        private CacheDataDictionary<double> cache;
        /// <summary>
        /// For each cached time, this holds the property snapshot the frame was drawn with (Key)
        /// and the motion blur snapshots (Value, null when drawn without blur). CheckCache compares
        /// these with the current snapshots to decide whether the frame is still valid.
        /// </summary>
        private Dictionary<double, KeyValuePair<ReadOnlyDictionary<int, LayerPropertyContainer>, ReadOnlyDictionary<int, LayerPropertyContainer>[]>> cachedLayerProperty;

        public Composition(Type rendererType, Project project, CompositionSetting setting, int code)
        {
            this.state = CompositionState.None;
            this.proj = project;
            this.csetting = setting;
            this.resolution = 1;
            this.renderer = (RendererBase)Activator.CreateInstance(rendererType);
            this.layered = new List<Layer>();
            this.cache = new CacheDataDictionary<double>();
            this.cachedLayerProperty = new Dictionary<double, KeyValuePair<ReadOnlyDictionary<int, LayerPropertyContainer>, ReadOnlyDictionary<int, LayerPropertyContainer>[]>>();
            // The renderer is initialized with this composition before its support switch is read.
            this.renderer.Initialize(this);
            this.tswitch = this.renderer.GetSupportSwitch();
            this.itemCode = code;
            // Because state is None, this runs the State setter. With no layers yet, it only
            // clears the empty caches and raises CompositionStateChanged. The layer picker is
            // requested from the renderer afterwards.
            this.State = CompositionState.Preview;
            this.layerPicker = this.renderer.GetLayerPicker();
            this.layerPicker.Initialize(this);
        }

        /// <summary>
        /// 指定した時間でのプロパティを取得します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns></returns>
        public ExpressionPropertyContainer ExecuteExpression(double time)
        {
            // Evaluates all layers at time through GetExpressionProperty and wraps the resulting
            // per-layer dictionary in a new container bound to this composition.
            return new LayerExpressionPropertyContainer(this, this.GetExpressionProperty(time));
        }

        /// <summary>
        /// コンポジションの挙動を変更する場合は使わないこと
        /// </summary>
        /// <param name="rendererType"></param>
        public Composition(Type rendererType, Project project)
        {
            // Sets only the project, the renderer instance, the empty layer list, the caches and
            // the support switch. csetting and layerPicker stay unassigned, itemCode stays 0 and
            // the renderer is not initialized until LoadData does all of this, so members that
            // read them cannot work before LoadData.
            this.state = CompositionState.None;
            this.proj = project;
            this.renderer = (RendererBase)Activator.CreateInstance(rendererType);
            this.layered = new List<Layer>();
            this.cache = new CacheDataDictionary<double>();
            this.cachedLayerProperty = new Dictionary<double, KeyValuePair<ReadOnlyDictionary<int, LayerPropertyContainer>, ReadOnlyDictionary<int, LayerPropertyContainer>[]>>();
            this.tswitch = this.renderer.GetSupportSwitch();
        }

        #region #0.1.0.0
        #region IExpressionItem

        public int ItemCode
        {
            get { return this.itemCode; }
        }

        public string ItemName
        {
            get
            {
                return this.csetting.Name;
            }
            set
            {
                // Assigning the same name does nothing. A real rename updates the setting object
                // in place, clears the frame cache and raises CompositionPropertyChanged.
                if (!value.Equals(this.csetting.Name))
                {
                    this.csetting.Name = value;
                    this.ClearCache();
                    this.OnCompositionPropertyChanged();
                }
            }
        }

        public IExpressionItem ParentItem
        {
            // As an expression item the composition reports no parent item and a Turn of 0.
            get { return null; }
        }

        public int Turn
        {
            get { return 0; }
        }

        #endregion

        /// <summary>
        /// レンダリングを開始します。
        /// </summary>
        public void StartRendering()
        {
            // Rendering forces full resolution on every layer and clears the cache through the
            // State setter. EndRendering returns to Preview, which restores the stored preview
            // scale and clears the cache again.
            this.State = CompositionState.Rendering;
        }

        /// <summary>
        /// レンダリングを終了します。
        /// </summary>
        public void EndRendering()
        {
            this.State = CompositionState.Preview;
        }

        /// <summary>
        /// 指定した時間でのアクティブなカメラレイヤーを返します。
        /// </summary>
        /// <returns>アクティブなカメラレイヤー</returns>
        [Obsolete("GetActiveCamera(double time)を使用してください")]
        public ILayer GetActiveCamera()
        {
            // Ignores time: returns the first enabled camera layer in list order, or null if there
            // is none.
            return this.layered.Find(x => (x.Input is CameraInput) && x.EnableVideo);
        }

        /// <summary>
        /// 指定した時間でのアクティブなカメラレイヤーを返します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>アクティブなカメラレイヤー</returns>
        public ILayer GetActiveCamera(double time)
        {
            // Picks the first enabled camera layer in Turn order whose span, measured in
            // composition time, contains time. Example: a layer at Position 2 with InPoint 1 and
            // OutPoint 5 is active for 3 ≤ time < 7. Returns null when no camera matches.
            return this.layered.Find(x => (x.Input is CameraInput) && x.EnableVideo && x.Position <= time && x.InPoint + x.Position <= time && x.OutPoint + x.Position > time);
        }

        public ReadOnlyDictionary<string, PropertyBase> GetDefaultCameraProperty()
        {
            // Builds a new dictionary on every call, so callers may modify the returned properties
            // without affecting later calls. The target point is the centre of the composition at
            // z 0, and the position is the same centre moved to a fixed negative z. The keys are
            // the Japanese property names callers look up.
            return new ReadOnlyDictionary<string, PropertyBase>(new Dictionary<string, PropertyBase>()
            {
                {"目標点", new VertexProperty("目標点", new Vertex(this.csetting.Size.Width * 0.5, this.csetting.Size.Height * 0.5, 0), double.MaxValue, double.MinValue) },
                {"位置",   new VertexProperty("位置"  , new Vertex(this.csetting.Size.Width * 0.5, this.csetting.Size.Height * 0.5, -888.9), double.MaxValue, double.MinValue) },
                {"X回転",	new RadianProperty("X回転", 0, 0) },
                {"Y回転",	new RadianProperty("Y回転", 0, 0) },
                {"Z回転", new RadianProperty("Z回転", 0, 0) },
                {"ズーム",	new NumberProperty("ズーム", 888.9, double.MaxValue, 1) }
            });
        }

        /// <summary>
        /// 指定したズーム値に対する水平の視野角を返します。
        /// </summary>
        /// <param name="zoom">ズーム値</param>
        /// <returns>視野角</returns>
        public double GetFieldOfView(double zoom)
        {
            return GetFieldOfView(zoom, false);
        }

        /// <summary>
        /// 指定したズーム値に対する垂直または水平の視野角を返します。
        /// </summary>
        /// <param name="zoom">ズーム値</param>
        /// <param name="vertical">垂直の視野角を返す場合はtrueを指定してください</param>
        /// <returns>視野角</returns>
        public double GetFieldOfView(double zoom, bool vertical)
        {
            if (vertical)
            {
                var size = this.csetting.Size;
                // Returns the full angle in degrees: twice the arctangent of half the frame side
                // divided by zoom. Example: height 480 and zoom 240 give atan(1) = 45°, doubled to
                // 90°. A zoom of 0 makes the ratio infinite, so the result is 180°.
                return Math.Atan(size.Height / zoom * 0.5) / (Math.PI / 180d) * 2;
            }
            else
            {
                // Horizontal version using the width. Example: width 640 and zoom 640 give
                // atan(0.5) ≈ 26.57°, so about 53.13°.
                return Math.Atan(this.csetting.Size.Width / zoom * 0.5) / (Math.PI / 180d) * 2;
            }
        }

        /// <summary>
        /// 現在のコンポジションに登録されているレイヤーの数を取得します。
        /// </summary>
        public int Count
        {
            get
            {
                return this.layered.Count;
            }
        }

        /// <summary>
        /// キャッシュをクリアした場合や、Settingプロパティを変更した場合は再度モーションブラーを描画してください。
        /// </summary>
        public bool EnableMotionBlur
        {
            get
            {
                return this.enableMotionBlur;
            }
            set
            {
                if (this.enableMotionBlur != (value & this.tswitch.MotionBlur))
                {
                    this.enableMotionBlur = value;
                    // Switching motion blur changes every frame, so each layer's own cache is
                    // dropped before the composition's cache.
                    foreach (Layer item in this.layered)
                    {
                        item.ClearCache(false);
                    }
                    this.ClearCache();
                    this.OnCompositionPropertyChanged();
                }
            }
        }

        /// <summary>
        /// キャッシュをクリアした場合や、Settingプロパティを変更した場合は再度フレームブレンドを描画してください。
        /// </summary>
        public bool EnableFrameBlend
        {
            get { return this.enableFrameBlend; }
            set
            {
                if (this.enableFrameBlend != value)
                {
                    this.enableFrameBlend = value;
                    foreach (Layer item in this.layered)
                    {
                        item.ClearCache(false);
                    }
                    this.ClearCache();
                    this.OnCompositionPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stores the flag only, with no cache clear and no event, unlike the blur and blend
        /// switches.
        /// </summary>
        public bool EnableShy
        {
            get { return this.enableShy; }
            set
            {
                this.enableShy = value;
            }
        }

        /// <summary>
        /// 読み込んだビデオ素材のフレームレートと現在のFPSが異なる場合はタイムリマップなどを用い時間を調節します。
        /// </summary>
        public bool KeepFrameRate
        {
            get { return this.csetting.KeepFrameRate; }
        }

        /// <summary>
        /// モーションブラー描画時のサンプリング数を返します。
        /// </summary>
        public int MotionBlurSampling
        {
            get
            {
                return this.csetting.Sampling;
            }
        }

        /// <summary>
        /// プレビューに表示する画像の縮小率を返します。
        /// </summary>
        public double ResolutionRate
        {
            get
            {
                // While rendering, the stored preview scale is ignored and full size is reported,
                // matching the State setter that pushes 1 into every layer.
                if (this.state == CompositionState.Rendering)
                {
                    return 1;
                }
                else
                {
                    return this.resolution;
                }
            }
            set
            {
                // Values are clamped to the range 0.1 to 1: 0.05 becomes 0.1 and 1.5 becomes 1.
                // Only a clamped value that differs from the current one is pushed into the layers
                // and clears the cache. No event is raised.
                double temp = value;
                if (temp <= 0.1)
                {
                    temp = 0.1;
                }
                else if (temp > 1)
                {
                    temp = 1;
                }
                if (this.resolution != temp)
                {
                    this.resolution = temp;
                    for (int i = 0; i < this.layered.Count; i++)
                    {
                        this.layered[i].ResolutionRate = temp;
                    }
                    this.ClearCache();
                }
            }
        }

        /// <summary>
        /// コンポジションの長さを秒単位で返します。
        /// </summary>
        public double Length
        {
            get
            {
                return this.csetting.Length;
            }
        }

        /// <summary>
        /// コンポジションのフレームレートを返します。
        /// </summary>
        public double FrameRate
        {
            get
            {
                return this.csetting.FrameRate;
            }
        }

        /// <summary>
        /// コンポジションのシャッターアングルを返します。
        /// </summary>
        public double ShutterAngle
        {
            get
            {
                return this.csetting.ShutterAngle;
            }
        }

        /// <summary>
        /// コンポジションのシャッター位相を返します。
        /// </summary>
        public double ShutterPhase
        {
            get
            {
                return this.csetting.ShutterPhase;
            }
        }

        /// <summary>
        /// コンポジションの大きさを返します。
        /// </summary>
        public Size Size
        {
            get { return this.csetting.Size; }
        }

        /// <summary>
        /// このコンポジションに適用されているコンポジション設定を取得、または設定します。
        /// </summary>
        public CompositionSetting Setting
        {
            get
            {
                // Returns a clone, so editing the returned object does not change this
                // composition. A change must be assigned back through the setter.
                return (CompositionSetting)this.csetting.Clone();
            }
            set
            {
                // An equal setting is ignored. A different one is stored, every layer cache and
                // the frame cache are cleared, the renderer and the layer picker are
                // reinitialized, and CompositionPropertyChanged is raised.
                if (!this.csetting.Equals(value))
                {
                    this.csetting = value;
                    foreach (Layer item in this.layered)
                    {
                        item.ClearCache(false);
                    }
                    this.ClearCache();
                    this.renderer.Reinitialize();
                    this.layerPicker.Reinitialize();
                    this.OnCompositionPropertyChanged();
                }
            }
        }

        /// <summary>
        /// このコンポジションの状態を取得、または設定します。
        /// </summary>
        public CompositionState State
        {
            get
            {
                return this.state;
            }
            set
            {
                if (this.state != value)
                {
                    this.state = value;
                    // Only a real change does anything. Preview restores the stored preview scale
                    // and Rendering forces 1 on every layer, each followed by a cache clear, since
                    // frames drawn at the other scale no longer apply. None and Unloading only
                    // raise the event.
                    if (value == CompositionState.Preview)
                    {
                        for (int i = 0; i < this.layered.Count; i++)
                        {
                            this.layered[i].ResolutionRate = this.resolution;
                        }
                        this.ClearCache();
                    }
                    else if (value == CompositionState.Rendering)
                    {
                        for (int i = 0; i < this.layered.Count; i++)
                        {
                            this.layered[i].ResolutionRate = 1;
                        }
                        this.ClearCache();
                    }
                    this.OnCompositionStateChanged();
                }
            }
        }

        #region イベント通知

        /// <summary>
        /// 【イベント通知用】コンポジションのプロパティが変更されたときに発生します。
        /// </summary>
        public event EventHandler CompositionPropertyChanged;

        #endregion

        /// <summary>
        /// 現在のコンポジションに登録されているレイヤーのプロパティを取得します。
        /// </summary>
        /// <returns>プロパティ</returns>
        public ILayerProperty[] GetLayerProperty()
        {
            // Copies the list into a new array in Turn order. Reordering or emptying the array
            // does not affect the composition.
            ILayerProperty[] temp = new ILayerProperty[this.layered.Count];
            for (int i = 0; i < temp.Length; i++)
            {
                temp[i] = this.layered[i];
            }
            return temp;
        }

        /// <summary>
        /// カメラレイヤーを作成し、最終レイヤーの上へ追加します。
        /// </summary>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddCamera()
        {
            // Requires the project's Input to be an InputManager; any other implementation makes
            // this cast throw InvalidCastException. The same holds for the other Add methods
            // below.
            return this.AddLayer(((InputManager)this.proj.Input).GetCamera(), "カメラ");
        }

        /// <summary>
        /// テキストレイヤーを作成し、最終レイヤーの上へ追加します。
        /// </summary>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddText()
        {
            return this.AddLayer(((InputManager)this.proj.Input).GetText(), "テキスト");
        }

        /// <summary>
        /// シェイプレイヤーを作成し、最終レイヤーの上へ追加します。
        /// </summary>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddShape()
        {
            return this.AddLayer(((InputManager)this.proj.Input).GetShape(), "シェイプ");
        }

        /// <summary>
        /// Nullオブジェクトレイヤーを作成し、最終レイヤーの上へ追加します。
        /// </summary>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddNullObject()
        {
            return this.AddLayer(((InputManager)this.proj.Input).GetNullObject(), "Nullオブジェクト");
        }

        /// <summary>
        /// ライトレイヤーを作成し、最終レイヤーの上へ追加します。
        /// </summary>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddLight()
        {
            return this.AddLayer(((InputManager)this.proj.Input).GetLight(), "ライト");
        }

        /// <summary>
        /// 指定したレイヤーの入力元を別の入力元へ変更します。
        /// </summary>
        /// <param name="layer">変更するレイヤー</param>
        /// <param name="input">変更先の入力</param>
        /// <param name="sourceName">入力元の名前</param>
        /// <returns>レイヤー</returns>
        public ILayerProperty ChangeInput(ILayerProperty layer, InputChild input, string sourceName)
        {
            // Refuses a composition input whose composition is this one or contains it at any
            // depth, since accepting it would nest this composition inside itself. Any other input
            // passes. A refusal returns null and changes nothing.
            if (input is Input.CompositionInput == false || ((Input.CompositionInput)input).InternalComposition.CheckComposition(this))
            {
                // The new layer is rebuilt from the old layer's saved data. Everything SaveData
                // records carries over except the input-related fields rewritten below.
                LayerData data = layer.SaveData();
                data.Input.FileName = input.FileName;

                //入力が不明なファイルの場合、入力の型をリセットする
                if (input is Input.UnknownFileInput)
                {
                    data.Input.PluginName = ((Input.UnknownFileInput)input).PluginTypeName;
                }
                else
                {
                    data.Input.PluginName = input.Parent.GetType().FullName;
                }

                data.LayerBaseName = sourceName;
                data.InputChildCode = input.ChildCode;

                //エフェクトの精査
                var effectList = new List<EffectData>();
                EffectInfoData info;
                foreach (var item in data.Effect)
                {
                    info = Project.EffectInfo[item.EffectPlugin];

                    // Keeps an effect only if the new input can feed it: video effects need video
                    // or a still image, and audio effects need audio. Because && binds tighter
                    // than ||, the test reads as (video or image) and video effect, or audio and
                    // audio effect.
                    if ((input.HaveVideo || input.IsImage) && info.IsVideoEffect || input.HaveAudio && info.IsAudioEffect) effectList.Add(item);
                }

                //エフェクトのターンを詰める
                {
                    int i = 0;
                    for (; i < effectList.Count; i++)
                    {
                        // Closes the gaps left by dropped effects. Example: effects at turns 0, 1
                        // and 2, where the one at 1 is audio-only and the new input is an image;
                        // the kept effects get turns 0 and 1.
                        effectList[i].Turn = i;
                    }

                    data.Effect = effectList.ToArray();

                    //古いレイヤーを削除して、新しいレイヤーを追加
                    var li = new Layer(input, this.renderer, this);
                    li.LoadData(data);
                    // Removing the old layer first moves the later layers up one turn.
                    // AddLayer(ILayerProperty) then inserts the new layer at the Turn stored in
                    // its data and moves them down again, so a layer whose data carries its old
                    // Turn keeps its stacking position.
                    this.RemoveLayer(layer);
                    return this.AddLayer(li);
                }
            }
            return null;
        }

        /// <summary>
        /// 現在の描画エンジンのオプションを返します。
        /// </summary>
        /// <returns>オプション設定</returns>
        public LayerSwitch GetSupport()
        {
            return this.renderer.GetSupportSwitch();
        }

        /// <summary>
        /// 指定した入力が割り当てられているレイヤーの配列を返します。
        /// </summary>
        /// <param name="input">入力</param>
        /// <returns>レイヤー</returns>
        public ILayerProperty[] FindInput(InputChild input)
        {
            List<ILayerProperty> temp = new List<ILayerProperty>();
            for (int i = 0; i < this.layered.Count; i++)
            {
                // Matches layers whose Input is == to the given input. Returns an empty array when
                // none match.
                if (this.layered[i].Input == input)
                    temp.Add(this.layered[i]);
            }
            return temp.ToArray();
        }

        /// <summary>
        /// 指定したコードに該当するレイヤーを返します。
        /// </summary>
        /// <param name="code">コード</param>
        /// <returns>レイヤー</returns>
        public ILayerProperty FindLayer(int code)
        {
            // Linear search that returns null when no layer has the code.
            return this.layered.Find(x => x.ItemCode == code);
        }

        /// <summary>
        /// レイヤーのターンを変更します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        /// <param name="newTurn">新しいターン</param>
        public void TurnChange(ILayerProperty layer, int newTurn)
        {
            // newTurn is clamped to the range 0 to Count-1.
            if (newTurn < 0)
            {
                newTurn = 0;
            }
            else if (newTurn >= this.layered.Count)
            {
                newTurn = this.layered.Count - 1;
            }

            // Layers between the old and new position shift one step toward the old position.
            // Example with turns 0 to 4, moving turn 1 to 3: sign is +1, the layers at 2 and 3
            // become 1 and 2, and the moved layer becomes 3. Moving a layer to its current turn
            // gives sign 0, so the loop does nothing.
            int sign = Math.Sign(newTurn - layer.Turn);
            for (int i = layer.Turn + sign; sign > 0 && i <= newTurn || sign < 0 && i >= newTurn; i += sign)
            {
                this.layered[i].Turn -= sign;
            }

            ((Layer)layer).Turn = newTurn;
            // The loop relies on layered[i].Turn equal to i before the move. Afterwards the turns
            // are consistent again, and the sort puts the list back in index order.
            this.layered.Sort((x, y) => x.Turn.CompareTo(y.Turn));

            this.ClearCache();
            this.OnLayerCountChanged();
        }

        /// <summary>
        /// 指定した画像に対し選択されているレイヤーのバウンディングボックスを描画します。
        /// </summary>
        /// <param name="image">描画先の画像</param>
        /// <param name="selected">描画するレイヤー</param>
        /// <param name="time">描画時間</param>
        /// <param name="color">線色</param>
        /// <returns>描画された画像</returns>
        public NBitmap RenderingBoundingBox(NBitmap image, ILayerProperty selected, double time, Color color)
        {
            //レイヤーのバウンディングボックス描画
            ReadOnlyDictionary<int, LayerPropertyContainer> con = this.GetExpressionProperty(time);
            // The current snapshot lets the renderer place the box using the layer's evaluated
            // properties at this time.
            return this.renderer.RenderingBoundingBox(image, (ILayer)selected, time, con, color);

        }

        public void SortLayer()
        {
            // Reorders by Turn only. It does not renumber, so duplicate or missing turns stay as
            // they are.
            this.layered.Sort((x, y) => x.Turn.CompareTo(y.Turn));
        }

        #region #0.0.2.3
        /// <summary>
        /// コンポジションを保存用のデータに変換します。
        /// </summary>
        /// <returns>データ</returns>
        public CompositionData SaveData()
        {
            // Captures the flags, the setting, the renderer type and its settings, the preview
            // scale and each layer's data in Turn order. LoadData reads the same fields back.
            CompositionData temp = new CompositionData();
            temp.ItemCode = this.itemCode;
            temp.EnableFrameBlend = this.enableFrameBlend;
            temp.EnableMotionBlur = this.enableMotionBlur;
            temp.EnableShy = this.enableShy;
            temp.CompositionName = this.csetting.Name;
            // The setting object held by this composition is placed in the data, not the clone
            // that the Setting property returns.
            temp.Setting = this.csetting;
            temp.RendererData = new RendererData();
            temp.RendererData.RendererPlugin = ((object)this.renderer).GetType().FullName;
            temp.RendererData.Setting = this.renderer.GetSetting();
            temp.ResolutionRatio = this.resolution;
            temp.Layer = new LayerData[this.layered.Count];
            for (int i = 0; i < this.layered.Count; i++)
            {
                temp.Layer[i] = this.layered[i].SaveData();
            }
            return temp;
        }
        /// <summary>
        /// コンポジションを復元します。
        /// </summary>
        public void LoadData(CompositionData data)
        {
            // state is set directly, without the setter, so the State = Preview assignment at the
            // end counts as a change and pushes the loaded preview scale into every layer.
            this.state = CompositionState.None;
            this.itemCode = data.ItemCode;
            this.enableFrameBlend = data.EnableFrameBlend;
            this.enableMotionBlur = data.EnableMotionBlur;
            this.enableShy = data.EnableShy;
            this.csetting = data.Setting;
            this.resolution = data.ResolutionRatio;
            var loaded = new List<LayerData>();
            for (int i = 0; i < data.Layer.Length; i++)
            {
                // A layer whose input the project cannot supply (null) is skipped, so the
                // composition still loads without that layer.
                var input = this.proj.GetInput(data.Layer[i].Input, data.Layer[i].InputChildCode, data.Layer[i].HaveVideo, data.Layer[i].HaveAudio, data.Layer[i].IsImage);
                if (input != null)
                {
                    Layer temp = new Layer(input, this.renderer, this);
                    temp.LoadData(data.Layer[i]);
                    // Subscribed here as in the Add methods, so this layer's later cache reset
                    // requests reach this composition.
                    temp.CacheResetRequest += this.layer_CacheResetRequest;
                    this.layered.Add(temp);
                    loaded.Add(data.Layer[i]);
                }
            }
            // Parents are linked in a second pass so that a parent saved after its child can still
            // be found. loaded holds the data of each layer in the order it was added to layered.
            for (int i = 0; i < loaded.Count; i++)
            {
                this.layered[i].Parent = this.GetParent(loaded[i].ParentItem);
                this.layered[i].ParentMatrixSetTime = loaded[i].ParentSetTime;
                this.layered[i].ParentProperty = loaded[i].ParentSetTimeProperty;
            }

            for (int i = 0; i < this.layered.Count; i++)
            {
                // The summary flags are ORed in from every loaded layer.
                this.useExpression |= this.layered[i].HaveEnableExpression;
                this.haveUseLayerEffect |= this.layered[i].HaveUseLayerEffect;
                this.inheritInputPreCheck |= this.layered[i].InheritInputPreCheck;
            }

            // Sorting by saved Turn happens only after parents are linked, because the parent pass
            // above depends on load order, not Turn order.
            this.layered.Sort((x, y) => x.Turn - y.Turn);

            // The renderer is initialized only now, with the layers and setting in place. After
            // that its saved setting is applied and the layer picker is created from it.
            this.renderer.Initialize(this);
            this.renderer.SetSetting(data.RendererData.Setting);
            this.layerPicker = this.renderer.GetLayerPicker();
            this.layerPicker.Initialize(this);
            this.ClearCache();
            this.State = CompositionState.Preview;
        }

        /// <summary>
        /// このコンポジションに適用している描画エンジンが持つ設定を取得します。
        /// </summary>
        /// <returns>描画エンジンの設定</returns>
        public RendererSetting GetRendererSetting()
        {
            return this.renderer.GetSetting();
        }

        /// <summary>
        /// このコンポジションに適用している描画エンジンが持つ設定を変更します。
        /// </summary>
        /// <param name="setting">描画エンジンの設定</param>
        public void SetRendererSetting(RendererSetting setting)
        {
            // The cache is always cleared and the event raised, even if the new setting equals the
            // old one.
            this.renderer.SetSetting(setting);
            this.ClearCache();
            this.OnCompositionPropertyChanged();
        }

        /// <summary>
        /// このコンポジションに適用している描画エンジンが持つ設定画面を表示します。
        /// </summary>
        /// <returns>設定が行われたかどうか</returns>
        public bool ShowRendererSettingWindow()
        {
            // The renderer shows its own settings window. Only a confirmed change (true) clears
            // the cache and raises the event.
            if (this.renderer.Setting())
            {
                this.ClearCache();
                this.OnCompositionPropertyChanged();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 指定したレイヤーを複製し保存用のデータとして出力します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        public LayerData[] CopyLayer(ILayerProperty[] layer)
        {
            //ソートしてからコピーする
            Array.Sort(layer, (x, y) => x.Turn.CompareTo(y.Turn));

            // Array.Sort above reorders the caller's array in place, so the passed array is in
            // Turn order after the call. The layers stay in the composition.
            LayerData[] datas = new LayerData[layer.Length];
            for (int i = 0; i < datas.Length; i++)
            {
                datas[i] = layer[i].SaveData();
            }

            return datas;
        }

        /// <summary>
        /// 指定したレイヤーの削除し、保存用のデータとして出力します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        public LayerData[] CutLayer(ILayerProperty[] layer)
        {
            //ソートしてからコピーする
            Array.Sort(layer, (x, y) => x.Turn.CompareTo(y.Turn));

            LayerData[] datas = new LayerData[layer.Length];
            for (int i = 0; i < datas.Length; i++)
            {
                datas[i] = layer[i].SaveData();
            }

            // Data is saved first, then all layers are removed in one call, which renumbers the
            // remaining turns once.
            this.RemoveLayerRange(layer);

            return datas;
        }

        /// <summary>
        /// 指定された複製を基に貼り付けます。
        /// </summary>
        /// <param name="data">基にする複製</param>
        /// <returns>作成されたレイヤー</returns>
        public ILayerProperty[] PasteLayer(LayerData[] data)
        {
            // Rebuilt as in LoadData under new item codes. Each layer is added before the next
            // code is drawn, because NewItemCode only avoids the codes of added layers.
            List<ILayerProperty> layer = new List<ILayerProperty>();
            for (int i = 0; i < data.Length; i++)
            {
                var input = this.proj.GetInput(data[i].Input, data[i].InputChildCode, data[i].HaveVideo, data[i].HaveAudio, data[i].IsImage);
                // Skips, without notice, inputs the project cannot supply and composition inputs
                // that would contain this composition. The returned array holds only the layers
                // actually created.
                if (input != null && (!(input is CompositionInput) || ((CompositionInput)input).InternalComposition.CheckComposition(this)))
                {
                    // The new code is written into the caller's LayerData, so after pasting, the
                    // passed array holds the codes of the pasted layers.
                    data[i].ItemCode = this.NewItemCode();
                    Layer temp = new Layer(input, this.renderer, this);
                    temp.LoadData(data[i]);
                    // Each layer goes in through AddLayerRange on its own. It lands at its saved
                    // Turn, or at the end if that Turn is past the last layer, and all turns are
                    // renumbered 0 to Count-1 after each insert.
                    layer.AddRange(this.AddLayerRange(new ILayerProperty[] { temp }));
                }
            }
            return layer.ToArray();
        }

        /// <summary>
        /// 描画済みのコンポジションのインデックス一覧を取得します。
        /// </summary>
        /// <returns>インデックス一覧</returns>
        public double[] GetCachedTime()
        {
            // With caching off, nothing is reported as drawn, even if old entries remain until
            // CheckCache clears them.
            if (!this.enableCache)
            {
                return new double[0];
            }
            else
            {
                return this.cache.GetKeys();
            }
        }

        #endregion

        /// <summary>
        /// 3Dレイヤーをピックする場合の計算に必要な行列を返します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>行列</returns>
        public Matrix4D GetCameraMatrix(double time)
        {
            // The active camera is null when no camera layer covers time; it is passed to the
            // picker as it is.
            return this.layerPicker.GetCameraMatrix(this.GetActiveCamera(time), time, this.GetExpressionProperty(time));
        }

        /// <summary>
        /// 指定した時間にある指定したX座標、Y座標に該当するレイヤーを返します。
        /// </summary>
        /// <param name="x">X座標</param>
        /// <param name="y">Y座標</param>
        /// <param name="time">時間</param>
        /// <returns>該当するレイヤー</returns>
        public ILayerProperty PickLayer(float x, float y, double time)
        {
            // The picker receives the same snapshot that drawing uses, so picking follows what is
            // shown at time. Its result is cast, so it must be null or an ILayerProperty.
            return (ILayerProperty)this.layerPicker.PickLayer(x, y, time, this.GetExpressionProperty(time));
        }

        /// <summary>
        /// 【イベント通知用】キャッシュを削除したときに発生します。
        /// </summary>
        public event EventHandler CacheCleared;

        public Project Project
        {
            get { return this.proj; }
        }

        public bool UseExpression
        {
            get { return this.useExpression; }
        }

        public bool HaveUseLayerEffect
        {
            get { return this.haveUseLayerEffect; }
        }
        #endregion

        #region #0.0.2.9
        /// <summary>
        /// コンポジションにレイヤーを追加します。
        /// </summary>
        /// <param name="input">入力</param>
        /// <param name="sourceName">入力元の名前</param>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddLayer(InputChild input, string sourceName)
        {
            // Composition inputs go through the same nesting check as ChangeInput. A refused input
            // returns null without changing anything.
            if (!(input is CompositionInput) || ((CompositionInput)input).InternalComposition.CheckComposition(this))
            {
                // The new layer gets a fresh code and is placed last, at Turn Count. The cache is
                // cleared before the layer is added, so ClearCache's per-layer loop does not reach
                // it.
                Layer temp = new Layer(input, this.renderer, this, this.NewItemCode(), this.layered.Count, sourceName);
                temp.Turn = this.layered.Count;
                temp.CacheResetRequest += this.layer_CacheResetRequest;
                this.ClearCache();
                this.layered.Add(temp);
                this.OnLayerCountChanged();
                return temp;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// コンポジションに既にあるレイヤーを追加します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        /// <returns>レイヤー</returns>
        public ILayerProperty AddLayer(ILayerProperty layer)
        {
            Layer temp = (Layer)layer;
            temp.SetComposition(this);
            // A Turn past the end appends and renumbers the layer to Count. Otherwise it is
            // inserted at its Turn and every layer after it calls TurnDown.
            if (this.layered.Count - 1 < temp.Turn)
            {
                temp.Turn = this.layered.Count;
                this.layered.Add(temp);
            }
            else
            {
                this.layered.Insert(temp.Turn, temp);
                for (int i = temp.Turn + 1; i < this.layered.Count; i++)
                {
                    this.layered[i].TurnDown();
                }
            }

            // Adding can only switch the summary flags on, never off.
            this.useExpression |= layer.EnableLayerExpression;
            this.haveUseLayerEffect |= temp.HaveSimulationEffect;
            this.inheritInputPreCheck |= temp.InheritInputPreCheck;

            temp.CacheResetRequest += this.layer_CacheResetRequest;
            this.ClearCache();
            this.OnLayerCountChanged();
            return layer;
        }

        /// <summary>
        /// 指定したレイヤーを追加します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        /// <returns>追加したレイヤー</returns>
        public ILayerProperty[] AddLayerRange(ILayerProperty[] layer)
        {
            for (int i = 0; i < layer.Length; i++)
            {
                Layer temp = (Layer)layer[i];
                temp.SetComposition(this);
                // Uses the same placement rule as AddLayer(ILayerProperty), but later layers are
                // not shifted here; the loop below renumbers every turn at once. Elements are
                // placed in array order, so each Turn is applied to the list as it stands after
                // the previous insert.
                if (this.layered.Count - 1 < temp.Turn)
                {
                    this.layered.Add(temp);
                }
                else
                {
                    this.layered.Insert(temp.Turn, temp);
                }

                this.useExpression |= layer[i].EnableLayerExpression;
                this.haveUseLayerEffect |= temp.HaveSimulationEffect;
                this.inheritInputPreCheck |= temp.InheritInputPreCheck;

                temp.CacheResetRequest += this.layer_CacheResetRequest;
            }
            // Example: three layers at turns 0 to 2 plus one added layer with Turn 1. It is
            // inserted at index 1, and the old layers at 1 and 2 become 2 and 3. An added layer
            // with Turn 7 is appended and then renumbered 3.
            for (int i = 0; i < this.layered.Count; i++)
            {
                this.layered[i].Turn = i;
            }

            this.ClearCache();
            this.OnLayerCountChanged();
            return layer;
        }

        /// <summary>
        /// 指定したコードを持つレイヤーを削除します。
        /// </summary>
        /// <param name="code">コード</param>
        public void RemoveLayer(int code)
        {
            // Removes only the first layer with this code. If no layer matches, nothing changes,
            // but LayerCountChanged is still raised.
            for (int i = 0; i < this.layered.Count; i++)
            {
                if (this.layered[i].ItemCode == code)
                {
                    Layer temp = this.layered[i];
                    temp.SetComposition(null);
                    temp.CacheResetRequest -= this.layer_CacheResetRequest;
                    this.layered.RemoveAt(i);
                    // The flags are reset here and rebuilt from the remaining layers below, since
                    // the removed layer may have been the only one that set them.
                    this.useExpression = false;
                    this.haveUseLayerEffect = false;
                    this.inheritInputPreCheck = false;
                    // Layers after the removed index move up one turn, keeping each Turn equal to
                    // its index.
                    for (int j = i; j < this.layered.Count; j++)
                    {
                        this.layered[j].TurnUp();
                    }
                    // Children of the removed layer lose their parent instead of keeping a link to
                    // a layer outside the composition.
                    for (int j = 0; j < this.layered.Count; j++)
                    {
                        if (this.layered[j].Parent == temp)
                        {
                            this.layered[j].Parent = null;
                        }
                    }
                    for (int j = 0; j < this.layered.Count; j++)
                    {
                        if (this.layered[j].HaveEnableExpression)
                        {
                            this.useExpression = true;
                            break;
                        }
                    }
                    for (int j = 0; j < this.layered.Count; j++)
                    {
                        if (this.layered[j].HaveUseLayerEffect)
                        {
                            this.haveUseLayerEffect = true;
                            break;
                        }
                    }
                    for (int j = 0; j < this.layered.Count; j++)
                    {
                        if (this.layered[j].InheritInputPreCheck)
                        {
                            this.inheritInputPreCheck = true;
                            break;
                        }
                    }
                    this.ClearCache();
                    break;
                }
            }
            this.OnLayerCountChanged();
        }

        /// <summary>
        /// 指定したレイヤーを削除します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        public void RemoveLayer(ILayerProperty layer)
        {
            // If the layer is not in this composition, only the event is raised.
            if (this.layered.Remove((Layer)layer))
            {
                ((Layer)layer).SetComposition(null);
                ((Layer)layer).CacheResetRequest -= this.layer_CacheResetRequest;
                this.useExpression = false;
                this.haveUseLayerEffect = false;
                this.inheritInputPreCheck = false;
                // Starts at the removed layer's Turn, which equals its former index only while the
                // list kept each Turn equal to its index.
                for (int i = layer.Turn; i < this.layered.Count; i++)
                {
                    this.layered[i].TurnUp();
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (layer == this.layered[i].Parent)
                    {
                        this.layered[i].Parent = null;
                    }
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].HaveEnableExpression)
                    {
                        this.useExpression = true;
                        break;
                    }
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].HaveUseLayerEffect)
                    {
                        this.haveUseLayerEffect = true;
                        break;
                    }
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].InheritInputPreCheck)
                    {
                        this.inheritInputPreCheck = true;
                        break;
                    }
                }
                this.ClearCache();
            }
            this.OnLayerCountChanged();
        }

        /// <summary>
        /// 指定したレイヤーを削除します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        public void RemoveLayerRange(ILayerProperty[] layer)
        {
            // Removes each listed layer found here, detaching it and clearing parent links to it.
            // Turns and flags are rebuilt once afterwards instead of per layer. Listed layers that
            // are not in this composition are skipped.
            bool flag = false;
            for (int i = 0; i < layer.Length; i++)
            {
                if (this.layered.Remove((Layer)layer[i]))
                {
                    ((Layer)layer[i]).SetComposition(null);
                    ((Layer)layer[i]).CacheResetRequest -= this.layer_CacheResetRequest;
                    for (int j = 0; j < this.layered.Count; j++)
                    {
                        if (layer[i] == this.layered[j].Parent)
                        {
                            this.layered[j].Parent = null;
                        }
                    }
                    flag = true;
                }
            }
            // When nothing was removed, turns, flags and the cache are left alone. The event is
            // raised either way.
            if (flag)
            {
                this.useExpression = false;
                this.haveUseLayerEffect = false;
                this.inheritInputPreCheck = false;
                for (int i = 0; i < this.layered.Count; i++)
                {
                    // Renumbering directly closes any number of gaps. Example: removing turns 1
                    // and 3 from five layers renumbers the old turns 0, 2 and 4 as 0, 1 and 2.
                    this.layered[i].Turn = i;
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].HaveEnableExpression)
                    {
                        this.useExpression = true;
                        break;
                    }
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].HaveUseLayerEffect)
                    {
                        this.haveUseLayerEffect = true;
                        break;
                    }
                }
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].InheritInputPreCheck)
                    {
                        this.inheritInputPreCheck = true;
                        break;
                    }
                }
                this.ClearCache();
            }
            this.OnLayerCountChanged();
        }

        /// <summary>
        /// 現在のコンポジションに再生可能な音声レイヤーが存在するかどうか調べます。
        /// </summary>
        /// <returns>存在する場合はtrue</returns>
        public bool CheckAudio()
        {
            // Returns true as soon as any layer has audio enabled, regardless of time or position.
            for (int i = 0; i < this.layered.Count; i++)
            {
                if (this.layered[i].EnableAudio) return true;
            }
            return false;
        }

        /// <summary>
        /// 現在のコンポジションで描いた画像キャッシュを削除します。
        /// </summary>
        public void ClearCache()
        {
            // Only layers that use layer effects drop their own caches here; the other layers keep
            // theirs.
            for (int i = 0; i < this.layered.Count; i++)
            {
                if (this.layered[i].HaveUseLayerEffect)
                    this.layered[i].ClearCache(false);
            }

            // Both dictionaries are emptied together. CheckCache reads cachedLayerProperty[time]
            // whenever the frame cache holds time, and a missing snapshot would make that indexer
            // throw KeyNotFoundException.
            this.cache.ClearCache(true);
            this.cachedLayerProperty.Clear();

            this.OnCacheCleared();
        }

        /// <summary>
        /// 現在のコンポジションに存在するレイヤーの配列を取得します。
        /// </summary>
        /// <returns>レイヤー</returns>
        public ILayer[] GetLayer()
        {
            ILayer[] temp = new ILayer[this.layered.Count];
            for (int i = 0; i < temp.Length; i++)
            {
                temp[i] = this.layered[i];
            }
            return temp;
        }

        /// <summary>
        /// 現在のコンポジションに登録されている全レイヤーの式から、指定した時間に対する表示を取得します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>各レイヤーのIDに対しプロパティが対応された共有辞書</returns>
        public ReadOnlyDictionary<int, LayerPropertyContainer> GetExpressionProperty(double time)
        {
            //式の使用フラグを使わない場合、計算せずそのまま返す
            if (this.useExpression && Project.EnableExpression)
            {
                //レイヤーの数繰り返す
                bool loop = true;
                LayerExpressionPropertyContainer container = null;
                // Repeats the whole evaluation from fresh base values until a pass ends with no
                // layer or effect expression returning true. Each check loop stops at the first
                // true, so the remaining layers are evaluated in the next pass.
                while (loop)
                {
                    loop = false;
                    var result = new Dictionary<int, LayerPropertyContainer>();
                    for (int i = 0; i < this.layered.Count; i++)
                    {
                        // Keys are item codes, so Dictionary.Add throws ArgumentException if two
                        // layers share a code; NewItemCode avoids this for the codes it assigns.
                        // Each layer is evaluated at its own local time.
                        result.Add(this.layered[i].ItemCode, this.layered[i].GetProperty(this.layered[i].ToLocalTime(time)));
                    }
                    container = new LayerExpressionPropertyContainer(this, result);

                    //カスタムプロパティを取得する
                    var cpr = new List<Tuple<IExpressionItem, PropertyBase>>();
                    for (int i = 0; i < this.layered.Count; i++)
                    {
                        // Scripts get composition time and the shared container and append their
                        // custom properties to cpr. These are applied only after every script has
                        // run, so no script sees another's custom values from the same pass.
                        this.layered[i].ExecuteScript(time, container, cpr);
                    }
                    foreach (var item in cpr)
                    {
                        container.SetProperty(item.Value1, item.Value2);
                    }

                    //いずれかのエフェクトの式が外部コンポジションを参照していた場合は最初から計算し直す
                    for (int i = 0; i < this.layered.Count && !loop; i++)
                    {
                        // Layer expressions run in Turn order against the container filled above,
                        // each at its layer's local time.
                        if (this.layered[i].ExecuteLayerExpression(this.layered[i].ToLocalTime(time), container))
                        {
                            loop = true;
                        }
                    }

                    //いずれかのエフェクトの式が外部コンポジションを参照していた場合は最初から計算し直す
                    for (int i = 0; i < this.layered.Count && !loop; i++)
                    {
                        if (this.layered[i].ExecuteEffectExpression(this.layered[i].ToLocalTime(time), container))
                        {
                            loop = true;
                        }
                    }
                }
                // The read-only dictionary is taken from the last pass, the one that finished
                // without requesting a restart.
                return container.ToReadOnlyDictionary();
            }
            else
            {
                //属性用の配列を作成
                var result = new Dictionary<int, LayerPropertyContainer>();
                // Same base values and scripts as a single pass above, but with no layer or effect
                // expressions. This path runs when no layer has an enabled expression or the
                // project has expressions turned off.
                for (int i = 0; i < this.layered.Count; i++)
                {
                    result.Add(this.layered[i].ItemCode, this.layered[i].GetProperty(this.layered[i].ToLocalTime(time)));
                }

                var temp = new LayerExpressionPropertyContainer(this, result);

                //カスタムプロパティを取得する
                var cpr = new List<Tuple<IExpressionItem, PropertyBase>>();
                for (int i = 0; i < this.layered.Count; i++)
                {
                    this.layered[i].ExecuteScript(time, temp, cpr);
                }
                foreach (var item in cpr)
                {
                    temp.SetProperty(item.Value1, item.Value2);
                }

                return temp.ToReadOnlyDictionary();
            }
        }

        /// <summary>
        /// 現在のコンポジションに登録されている全レイヤーの式から、指定した時間を含むモーションブラーのサンプリングを全て含んだ表示を取得します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <param name="length">長さ</param>
        /// <returns>各レイヤーのIDに対しプロパティが対応された共有辞書の配列</returns>
        public ReadOnlyDictionary<int, LayerPropertyContainer>[] GetExpressionProperties(double time, double length)
        {
            //1フレーム当たりの時間を計算
            double spf = 1d / this.csetting.FrameRate;
            //サンプリング数を計算
            int sampling = (int)Math.Ceiling(length / spf);
            //サンプリング数の配列を作成
            ReadOnlyDictionary<int, LayerPropertyContainer>[] temp = new ReadOnlyDictionary<int, LayerPropertyContainer>[sampling];
            //指定された時間から1サンプリングごとに表示を取得
            for (int i = 0; i < sampling; i++)
            {
                // Takes one snapshot per frame, starting at time. Example at 30 fps with length
                // 0.05: 0.05 / (1/30) = 1.5, rounded up to 2, so there are snapshots at time and
                // time + 1/30. A length of 0 gives an empty array.
                temp[i] = this.GetExpressionProperty(time + i * spf);
            }

            return temp;
        }

        /// <summary>
        /// 現在のコンポジションに登録されている全レイヤーの式から、指定した時間を含むモーションブラーのサンプリングを全て含んだ表示を取得します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>各レイヤーのIDに対しプロパティが対応された共有辞書の配列</returns>
        public ReadOnlyDictionary<int, LayerPropertyContainer>[] GetExpressionProperties(double time)
        {
            //サンプリング数を計算
            int sampling = this.csetting.Sampling;
            //サンプリング開始時間を取得
            double timing = time + this.csetting.ShutterPhase / 360d * (1d / this.csetting.FrameRate);
            //1サンプリングあたりの時間を計算
            double spf = this.csetting.ShutterAngle / 360d * (1d / this.csetting.FrameRate) / this.csetting.Sampling;
            //サンプリング数の配列を作成
            ReadOnlyDictionary<int, LayerPropertyContainer>[] temp = new ReadOnlyDictionary<int, LayerPropertyContainer>[sampling];
            //指定された時間から1サンプリングごとに表示を取得
            for (int i = 0; i < sampling; i++)
            {
                // The start is ShutterPhase/360 of a frame from time, and the step is
                // ShutterAngle/360 of a frame divided by Sampling. Example at 30 fps with phase
                // -90, angle 180 and sampling 4: the start is time - 1/120 and the step 1/240,
                // giving time - 1/120, time - 1/240, time and time + 1/240. GetSampleTime(time, n)
                // returns the nth of these.
                temp[i] = this.GetExpressionProperty(timing + i * spf);
            }

            return temp;
        }

        /// <summary>
        /// 指定したコンポジションのサンプリング時間を取得します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <param name="sample">サンプリングカウント</param>
        /// <returns>サンプリング時間</returns>
        public double GetSampleTime(double time, int sample)
        {
            //1フレーム当たりの時間を計算
            double fps = 1d / this.csetting.FrameRate;
            //サンプリング開始時間を取得
            double timing = time + this.csetting.ShutterPhase / 360d * fps;
            //サンプリングした時間を計算
            return timing + this.csetting.ShutterAngle / 360d * fps / this.csetting.Sampling * sample;
        }

        /// <summary>
        /// 指定した時間での指定したレイヤーが描く画像のキャッシュ領域を返します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        /// <param name="time">時間</param>
        /// <param name="property">表示やエフェクトの情報が含まれたインスタンス</param>
        /// <returns>描く領域</returns>
        public Roi GetRoi(ILayer layer, double time, LayerPropertyContainer property)
        {
            // Returns the region only when the layer has enabled video or an image and time, once
            // converted to local time, satisfies InPoint ≤ t < OutPoint. Otherwise it returns
            // null. A layer whose Position lies after time is never converted.
            Layer lay = (Layer)layer;
            if (lay.EnableVideo)
            {
                if (lay.HaveVideo || lay.IsImage)
                {
                    if (lay.Position <= time)
                    {
                        time = lay.ToLocalTime(time);
                        if (lay.InPoint <= time && lay.OutPoint > time)
                        {
                            return lay.GetRoi(time, property);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 指定した時間での指定したレイヤーが描く画像を取得します。
        /// </summary>
        /// <param name="layer">レイヤー</param>
        /// <param name="time">時間</param>
        /// <param name="property">表示やエフェクトの情報が含まれた辞書</param>
        /// <returns></returns>
        public EffectedNBitmap GetEffectedImage(ILayer layer, double time, LayerPropertyContainer property)
        {
            Layer lay = (Layer)layer;

            if (lay.EnableVideo)
            {
                if (lay.HaveVideo || lay.IsImage)
                {
                    if (lay.Position <= time)
                    {
                        time = lay.ToLocalTime(time);
                        if (lay.InPoint <= time && lay.OutPoint > time)
                        {
                            // Local time is rounded to MinimumTimeDigit with banker's rounding, so
                            // times that differ only below that precision are requested as the
                            // same value.
                            return lay.GetImage(Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven), property);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 指定した時間位置の画像を生成します。
        /// </summary>
        /// <param name="time">生成する時間</param>
        /// <returns>画像</returns>
        public NBitmap RenderingImage(double time)
        {
            // Rounding first makes times that differ only below MinimumTimeDigit use the same
            // cache key and the same snapshot time.
            time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);

            // Motion blur also needs the shutter-sampled snapshots. Without blur, null is passed,
            // and a cached frame drawn with blur will not match.
            if (this.enableMotionBlur)
            {
                return this.RenderingImage(time, this.GetExpressionProperty(time), this.GetExpressionProperties(time));
            }
            else
            {
                return this.RenderingImage(time, this.GetExpressionProperty(time), null);
            }
        }

        /// <summary>
        /// 指定した時間位置を含む、指定した長さの音声を生成します。
        /// </summary>
        /// <param name="time">生成する時間</param>
        /// <param name="length">長さ</param>
        /// <returns>音声</returns>
        public byte[] RenderingAudio(double time, double length)
        {
            // Volume snapshots are taken once per frame over the whole length.
            return RenderingAudio(time, length, GetExpressionProperties(time, length));
        }

        /// <summary>
        /// 指定した時間位置を含む、指定した長さの音声を生成します。
        /// </summary>
        /// <param name="time">生成する時間</param>
        /// <param name="length">長さ</param>
        /// <param name="property">各レイヤーのプロパティ情報</param>
        /// <returns>音声</returns>
        public byte[] RenderingAudio(double time, double length, ReadOnlyDictionary<int, LayerPropertyContainer>[] property)
        {
            //時間をフォーマッティング
            length = Math.Round(length, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);

            // Length is rounded the same way as times. Zero or negative returns an empty array
            // without touching any layer.
            if (length > 0)
            {
                //音声を再生できるレイヤーすべての波形を取得する
                List<byte[]> audio = new List<byte[]>();
                List<double> times = new List<double>();
                // cons is sized for every layer but filled only at the indexes of collected clips,
                // so cons[i] belongs to audio[i] and times[i].
                LayerPropertyContainer[][] cons = new LayerPropertyContainer[this.layered.Count][];
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].EnableAudio == true)
                    {
                        // Each element takes this layer's container out of one per-frame snapshot,
                        // in time order.
                        LayerPropertyContainer[] tmp = new LayerPropertyContainer[property.Length];
                        for (int j = 0; j < tmp.Length; j++)
                            tmp[j] = property[j][this.layered[i].ItemCode];

                        // Only clips that start before the window ends are fetched; a layer
                        // starting later contributes nothing.
                        if (time + length > this.layered[i].Position)
                        {
                            audio.Add(this.layered[i].GetAudio(this.layered[i].ToLocalTime(time), length, tmp));
                            times.Add(this.layered[i].ToLocalTime(time));
                            cons[audio.Count - 1] = tmp;
                        }
                    }
                }

                // Every mixing buffer holds sample frames per channel. Each clip must supply at
                // least that many stereo 16-bit pairs, because BlockCopy below reads that many
                // bytes and throws ArgumentException on a shorter array.
                int sample = ReferenceData.GetSampleSize(length);

                if (length > 2621440)
                    GC.Collect();

                // The temporal cache lock is held until the mixed buffer has been registered with
                // the cache manager.
                LockTemporalCache lt = new LockTemporalCache(sample * 8 * sizeof(short));
                lt.Lock();
                int[] r = new int[sample];
                int[] l = new int[r.Length];

                // The duration of one output sample; it advances ctime so that volume changes line
                // up with the per-frame snapshots.
                double waveOneSec = 1d / ReferenceData.WaveFormat.nSamplesPerSec;
                for (int i = 0; i < audio.Count; i++)
                {
                    short[] buf = new short[r.Length * 2];
                    // Reads the clip's bytes as interleaved 16-bit left and right samples; for
                    // output frame j, k = 2j points at the left sample.
                    Buffer.BlockCopy(audio[i], 0, buf, 0, buf.Length * sizeof(short));

                    double ctime = times[i];
                    LayerPropertyContainer[] cpro = cons[i];
                    // Volumes are percentages on the layer (100 → 1.0, 50 → 0.5), starting from
                    // the first snapshot.
                    float rVol = ((NumberProperty)cpro[0].LayerProperty["ボリューム:右"]).SingleValue * 0.01f,
                          lVol = ((NumberProperty)cpro[0].LayerProperty["ボリューム:左"]).SingleValue * 0.01f;

                    for (int j = 0, k = 0, n = 1; j < r.Length; j++)
                    {
                        // Moves to the next snapshot once ctime reaches that snapshot's Time,
                        // taking at most one step per sample.
                        if (n < cpro.Length && ctime >= cpro[n].Time)
                        {
                            rVol = ((NumberProperty)cpro[n].LayerProperty["ボリューム:右"]).SingleValue * 0.01f;
                            lVol = ((NumberProperty)cpro[n].LayerProperty["ボリューム:左"]).SingleValue * 0.01f;
                            n++;
                        }
                        // The product is cast to int before it is summed, so a single layer with
                        // volume above 100 reaches the int accumulator without wrapping.
                        l[j] += (int)(buf[k + 0] * lVol);
                        r[j] += (int)(buf[k + 1] * rVol);
                        k += 2;
                        ctime += waveOneSec;
                    }
                }

                // Searches the summed int values of each channel for its peaks. Starting from the
                // opposite extremes lets the first sample set both values.
                int maxv = int.MinValue;
                int minv = int.MaxValue;
                int maxl = int.MinValue;
                int minl = int.MaxValue;
                for (int i = 0; i < r.Length; i++)
                {
                    if (r[i] > maxv) maxv = r[i];
                    if (r[i] < minv) minv = r[i];
                    if (l[i] > maxl) maxl = l[i];
                    if (l[i] < minl) minl = l[i];
                }
                double rval = 1;
                double lval = 1;
                // Peak scaling: if the summed channel leaves the short range, it is divided by
                // the larger of max/32767 and min/-32768. For example, max 40000 and min -30000
                // give 40000/32767 ≈ 1.221. Each channel is scaled on its own.
                if (maxv > 32767 || minv < -32768) rval = Math.Max(maxv / 32767d, minv / -32768d);
                if (maxl > 32767 || minl < -32768) lval = Math.Max(maxl / 32767d, minl / -32768d);

                short[] temp = new short[r.Length * 2];
                for (int i = 0, j = 0; i < r.Length; i++)
                {
                    // Dividing by a scale of at least 1 keeps every value within the short range
                    // before the cast. When nothing exceeded the range the scale is 1, so values
                    // only pass through rounding. Output is interleaved left then right.
                    temp[j + 0] = (short)Math.Round(l[i] / lval, 0, MidpointRounding.ToEven);
                    temp[j + 1] = (short)Math.Round(r[i] / rval, 0, MidpointRounding.ToEven);
                    j += 2;
                }
                byte[] test = new byte[temp.Length * sizeof(short)];
                Buffer.BlockCopy(temp, 0, test, 0, test.Length);
                // The buffer is registered as a weak cache entry before the temporal lock is
                // released.
                CacheManager.Manager.AddWeakCache(test, test.Length);
                lt.Unlock();

                return test;
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// 指定した時間にコンポジションのキャッシュが有ったかどうかを返します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>キャッシュが有った場合はtrue</returns>
        public bool CheckCache(double time)
        {
            // Uses the same rounding and snapshots as RenderingImage, so it reports whether
            // RenderingImage would reuse a frame. A stale entry found here is removed as a side
            // effect.
            time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);

            if (this.enableMotionBlur)
            {
                return this.CheckCache(time, this.GetExpressionProperty(time), this.GetExpressionProperties(time)) > -1;
            }
            else
            {
                return this.CheckCache(time, this.GetExpressionProperty(time), null) > -1;
            }
        }
        #endregion

        #region #0.0.1.2
        #region #0.0.1.8 for Future Update;

        internal Layer GetParent(int parentCode)
        {
            // Codes below 0 mean no parent. Null is also returned when no layer has the code, for
            // example a parent that was skipped on load.
            if (parentCode > -1)
            {
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].ItemCode == parentCode)
                    {
                        return this.layered[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 指定したコードの有無と再帰性を調べます。
        /// </summary>
        /// <param name="comp">調べるコンポジション</param>
        /// <returns>有った場合falseを返す</returns>
        internal bool CheckComposition(Composition comp)
        {
            // Returns false when this composition is comp, or contains comp at any depth, matched
            // by ItemCode. Example: if B has a layer using A, then B.CheckComposition(A) is false,
            // so the callers refuse to put B inside A.
            if (comp.ItemCode == this.itemCode) return false;
            else
            {
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].Input is Input.CompositionInput)
                    {
                        Composition t = ((Input.CompositionInput)this.layered[i].Input).InternalComposition;
                        // A direct match or a match deeper in a nested composition stops the
                        // search with false.
                        if (t.ItemCode == comp.ItemCode || !t.CheckComposition(comp))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }
        #endregion
        #endregion

        #region #0.0.1.3
        /// <summary>
        /// ユニークなコードを生成します。
        /// </summary>
        /// <returns>生成したコード</returns>
        private int NewItemCode()
        {
            // Creates a new Random on each call and draws non-negative codes until one is not used
            // by any layer in layered. Uniqueness is checked only within this composition.
            Random rm = new Random();
            int result = 0;
            bool loop = true;

            while (loop)
            {
                result = rm.Next();
                loop = false;
                for (int i = 0; i < this.layered.Count; i++)
                {
                    if (this.layered[i].ItemCode == result)
                    {
                        loop = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 指定した時間位置のコンポジションを描画します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>画像</returns>
        private NBitmap RenderingImage(double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, ReadOnlyDictionary<int, LayerPropertyContainer>[] motion)
        {
            // Times outside 0 to Length yield a blank bitmap of composition size that is not
            // cached; Length itself still renders.
            if (time < 0 || time > this.csetting.Length)
            {
                Size s = this.csetting.Size;
                // Memory is requested from the cache manager before the bitmap is allocated, and
                // the result is registered as a weak cache entry.
                CacheManager.Manager.DemandTemporalMemory(s.Width * s.Height * 4);
                NBitmap temp = new NBitmap(s.Width, s.Height);
                CacheManager.Manager.AddWeakCache(temp, temp.DataSize);
                return temp;
            }
            else
            {
                // CheckCache returns the cached time or -1 and removes a stale entry, so a miss
                // always renders anew.
                double d = this.CheckCache(time, property, motion);
                if (d < 0)
                {
                    NBitmap temp = this.renderer.RenderingImage(this.GetLayer(), time, property, motion);

                    if (this.enableCache)
                    {
                        // The cache stores a copy, so the caller can change the returned bitmap
                        // without altering the cached frame. The snapshots that produced the frame
                        // are stored under the same time.
                        this.cache.AddCache(new CacheData(temp.Copy()), time);
                        this.cachedLayerProperty.Add(time, new KeyValuePair<ReadOnlyDictionary<int, LayerPropertyContainer>, ReadOnlyDictionary<int, LayerPropertyContainer>[]>(property, motion));
                    }
                    return temp;
                }
                else
                {
                    // On a hit, the entry is locked while it is copied, and the caller receives
                    // the copy, never the cached bitmap.
                    var data = this.cache[d];

                    //データをロックしてデータの存在を確保
                    data.LockData();

                    //ロックしたデータの取得
                    CacheManager.Manager.DemandTemporalMemory(data.DataSize);
                    NBitmap result = ((NBitmap)data.Data).Copy();
                    CacheManager.Manager.AddWeakCache(result, result.DataSize);

                    //ロック解除
                    data.UnlockData();

                    return result;
                }
            }
        }

        /// <summary>
        /// 指定した時間位置にキャッシュが有ったかどうかを返します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>有った場合は時間、無い場合は-1</returns>
        private double CheckCache(double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, ReadOnlyDictionary<int, LayerPropertyContainer>[] motion)
        {
            // Returns time when the cached frame is still valid, and -1 otherwise. The frame and
            // its snapshot are dropped when a layer's CheckInput fails, when the layer count or
            // any layer's container differs, or when the blur snapshots differ in presence or
            // content.
            if (this.enableCache)
            {
                if (this.cache.ContainsKey(time))
                {
                    //入力出力をチェック
                    if (this.inheritInputPreCheck)
                    {
                        for (int i = 0; i < this.layered.Count; i++)
                        {
                            if (!this.layered[i].CheckInput(time))
                            {
                                this.cachedLayerProperty.Remove(time);
                                this.cache.RemoveCache(time);
                                return -1;
                            }
                        }
                    }

                    //プロパティを比較する
                    var pro = this.cachedLayerProperty[time];
                    var mot = pro.Key;
                    var mot3d = this.cachedLayerProperty[time].Value;
                    // Compares by layer code: each current code must be present in the stored
                    // snapshot with an equal container, after the counts are compared first.
                    if (mot.Count == property.Count)
                    {
                        var rt = property.GetKeyArray();
                        for (int i = 0; i < rt.Length; i++)
                        {
                            if (!property[rt[i]].Equals(mot[rt[i]]))
                            {
                                this.cachedLayerProperty.Remove(time);
                                this.cache.RemoveCache(time);
                                return -1;
                            }
                        }
                        // When both are null, the frame was drawn without blur and is requested
                        // without blur, so it is reused.
                        if (motion == null && mot3d == null)
                        {
                            return time;
                        }
                        if (motion != null && mot3d != null)
                        {
                            // Each stored blur sample is compared, layer by layer, with the
                            // current sample at the same index.
                            for (int i = 0; i < mot3d.Length; i++)
                            {
                                var lpc = mot3d[i];
                                mot = motion[i];
                                for (int j = 0; j < rt.Length; j++)
                                {
                                    if (!lpc[rt[j]].Equals(mot[rt[j]]))
                                    {
                                        this.cachedLayerProperty.Remove(time);
                                        this.cache.RemoveCache(time);
                                        return -1;
                                    }
                                }
                            }
                            return time;
                        }
                        else
                        {
                            this.cachedLayerProperty.Remove(time);
                            this.cache.RemoveCache(time);
                            return -1;
                        }
                    }
                    else
                    {
                        this.cachedLayerProperty.Remove(time);
                        this.cache.RemoveCache(time);
                        return -1;
                    }
                }
                else
                {
                    // A snapshot with no matching frame is removed, so that RenderingImage's later
                    // Add for this time does not throw on a duplicate key.
                    if (this.cachedLayerProperty.ContainsKey(time))
                    {
                        this.cachedLayerProperty.Remove(time);
                    }
                    return -1;
                }
            }
            else
            {
                // With caching off, any frames left over are cleared on the first check.
                if (this.cache.Count > 0)
                {
                    this.ClearCache();
                }
                return -1;
            }
        }

        private void OnCompositionPropertyChanged()
        {
            // Each raiser invokes its handlers with this composition as sender, and only when at
            // least one handler is attached.
            if (this.CompositionPropertyChanged != null) this.CompositionPropertyChanged(this, EventArgs.Empty);
        }

        private void OnCompositionStateChanged()
        {
            if (this.CompositionStateChanged != null) this.CompositionStateChanged(this, EventArgs.Empty);
        }

        private void OnLayerCountChanged()
        {
            if (this.LayerCountChanged != null) this.LayerCountChanged(this, EventArgs.Empty);
        }

        private void OnCacheCleared()
        {
            if (this.CacheCleared != null) this.CacheCleared(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles CacheResetRequest from any owned layer. It recomputes useExpression and
        /// haveUseLayerEffect from all layers, leaves inheritInputPreCheck as it is, and then
        /// clears the cache.
        /// </summary>
        private void layer_CacheResetRequest(object sender, EventArgs e)
        {
            //いずれかのエフェクトの式が外部コンポジションを参照していた場合はキャッシュを削除する
            this.useExpression = false;
            this.haveUseLayerEffect = false;
            for (int i = 0; i < this.layered.Count; i++)
            {
                if (this.layered[i].HaveEnableExpression)
                {
                    this.useExpression = true;
                    break;
                }
            }
            for (int i = 0; i < this.layered.Count; i++)
            {
                if (this.layered[i].HaveUseLayerEffect)
                {
                    this.haveUseLayerEffect = true;
                    break;
                }
            }
            this.ClearCache();
        }
        #endregion

        public void Dispose()
        {
            // Setting Unloading raises CompositionStateChanged before the layers and the frame
            // cache are disposed. The State setter clears nothing for this state.
            this.State = CompositionState.Unloading;
            for (int i = 0; i < this.layered.Count; i++)
            {
                this.layered[i].Dispose();
            }
            this.cache.Dispose();
        }
    }
}

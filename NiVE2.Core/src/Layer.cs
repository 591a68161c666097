/*
 * Models one timeline layer of a composition. It wraps an input source and yields that source's
 * image and audio at a layer-local time, after trimming to the in and out points, retiming to the
 * layer duration or looping, optionally reversing, and running the ordered effect chain. Two
 * Material objects hold the layer-level and input-level animated properties; their scripts and
 * expressions run against evaluated tables the composition supplies per time. Rendered frames are
 * cached per local time together with the input and effect properties that produced them, and
 * setters that change output call ClearCache, which also raises CacheResetRequest. Effects stay
 * sorted by Turn, and three flags summarizing the chain are re-derived whenever effects are added,
 * removed or edited.
 */
namespace NiVE2.Core
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.Threading;

	using NiVE2.CodeDom.Expression;
	using NiVE2.Core.Input;
	using NiVE2.Data.Project;
	using NiVE2.Drawing;
	using NiVE2.Drawing.Drawing2D;
	using NiVE2.Plugin.Controls;
	using NiVE2.Plugin.Interface;
	using NiVE2.Plugin.Property;
	using NiVE2.Plugin.Utils;
	using NiVE2.Utils;
	using NiVE2.Utils.Cache;
	using NiVE2.Utils.Threading;

	/// <summary>
	/// Serves as the expression object, the property-panel source and the renderer's view of a
	/// layer all at once, so every caller sees the same state; Dispose unhooks it from a nested
	/// composition input and releases effects and the frame cache.
	/// </summary>
	internal class Layer : IExpressionLayer, IExpressionItem, ILayerProperty, IDisposable, ILayer, IGetControl
	{
		/// <summary>
		/// Still images and inputs with neither audio nor video get the composition length as
		/// duration; other inputs get their own length. Audio-only inputs start in Seamless blend
		/// mode, which makes GetMixedAudio loop them. OutPoint starts at the duration, so a new
		/// layer shows its whole source from local time 0.
		/// </summary>
		internal Layer(InputChild input, RendererBase renderer, Composition composition)
		{
			this.inputChild = input;
			this.comp = composition;
			this.rendererBase = renderer;

			if (input.IsImage || (!input.HaveAudio && !input.HaveVideo))
			{
				this.duration = composition.Length;
			}
			else
			{
				if (!input.HaveVideo)
				{
					this.blendMode = FrameBlendMode.Seamless;
				}

				this.duration = input.Length;
			}

			this.outPoint = this.duration;

			// The special type is picked from the input's concrete class; the first matching test
			// wins, and RendererItem is chosen by attribute only after the four known classes
			// fail.
			if (this.inputChild is CameraInput)
			{
				this.type = SpecialItemType.Camera;
			}
			else if (this.inputChild is NullObjectInput)
			{
				this.type = SpecialItemType.NullObject;
			}
			else if (this.inputChild is LightInput)
			{
				this.type = SpecialItemType.Light;
			}
			else if (this.inputChild is UnknownFileInput)
			{
				this.type = SpecialItemType.UnknownFile;
			}
			else if (Attribute.IsDefined(input.GetType(), typeof(RendererItemAttribute)))
			{
				this.type = SpecialItemType.RendererItem;
			}
			else
			{
				this.type = SpecialItemType.NoSpecial;
			}

			// GetDefaultProperty reads this.type and this.comp, so both must be assigned before
			// the layer material is built from it.
			this.inheritInputPreCheck = input is IInputPreCheck;
			this.info = input.GetMedaiInfo();
			this.lProperty = new Material(this.GetDefaultProperty(), this);
			this.iProperty = new Material(input.GetDefaultProperty(), input);
			this.tswitch = new LayerSwitch();
			this.effects = new List<Effect>();
			this.children = new List<ILayerProperty>();
			// Edits in either material reach _PropertyChanged, which re-derives the effect flags
			// and decides whether cached frames must go.
			this.lProperty.PropertyChanged += this._PropertyChanged;
			this.iProperty.PropertyChanged += this._PropertyChanged;
			this.cachedInputProperty = new Dictionary<double, ReadOnlyDictionary<string, PropertyBase>>();
			this.cachedLayerProperty = new Dictionary<double, LayerPropertyContainer>();

			// Cameras and null objects produce no pixels, so they get no frame cache and
			// enableCache is switched off; ClearCache, CheckCache and Dispose test the cache for
			// null for this reason.
			if (this.type != SpecialItemType.Camera && this.type != SpecialItemType.NullObject)
			{
				this.cache = new CacheDataDictionary<double>();
			}
			else
			{
				this.enableCache = false;
			}

			this.tswitch.HighRenderingQuality = true;
			// comp already holds this composition, so this call only subscribes to state changes
			// and copies the composition's resolution, clearing the (still empty) cache if it
			// differs.
			this.SetComposition(composition);

			// A nested composition tells the layer when its own cache is cleared, and this layer's
			// frames are built from it, so they are dropped then.
			if (input is CompositionInput)
			{
				((CompositionInput)input).CompositionCacheCleared += this.Layer_CompositionCacheCleared;
			}
		}

		/// <summary>
		/// Used when the layer is recreated with a known item code, stacking turn and source name;
		/// the display name starts equal to the base name.
		/// </summary>
		internal Layer(InputChild input, RendererBase renderer, Composition composition, int code, int turn, string sourceName)
			: this(input, renderer, composition)
		{
			this.itemCode = code;
			this.layerTurn = turn;
			this.baseName = sourceName;
			this.name = sourceName;
		}

		public IExpressionLayer ParentExpressionLayer
		{
			get { return this.parentLayer; }
		}

		public int ItemCode
		{
			get { return this.itemCode; }
		}

		public string ItemName
		{
			get { return this.name; }
			set
			{
				// Assigning an equal name does nothing; a real change clears the cache.
				if (!this.name.Equals(value))
				{
					this.name = value;
					this.ClearCache();
				}
			}
		}

		public IExpressionItem ParentItem
		{
			get { return this.comp; }
		}

		public int Turn
		{
			get { return this.layerTurn; }
			// Changing the stacking order leaves this layer's own frames intact and only raises
			// CacheResetRequest, so listeners can re-composite.
			set
			{
				this.layerTurn = value;

				this.OnCacheResetRequest();
			}
		}

		public int Count
		{
			get { return this.effects.Count; }
		}

		public double ResolutionRate
		{
			// While the composition is Rendering the stored preview resolution is ignored and full
			// resolution (1) is reported.
			get
			{
				return this.comp.State == CompositionState.Rendering ? 1 : this.resolution;
			}
			set
			{
				if (this.resolution != value)
				{
					this.resolution = value;
					this.ClearCache();
				}
			}
		}

		public double Length
		{
			get { return this.inputChild.Length; }
		}

		public double Position
		{
			get { return this.position; }
			set
			{
				// Times are rounded to MinimumTimeDigit with banker's rounding so that equal
				// positions compare equal; setting a value that rounds to the current one leaves
				// the cache alone.
				var round = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				if (this.position != round)
				{
					this.position = round;
					this.ClearCache();
				}
			}
		}

		public double InPoint
		{
			get { return this.inPoint; }
			set
			{
				// The in point is clamped to [0, outPoint minus one composition frame]. Example at
				// 25 fps with outPoint 2.0: endTime is 1.96, so 3 becomes 1.96 and -1 becomes 0.
				var round = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				var endTime = Math.Round(this.outPoint - (1 / this.comp.FrameRate), ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				if (round < 0)
				{
					round = 0.0;
				}
				else if (round > endTime)
				{
					round = endTime;
				}

				if (this.inPoint != round)
				{
					this.inPoint = round;
					this.ClearCache();
				}
			}
		}

		public double OutPoint
		{
			get { return this.outPoint; }
			set
			{
				var round = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				// The out point is clamped to [inPoint plus one composition frame, duration].
				// Example at 25 fps with inPoint 1.0: anything below 1.04 becomes 1.04, and
				// anything past the duration becomes the duration.
				var startTime = Math.Round(this.inPoint + (1 / this.comp.FrameRate), ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				if (round < startTime)
				{
					round = startTime;
				}
				else if (round > this.duration)
				{
					round = this.duration;
				}

				if (this.outPoint != round)
				{
					this.outPoint = round;
					this.ClearCache();
				}
			}
		}

		public double Duration
		{
			get { return this.duration; }
			set
			{
				// The duration is at least one composition frame. Shrinking it writes the fields
				// directly: outPoint is pulled down to the new duration, and if inPoint is then
				// past outPoint it moves to one frame before it. Example at 25 fps: duration 10 to
				// 2 with in 5 and out 8 gives out 2 and in 1.96.
				var round = Math.Round(value, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				var frame = Math.Round(1 / this.comp.FrameRate, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
				if (round < frame)
				{
					round = frame;
				}

				if (this.duration != round)
				{
					if (this.outPoint > round)
					{
						this.outPoint = round;
					}

					if (this.inPoint > this.outPoint)
					{
						this.inPoint = Math.Round(this.outPoint - frame, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
					}

					this.duration = round;
					this.ClearCache();
				}
			}
		}

		/// <summary>
		/// -1 means no parent sample time is set.
		/// </summary>
		public double ParentMatrixSetTime
		{
			get { return this.parentMatrixSetTime; }
			internal set { this.parentMatrixSetTime = value; }
		}

		public bool EnableVideo
		{
			get
			{
				// True only when the source has something to show (video, a still, or any special
				// item) and the layer switch is on.
				return (this.HaveVideo || this.IsImage || this.type != SpecialItemType.NoSpecial) && this.enableVideo;
			}
			set
			{
				if (this.enableVideo != value)
				{
					this.enableVideo = value;
					this.ClearCache();
				}
			}
		}

		public bool EnableAudio
		{
			get { return this.HaveAudio && this.enableAudio; }
			// Unlike video switches this does not clear the cache, since the frame cache holds
			// images only.
			set { this.enableAudio = value; }
		}

		public bool HaveVideo
		{
			get { return this.inputChild.HaveVideo; }
		}

		public bool HaveAudio
		{
			get { return this.inputChild.HaveAudio; }
		}

		public bool EnableReverse
		{
			get { return this.enableReverse; }
			set
			{
				if (this.enableReverse != value)
				{
					this.enableReverse = value;
					this.ClearCache();
				}
			}
		}

		public bool EnableMotionBlur
		{
			get { return this.tswitch.MotionBlur; }
			set
			{
				if (this.tswitch.MotionBlur != value)
				{
					this.tswitch.MotionBlur = value;
					this.ClearCache();
				}
			}
		}

		public bool EnableHighRenderingQuality
		{
			get { return this.tswitch.HighRenderingQuality; }
			set
			{
				if (this.tswitch.HighRenderingQuality != value)
				{
					this.tswitch.HighRenderingQuality = value;
					this.ClearCache();
				}
			}
		}

		public bool Enable3D
		{
			get { return this.tswitch.Enable3D; }
			set
			{
				if (this.tswitch.Enable3D != value)
				{
					this.tswitch.Enable3D = value;
					this.ClearCache();
				}
			}
		}

		public bool EnableEffect
		{
			get { return this.enableEffect; }
			set
			{
				// With no effects the output is the same either way, so the cache is cleared only
				// when effects exist.
				if (this.enableEffect != value)
				{
					this.enableEffect = value;
					if (this.effects.Count > 0)
					{
						this.ClearCache();
					}
				}
			}
		}

		public bool EnableLayerExpression
		{
			get { return this.lProperty.Expression.Enable; }
			set
			{
				if (this.lProperty.Expression.Enable != value)
				{
					// haveEnableExpression becomes true if the layer expression is on, the layer
					// material has an enabled property script, or any effect has either; otherwise
					// false.
					this.lProperty.Expression.Enable = value;

					this.haveEnableExpression = value || this.lProperty.HaveEnablePropertyScript;
					if (!this.haveEnableExpression)
					{
						for (int i = 0; i < this.effects.Count; i++)
						{
							if (this.effects[i].EnableExpression || this.effects[i].HaveEnablePropertyScript)
							{
								this.haveEnableExpression = true;
								break;
							}
						}
					}

					this.ClearCache();
				}
			}
		}

		public bool EnableInputExpression
		{
			get { return this.iProperty.Expression.Enable; }
			set
			{
				if (this.iProperty.Expression.Enable != value)
				{
					this.iProperty.Expression.Enable = value;
					this.ClearCache();
				}
			}
		}

		public bool Shy
		{
			get { return this.shy; }
			set { this.shy = value; }
		}

		public bool IsImage
		{
			get { return this.inputChild.IsImage; }
		}

		public bool IsSpecialItem
		{
			get { return this.type != SpecialItemType.NoSpecial; }
		}

		public string BaseItemName
		{
			get { return this.baseName; }
		}

		public FrameBlendMode FrameBlendMode
		{
			get { return this.blendMode; }
			set
			{
				var v = value;
				if (!this.HaveVideo && v == FrameBlendMode.Rendering)
				{
					v = FrameBlendMode.FrameBlend;
				}

				// A change clears the cache because the blend mode decides how GetMixedImage and
				// CheckInput map layer time to source time.
				if (this.blendMode != value)
				{
					this.blendMode = value;
					this.ClearCache();
				}
			}
		}

		public SpecialItemType SpecialItemType
		{
			get { return this.type; }
		}

		public InputChild Input
		{
			get { return this.inputChild; }
		}

		public ICompositionProperty CompositionProperty
		{
			get { return this.comp; }
		}

		public ILayerProperty Parent
		{
			get { return this.parentLayer; }
			set
			{
				// Any change of parent drops the stored parent sample (matrices, property
				// snapshot, set time -1), so GetParentMatrix2D/3D return null until
				// SetParentSetTime runs again. The old parent's child list loses this layer and
				// the new one gains it. A non-null value must be a Layer, or the cast throws.
				if (this.parentLayer != value)
				{
					this.parentMatrix3D = null;
					this.parentMatrix2D = null;
					this.parentProperty = null;
					this.parentMatrixSetTime = -1;

					if (this.parentLayer != null)
					{
						this.parentLayer.RemoveChildLayer(this);
					}

					if (value != null)
					{
						this.parentLayer = (Layer)value;
						this.parentLayer.AddChildLayer(this);
					}
					else
					{
						this.parentLayer = null;
					}

					this.ClearCache();
				}
			}
		}

		public LayerSwitch Switch
		{
			// The getter hands out a clone so switches can only change through the setter, which
			// clears the cache; the setter keeps the given instance itself.
			get { return (LayerSwitch)this.tswitch.Clone(); }
			set
			{
				if (!this.tswitch.Equals(value))
				{
					this.tswitch = value;
					this.ClearCache();
				}
			}
		}

		public Expression InputMaterialExpression
		{
			get { return this.iProperty.Expression; }
		}

		public Expression LayerMaterialExpression
		{
			get { return this.lProperty.Expression; }
		}

		public ReadOnlyDictionary<string, PropertyBase> ParentProperty
		{
			get { return this.parentProperty; }
			internal set { this.parentProperty = value; }
		}

		public ILayerProperty[] GetChildren()
		{
			// A snapshot array, so callers can iterate while children are added or removed.
			return this.children.ToArray();
		}

		public IPropertyManager[] GetInputMaterialManager()
		{
			return this.iProperty.Manager;
		}

		public IPropertyManager[] GetLayerMaterialManager()
		{
			return this.lProperty.Manager;
		}

		public PropertyEditControlBase[] GetInputMaterialControl()
		{
			// Input controls are wrapped in a nested group titled with the media name; an input
			// with no controls yields an empty array rather than an empty group.
			var prop = this.iProperty.GetControl();
			if (prop.Length > 0)
			{
				List<PropertyEditControlBase> pec = new List<PropertyEditControlBase>();
				pec.Add(new PropertyNestBeginControl(this.inputChild.MediaName));
				pec.AddRange(prop);
				pec.Add(new PropertyNestEndControl());
				return pec.ToArray();
			}
			else
			{
				return new PropertyEditControlBase[0];
			}
		}

		public PropertyEditControlBase[] GetLayerMaterialControl()
		{
			return this.lProperty.GetControl();
		}

		public IEffectProperty[] GetEffectProperty()
		{
			// Copied into an interface array in current list order, which LoadData, TurnChange and
			// the add and remove methods keep equal to Turn order.
			IEffectProperty[] res = new IEffectProperty[this.effects.Count];
			for (int i = 0; i < res.Length; i++)
			{
				res[i] = effects[i];
			}

			return res;
		}

		/// <summary>
		/// Walks from this layer up its parent chain and returns false as soon as one has the same
		/// ItemCode as child, that is, when child is this layer or one of its ancestors; a null
		/// child gives true.
		/// </summary>
		public bool CheckParent(ILayerProperty child)
		{
			if (child == null)
			{
				return true;
			}

			if (this.ItemCode != child.ItemCode)
			{
				return this.parentLayer == null ? true : this.parentLayer.CheckParent(child);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Shows a different part of the source while the visible span stays put on the timeline:
		/// in and out move by -move and position by +move, so position+inPoint is unchanged.
		/// Example: in 1, out 4, move 3 gives inP -2, so move shrinks to 1, in 0, out 3. With
		/// duration 5, in 1, out 4, move -2 gives outP 6, so move becomes -1, out 5, in 2. A
		/// resulting move of 0 changes nothing.
		/// </summary>
		public void MoveSlip(double move)
		{
			var inP = this.inPoint - move;
			var outP = this.outPoint - move;
			if (inP < 0)
			{
				move += inP;
				inP = 0;
				outP = this.outPoint - move;
			}
			else if (outP > this.duration)
			{
				move = this.outPoint - this.duration;
				outP = this.duration;
				inP = this.inPoint - move;
			}

			if (move != 0)
			{
				this.inPoint = inP;
				this.outPoint = outP;

				this.position += move;

				this.ClearCache();
			}
		}

		public void TurnChange(IEffectProperty effect, int newTurn)
		{
			// newTurn is clamped into [0, Count-1].
			if (newTurn < 0)
			{
				newTurn = 0;
			}
			else if (newTurn >= this.effects.Count)
			{
				newTurn = this.effects.Count - 1;
			}

			// Every effect between the old and new slot shifts one step toward the old slot, then
			// the moved effect takes newTurn and the list is re-sorted. This expects list index to
			// equal Turn on entry. Example with turns 0 to 3, moving turn 0 to 2: effects at 1 and
			// 2 become 0 and 1, the moved effect becomes 2, giving order old1, old2, old0, old3.
			var s = Math.Sign(newTurn - effect.Turn);
			for (int i = effect.Turn + s; (s > 0 && i <= newTurn) || (s < 0 && i >= newTurn); i += s)
			{
				this.effects[i].Turn -= s;
			}

			((Effect)effect).Turn = newTurn;
			this.effects.Sort((x, y) => x.Turn.CompareTo(y.Turn));
		}

		public IEffectProperty FindEffect(int code)
		{
			// Returns null when no effect in this layer has the code.
			return this.effects.Find(x => x.ItemCode == code);
		}

		public void SortEffect()
		{
			this.effects.Sort((x, y) => x.Turn.CompareTo(y.Turn));
		}
		#region Save

		/// <summary>
		/// Builds a save record from the raw fields, not from the getters, so switch and flag
		/// values are stored as set even when the source cannot use them.
		/// </summary>
		public LayerData SaveData()
		{
			LayerData data = new LayerData();
			data.EnableAudio = this.enableAudio;
			data.EnableVideo = this.enableVideo;
			data.EnableEffect = this.enableEffect;
			data.FrameBlendMode = this.blendMode;
			data.HaveAudio = this.inputChild.HaveAudio;
			data.HaveVideo = this.inputChild.HaveVideo;
			data.Shy = this.shy;
			data.InPoint = this.inPoint;
			data.InputMaterial = this.iProperty.SaveData();
			data.IsImage = this.inputChild.IsImage;
			data.ItemCode = this.itemCode;
			data.OutPoint = this.outPoint;

			// The parent is stored by its ItemCode, with -1 meaning no parent.
			if (this.parentLayer != null)
			{
				data.ParentItem = this.parentLayer.ItemCode;
			}
			else
			{
				data.ParentItem = -1;
			}

			data.ParentSetTime = this.parentMatrixSetTime;
			data.Position = this.position;
			data.Switch = (LayerSwitch)this.tswitch.Clone();
			data.LayerBaseName = this.baseName;
			data.LayerMaterial = this.lProperty.SaveData();
			data.LayerName = this.name;
			data.Turn = this.layerTurn;
			data.Effect = new EffectData[this.effects.Count];
			for (int i = 0; i < this.effects.Count; i++)
			{
				data.Effect[i] = this.effects[i].SaveData();
			}

			data.Input = new InputData();
			data.Input.FileName = this.inputChild.FileName;
			// An unknown file input keeps the plugin type name it was loaded with, so the record
			// round-trips even though no plugin is present; other inputs store their parent
			// plugin's full type name.
			if (this.inputChild is UnknownFileInput)
			{
				data.Input.PluginName = ((UnknownFileInput)this.inputChild).PluginTypeName;
			}
			else
			{
				data.Input.PluginName = this.inputChild.Parent.GetType().FullName;
			}

			data.InputChildCode = this.inputChild.ChildCode;
			data.ResolutionRatio = this.resolution;
			data.Duration = this.duration;
			data.Reverse = this.enableReverse;
			// Each parent property is copied with Copy, so later edits to the live snapshot do not
			// alter the saved record.
			if (this.parentProperty != null)
			{
				Dictionary<string, PropertyBase> dic = new Dictionary<string, PropertyBase>();
				foreach (var item in this.parentProperty.GetKeyArray())
				{
					dic.Add(item, this.parentProperty[item].Copy());
				}

				data.ParentSetTimeProperty = new ReadOnlyDictionary<string, PropertyBase>(dic);
			}

			return data;
		}
		#endregion

		/// <summary>
		/// Restores fields directly, bypassing setter clamps, rounding and cache clearing; the
		/// cache is cleared once at the end. The parent layer is resolved through the composition
		/// from the saved ItemCode.
		/// </summary>
		public void LoadData(LayerData data)
		{
			this.enableAudio = data.EnableAudio;
			this.enableVideo = data.EnableVideo;
			this.enableEffect = data.EnableEffect;
			this.blendMode = data.FrameBlendMode;
			this.shy = data.Shy;
			this.inPoint = data.InPoint;
			this.iProperty.LoadData(data.InputMaterial);
			this.itemCode = data.ItemCode;
			this.outPoint = data.OutPoint;
			this.parentLayer = this.comp.GetParent(data.ParentItem);
			this.parentMatrixSetTime = data.ParentSetTime;
			this.parentProperty = data.ParentSetTimeProperty;
			this.position = data.Position;
			this.tswitch = data.Switch;
			this.baseName = data.LayerBaseName;
			this.lProperty.LoadData(data.LayerMaterial);
			this.name = data.LayerName;
			this.layerTurn = data.Turn;
			this.resolution = data.ResolutionRatio;
			this.enableReverse = data.Reverse;

			this.duration = data.Duration;
			// A duration of zero or less is taken as not stored; video inputs then use their own
			// length and others the composition length, and in and out are pulled inside it with
			// in at most one frame before the end.
			if (this.duration <= 0)
			{
				if (this.inputChild.HaveVideo)
				{
					this.duration = this.inputChild.Length;
				}
				else
				{
					this.duration = this.comp.Length;
				}

				this.inPoint = Math.Min(this.inPoint, Math.Round(this.duration - (1 / this.comp.FrameRate), ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven));
				this.outPoint = Math.Min(this.outPoint, this.duration);
			}

			// Effects whose plugin type is not registered in Project.EffectPlugin are skipped; the
			// rest are created, initialized against this layer and hooked to _PropertyChanged.
			for (int i = 0; i < data.Effect.Length; i++)
			{
				if (Project.EffectPlugin.ContainsKey(data.Effect[i].EffectPlugin))
				{
					var plugin = (EffectBase)Activator.CreateInstance(Project.EffectPlugin[data.Effect[i].EffectPlugin]);
					plugin.Initialize(this);
					var eff = new Effect(plugin, this, data.Effect[i]);
					eff.PropertyChanged += this._PropertyChanged;
					this.effects.Add(eff);
				}
			}

			// Effects are appended in saved order, so sorting by Turn restores chain order.
			this.effects.Sort((x, y) => x.Turn - y.Turn);

			// haveSimulation is true for any input that is not a still; for a still it needs an
			// enabled simulation effect.
			this.haveSimulation = !this.inputChild.IsImage;
			if (!this.haveSimulation)
			{
				for (int i = 0; i < this.effects.Count; i++)
				{
					if (this.effects[i].SimulationEffect && this.effects[i].EnableEffect)
					{
						this.haveSimulation = true;
						break;
					}
				}
			}

			for (int i = 0; i < this.effects.Count; i++)
			{
				if (this.effects[i].UseLayer && this.effects[i].EnableEffect)
				{
					this.haveUseLayer = true;
					break;
				}
			}

			// Same derivation as in EnableLayerExpression: the layer expression, a layer property
			// script, or any effect's expression or script.
			this.haveEnableExpression = this.lProperty.Expression.Enable || this.lProperty.HaveEnablePropertyScript;
			if (!this.haveEnableExpression)
			{
				for (int i = 0; i < this.effects.Count; i++)
				{
					if (this.effects[i].EnableExpression || this.effects[i].HaveEnablePropertyScript)
					{
						this.haveEnableExpression = true;
						break;
					}
				}
			}

			this.ClearCache();
		}

		public void SetParentSetTime(double time)
		{
			// Samples the parent's evaluated layer properties from the composition's table at the
			// given composition time and drops the cached matrices so they are rebuilt from the
			// new sample. A negative time or a missing parent leaves everything as is.
			if (this.parentLayer != null && time >= 0)
			{
				this.parentProperty = this.comp.GetExpressionProperty(time)[this.parentLayer.ItemCode].LayerProperty;
				this.parentMatrixSetTime = time;
				this.parentMatrix3D = null;
				this.parentMatrix2D = null;
			}
		}

		public void SetParentSetTime(double time, ReadOnlyDictionary<string, PropertyBase> property)
		{
			// Same as the overload above but takes the parent properties from the caller instead
			// of evaluating the composition.
			if (this.parentLayer != null && time >= 0)
			{
				this.parentProperty = property;
				this.parentMatrixSetTime = time;
				this.parentMatrix3D = null;
				this.parentMatrix2D = null;
			}
		}

		public EffectData[] CopyEffect(IEffectProperty[] effect)
		{
			// The caller's array is sorted in place by Turn, so the saved records come out in
			// chain order.
			Array.Sort(effect, (x, y) => x.Turn.CompareTo(y.Turn));
			EffectData[] res = new EffectData[effect.Length];

			for (int i = 0; i < res.Length; i++)
			{
				res[i] = effect[i].SaveData();
			}

			return res;
		}

		public EffectData[] CutEffect(IEffectProperty[] effect)
		{
			// Saves in chain order like CopyEffect, then removes the same effects and renumbers
			// the rest.
			Array.Sort(effect, (x, y) => x.Turn.CompareTo(y.Turn));
			EffectData[] res = new EffectData[effect.Length];

			for (int i = 0; i < res.Length; i++)
			{
				res[i] = effect[i].SaveData();
			}

			this.RemoveEffectRange(effect);

			return res;
		}

		/// <summary>
		/// Rebuilt as in LoadData under new item codes. Each effect is added before the next code
		/// is drawn, because NewItemCode only avoids the codes of added effects.
		/// </summary>
		public IEffectProperty[] PasteEffect(EffectData[] data)
		{
			List<IEffectProperty> res = new List<IEffectProperty>();
			for (int i = 0; i < data.Length; i++)
			{
				// Records whose plugin type is not registered are skipped. Each new code is
				// written back into the caller's data array, and AddEffectRange places the effect
				// at the Turn carried in its record.
				if (Project.EffectPlugin.ContainsKey(data[i].EffectPlugin))
				{
					var plugin = (EffectBase)Activator.CreateInstance(Project.EffectPlugin[data[i].EffectPlugin]);
					plugin.Initialize(this);
					data[i].ItemCode = this.NewItemCode();
					res.AddRange(this.AddEffectRange(new IEffectProperty[] { new Effect(plugin, this, data[i]) }));
				}
			}
			return res.ToArray();
		}

		public bool HaveSimulationEffect
		{
			get { return this.haveSimulation; }
		}

		public CompositionSetting CompositionSetting
		{
			get { return this.comp.Setting; }
		}

		public ILayer ParentLayer
		{
			get { return this.parentLayer; }
		}

		public IComposition Composition
		{
			get { return this.comp; }
		}

		public Type GetInputType()
		{
			return this.inputChild.GetType();
		}

		public ReadOnlyDictionary<string, PropertyBase> GetEffectProperty(EffectBase effect, double time)
		{
			// Finds the wrapper holding this plugin instance by reference; a plugin not attached
			// to this layer yields null.
			int code = -1;
			for (int i = 0; i < this.effects.Count; i++)
			{
				if (this.effects[i].EffectBase == effect)
				{
					code = this.effects[i].ItemCode;
					break;
				}
			}

			if (code < 0)
			{
				return null;
			}

			// Properties come from the composition's evaluated table for this time, keyed by layer
			// code and then effect code, so expression results are included.
			var exp = this.comp.GetExpressionProperty(time);
			return exp[this.itemCode].EffectProperty[code].Property;
		}

		public ReadOnlyDictionary<string, PropertyBase> GetRendererItemProperty(double time)
		{
			// Only renderer items answer; every other layer type gets null.
			if (this.type == SpecialItemType.RendererItem)
			{
				return this.GetInputProperty(time);
			}
			else
			{
				return null;
			}
		}

		public ReadOnlyDictionary<string, PropertyBase> GetLightProperty(double time)
		{
			// Only lights answer; every other layer type gets null.
			if (this.type == SpecialItemType.Light)
			{
				return this.GetInputProperty(time);
			}
			else
			{
				return null;
			}
		}

		public ReadOnlyDictionary<string, PropertyBase> GetLayerProperty(double time)
		{
			// Read from the composition's evaluated table, so expressions and scripts are already
			// applied.
			var exp = this.comp.GetExpressionProperty(time);
			return exp[this.itemCode].LayerProperty;
		}

		public Matrix4D GetParentMatrix3D()
		{
			// Built lazily by the renderer from the parent sample and reused until Parent or
			// SetParentSetTime resets it; a copy is returned so callers may change it. Without a
			// parent sample the result is null.
			if (this.parentProperty != null)
			{
				if (this.parentMatrix3D == null)
				{
					this.parentMatrix3D = this.rendererBase.GetParentMatrix3D(this, this.parentMatrixSetTime, this.parentProperty);
				}

				return this.parentMatrix3D.Copy();
			}
			else
			{
				return null;
			}
		}

		public Matrix3D GetParentMatrix2D()
		{
			if (this.parentProperty != null)
			{
				// Same lazy build and reset rules as the 3D matrix; a clone is returned.
				if (this.parentMatrix2D == null)
				{
					this.parentMatrix2D = this.rendererBase.GetParentMatrix2D(this, this.parentMatrixSetTime, this.parentProperty);
				}

				return this.parentMatrix2D.Clone();
			}
			else
			{
				return null;
			}
		}

		public IEffect[] GetEffect()
		{
			// Copied in current list order, which is chain order.
			IEffect[] res = new IEffect[this.effects.Count];
			for (int i = 0; i < res.Length; i++)
			{
				res[i] = this.effects[i];
			}

			return res;
		}

		public RectangleF GetImageBounds(double time)
		{
			// Sources without a picture report a 1 by 1 rectangle at the origin.
			if (this.inputChild.IsImage || this.inputChild.HaveVideo)
			{
				return this.inputChild.GetBounds(time, this.comp, this.GetInputProperty(time));
			}
			else
			{
				return new RectangleF(0, 0, 1, 1);
			}
		}

		/// <summary>
		/// Returns the source frame with neither effects nor input scripts or expressions:
		/// properties come straight from iProperty.GetProperty, unlike GetImage, which uses
		/// GetInputProperty.
		/// </summary>
		public NBitmap GetSourceImage(double time)
		{
			if (this.inputChild.HaveVideo || this.inputChild.IsImage)
			{
				// Time is clamped to 0 below and, for video, to the input length above.
				if (time < 0)
				{
					time = 0;
				}
				else if (this.inputChild.HaveVideo && time > this.inputChild.Length)
				{
					time = this.inputChild.Length;
				}

				// Outside [inPoint, outPoint) a blank bitmap at the media's full size is returned;
				// unlike GetImage it is not scaled by ResolutionRate.
				if (this.inPoint <= time && this.outPoint > time)
				{
					Dictionary<string, PropertyBase> property = new Dictionary<string, PropertyBase>();
					PropertyBase[] res = this.iProperty.GetProperty(time);
					for (int i = 0; i < res.Length; i++)
					{
						property.Add(res[i].PropertyName, res[i]);
					}

					ReadOnlyDictionary<string, PropertyBase> prop = new ReadOnlyDictionary<string, PropertyBase>(property);

					NBitmap bmp = this.GetMixedImage(time, prop);

					return bmp;
				}
				else
				{
					var isize = this.inputChild.GetMedaiInfo().Size;
					// Memory is requested from the cache manager before allocating and the buffer
					// is then registered as weak cache; the other buffers in this class follow the
					// same pattern.
					CacheManager.Manager.DemandTemporalMemory((isize.Width * isize.Height) * 4);
					NBitmap image = new NBitmap(isize.Width, isize.Height);
					CacheManager.Manager.AddWeakCache(image, image.DataSize);
					return image;
				}
			}
			else
			{
				return new NBitmap(1, 1);
			}
		}

		public byte[] GetSourceAudio(double time, double length)
		{
			if (this.inputChild.HaveAudio)
			{
				// A request lying wholly outside [inPoint, outPoint], or of length 0, gets silence
				// of the requested length.
				if (time > this.outPoint || time + length < this.inPoint || length == 0)
				{
					CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
					byte[] result = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
					CacheManager.Manager.AddWeakCache(result, result.Length);
					return result;
				}
				else
				{
					// The request is clipped to the in and out points, the clipped span is mixed,
					// and if clipping happened it is placed into a silent buffer of full length.
					// Example: time 0, length 2, inPoint 0.5 reads 1.5 s from 0.5 and writes it at
					// byte offset GetSampleSize(0.5) times nBlockAlign.
					double mlocalITime = time;
					double mlocalOTime = time + length;
					if (mlocalITime < this.inPoint)
					{
						mlocalITime = this.inPoint;
					}

					if (mlocalOTime > this.outPoint)
					{
						mlocalOTime = this.outPoint;
					}

					byte[] res = this.GetMixedAudio(mlocalITime, Math.Round(mlocalOTime - mlocalITime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven));
					if (mlocalITime > time || mlocalOTime < (time + length))
					{
						CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
						byte[] result = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
						CacheManager.Manager.AddWeakCache(result, result.Length);
						int index = ReferenceData.GetSampleSize(mlocalITime - time) * ReferenceData.WaveFormat.nBlockAlign;

						Buffer.BlockCopy(res, 0, result, index, Math.Min(res.Length, result.Length - index));
						res = result;
					}

					return res;
				}
			}
			else
			{
				CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
				byte[] result = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
				CacheManager.Manager.AddWeakCache(result, result.Length);
				return result;
			}
		}

		public double ToWorldTime(double local)
		{
			// Example: position 3 and local 1.5 give world time 4.5, rounded like all stored
			// times.
			return Math.Round(this.position + local, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
		}

		public double ToLocalTime(double world)
		{
			return Math.Round(world - this.position, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
		}

		public bool IsActive(double time)
		{
			// Compares world time against [position+inPoint, position+outPoint) and tests the raw
			// enableVideo flag, not the EnableVideo getter.
			return this.enableVideo && time >= this.inPoint + this.position && time < this.outPoint + this.position;
		}

		public bool CheckInputProperty(double time, double compare)
		{
			// Evaluates the input properties at both times and reports whether every value
			// matches; keys come from the first time. With no input property managers the answer
			// is true.
			if (this.iProperty.Manager != null && this.iProperty.Manager.Length > 0)
			{
				var p = this.GetInputProperty(time);
				var c = this.GetInputProperty(compare);
				var key = p.GetKeyArray();
				for (int i = 0; i < key.Length; i++)
				{
					if (!p[key[i]].Equals(c[key[i]]))
					{
						return false;
					}
				}
			}

			return true;
		}

		public PropertyEditControlBase[] GetControl()
		{
			// Builds the property panel controls by layer type; only cameras carry the extra
			// option group with one number control.
			switch (this.type)
			{
				case SpecialItemType.Camera:
					return new PropertyEditControlBase[]
					{
						new PropertyNestBeginControl("トランスフォーム"),
						new VertexPropertyEditControl("目標点",1),
						new VertexPropertyEditControl("位置",1),
						new RadianPropertyEditControl("X回転"),
						new RadianPropertyEditControl("Y回転"),
						new RadianPropertyEditControl("Z回転"),
						new PropertyNestEndControl(),
						new PropertyNestBeginControl("オプション"),
						new NumberPropertyEditControl("ズーム",0.1,NumberPropertyEditControlType.Double),
						new PropertyNestEndControl()
					};

				case SpecialItemType.NullObject:
				case SpecialItemType.RendererItem:
					return new PropertyEditControlBase[]
					{
						new PropertyNestBeginControl("トランスフォーム"),
						new VertexPropertyEditControl("アンカーポイント",1),
						new VertexPropertyEditControl("位置",1),
						new VertexPropertyEditControl("スケール",1),
						new RadianPropertyEditControl("X回転"),
						new RadianPropertyEditControl("Y回転"),
						new RadianPropertyEditControl("Z回転"),
						new PropertyNestEndControl(),
					};

				case SpecialItemType.Light:
					return new PropertyEditControlBase[]
					{
						new PropertyNestBeginControl("トランスフォーム"),
						new VertexPropertyEditControl("目標点",1),
						new VertexPropertyEditControl("位置",1),
						new RadianPropertyEditControl("X回転"),
						new RadianPropertyEditControl("Y回転"),
						new RadianPropertyEditControl("Z回転"),
						new PropertyNestEndControl(),
					};

				// Ordinary layers get the renderer's controls as a nested group when it has any,
				// then a nine-slot group of nest begin, seven controls and nest end for a visual
				// source, then a four-slot group for audio. A source with neither gets an empty
				// array.
				default:
					PropertyEditControlBase[] res = null;
					if (this.inputChild.HaveVideo || this.inputChild.IsImage)
					{
						PropertyEditControlBase[] c = this.rendererBase.GetControl();
						if (c.Length > 0)
						{
							res = new PropertyEditControlBase[c.Length + 2];
							res[0] = new PropertyNestBeginControl("レンダラ");
							Array.Copy(c, 0, res, 1, c.Length);
							res[res.Length - 1] = new PropertyNestEndControl();
						}
						else
						{
							res = new PropertyEditControlBase[0];
						}

						Array.Resize(ref res, res.Length + 9);
						res[res.Length - 9] = new PropertyNestBeginControl("トランスフォーム");
						res[res.Length - 8] = new VertexPropertyEditControl("アンカーポイント", 1);
						res[res.Length - 7] = new VertexPropertyEditControl("位置", 1);
						res[res.Length - 6] = new VertexPropertyEditControl("スケール", 1);
						res[res.Length - 5] = new RadianPropertyEditControl("X回転");
						res[res.Length - 4] = new RadianPropertyEditControl("Y回転");
						res[res.Length - 3] = new RadianPropertyEditControl("Z回転");
						res[res.Length - 2] = new NumberPropertyEditControl("不透明度", 1, NumberPropertyEditControlType.Double);
						res[res.Length - 1] = new PropertyNestEndControl();
					}
					else
					{
						res = new PropertyEditControlBase[0];
					}

					if (this.inputChild.HaveAudio)
					{
						Array.Resize(ref res, res.Length + 4);
						res[res.Length - 4] = new PropertyNestBeginControl("オーディオ");
						res[res.Length - 3] = new NumberPropertyEditControl("ボリューム:右", 1, NumberPropertyEditControlType.Double);
						res[res.Length - 2] = new NumberPropertyEditControl("ボリューム:左", 1, NumberPropertyEditControlType.Double);
						res[res.Length - 1] = new PropertyNestEndControl();
					}

					return res;
			}
		}

		/// <summary>
		/// Raised by ClearCache(true), by the Turn setter, and by _PropertyChanged when a layer
		/// property change keeps this layer's frames.
		/// </summary>
		public event EventHandler CacheResetRequest;

		/// <summary>
		/// Set once an enabled effect reports UseLayer; CheckCache then skips cross-time frame
		/// reuse for stills.
		/// </summary>
		public bool HaveUseLayerEffect
		{
			get { return this.haveUseLayer; }
		}

		/// <summary>
		/// Whether any layer expression, layer property script, effect expression or effect script
		/// is enabled.
		/// </summary>
		public bool HaveEnableExpression
		{
			get { return this.haveEnableExpression; }
		}

		/// <summary>
		/// True when the input implements IInputPreCheck; fixed at construction.
		/// </summary>
		public bool InheritInputPreCheck
		{
			get { return this.inheritInputPreCheck; }
		}

		#region internal
		/// <summary>
		/// Moves the state-change subscription from the old composition to the new one. Adopting a
		/// composition with a different resolution clears the cache; a null composition only
		/// unsubscribes.
		/// </summary>
		internal void SetComposition(Composition composition)
		{
			if (this.comp != null)
			{
				this.comp.CompositionStateChanged -= this._CompositionStateChanged;
			}

			this.comp = composition;

			if (this.comp != null)
			{
				this.comp.CompositionStateChanged += this._CompositionStateChanged;

				if (this.resolution != this.comp.ResolutionRate)
				{
					this.resolution = comp.ResolutionRate;
					this.ClearCache();
				}
			}
		}

		public LayerPropertyContainer GetProperty(double time)
		{
			// Effect containers are keyed by effect ItemCode; GetImage, GetAudio and CheckProperty
			// look effects up by these codes, and a repeated code would make Add throw.
			Dictionary<int, EffectPropertyContainer> ef = new Dictionary<int, EffectPropertyContainer>();

			for (int i = 0; i < this.effects.Count; i++)
			{
				ef.Add(this.effects[i].ItemCode, this.effects[i].GetProperty(time));
			}

			return new LayerPropertyContainer(new ReadOnlyDictionary<int, EffectPropertyContainer>(ef), this.lProperty.GetProperty(time), time);
		}

		public bool ExecuteLayerExpression(double time, LayerExpressionPropertyContainer property)
		{
			// Returns true when the expression's Error value differs after the run from before it.
			var mbkErr = this.lProperty.Expression.Error;

			this.lProperty.ExecuteExpression(time, property, this.comp.State, this, this.GetExpressionComposition());

			return mbkErr != this.lProperty.Expression.Error;
		}

		public bool ExecuteEffectExpression(double time, LayerExpressionPropertyContainer property)
		{
			// Effects run in chain order and the loop stops at the first whose Error value
			// changed, returning true; effects after it are not run in that call.
			for (int i = 0; i < this.effects.Count; i++)
			{
				if (this.effects[i].EnableExpression)
				{
					var mbkErr = this.effects[i].Expression.Error;
					this.effects[i].Expression.Execute(time, property, this.comp.State, this.effects[i], this.GetExpressionComposition());
					if (mbkErr != this.effects[i].Expression.Error)
					{
						return true;
					}
				}
			}

			return false;
		}

		public void ExecuteScript(double worldTime, LayerExpressionPropertyContainer property, List<Tuple<IExpressionItem, PropertyBase>> processed)
		{
			// Effect scripts run before the layer material's script, and all of them record into
			// the same processed list.
			for (int i = 0; i < this.effects.Count; i++)
			{
				this.effects[i].ExecuteScript(worldTime, property, processed);
			}

			this.lProperty.ExecuteScript(worldTime, property, this, processed);
		}

		/// <summary>
		/// Computes the region of interest GetImage would use, without rendering: start from the
		/// full source bounds, let each enabled video effect adjust it, then normalize. Times
		/// outside the in and out points, or a source without a picture, give null.
		/// </summary>
		public Roi GetRoi(double time, LayerPropertyContainer property)
		{
			if (this.inputChild.IsImage || this.inputChild.HaveVideo)
			{
				// Time is clamped to [0, duration] here, while GetSourceImage clamps to the input
				// length.
				if (time < 0)
				{
					time = 0;
				}
				else if (time > this.duration)
				{
					time = this.duration;
				}

				if (this.inPoint <= time && this.outPoint > time)
				{
					ReadOnlyDictionary<string, PropertyBase> inputMaterial = this.GetInputProperty(time);
					RectangleF bounds = this.inputChild.GetBounds(time, this.comp, inputMaterial);
					Roi roi = new Roi(new Rectangle(0, 0, (int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height)), new Rectangle(0, 0, (int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height)));

					if (this.enableEffect)
					{
						//効果 - Video
						for (int i = 0; i < this.effects.Count; i++)
						{
							if (this.effects[i].IsVideoEffect && this.effects[i].EnableEffect)
							{
								roi = this.effects[i].CheckRoi(roi, property.EffectProperty[this.effects[i].ItemCode], time);
							}
						}

						// When the interest area leaves the image, the image is offset by the
						// negative interest origin and the origin is clamped to 0. Example:
						// InterestX -10 gives ImageX 10 and InterestX 0.
						if (roi.InterestX < 0 || roi.InterestY < 0 || roi.InterestWidth + roi.InterestX > roi.ImageWidth || roi.InterestHeight + roi.InterestY > roi.ImageHeight)
						{
							roi.ImageX = Math.Max(0, -roi.InterestX);
							roi.ImageY = Math.Max(0, -roi.InterestY);
							roi.InterestX = Math.Max(roi.InterestX, 0);
							roi.InterestY = Math.Max(roi.InterestY, 0);
							roi.InterestX = Math.Min(roi.InterestX + roi.InterestWidth, roi.InterestX);
							roi.InterestY = Math.Min(roi.InterestY + roi.InterestHeight, roi.InterestY);
							roi.InterestWidth = Math.Max(roi.InterestWidth, 0);
							roi.InterestHeight = Math.Max(roi.InterestHeight, 0);
						}
					}

					return roi;
				}
			}

			return null;
		}

		/// <summary>
		/// Main frame path: clamp time, check the in and out points, evaluate input properties,
		/// then reuse a cached frame or mix the source frame, compute the ROI, grow the canvas if
		/// needed, run the enabled video effects in order, and store a copy in the cache.
		/// </summary>
		public EffectedNBitmap GetImage(double time, LayerPropertyContainer property)
		{
			if (this.inputChild.IsImage || this.inputChild.HaveVideo)
			{
				if (time < 0)
				{
					time = 0;
				}
				else if (time > this.duration)
				{
					time = this.duration;
				}

				if (this.inPoint <= time && this.outPoint > time)
				{
					ReadOnlyDictionary<string, PropertyBase> inputMaterial = this.GetInputProperty(time);
					// A negative result means no cached frame can be reused for this time and
					// properties.
					double cacheTime = this.CheckCache(time, inputMaterial, property);

					if (cacheTime < 0.0)
					{
						NBitmap bmp = this.GetMixedImage(time, inputMaterial);

						// The ROI starts as the whole mixed bitmap; each enabled video effect may
						// enlarge or move it with CheckRoi before any pixels are processed.
						Roi roi = new Roi(new Rectangle(0, 0, bmp.Width, bmp.Height), new Rectangle(0, 0, bmp.Width, bmp.Height));
						if (this.enableEffect)
						{
							//効果 - Video
							for (int i = 0; i < this.effects.Count; i++)
							{
								if (this.effects[i].IsVideoEffect && this.effects[i].EnableEffect)
								{
									roi = this.effects[i].CheckRoi(roi, property.EffectProperty[this.effects[i].ItemCode], time);
								}
							}

							if (roi.InterestX < 0 || roi.InterestY < 0 || roi.InterestWidth + roi.InterestX > roi.ImageWidth || roi.InterestHeight + roi.InterestY > roi.ImageHeight)
							{
								roi.ImageX = Math.Max(0, -roi.InterestX);
								roi.ImageY = Math.Max(0, -roi.InterestY);
								roi.InterestX = Math.Max(roi.InterestX, 0);
								roi.InterestY = Math.Max(roi.InterestY, 0);

								// The new canvas covers both the shifted image and the interest
								// area. Example: a 100 by 100 bitmap with InterestX -10 and width
								// 120 gets ImageX 10 and InterestX 0, so the canvas width is
								// max(110, 120) = 120.
								CacheManager.Manager.DemandTemporalMemory((Math.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX) * Math.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY)) * 4);
								var copy = new NBitmap(Math.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX), Math.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY));

								CacheManager.Manager.AddWeakCache(copy, copy.DataSize);
								byte[] sourceData = bmp.GetData();
								byte[] targetData = copy.GetData();
								var offsetY = roi.ImageY;
								// Offsets and line lengths are in bytes at four bytes per pixel,
								// hence the shift by 2; each source row is copied whole into the
								// canvas row offsetY lower.
								var offsetX = roi.ImageX << 2;
								var endY = Math.Min(bmp.Height + offsetY, copy.Height);
								var sourceLine = bmp.Width << 2;
								var targetLine = copy.Width << 2;

								if (Parallel.CanMultiThreading)
								{
									Parallel.For(offsetY, endY, hi => Buffer.BlockCopy(sourceData, (hi - offsetY) * sourceLine, targetData, (hi * targetLine) + offsetX, sourceLine));
								}
								else
								{
									for (int hi = offsetY; hi < endY; hi++)
									{
										Buffer.BlockCopy(sourceData, (hi - offsetY) * sourceLine, targetData, (hi * targetLine) + offsetX, sourceLine);
									}
								}

								// The original bitmap is disposed once its rows are copied, and
								// the larger canvas replaces it for the effects.
								bmp.Dispose();
								bmp = copy;
							}

							roi.InterestX = Math.Min(roi.InterestX + roi.InterestWidth, roi.InterestX);
							roi.InterestY = Math.Min(roi.InterestY + roi.InterestHeight, roi.InterestY);
							roi.InterestWidth = Math.Max(roi.InterestWidth, 0);
							roi.InterestHeight = Math.Max(roi.InterestHeight, 0);

							//効果 - Video
							for (int i = 0; i < this.effects.Count; i++)
							{
								if (this.effects[i].IsVideoEffect && this.effects[i].EnableEffect)
								{
									// Each effect receives the previous effect's output, so chain
									// order decides the result.
									bmp = this.effects[i].ProcessingImage(bmp, property.EffectProperty[this.effects[i].ItemCode], roi, time);
								}
							}
						}

						var result = new EffectedNBitmap(bmp, roi);

						// The cache gets its own copy, so changes the caller makes to the returned
						// bitmap do not reach the cache. On a miss CheckCache has already dropped
						// the entries it found at this time.
						if (this.enableCache)
						{
							CacheManager.Manager.DemandTemporalMemory(result.DataSize);
							this.cache.AddCache(new CacheData(result.Copy()), time);
							this.cachedInputProperty.Add(time, inputMaterial);
							this.cachedLayerProperty.Add(time, property);
						}

						return result;
					}
					else
					{
						// The entry is locked around the copy, and only a copy is returned, so the
						// cached bitmap stays inside the cache.
						CacheData cacheData = this.cache[cacheTime];
						cacheData.LockData();
						CacheManager.Manager.DemandTemporalMemory(cacheData.DataSize);
						var result = ((EffectedNBitmap)cacheData.Data).Copy();
						CacheManager.Manager.AddWeakCache(result, result.DataSize);
						cacheData.UnlockData();
						return result;
					}
				}
				else
				{
					// Outside the visible span the frame is blank at the media size scaled by
					// ResolutionRate and floored. Example: 1920 by 1080 at 0.5 gives 960 by 540; a
					// 1 by 1 source at 0.3 floors to 0 and falls back to 1 by 1.
					var imageSize = this.inputChild.GetMedaiInfo().Size;
					imageSize = new Size((int)Math.Floor(imageSize.Width * this.ResolutionRate), (int)Math.Floor(imageSize.Height * this.ResolutionRate));

					if (imageSize.Width > 0 && imageSize.Height > 0)
					{
						CacheManager.Manager.DemandTemporalMemory((imageSize.Width * imageSize.Height) * 4);
						var image = new EffectedNBitmap(new NBitmap(imageSize.Width, imageSize.Height), new Roi(new Rectangle(default(Point), imageSize), new Rectangle(default(Point), imageSize)));
						CacheManager.Manager.AddWeakCache(image, image.DataSize);
						return image;
					}
					else
					{
						return new EffectedNBitmap(new NBitmap(1, 1), new Roi(new Rectangle(0, 0, 1, 1), new Rectangle(0, 0, 1, 1)));
					}
				}
			}
			else
			{
				return new EffectedNBitmap(new NBitmap(1, 1), new Roi(new Rectangle(0, 0, 1, 1), new Rectangle(0, 0, 1, 1)));
			}
		}

		/// <summary>
		/// Like GetSourceAudio, plus audio effects: after clipping and mixing, each effect with
		/// IsAudioEffect runs on the buffer in chain order.
		/// </summary>
		public byte[] GetAudio(double time, double length, LayerPropertyContainer[] property)
		{
			if (this.inputChild.HaveAudio)
			{
				if (time > this.outPoint || time + length < this.inPoint || length == 0)
				{
					CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
					byte[] result = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
					CacheManager.Manager.AddWeakCache(result, result.Length);
					return result;
				}
				else
				{
					double mlocalITime = time;
					double mlocalOTime = time + length;

					if (mlocalITime < this.inPoint)
					{
						mlocalITime = this.inPoint;
					}

					if (mlocalOTime > this.outPoint)
					{
						mlocalOTime = this.outPoint;
					}

					double rounded = Math.Round(mlocalOTime - mlocalITime, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
					byte[] res = this.GetMixedAudio(mlocalITime, rounded);
					//効果 - Audio
					if (this.enableEffect)
					{
						for (int i = 0; i < this.effects.Count; i++)
						{
							if (this.effects[i].IsAudioEffect)
							{
								List<EffectPropertyContainer> p = new List<EffectPropertyContainer>();
								for (int j = 0; j < property.Length; j++)
								{
									// An effect gets only the property containers whose Time lies
									// in [time, time + rounded), taken from the caller's per-time
									// list.
									if (property[j].Time >= time && property[j].Time < time + rounded)
									{
										p.Add(property[j].EffectProperty[this.effects[i].ItemCode]);
									}
								}

								res = this.effects[i].ProcessingAudio(res, p.ToArray(), time);
							}
						}
					}

					// Padding happens after the effects, so they see only the clipped span.
					if (mlocalITime > time || mlocalOTime < (time + length))
					{
						CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
						byte[] result = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
						CacheManager.Manager.AddWeakCache(result, result.Length);
						int index = ReferenceData.GetSampleSize(mlocalITime - time) * ReferenceData.WaveFormat.nBlockAlign;

						Buffer.BlockCopy(res, 0, result, index, Math.Min(res.Length, result.Length - index));
						res = result;
					}

					return res;
				}
			}
			else
			{
				CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
				byte[] res = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
				CacheManager.Manager.AddWeakCache(res, res.Length);
				return res;
			}
		}

		public IEffectProperty AddEffect(Type effect)
		{
			// The plugin is kept only when it fits the source: an audio effect needs audio, a
			// video effect needs video or a still. Otherwise it is disposed and null is returned.
			var eff = (EffectBase)Activator.CreateInstance(effect);
			if ((eff.IsAudioEffect & this.inputChild.HaveAudio) || (eff.IsVideoEffect & (this.inputChild.HaveVideo | this.inputChild.IsImage)))
			{
				eff.Initialize(this);
				// A new effect gets a code unused in this layer and goes to the end of the chain
				// with Turn equal to the current count.
				var effB = new Effect(eff, this, this.NewItemCode(), this.effects.Count);
				effB.PropertyChanged += this._PropertyChanged;
				this.effects.Add(effB);

				this.haveSimulation |= effB.SimulationEffect;
				this.haveUseLayer |= effB.UseLayer;

				this.ClearCache();
				return effB;
			}
			else
			{
				eff.Dispose();
				return null;
			}
		}

		public IEffectProperty AddEffect(IEffectProperty effect)
		{
			// Re-inserts an existing effect wrapper at its own Turn. When Turn is at least the
			// last index it is appended and renumbered to the new last index; otherwise it is
			// inserted and every later effect's Turn goes up by one. Example: turns 0, 1, 2 and
			// Turn 1 insert at index 1, and the old 1 and 2 become 2 and 3.
			Effect eff = (Effect)effect;
			eff.PropertyChanged += this._PropertyChanged;

			if (this.effects.Count - 1 <= effect.Turn)
			{
				this.effects.Add(eff);
				eff.Turn = this.effects.Count - 1;
			}
			else
			{
				this.effects.Insert(eff.Turn, eff);
				for (int i = eff.Turn + 1; i < this.effects.Count; i++)
				{
					this.effects[i].TurnDown();
				}
			}

			this.haveSimulation |= eff.SimulationEffect && eff.EnableEffect;
			this.haveUseLayer |= eff.UseLayer && eff.EnableEffect;
			this.haveEnableExpression |= eff.EnableExpression || eff.HaveEnablePropertyScript;

			this.ClearCache();
			return effect;
		}

		public IEffectProperty[] AddEffectRange(IEffectProperty[] effect)
		{
			// Effects are inserted one by one in array order at their Turn, or appended when Turn
			// is past the end; every Turn is then renumbered to its list index.
			for (int i = 0; i < effect.Length; i++)
			{
				Effect eff = (Effect)effect[i];
				if (this.effects.Count - 1 < eff.Turn)
				{
					this.effects.Add(eff);
				}
				else
				{
					this.effects.Insert(eff.Turn, eff);
				}

				this.haveSimulation |= eff.SimulationEffect && eff.EnableEffect;
				this.haveUseLayer |= eff.UseLayer && eff.EnableEffect;
				this.haveEnableExpression |= eff.EnableExpression || eff.HaveEnablePropertyScript;

				eff.PropertyChanged += this._PropertyChanged;
			}

			for (int i = 0; i < this.effects.Count; i++)
			{
				this.effects[i].Turn = i;
			}

			this.ClearCache();
			return effect;
		}

		public void RemoveEffect(int code)
		{
			// Removes the first effect with the code, unhooks it, moves every later effect's Turn
			// down by one, clears the cache and re-derives the flags.
			for (int i = 0; i < this.effects.Count; i++)
			{
				if (this.effects[i].ItemCode == code)
				{
					this.effects[i].PropertyChanged -= this._PropertyChanged;
					this.effects.RemoveAt(i);
					for (int j = i; j < this.effects.Count; j++)
					{
						this.effects[j].TurnUp();
					}

					this.ClearCache();

					this.haveSimulation = !this.inputChild.IsImage;
					if (!this.haveSimulation)
					{
						for (int j = 0; j < this.effects.Count; j++)
						{
							if (this.effects[j].SimulationEffect && this.effects[j].EnableEffect)
							{
								this.haveSimulation = true;
								break;
							}
						}
					}

					for (int j = 0; j < this.effects.Count; j++)
					{
						if (this.effects[j].UseLayer && this.effects[j].EnableEffect)
						{
							this.haveUseLayer = true;
							break;
						}
					}

					this.haveEnableExpression = this.lProperty.Expression.Enable || this.lProperty.HaveEnablePropertyScript;
					if (!this.haveEnableExpression)
					{
						for (int j = 0; j < this.effects.Count; j++)
						{
							if (this.effects[j].EnableExpression || this.effects[j].HaveEnablePropertyScript)
							{
								this.haveEnableExpression = true;
								break;
							}
						}
					}

					break;
				}
			}
		}

		public void RemoveEffect(IEffectProperty effect)
		{
			// After removal, list index Turn already holds the following effect, so the
			// renumbering starts there.
			if (this.effects.Remove((Effect)effect))
			{
				((Effect)effect).PropertyChanged -= this._PropertyChanged;
				for (int i = (effect).Turn; i < this.effects.Count; i++)
				{
					this.effects[i].TurnUp();
				}

				this.ClearCache();

				this.haveSimulation = !this.inputChild.IsImage;
				if (!this.haveSimulation)
				{
					for (int i = 0; i < this.effects.Count; i++)
					{
						if (this.effects[i].SimulationEffect && this.effects[i].EnableEffect)
						{
							this.haveSimulation = true;
							break;
						}
					}
				}

				for (int i = 0; i < this.effects.Count; i++)
				{
					if (this.effects[i].UseLayer && this.effects[i].EnableEffect)
					{
						this.haveUseLayer = true;
						break;
					}
				}

				this.haveEnableExpression = this.lProperty.Expression.Enable || this.lProperty.HaveEnablePropertyScript;
				if (!this.haveEnableExpression)
				{
					for (int i = 0; i < this.effects.Count; i++)
					{
						if (this.effects[i].EnableExpression || this.effects[i].HaveEnablePropertyScript)
						{
							this.haveEnableExpression = true;
							break;
						}
					}
				}
			}
		}

		public void RemoveEffectRange(IEffectProperty[] effect)
		{
			// Removes whatever of the given effects belong to this layer; if any were removed, the
			// rest are renumbered to their list index and the flags re-derived.
			bool rm = false;
			for (int i = 0; i < effect.Length; i++)
			{
				if (this.effects.Remove((Effect)effect[i]))
				{
					((Effect)effect[i]).PropertyChanged -= this._PropertyChanged;
					rm = true;
				}
			}

			if (rm)
			{
				for (int i = 0; i < this.effects.Count; i++)
				{
					this.effects[i].Turn = i;
				}

				this.haveSimulation = !this.inputChild.IsImage;
				if (!this.haveSimulation)
				{
					for (int i = 0; i < this.effects.Count; i++)
					{
						this.haveSimulation |= (this.effects[i].SimulationEffect && this.effects[i].EnableEffect);
					}
				}

				for (int i = 0; i < this.effects.Count; i++)
				{
					if (this.effects[i].UseLayer && this.effects[i].EnableEffect)
					{
						this.haveUseLayer = true;
						break;
					}
				}

				this.haveEnableExpression = this.lProperty.Expression.Enable || this.lProperty.HaveEnablePropertyScript;
				if (!this.haveEnableExpression)
				{
					for (int i = 0; i < this.effects.Count; i++)
					{
						if (this.effects[i].EnableExpression || this.effects[i].HaveEnablePropertyScript)
						{
							this.haveEnableExpression = true;
							break;
						}
					}
				}

				this.ClearCache();
			}
		}

		/// <summary>
		/// Moves the layer one place toward the top of the stacking order; unlike the Turn setter
		/// no event is raised.
		/// </summary>
		public void TurnUp()
		{
			this.layerTurn--;
		}

		/// <summary>
		/// Moves the layer one place down the stacking order without raising an event.
		/// </summary>
		public void TurnDown()
		{
			this.layerTurn++;
		}

		/// <summary>
		/// Maps layer time to source time as GetMixedImage does and asks a pre-check input about
		/// that source time. It returns true when the cache is off or the input has no pre-check;
		/// CheckCache treats a false answer as a reason to drop the frame.
		/// </summary>
		internal bool CheckInput(double time)
		{
			if (this.enableCache && this.inheritInputPreCheck)
			{
				double len = this.inputChild.Length;
				double t = time;
				if (this.comp.EnableFrameBlend && this.blendMode != FrameBlendMode.Rendering)
				{
					var bm = this.blendMode;
					if (bm == FrameBlendMode.Seamless)
					{
						// IEEERemainder can return a negative value, so results below minus one
						// source frame get len added and smaller negatives snap to 0. Example with
						// len 10: 17 gives -3 and then 7, while 14 gives 4.
						if (t >= len)
						{
							t = Math.IEEERemainder(t, len);
						}

						if (t < 0)
						{
							if (t < -(1.0 / this.info.FrameRate))
							{
								t += len;
							}
							else
							{
								t = 0;
							}
						}

						if (this.enableReverse)
						{
							// Reversed time mirrors around the end, one source frame short.
							// Example: len 10 at 25 fps and t 2 give 7.96, floored at 0.
							t = Math.Max(0, len - t - (1.0 / this.info.FrameRate));
						}
					}
					else
					{
						// Non-looping modes stretch: an input of 10 s on a 20 s duration maps
						// layer time 4 to source time 2.
						t *= (len / this.duration);
						if (this.enableReverse)
						{
							t = Math.Max(0, len - t - (1.0 / this.info.FrameRate));
						}
					}
				}
				else
				{
					t *= (len / this.duration);
					if (this.enableReverse)
					{
						t = Math.Max(0, len - t - (1.0 / this.info.FrameRate));
					}
				}

				t = Math.Round(t, ReferenceData.MinimumTimeDigit);
				return ((IInputPreCheck)this.inputChild).CheckInputProperty(t);
			}

			return true;
		}

		/// <summary>
		/// Order matters: raw keyframed values are gathered, scripts run and write their results
		/// into the container, and expressions run last so they see script output.
		/// </summary>
		internal ReadOnlyDictionary<string, PropertyBase> GetInputProperty(double time)
		{
			Dictionary<string, PropertyBase> property = new Dictionary<string, PropertyBase>();
			PropertyBase[] res = this.iProperty.GetProperty(time);

			for (int i = 0; i < res.Length; i++)
			{
				property.Add(res[i].PropertyName, res[i]);
			}

			InputExpressionPropertyContainer container = new InputExpressionPropertyContainer(this, property);
			List<Tuple<IExpressionItem, PropertyBase>> processed = new List<Tuple<IExpressionItem, PropertyBase>>();

			this.iProperty.ExecuteScript(time, container, this, processed);

			foreach (var item in processed)
			{
				container.SetProperty(item.Value1, item.Value2);
			}

			this.iProperty.ExecuteExpression(time, container, this.comp.State, this, this.GetExpressionComposition());

			return container.ToReadOnlyDictionary();
		}

		/// <summary>
		/// Drops all cached frames and both property records together so their keys stay aligned;
		/// fireEvent false clears without raising CacheResetRequest.
		/// </summary>
		internal void ClearCache(bool fireEvent)
		{
			if (this.cache != null)
			{
				this.cache.ClearCache(true);
				this.cachedLayerProperty.Clear();
				this.cachedInputProperty.Clear();
			}

			if (fireEvent)
			{
				this.OnCacheResetRequest();
			}
		}

		internal void ClearCache()
		{
			this.ClearCache(true);
		}
		#endregion

		#region private
		/// <summary>
		/// Maps layer time to source time and fetches the frame. Stills are fetched directly; video
		/// is stretched, looped or blended by frame depending on the composition's frame blend
		/// switch and the layer's mode.
		/// </summary>
		private NBitmap GetMixedImage(double time, ReadOnlyDictionary<string, PropertyBase> property)
		{
			if (this.inputChild.IsImage)
			{
				return this.inputChild.GetImage(time, this.comp, property);
			}
			else
			{
				double len = this.inputChild.Length;
				if (this.comp.EnableFrameBlend && this.blendMode != FrameBlendMode.Rendering)
				{
					switch (this.blendMode)
					{
						case FrameBlendMode.FrameBlend:
							// diff is how many source frames pass per composition frame. Example:
							// a 60 fps source in a 30 fps composition at its natural duration
							// gives 2; at exactly 1 no blending is needed.
							double diff = (len / this.duration) * (this.info.FrameRate / this.comp.FrameRate);
							if (diff != 1.0)
							{
								RectangleF bounds = this.inputChild.GetBounds(time, this.comp, property);

								time *= (len / this.duration);
								if (this.enableReverse)
								{
									time = Math.Max(0, len - time - (1.0 / this.info.FrameRate));
								}

								time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);

								// Temporary memory sized from the source bounds is held locked for
								// the blend and released after Flush.
								LockTemporalCache temp = new LockTemporalCache((int)Math.Ceiling(bounds.Width) * (int)Math.Ceiling(bounds.Height) * 4 * 8); temp.Lock();
								NBitmap bmp = new NBitmap((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height));
								CacheManager.Manager.AddWeakCache(bmp, bmp.DataSize);
								BlendableGraphics gra = new BlendableGraphics(bmp);
								FrameBlender fra = new FrameBlender(gra);

								gra.Interpolation = false;
								gra.BlendMethod = 1; // Replace

								double itime = time * this.info.FrameRate;

								// For diff above 1, the frame at the integer source index is drawn
								// weighted by 1 minus the fraction, ceil(diff)-2 middle frames at
								// full weight, and the frame at the end of the span weighted by
								// its fraction. Example: diff 2.5 and itime 10.4 draw frame 10 at
								// 0.6, frame 11 at full, then 11.9 rounds up to 12 at 0.9.
								if (diff > 1)
								{
									int index = (int)Math.Ceiling(diff) - 2;
									double diffR = itime - (int)itime;
									itime = (int)itime;
									double otime = itime;

									itime /= this.info.FrameRate;
									fra.DrawImage(this.inputChild.GetImage(itime, this.comp, this.GetInputProperty(itime)), default(PointF), (float)(1 - diffR));

									// Reversed playback walks backward from the frame before and
									// stops at source time 0; the end frame is drawn only when its
									// index is not negative.
									if (this.enableReverse)
									{
										otime = Math.Max(0, itime - (1.0 / this.info.FrameRate));
										for (int i = 0; i < index && otime >= 0; i++)
										{
											fra.DrawImage(this.inputChild.GetImage(otime, this.comp, this.GetInputProperty(otime)), default(PointF));
											otime -= (1.0 / this.info.FrameRate);
										}

										itime = ((time * this.info.FrameRate) - diff + 1);
										if (itime >= 0)
										{
											diffR = Math.Ceiling(itime) - itime;
											itime = Math.Ceiling(itime) / this.info.FrameRate;

											fra.DrawImage(this.inputChild.GetImage(itime, this.comp, this.GetInputProperty(itime)), default(PointF), (float)(1 - diffR));
										}
									}
									else
									{
										otime = itime + (1.0 / this.info.FrameRate);
										for (int i = 0; i < index; i++)
										{
											fra.DrawImage(this.inputChild.GetImage(otime, this.comp, this.GetInputProperty(otime)), default(PointF));
											otime += (1.0 / this.info.FrameRate);
										}

										itime = ((time * this.info.FrameRate) + diff - 1);
										diffR = Math.Ceiling(itime) - itime;
										itime = Math.Ceiling(itime) / this.info.FrameRate;

										fra.DrawImage(this.inputChild.GetImage(itime, this.comp, this.GetInputProperty(itime)), default(PointF), (float)(1 - diffR));
									}
								}
								else
								{
									// For diff below 1, the integer frame and its neighbour (next,
									// or previous when reversed) are blended using twice the
									// fraction, each weight capped at 1. Example: fraction 0.25
									// draws the first at 1 and the neighbour at 0.5; fraction 0.75
									// draws them at 0.5 and 1.
									double diffR = (int)itime;
									double diffR2 = (itime - diffR) * 2;
									itime = (int)itime / this.info.FrameRate;
									diffR /= this.info.FrameRate;
									if (this.enableReverse)
									{
										diffR -= 1.0 / this.info.FrameRate;
										if (diffR < 0.0)
										{
											diffR = 0.0;
										}
									}
									else
									{
										diffR += 1.0 / this.info.FrameRate;
									}

									fra.DrawImage(this.inputChild.GetImage(itime, this.comp, this.GetInputProperty(itime)), default(PointF), (float)Math.Min(1.0, 1 - (diffR2 - 1)));
									fra.DrawImage(this.inputChild.GetImage(diffR, this.comp, this.GetInputProperty(diffR)), default(PointF), (float)Math.Min(1.0, 1 - (1 - diffR2)));
								}

								fra.Flush();
								temp.Unlock();
								return bmp;
							}
							else
							{
								if (this.enableReverse)
								{
									time = Math.Max(0, len - time - (1.0 / this.info.FrameRate));
								}

								time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
								return this.inputChild.GetImage(time, this.comp, property);
							}

						case FrameBlendMode.Seamless:
							// Looping wraps times past the source end. Example with len 10: 17
							// gives IEEERemainder -3, then 7.
							if (time >= len)
							{
								time = Math.Round(Math.IEEERemainder(time, len), ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
								if (time < 0)
								{
									time += len;
								}
							}

							if (this.enableReverse)
							{
								time = Math.Max(0, len - time - (1.0 / this.info.FrameRate));
							}

							time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
							return this.inputChild.GetImage(time, this.comp, property);

						default:
							// Rendering mode, and the path used when frame blending is off,
							// stretch layer time by len/duration. Example: input 10 on a 5 s
							// duration maps time 2 to 4.
							time *= (len / this.duration);
							if (this.enableReverse)
							{
								time = Math.Max(0, len - time - (1.0 / this.info.FrameRate));
							}

							time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
							return this.inputChild.GetImage(time, this.comp, property);
					}
				}
				else
				{
					time *= (len / this.duration);
					if (this.enableReverse)
					{
						time = Math.Max(0, len - time - (1.0 / this.info.FrameRate));
					}

					time = Math.Round(time, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
					return this.inputChild.GetImage(time, this.comp, property);
				}
			}
		}

		/// <summary>
		/// Produces length seconds of source audio for layer time, starting from a zeroed buffer so
		/// unfilled parts are silence. Looping Seamless mode concatenates source passes; every
		/// other case stretches by len/duration and resamples.
		/// </summary>
		private byte[] GetMixedAudio(double time, double length)
		{

			CacheManager.Manager.DemandTemporalMemory(ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign);
			byte[] res = new byte[ReferenceData.GetSampleSize(length) * ReferenceData.WaveFormat.nBlockAlign];
			CacheManager.Manager.AddWeakCache(res, res.LongLength);
			double len = this.inputChild.Length;

			if (this.comp.EnableFrameBlend && this.blendMode == FrameBlendMode.Seamless)
			{
				int sampleR = ReferenceData.GetSampleSize(length);
				int sampleL = ReferenceData.GetSampleSize(len);
				// The start is wrapped by whole source lengths before reading.
				while (time > len)
				{
					time -= len;
				}

				// Reversed looping copies four-byte units from the end of each fetched chunk to
				// the front of the output, chunk after chunk, until the requested sample count is
				// used up.
				if (this.enableReverse)
				{
					int sin = Math.Min(sampleR, ReferenceData.GetSampleSize(len - time));
					byte[] cur = this.inputChild.GetAudio(Math.Max(0, len - time - ((double)sin / ReferenceData.WaveFormat.nSamplesPerSec)), sin,this.comp);
					int index = cur.Length - sizeof(float);
					int num = 0;

					while (index > -1)
					{
						res[num] = cur[index];
						res[num + 1] = cur[index + 1];
						res[num + 2] = cur[index + 2];
						res[num + 3] = cur[index + 3];

						index -= sizeof(float);
						num += sizeof(float);
					}

					int lasIndex = cur.Length;
					sampleR -= sin;
					while (sampleR > sampleL)
					{
						cur = this.inputChild.GetAudio(0, sampleL,this.comp);
						index = cur.Length - sizeof(float);
						int blj = lasIndex;

						while (index > -1)
						{
							res[blj] = cur[index];
							res[blj + 1] = cur[index + 1];
							res[blj + 2] = cur[index + 2];
							res[blj + 3] = cur[index + 3];

							index -= sizeof(float);
							blj += sizeof(float);
						}

						lasIndex += cur.Length;
						sampleR -= sampleL;
					}

					if (sampleR > 0)
					{
						cur = this.inputChild.GetAudio(Math.Max(0, len - ((double)sampleR / ReferenceData.WaveFormat.nSamplesPerSec)), sampleR,this.comp);
						index = cur.Length - sizeof(float);
						int blj = lasIndex;

						while (index > -1)
						{
							res[blj] = cur[index];
							res[blj + 1] = cur[index + 1];
							res[blj + 2] = cur[index + 2];
							res[blj + 3] = cur[index + 3];
							index -= sizeof(float);
							blj += sizeof(float);
						}
					}
				}
				else
				{
					// Forward looping reads from time to the source end, then whole passes from 0,
					// then the remainder from 0. Example: len 4, time 3, length 6 read 1 s from 3,
					// one full 4 s pass, then 1 s from 0.
					int cr = Math.Min(sampleR, ReferenceData.GetSampleSize(len - time));
					byte[] cur = this.inputChild.GetAudio(time, cr,this.comp);
					Buffer.BlockCopy(cur, 0, res, 0, cur.Length);

					int lasIndex = cur.Length;
					sampleR -= cr;
					while (sampleR > sampleL)
					{
						cur = this.inputChild.GetAudio(0, sampleL,this.comp);
						Buffer.BlockCopy(cur, 0, res, lasIndex, cur.Length);
						lasIndex += cur.Length;
						sampleR -= sampleL;
					}

					if (sampleR > 0)
					{
						cur = this.inputChild.GetAudio(0, sampleR,this.comp);
						Buffer.BlockCopy(cur, 0, res, lasIndex, cur.Length);
					}
				}
			}
			else
			{
				// lrate maps layer seconds to source seconds. Example: input 10 on a 20 s duration
				// gives 0.5, so a 2 s request reads 1 s of source; reversed reads take the
				// mirrored span ending at len - time*lrate.
				double lrate = len / this.duration;
				int sampleSize = ReferenceData.GetSampleSize(length * lrate);
				byte[] source = null;

				if (this.enableReverse)
				{
					source = this.inputChild.GetAudio(len - time * lrate - length * lrate, sampleSize, comp);
				}
				else
				{
					source = this.inputChild.GetAudio(time * lrate, sampleSize, comp);
				}

				LockTemporalCache temp = new LockTemporalCache(sampleSize * sizeof(float) + res.LongLength);
				temp.Lock();

				short[] l = new short[sampleSize];
				short[] r = new short[sampleSize];
				// Each four-byte unit is split into left and right 16-bit little-endian samples,
				// reversed as a whole when playback is reversed, resampled with
				// nSamplesPerSec*lrate rounded as the rate, and written back in the same layout.
				for (int i = 0, j = 0; i < l.Length && j < source.Length; i++, j += 4)
				{
					l[i] = (short)((source[j + 1] << 8) + source[j]);
					r[i] = (short)((source[j + 3] << 8) + source[j + 2]);
				}

				if (this.enableReverse)
				{
					Array.Reverse(l);
					Array.Reverse(r);
				}

				l = ReferenceData.Resampling(l, (int)Math.Round(ReferenceData.WaveFormat.nSamplesPerSec * lrate, 0, MidpointRounding.ToEven));
				r = ReferenceData.Resampling(r, (int)Math.Round(ReferenceData.WaveFormat.nSamplesPerSec * lrate, 0, MidpointRounding.ToEven));
				for (int i = 0, j = 0; j < res.Length && i < l.Length; i++, j += 4)
				{
					res[j] = (byte)(l[i] & 0xFF);
					res[j + 1] = (byte)(l[i] >> 8);
					res[j + 2] = (byte)(r[i] & 0xFF);
					res[j + 3] = (byte)(r[i] >> 8);
				}

				temp.Unlock();
			}

			return res;
		}

		private void AddChildLayer(ILayerProperty layer)
		{
			this.children.Add(layer);
		}

		private void RemoveChildLayer(ILayerProperty layer)
		{
			this.children.Remove(layer);
		}

		private IExpressionComposition[] GetExpressionComposition()
		{
			// Every project composition is passed to expressions, cast to the expression
			// interface; the array is rebuilt on each call.
			ICompositionProperty[] icp = this.comp.Project.GetComposition();
			IExpressionComposition[] res = new IExpressionComposition[icp.Length];
			for (int i = 0; i < icp.Length; i++)
			{
				res[i] = (IExpressionComposition)icp[i];
			}

			return res;
		}

		/// <summary>
		/// Draws random non-negative codes until one is unused by this layer's effects; uniqueness
		/// holds only within this layer.
		/// </summary>
		private int NewItemCode()
		{
			Random r = new Random();
			int res = 0;
			bool loopFlag = true;
			while (loopFlag)
			{
				res = r.Next();
				loopFlag = false;
				for (int i = 0; i < this.effects.Count; i++)
				{
					if (this.effects[i].ItemCode == res)
					{
						loopFlag = true;
						break;
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Returns the cached time whose frame can stand in for this request, or -1 on a miss,
		/// pruning entries found stale along the way.
		/// </summary>
		private double CheckCache(double time, ReadOnlyDictionary<string, PropertyBase> inputProperty, LayerPropertyContainer property)
		{
			if (this.enableCache)
			{
				// A pre-check input that answers false for the mapped source time voids any frame
				// cached at this exact time.
				if (this.inheritInputPreCheck)
				{
					double len = this.inputChild.Length;
					double t = time;
					if (this.comp.EnableFrameBlend && this.blendMode != FrameBlendMode.Rendering)
					{
						var bm = this.blendMode;
						if (bm == FrameBlendMode.Seamless)
						{
							if (t >= len)
							{
								t = Math.IEEERemainder(t, len);
							}

							if (t < 0)
							{
								if (t < -(1.0 / this.info.FrameRate))
								{
									t += len;
								}
								else
								{
									t = 0;
								}
							}

							if (this.enableReverse)
							{
								t = Math.Max(0, len - t - (1.0 / this.info.FrameRate));
							}
						}
						else
						{
							t *= (len / this.duration);
							if (this.enableReverse)
							{
								t = Math.Max(0, len - t - (1.0 / this.info.FrameRate));
							}
						}
					}
					else
					{
						t *= (len / this.duration);
						if (this.enableReverse)
						{
							t = Math.Max(0, len - t - (1.0 / this.info.FrameRate));
						}
					}

					t = Math.Round(t, ReferenceData.MinimumTimeDigit);
					if (!((IInputPreCheck)this.inputChild).CheckInputProperty(t))
					{
						if (this.cachedInputProperty.ContainsKey(time))
						{
							this.cache.RemoveCache(time);
							this.cachedInputProperty.Remove(time);
							this.cachedLayerProperty.Remove(time);
						}

						return -1;
					}
				}

				// A still without simulation or use-layer effects depends only on its properties,
				// so a frame cached at any time is reusable when input and effect properties all
				// match.
				if (this.IsImage && !this.haveSimulation && !this.haveUseLayer)
				{
					var key = inputProperty.GetKeyArray();
					var cacheKey = new double[this.cachedInputProperty.Count];
					this.cachedInputProperty.Keys.CopyTo(cacheKey, 0);
					for (int i = 0; i < cacheKey.Length; i++)
					{
						bool loop = true;
						ReadOnlyDictionary<string, PropertyBase> c1 = this.cachedInputProperty[cacheKey[i]];
						for (int j = 0; j < key.Length; j++)
						{
							if (!inputProperty[key[j]].Equals(c1[key[j]]))
							{
								loop = false;
								break;
							}
						}

						if (loop && this.CheckProperty(property, this.cachedLayerProperty[cacheKey[i]]))
						{
							// Property records whose frame is no longer in the cache are removed
							// instead of returned.
							if (this.cache.ContainsKey(cacheKey[i]))
							{
								return cacheKey[i];
							}
							else
							{
								this.cachedInputProperty.Remove(cacheKey[i]);
								this.cachedLayerProperty.Remove(cacheKey[i]);
							}
						}
					}

					// No reusable frame was found, so any entry at this exact time is stale and is
					// dropped.
					if (Array.IndexOf(cacheKey, time) > -1)
					{
						this.cache.RemoveCache(time);
						this.cachedInputProperty.Remove(time);
						this.cachedLayerProperty.Remove(time);
					}

					return -1;
				}
				else
				{
					// Other sources reuse only the entry at the exact same time, and only if input
					// and effect properties still match; a mismatch drops it.
					if (this.cache.ContainsKey(time))
					{
						var ip = this.cachedInputProperty[time];
						var key = inputProperty.GetKeyArray();

						for (int i = 0; i < key.Length; i++)
						{
							if (!inputProperty[key[i]].Equals(ip[key[i]]))
							{
								this.cache.RemoveCache(time);
								this.cachedInputProperty.Remove(time);
								this.cachedLayerProperty.Remove(time);
								return -1;
							}
						}

						if (this.CheckProperty(property, this.cachedLayerProperty[time]))
						{
							return time;
						}
						else
						{
							this.cache.RemoveCache(time);
							this.cachedInputProperty.Remove(time);
							this.cachedLayerProperty.Remove(time);
							return -1;
						}
					}

					// Property records left without a cache entry at this time are removed so the
					// next store can add them again.
					if (this.cachedLayerProperty.ContainsKey(time))
					{
						this.cachedLayerProperty.Remove(time);
						this.cachedInputProperty.Remove(time);
					}

					return -1;
				}
			}
			else
			{
				// With caching off any frames still held are discarded.
				if (this.cache != null && this.cache.Count > 0)
				{
					this.cache.ClearCache(true);
					this.cachedLayerProperty.Clear();
					this.cachedInputProperty.Clear();
				}

				return -1;
			}
		}

		/// <summary>
		/// Default layer properties by type. Positions and anchors are placed from the composition
		/// size.
		/// </summary>
		private PropertyBase[] GetDefaultProperty()
		{
			Size cs = this.comp.Setting.Size;

			switch (this.type)
			{
				case SpecialItemType.Camera:
					return new PropertyBase[]
					{
						new VertexProperty("目標点",new Vertex(cs.Width * 0.5, cs.Height * 0.5, 0),double.MaxValue,double.MinValue),
						new VertexProperty("位置",new Vertex(cs.Width * 0.5, cs.Height * 0.5, -888.9),double.MaxValue,double.MinValue),
						new RadianProperty("X回転"),
						new RadianProperty("Y回転"),
						new RadianProperty("Z回転"),
						new NumberProperty("ズーム",888.9,double.MaxValue,double.MinValue),
					};

				case SpecialItemType.NullObject:
				case SpecialItemType.RendererItem:
					return new PropertyBase[]
					{
						new VertexProperty("アンカーポイント",new Vertex(cs.Width * 0.5, cs.Height * 0.5, 0),double.MaxValue,double.MinValue),
						new VertexProperty("位置",new Vertex(cs.Width * 0.5, cs.Height * 0.5, 0),double.MaxValue,double.MinValue),
						new VertexProperty("スケール",new Vertex(100, 100, 100),double.MaxValue,double.MinValue),
						new RadianProperty("X回転"),
						new RadianProperty("Y回転"),
						new RadianProperty("Z回転"),
					};

				case SpecialItemType.Light:
					return new PropertyBase[]
					{
						new VertexProperty("目標点",new Vertex(cs.Width * 0.5, cs.Height * 0.5, 0),double.MaxValue,double.MinValue),
						new VertexProperty("位置",new Vertex(cs.Width * 0.5, cs.Height * 0.5, -100),double.MaxValue,double.MinValue),
						new RadianProperty("X回転"),
						new RadianProperty("Y回転"),
						new RadianProperty("Z回転"),
					};

				default:
					PropertyBase[] prop = null;
					// Visual sources get seven transform properties first and the renderer's own
					// defaults after them. The anchor uses the source size, position the
					// composition centre, scale 100 on each axis, and opacity defaults to 100
					// within 0 to 100.
					if (this.inputChild.HaveVideo || this.inputChild.IsImage)
					{
						PropertyBase[] vp = this.rendererBase.GetDefaultProperty();
						// A source without a size of its own (a shape) draws at the composition's size.
						var size = this.inputChild.GetMedaiInfo().Size.IsEmpty ? cs : this.inputChild.GetMedaiInfo().Size;
						prop = new PropertyBase[7 + vp.Length];
						prop[0] = new VertexProperty("アンカーポイント", new Vertex(size.Width * 0.5, size.Height * 0.5, 0), double.MaxValue, double.MinValue);
						prop[1] = new VertexProperty("位置", new Vertex(cs.Width * 0.5, cs.Height * 0.5, 0), double.MaxValue, double.MinValue);
						prop[2] = new VertexProperty("スケール", new Vertex(100, 100, 100), double.MaxValue, double.MinValue);
						prop[3] = new RadianProperty("X回転");
						prop[4] = new RadianProperty("Y回転");
						prop[5] = new RadianProperty("Z回転");
						prop[6] = new NumberProperty("不透明度", 100, 100, 0);

						Array.Copy(vp, 0, prop, prop.Length - vp.Length, vp.Length);
					}
					else
					{
						prop = new PropertyBase[0];
					}

					// Sources with audio add two volume numbers defaulting to 100 within 0 to 200.
					if (this.inputChild.HaveAudio)
					{
						Array.Resize(ref prop, prop.Length + 2);
						prop[prop.Length - 2] = new NumberProperty("ボリューム:右", 100, 200, 0);
						prop[prop.Length - 1] = new NumberProperty("ボリューム:左", 100, 200, 0);
					}

					return prop;
			}
		}

		/// <summary>
		/// Compares only effect properties: for every current effect both containers must hold its
		/// code, and enabled effects must have equal values; disabled effects are ignored.
		/// </summary>
		private bool CheckProperty(LayerPropertyContainer value1, LayerPropertyContainer value2)
		{
			var ef1 = value1.EffectProperty;
			var ef2 = value2.EffectProperty;

			for (int i = 0; i < this.effects.Count; i++)
			{
				if (!ef1.ContainsKey(this.effects[i].ItemCode) || !ef2.ContainsKey(this.effects[i].ItemCode))
				{
					return false;
				}
				else
				{
					if (this.effects[i].EnableEffect)
					{
						if (!ef2[this.effects[i].ItemCode].Equals(ef1[this.effects[i].ItemCode]))
						{
							return false;
						}
					}
				}
			}

			return true;
		}

		private void OnCacheResetRequest()
		{
			if (this.CacheResetRequest != null)
			{
				this.CacheResetRequest(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Re-derives the effect flags and clears the cache, except when the change comes from the
		/// layer material and the composition uses neither expressions nor use-layer effects.
		/// </summary>
		private void _PropertyChanged(object sender, EventArgs e)
		{
			if (!(sender == this.lProperty && !this.comp.UseExpression && !this.comp.HaveUseLayerEffect))
			{
				this.haveSimulation = !this.inputChild.IsImage;
				if (!this.haveSimulation)
				{
					for (int i = 0; i < this.effects.Count; i++)
					{
						if (this.effects[i].SimulationEffect && this.effects[i].EnableEffect)
						{
							this.haveSimulation = true;
							break;
						}
					}
				}

				for (int i = 0; i < this.effects.Count; i++)
				{
					if (this.effects[i].UseLayer && this.effects[i].EnableEffect)
					{
						this.haveUseLayer = true;
						break;
					}
				}

				this.haveEnableExpression = this.lProperty.Expression.Enable || this.lProperty.HaveEnablePropertyScript;
				if (!this.haveEnableExpression)
				{
					for (int i = 0; i < this.effects.Count; i++)
					{
						if (this.effects[i].EnableExpression || this.effects[i].HaveEnablePropertyScript)
						{
							this.haveEnableExpression = true;
							break;
						}
					}
				}

				this.ClearCache();
			}
			else
			{
				// In that case only the expression flag is re-derived; the cache is cleared only
				// if that flag changed, otherwise just CacheResetRequest is raised and the frames
				// are kept.
				bool ee = this.lProperty.Expression.Enable || this.lProperty.HaveEnablePropertyScript;
				if (this.haveEnableExpression != ee)
				{
					this.haveEnableExpression = ee;
					if (!this.haveEnableExpression)
					{
						for (int i = 0; i < this.effects.Count; i++)
						{
							if (this.effects[i].EnableExpression || this.effects[i].HaveEnablePropertyScript)
							{
								this.haveEnableExpression = true;
								break;
							}
						}
					}

					this.ClearCache();
				}
				else
				{
					this.OnCacheResetRequest();
				}
			}
		}

		private void _CompositionStateChanged(object sender, EventArgs e)
		{
			// Entering Preview or Rendering drops cached frames without raising an event; other
			// states keep them.
			if (this.comp.State == CompositionState.Preview || this.comp.State == CompositionState.Rendering)
			{
				this.ClearCache(false);
			}
		}

		private void Layer_CompositionCacheCleared(object sender, EventArgs e)
		{
			this.ClearCache(true);
		}
		#endregion


		/// <summary>
		/// Removes the nested composition hook, then disposes every effect and the frame cache.
		/// </summary>
		public void Dispose()
		{
			if (this.inputChild is CompositionInput)
			{
				((CompositionInput)this.inputChild).CompositionCacheCleared -= this.Layer_CompositionCacheCleared;
			}

			for (int i = 0; i < this.effects.Count; i++)
			{
				this.effects[i].Dispose();
			}

			if (this.cache != null)
			{
				this.cache.Dispose();
			}
		}

		/// <summary>
		/// Stacking index within the composition, changed by Turn, TurnUp and TurnDown.
		/// </summary>
		private int layerTurn;
		/// <summary>
		/// Identifies the layer in the composition's evaluated property tables and in saved parent
		/// links.
		/// </summary>
		private int itemCode;
		/// <summary>
		/// Preview scale; ResolutionRate reports 1 instead while rendering.
		/// </summary>
		private double resolution;
		/// <summary>
		/// World time of layer-local time 0, used by ToWorldTime, ToLocalTime and IsActive.
		/// </summary>
		private double position;
		/// <summary>
		/// Local start of the visible span, inclusive.
		/// </summary>
		private double inPoint;
		/// <summary>
		/// Local end of the visible span, exclusive in IsActive and GetImage.
		/// </summary>
		private double outPoint;
		/// <summary>
		/// Local length the source is stretched to in non-looping modes, and the upper bound for
		/// OutPoint.
		/// </summary>
		private double duration;
		/// <summary>
		/// False for cameras and null objects, which have no frame cache.
		/// </summary>
		private bool enableCache = true;
		private bool enableVideo = true;
		private bool enableAudio = true;
		private bool enableEffect = true;
		private bool enableReverse;
		/// <summary>
		/// True for any non-still input, or when an enabled simulation effect exists.
		/// </summary>
		private bool haveSimulation;
		private bool haveUseLayer;
		private bool haveEnableExpression;
		private bool shy;
		private bool inheritInputPreCheck;
		private string name = "";
		private string baseName = "";
		/// <summary>
		/// -1 until SetParentSetTime samples the parent.
		/// </summary>
		private double parentMatrixSetTime = -1;
		private SpecialItemType type;
		private FrameBlendMode blendMode;
		private InputChild inputChild;
		private LayerSwitch tswitch;
		/// <summary>
		/// Media info read once at construction; its FrameRate sets the one-source-frame steps in
		/// time mapping.
		/// </summary>
		private MediaInfo info;
		private Composition comp;
		private Layer parentLayer;
		private Material lProperty;
		private Material iProperty;
		private RendererBase rendererBase;
		/// <summary>
		/// Built lazily from parentProperty and cleared whenever the parent or sample changes.
		/// </summary>
		private Matrix4D parentMatrix3D;
		private Matrix3D parentMatrix2D;
		/// <summary>
		/// Parent's evaluated layer properties at parentMatrixSetTime.
		/// </summary>
		private ReadOnlyDictionary<string, PropertyBase> parentProperty;
		private List<Effect> effects;
		private List<ILayerProperty> children;
		/// <summary>
		/// Frame cache keyed by local time; the two dictionaries below hold the properties each
		/// frame was made with under the same keys and are cleared with it.
		/// </summary>
		private CacheDataDictionary<double> cache;
		private Dictionary<double, LayerPropertyContainer> cachedLayerProperty;
		private Dictionary<double, ReadOnlyDictionary<string, PropertyBase>> cachedInputProperty;
	}
}

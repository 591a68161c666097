/*
 * Presents a composition as an input source that can be placed inside another composition. It runs
 * in one of two modes. With a live Composition it renders frames and audio through it. With only
 * saved CompositionInputData (comp null) it reports the stored setting and returns blank images
 * and silent audio of matching size. SaveInnerData needs the live composition, while LoadInnerData
 * only stores data for the fallback mode. The composition's CacheCleared event is forwarded as
 * CompositionCacheCleared; the InternalComposition setter moves the subscription and Dispose
 * removes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Data.Project;

namespace NiVE2.Core.Input
{
  public class CompositionInput : InputChild, IInputPreCheck
  {
    private Composition comp;
    /// <summary>
    /// Holds the saved setting and item code; members read it only when comp is null.
    /// </summary>
    private CompositionInputData d;

    public CompositionInput()
    { }

    internal CompositionInput(Composition composition)
    {
      this.comp = composition;

      // This subscription lets owners of this input learn when the nested composition's cached
      // frames are discarded.
      composition.CacheCleared += composition_CacheCleared;
    }

    public bool CheckInputProperty(double time)
    {
      if (comp == null)
        return false;
      // Snaps time to the start of a frame: at 30 fps, 0.51 gives 15.3, which truncates to frame
      // 15 and maps back to 0.5. Rounding to five digits first stops a product such as 14.9999999
      // from truncating to frame 14.
      if (comp.KeepFrameRate)
        time = Math.Round((int)Math.Round(time * comp.FrameRate, 5, MidpointRounding.ToEven) / comp.FrameRate, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
      return comp.CheckCache(time);
    }

    public ICompositionProperty Composition => comp;

    internal CompositionInputData Data => d;

    internal Composition InternalComposition
    {
      get => comp;
      set
      {
        // The old composition is unhooked before the switch, so it no longer raises events into
        // this input.
        if (comp != null)
          comp.CacheCleared -= composition_CacheCleared;

        comp = value;

        if (comp != null)
          comp.CacheCleared += composition_CacheCleared;
      }
    }

    #region events

    internal event EventHandler CompositionCacheCleared;

    void OnCompositionCacheCleared()
    {
      this.CompositionCacheCleared?.Invoke(this, EventArgs.Empty);
    }

    #endregion



    #region InputChild members

    public override string CorrespondingType => "";

    public override string FileName => comp != null ? comp.ItemName : d.Setting.Name;

    public override string PluginName => "CompositionInput";

    public override string Author => "Example Author";

    public override string InfoLink => "";

    public override string Description => "CompositionInput";

    public override int ChildCode => 1;

    public override string MediaName => comp != null ? comp.ItemName : d.Setting.Name;

    public override bool HaveVideo => true;

    public override bool HaveAudio => true;

    public override bool IsImage => false;

    public override double Length => comp != null ? comp.Setting.Length : d.Setting.Length;

    public override NiVE2.Plugin.Interface.InputBase Parent => this;

    public override void Initialize() { }

    public override bool Load(string file)
    {
      // A live composition is always loadable; saved data counts as loadable only if its renderer
      // key is registered in Project.RendererPlugin. The file argument is ignored.
      if (comp != null)
        return true;
      else return Project.RendererPlugin.ContainsKey(d.Setting.Renderer);
    }

    public override MediaInfo GetMedaiInfo()
    {
      CompositionSetting s = null;
      if (comp != null)
        s = comp.Setting;
      else
        s = d.Setting;

      return new MediaInfo(s.Length, s.FrameRate, true, true, false, s.Size);
    }

    public override PropertyBase[] GetDefaultProperty()
      => new PropertyBase[0];

    public override PropertyEditControlBase[] GetControl()
      => new PropertyEditControlBase[0];

    public override InputChild[] GetChildInput()
      => new InputChild[] { this };

    public override object SaveInnerData()
    {
      var data = new CompositionInputData();

      // Reads comp without a null check, so it needs the live composition; the setting is cloned
      // so that later edits to the composition do not change the saved data.
      var cd = comp.SaveData();
      data.Setting = (CompositionSetting)comp.Setting.Clone();
      data.ItemCode = cd.ItemCode;
      
      return data;
    }

    public override void LoadInnerData(object data)
      => d = (CompositionInputData)data;

    public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
    {
      // Size is scaled by the resolution rate and rounded up, e.g. 1919 wide at rate 0.5 gives
      // 960.
      if (comp != null)
        return new RectangleF(Point.Empty, new Size((int)Math.Ceiling(comp.Size.Width * composition.ResolutionRate),
          (int)Math.Ceiling(comp.Size.Height * composition.ResolutionRate)));
      else
        return new RectangleF(Point.Empty, new Size((int)Math.Ceiling(d.Setting.Size.Width * composition.ResolutionRate),
          (int)Math.Ceiling(d.Setting.Size.Height * composition.ResolutionRate)));
    }

    public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
    {
      NBitmap image = null;
      if (comp != null)
      {
        if (comp.KeepFrameRate)
          time = Math.Round((int)Math.Round(time * comp.FrameRate, 5, MidpointRounding.ToEven) / comp.FrameRate, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
        image = comp.RenderingImage(time);

        // At rate 1 the rendered image is returned as is; otherwise it is drawn scaled into a new
        // bitmap with the rounded-up size from GetBounds.
        if (composition.ResolutionRate != 1)
        {
          var w = (int)Math.Ceiling(comp.Size.Width * composition.ResolutionRate);
          var h = (int)Math.Ceiling(comp.Size.Height * composition.ResolutionRate);

          // w*h*4 bytes are requested before the bitmap is allocated, and the new bitmap is then
          // registered as weak cache.
          CacheManager.Manager.DemandTemporalMemory(w * h * 4);

          var img = new NBitmap(w, h);

          CacheManager.Manager.AddWeakCache(img, img.DataSize);

          var g = new BlendableGraphics(img);

          var matrix = new Matrix3D();
          matrix.Scale((float)composition.ResolutionRate, (float)composition.ResolutionRate);
          g.BlendMethod = 0;
          g.Interpolation = true;
          g.Transform = matrix;

          g.DrawImage(image, PointF.Empty);
          // The full-size render is disposed once drawn, and the caller receives the scaled copy.
          image.Dispose();
          image = img;
        }
      }
      else
      {
        // Without a live composition, a blank bitmap is produced, sized by the saved setting and
        // the resolution rate rounded down.
        CacheManager.Manager.DemandTemporalMemory((int)Math.Floor(d.Setting.Size.Width * composition.ResolutionRate)
            * (int)Math.Floor(d.Setting.Size.Height * composition.ResolutionRate) * 4);
        image = new NBitmap(
          (int)Math.Floor(d.Setting.Size.Width * composition.ResolutionRate),
          (int)Math.Floor(d.Setting.Size.Height * composition.ResolutionRate));
        CacheManager.Manager.AddWeakCache(image, image.DataSize);
      }
      return image;
    }

    public override byte[] GetAudio(double time, int length, IComposition composition)
    {
      if (comp != null)
      {
        // length is in samples, and dividing by the sample rate gives seconds, e.g. 22050 samples
        // at 44100 Hz asks for 0.5 s.
        return comp.RenderingAudio(time, (double)length / ReferenceData.WaveFormat.nSamplesPerSec);
      }

      CacheManager.Manager.DemandTemporalMemory(length * ReferenceData.WaveFormat.nBlockAlign);
      // A new byte array is zero-filled, so the fallback returns silence of length times
      // nBlockAlign bytes.
      var audio = new byte[length * ReferenceData.WaveFormat.nBlockAlign];
      CacheManager.Manager.AddWeakCache(audio, audio.Length);

      return audio;
    }

    public override void Dispose()
    {
      if (comp != null)
        comp.CacheCleared -= composition_CacheCleared;
    }

    void composition_CacheCleared(object sender, EventArgs e)
    {
      OnCompositionCacheCleared();
    }
    #endregion

    /// <summary>
    /// Serializable record of what SaveInnerData keeps: the composition's item code and a cloned
    /// setting.
    /// </summary>
    [Serializable]
    internal class CompositionInputData
    {
      public int ItemCode;
      public CompositionSetting Setting;
    }
  }
}

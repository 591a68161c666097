/*
 * Loads a saved project file as an input source and exposes each of its compositions as a child
 * media item whose frames and audio are rendered on demand. ProjectInput.Load reads the project
 * data, builds a Project, switches every composition to the rendering state, and succeeds only
 * when at least one composition exists. GetChildInput then wraps each composition in a
 * ProjectInputChild, which keeps a reference back to the parent for its file name. Each child
 * takes its length, frame rate and size from its composition and scales rendered frames to the
 * requesting composition's resolution rate. GetChildInput reads the project that Load built, so
 * Load must run first.
 */
using System;

using NiVE2.Data;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Data.Project;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;

using System.Drawing;
using System.IO;

namespace NiVE2.Core.Input
{
    /// <summary>
    /// Presents one composition of a loaded project as a single media item with both video and
    /// audio.
    /// </summary>
    class ProjectInputChild : InputChild
    {
        ProjectInput p;
        /// <summary>
        /// Composition whose frames and audio this child renders; the methods below fall back to
        /// blank output when it is null.
        /// </summary>
        ICompositionProperty comp;

        public ProjectInputChild(ProjectInput parent, ICompositionProperty composition)
        {
            p = parent;
            comp = composition;
        }

        #region メタ情報
        public override string PluginName
        {
            get { return "ProjectInputChild"; }
        }
        public override string Author
        {
            get { return "plugin-author"; }
        }
        public override string InfoLink
        {
            get { return ""; }
        }
        public override string Description
        {
            get { return "ProjectInputChild"; }
        }
        public override string CorrespondingType
        {
            get { return ""; }
        }
        #endregion

        public override string FileName
        {
            get { return p.FileName; }
        }
        public override int ChildCode
        {
            get { return comp.ItemCode; }
        }
        public override string MediaName
        {
            get { return comp.ItemName; }
        }
        public override bool HaveVideo
        {
            get { return true; }
        }
        public override bool HaveAudio
        {
            get { return true; }
        }
        public override bool IsImage
        {
            get { return false; }
        }
        public override double Length
        {
            get { return comp.Length; }
        }

        public override InputBase Parent
        {
            get { return p; }
        }

        public override void Initialize()
        {
        }

        public override bool Load(string file)
        {
            return true;
        }

        public override InputChild[] GetChildInput()
        {
            // A composition has no sub-items, so the child lists only itself.
            return new InputChild[] { this };
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        public override MediaInfo GetMedaiInfo()
        {
            // Length, frame rate and size all come from the composition itself rather than from
            // any file metadata.
            return new MediaInfo(comp.Length, comp.FrameRate, true, true, false, comp.Size);
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[0];
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[0];
        }

        public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            // The composition size is scaled by the resolution rate and rounded up, so 1920x1080
            // at 0.5 gives 960x540; a 1x1 rectangle is the fallback.
            if (comp != null)
                return new RectangleF(new PointF(), new Size((int)Math.Ceiling(comp.Size.Width * composition.ResolutionRate), (int)Math.Ceiling(comp.Size.Height * composition.ResolutionRate)));
            else
                return new RectangleF(new PointF(), new Size(1, 1));
        }

        public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            NBitmap img = null;

            if (comp != null)
            {
                if (comp.KeepFrameRate)
                {
                    // Snaps the time to the nearest frame start. At 30 fps a time of 0.51 gives
                    // 15.3, which becomes frame 15, and 15/30 gives 0.5. Rounding to five digits
                    // before the int cast absorbs floating error, so that a value like 14.9999999
                    // counts as frame 15 and not 14.
                    time = Math.Round(((int)Math.Round(time * comp.FrameRate, 5, MidpointRounding.ToEven)) / comp.FrameRate, ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
                }
                // The frame is rendered at the composition's full size first and is shrunk below
                // only when a reduced resolution is requested.
                img = comp.RenderingImage(time);
                if (composition.ResolutionRate != 1d)
                {
                    Size s = comp.Size;
                    int w = (int)Math.Ceiling(s.Width * composition.ResolutionRate);
                    int h = (int)Math.Ceiling(s.Height * composition.ResolutionRate);

                    // Memory is requested from the cache manager before allocating the w by h
                    // bitmap at four bytes per pixel, and the new bitmap is then registered with
                    // it by its data size.
                    CacheManager.Manager.DemandTemporalMemory(w * h * 4);
                    NBitmap tmp = new NBitmap(w, h);
                    CacheManager.Manager.AddWeakCache(tmp, tmp.DataSize);
                    BlendableGraphics gra = new BlendableGraphics(tmp);
                    Matrix3D mat = new Matrix3D();
                    // Scaling by the resolution rate maps the full-size frame onto the smaller
                    // target bitmap, and interpolation smooths the result.
                    mat.Scale((float)composition.ResolutionRate, (float)composition.ResolutionRate);
                    gra.BlendMethod = 0; // Normal
                    gra.Interpolation = true;
                    gra.Transform = mat;
                    gra.DrawImage(img, new PointF());
                    // The full-size frame is no longer needed once it is drawn, so it is disposed
                    // and the scaled copy is returned in its place.
                    img.Dispose();
                    img = tmp;
                }

            }
            else
            {
                img = new NBitmap(1, 1);
            }

            return img;
        }

        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            if (comp != null)
            {
                // The length is a sample count; dividing it by the sample rate gives seconds, so
                // 4410 samples at 44100 Hz request 0.1 s of audio.
                return comp.RenderingAudio(time, (double)length / ReferenceData.WaveFormat.nSamplesPerSec);
            }
            else
            {
                CacheManager.Manager.DemandTemporalMemory(length * ReferenceData.WaveFormat.nBlockAlign);

                // With no composition, a silent buffer of length times the block alignment is
                // returned; a new byte array starts as all zeros.
                byte[] byt = new byte[length * ReferenceData.WaveFormat.nBlockAlign];
                CacheManager.Manager.AddWeakCache(byt, byt.Length);
                return byt;
            }
        }

        public override void Dispose()
        {
        }
    }

    /// <summary>
    /// Input plugin that reads a project file and hands out one child input per composition.
    /// </summary>
    class ProjectInput : InputBase
    {
        string fileName = "";

        Project proj;

        #region メタ情報
        public override string PluginName
        {
            get { return "ProjectInput"; }
        }
        public override string Author
        {
            get { return "plugin-author"; }
        }
        public override string InfoLink
        {
            get { return ""; }
        }
        public override string Description
        {
            get { return "プロジェクトを読み込みます。"; }
        }
        public override string CorrespondingType
        {
            get { return "プロジェクトファイル(*.nvp2)|*.nvp2"; }
        }
        #endregion

        public override string FileName
        {
            get { return fileName; }
        }

        public override void Initialize()
        {
        }

        public override bool Load(string file)
        {
            // The file name is stored before loading, so FileName reports it even when the load
            // fails.
            fileName = file;
            ProjectData data = DataController.LoadData(file);
            if (data != null)
            {
                proj = new Project();
                // The file's directory is passed along with the data, which lets the project
                // resolve locations relative to the project file.
                proj.LoadData(data, Path.GetDirectoryName(file));

                foreach (ICompositionProperty comp in proj.GetComposition())
                {
                    // Marks every composition as rendering so it produces full-resolution frames
                    // and audio while used as source media.
                    comp.State = CompositionState.Rendering;
                }

                // A project with no compositions has nothing to provide as media, so it counts as
                // a failed load.
                return proj.GetComposition().Length > 0;
            }
            else
            {
                return false;
            }
        }

        public override InputChild[] GetChildInput()
        {
            // Each call creates new child wrappers over the same composition objects.
            ICompositionProperty[] list = proj.GetComposition();
            ProjectInputChild[] child = new ProjectInputChild[list.Length];

            for (int i = 0; i < list.Length; i++)
            {
                child[i] = new ProjectInputChild(this, list[i]);
            }

            return child;
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        public override void Dispose()
        {
            // The project exists only after a successful Load, so it is disposed only when it was
            // created.
            if (proj != null)
            {
                proj.Dispose();
            }
        }
    }
}

/*
 * Stands in as an input source with no media. It reports no video, no audio, no still image and
 * zero length, and it is both its own parent and its only child. Loading always succeeds without
 * reading anything. It has no saved state, properties or edit controls, and requests for bounds,
 * image or audio throw NotSupportedException.
 */
using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Core.Input
{
    class NullObjectInput : InputChild
    {
        public override string PluginName
        {
            get { return "NullObjectInput"; }
        }
        public override string Author
        {
            get { return "Sample Author"; }
        }
        public override string InfoLink
        {
            get { return ""; }
        }
        public override string Description
        {
            get { return "NullObjectInput"; }
        }
        public override int ChildCode
        {
            get { return 1; }
        }
        public override string MediaName
        {
            get { return "Nullオブジェクト"; }
        }
        public override bool HaveVideo
        {
            get { return false; }
        }
        public override bool HaveAudio
        {
            get { return false; }
        }
        public override bool IsImage
        {
            get { return false; }
        }
        public override double Length
        {
            get { return 0; }
        }
        public override InputBase Parent
        {
            // Returns this instance, so walking from this child up to its parent input lands on
            // the same object that GetChildInput lists.
            get { return this; }
        }
        public override string CorrespondingType
        {
            get { return ""; }
        }
        public override string FileName
        {
            get { return "NullObject"; }
        }
        public override void Initialize()
        {
        }
        /// <summary>
        /// The file argument is ignored and true is returned, so any path, including null or empty,
        /// counts as a successful load.
        /// </summary>
        public override bool Load(string file)
        {
            return true;
        }
        public override InputChild[] GetChildInput()
        {
            return new InputChild[] { this };
        }
        /// <summary>
        /// Returns null, and LoadInnerData ignores its argument, because the object holds no fields
        /// whose state could be persisted.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }
        public override void LoadInnerData(object data)
        {
        }
        public override MediaInfo GetMedaiInfo()
        {
            return new MediaInfo(0, 1, false, false, false, new System.Drawing.Size());
        }
        /// <summary>
        /// Empty arrays rather than null, here and in GetControl, so callers can loop over the
        /// result without a null check.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[0];
        }
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[0];
        }
        /// <summary>
        /// A null object has no image, bounds or audio, as the camera. Callers check HaveVideo,
        /// IsImage and HaveAudio before calling these.
        /// </summary>
        public override System.Drawing.RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            throw new System.NotSupportedException();
        }
        public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            throw new System.NotSupportedException();
        }
        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Nothing to release, as the class holds no fields or resources.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}

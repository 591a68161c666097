/*
 * Stands in for the camera as an input source that has no file, no media and no properties of its
 * own. It reports no video, no audio and zero length, and it serves as both its own parent and its
 * only child. Load accepts any file name. InputManager registers one instance in its constructor,
 * hands it out through GetCamera and filters it out of GetAllInputChild. The bounds, image and
 * audio methods throw NotSupportedException, so the camera must never be rendered like a media
 * layer.
 */
#region Using

using System;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Drawing;

#endregion

namespace NiVE2.Core.Input
{
    internal class CameraInput : InputChild
    {
        public override string PluginName
        {
            get { return "CameraInput"; }
        }
        public override string Author
        {
            get { return "sample-author"; }
        }
        public override string InfoLink
        {
            get { return ""; }
        }
        public override string Description
        {
            get { return "CameraInput"; }
        }
        /// <summary>
        /// GetInputFromData matches a saved child code against this value, so saved references to
        /// the camera resolve only with code 1.
        /// </summary>
        public override int ChildCode
        {
            get { return 1; }
        }
        public override string MediaName
        {
            get { return "カメラ"; }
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
        /// <summary>
        /// Returning itself means InputManager.RemoveInput(InputChild) removes this very object
        /// from the manager's list.
        /// </summary>
        public override InputBase Parent
        {
            get { return this; }
        }
        public override string CorrespondingType
        {
            get { return ""; }
        }
        /// <summary>
        /// SaveData stores this fixed name and resolves it against the project base path.
        /// GetInputFromData compares it with the saved file name, so the name must stay stable
        /// across saves.
        /// </summary>
        public override string FileName
        {
            get { return "Camera"; }
        }

        public override void Initialize()
        {
        }
        /// <summary>
        /// Ignores the argument and always succeeds, so AddInput(string, Type) always registers the
        /// instance.
        /// </summary>
        public override bool Load(string file)
        {
            return true;
        }
        /// <summary>
        /// A one-element array holding this object; GetCamera reads index 0.
        /// </summary>
        public override InputChild[] GetChildInput()
        {
            return new InputChild[] { this };
        }

        /// <summary>
        /// There is no per-instance state, so the saved inner data is null and LoadInnerData
        /// ignores whatever it receives.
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
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[0]; 
        }
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[0]; 
        }

        /// <summary>
        /// Bounds, image and audio are all unsupported and throw, so render code has to
        /// special-case camera layers before calling these methods.
        /// </summary>
        public override System.Drawing.RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            throw new NotSupportedException();
        }
        public override NBitmap GetImage(double time , IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            throw new NotSupportedException();
        }
        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}

/*
 * Keeps the project's list of loaded inputs and resolves saved references to them. The constructor
 * seeds the list with built-in primitive inputs, which the GetCamera, GetText and similar lookups
 * depend on. SaveData turns each input into InputData with an absolute and a relative path.
 * LoadData rebuilds inputs from that data, searches for moved files and records each relocation in
 * pathDictionary. GetInputFromData reads that map, so references resolve correctly only after
 * LoadData has run. References that cannot be resolved become UnknownFileInput placeholders, which
 * are written back on the next save so they survive a round trip.
 */
using System;
using System.Collections.Generic;

using NiVE2.Data.Project;
using NiVE2.Core.Input;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core
{
    internal class InputManager : IInputManager, IDisposable
    {
        /// <summary>
        /// Inputs in insertion order. Every lookup below takes the first match, so order matters
        /// when entries are duplicated.
        /// </summary>
        private List<InputBase> inp;
        /// <summary>
        /// Placeholders created by the five-argument GetInputFromData for saved references with no
        /// matching loaded input.
        /// </summary>
        private List<UnknownFileInput> unknown;
        /// <summary>
        /// Maps a file name as saved to the path where LoadData actually found it. Entries are only
        /// ever added or overwritten.
        /// </summary>
        private Dictionary<string, string> pathDictionary;

        /// <summary>
        /// Full type names compared with InputData.PluginName in LoadData to choose the inputs that
        /// are rebuilt from inner data instead of from a file.
        /// </summary>
        private readonly string CompositionInputName = typeof(CompositionInput).FullName;
        private readonly string ColorImageInputName = typeof(ColorImageInput).FullName;
        private readonly string CameraInputName = typeof(CameraInput).FullName;
        private readonly string TextInputName = typeof(TextInput).FullName;
        private readonly string AnimatableTextInputName = typeof(Text.AnimatableTextInput).FullName;
        private readonly string ShapeInputName = typeof(Shape.ShapeInput).FullName;
        private readonly string NullObjectInputName = typeof(NullObjectInput).FullName;
        private readonly string LightInputName = typeof(LightInput).FullName;
        private readonly string UnknownFileInputName = typeof(UnknownFileInput).FullName;

        /// <summary>
        /// Raised by OnRequestFindFile as a last resort when LoadData cannot locate a file by
        /// itself.
        /// </summary>
        private EventHandler<FindFileEventArgs> requestFindFile;
        public event EventHandler<FindFileEventArgs> RequestFindFile
        {
            add { this.requestFindFile += value; }
            remove { this.requestFindFile -= value; }
        }

        /// <summary>
        /// Six built-in inputs go into the same list as loaded files, so SaveData writes them out
        /// as well. The Get* helpers throw if any of them is later removed.
        /// </summary>
        public InputManager()
        {
            this.inp = new List<InputBase>();
            this.pathDictionary = new Dictionary<string, string>();

            this.unknown = new List<UnknownFileInput>();

            AddInput(new NullObjectInput());
            AddInput(new CameraInput());
            AddInput(new LightInput());
            AddInput(new TextInput());
            AddInput(new Text.AnimatableTextInput());
            AddInput(new Shape.ShapeInput());
        }

        /// <summary>
        /// The plugin type must derive from InputBase and have a parameterless constructor, or the
        /// cast or Activator throws. When Load fails the method returns null and the new instance
        /// is dropped without Dispose.
        /// </summary>
        public InputChild[] AddInput(string file, Type plugin)
        {
            InputBase input = (InputBase)Activator.CreateInstance(plugin);

            input.Initialize();

            if (input.Load(file))
            {
                return this.AddInput(input);
            }

            return null;
        }
        /// <summary>
        /// Adds without checking for duplicates and returns the input's children, which can be
        /// several for a multi-stream file.
        /// </summary>
        public InputChild[] AddInput(InputBase input) 
        {
            this.inp.Add(input);

            InputChild[] input_child = input.GetChildInput();

            return input_child;
        }

        /// <summary>
        /// Removes the whole parent, so every sibling child of a multi-child input goes with it.
        /// </summary>
        public void RemoveInput(InputChild child)
        {
            this.RemoveInput(child.Parent);
        }

        /// <summary>
        /// List.Remove drops only the first occurrence and does not dispose the input.
        /// </summary>
        public void RemoveInput(InputBase input)
        {
            this.inp.Remove(input);
        }

        /// <summary>
        /// Swaps in the relocated path if LoadData recorded one, then needs the same file name, the
        /// same full type name and the same child code. For example, a saved "C:\a\x.avi" found at
        /// "D:\x.avi" is matched against "D:\x.avi". Returns null when nothing matches.
        /// </summary>
        public InputChild GetInputFromData(InputData data, int childCode)
        {
            string path = data.FileName;
            if (this.pathDictionary.ContainsKey(path))
            {
                path = this.pathDictionary[path];
            }
            
            for (int i = 0; i < this.inp.Count; i++)
            {
                if (this.inp[i].FileName.Equals(path) && this.inp[i].GetType().FullName == data.PluginName)
                {
                    InputChild[] child = this.inp[i].GetChildInput();
                    for (int j = 0; j < child.Length; j++)
                    {
                        if (child[j].ChildCode == childCode)
                        {
                            return child[j];
                        }
                    }
                }
            }

            return null;
        }

        public InputChild[] GetAllInputChild()
        {
            return this.GetAllInputChild(false);
        }
        /// <summary>
        /// With addPrimitive set, the animatable text and shape inputs stay in the result while the
        /// camera, plain text, null object and light inputs are removed. Without it, all six
        /// built-ins are removed. Composition, colour-image and file inputs always remain.
        /// </summary>
        public InputChild[] GetAllInputChild(bool addPrimitive)
        {
            List<InputChild> child = new List<InputChild>();

            for (int i = 0; i < this.inp.Count; i++)
            {
                child.AddRange(this.inp[i].GetChildInput());
            }

            if (addPrimitive)
            {
                child.RemoveAll(delegate(InputChild x)
                {
                    return x is CameraInput ||
                           x is TextInput ||
                           x is NullObjectInput ||
                           x is LightInput;
                });
            }
            else
            {
                child.RemoveAll(delegate(InputChild x)
                {
                    return x is CameraInput ||
                           x is TextInput ||
                           x is Text.AnimatableTextInput ||
                           x is Shape.ShapeInput ||
                           x is NullObjectInput ||
                           x is LightInput;
                });
            }

            return child.ToArray();
        }

        /// <summary>
        /// Needs the exact type, so subclasses do not match, and an exact, case-sensitive file
        /// name. Returns null when nothing matches.
        /// </summary>
        public InputBase FindInputBase(string file, Type plugin)
        {
            return this.inp.Find(
                delegate(InputBase x)
                {
                    return (x.GetType() == plugin) &&
                           file.Equals(x.FileName);
                });
        }

        public InputData[] SaveData(string basePath)
        {
            // The trailing backslash makes Uri treat the base as a directory. Without it,
            // "C:\proj" would resolve relative paths against "C:\".
            basePath = basePath.TrimEnd(new char[] { '\\' }) + "\\";

            List<InputData> d = new List<InputData>(this.inp.Count);
            for (int i = 0; i < this.inp.Count; i++)
            {
                InputData data = new InputData();
                data.FileName = this.inp[i].FileName;
                Uri baseUri = new Uri(basePath);
                Uri absoluteUri = new Uri(baseUri, this.inp[i].FileName);
                // For example, base "C:\proj\" and file "C:\proj\media\my clip.avi" give
                // "media/my%20clip.avi". UrlDecode and the slash swap turn that into "media\my
                // clip.avi".
                data.RelativePath = System.Web.HttpUtility.UrlDecode(baseUri.MakeRelativeUri(absoluteUri).ToString()).Replace('/', '\\');
                data.PluginName = this.inp[i].GetType().FullName;
                data.InnerData = this.inp[i].SaveInnerData();

                d.Add(data);
            }

            // A placeholder is written only when no real input already produced an entry with the
            // same file and plugin. Placeholders get no RelativePath.
            for (int i = 0; i < this.unknown.Count; i++)
            {
                if (!d.Exists((InputData x) =>
                    {
                        return x.FileName.Equals(this.unknown[i].FileName) &&
                               x.PluginName.Equals(this.unknown[i].PluginTypeName);
                    }))
                {
                    InputData data = new InputData();
                    data.FileName = this.unknown[i].FileName;
                    data.PluginName = this.unknown[i].PluginTypeName;
                    data.InnerData = this.unknown[i].SaveInnerData();

                    d.Add(data);
                }
            }

            return d.ToArray();
        }

        /// <summary>
        /// Entries are handled in saved order. Compositions and colour images are rebuilt from
        /// inner data alone, and plugin inputs are loaded from their files. Entries whose plugin
        /// name matches none of these branches are skipped without notice. The dir list collects
        /// the folders of successfully loaded files, so later missing files are searched for there.
        /// </summary>
        public void LoadData(InputData[] data, string basePath)
        {
            basePath = basePath.TrimEnd(new char[] { '\\' }) + "\\";
            List<string> dir = new List<string>();
            for (int i = 0; i < data.Length; i++)
            {
                if (this.CompositionInputName.Equals(data[i].PluginName))
                {
                    CompositionInput input = new CompositionInput();
                    input.Initialize();
                    input.LoadInnerData(data[i].InnerData);

                    // A composition whose renderer plugin is not registered is disposed and left
                    // out.
                    if (Project.RendererPlugin.ContainsKey(input.Data.Setting.Renderer))
                    {
                        this.inp.Add(input);
                    }
                    else
                    {
                        input.Dispose();
                    }
                }
                else if (this.ColorImageInputName.Equals(data[i].PluginName))
                {
                    ColorImageInput input = new ColorImageInput();
                    input.Initialize();
                    input.LoadInnerData(data[i].InnerData);
                    
                    this.inp.Add(input);
                }
                else if (Project.InputPlugin.ContainsKey(data[i].PluginName))
                {
                    InputBase input = (InputBase)Activator.CreateInstance(Project.InputPlugin[data[i].PluginName]);
                    input.Initialize();
                    
                    string fileName = data[i].FileName;

                    // Lookup order: the saved absolute path, then the base path plus the saved
                    // relative path, then the same file name in folders used by earlier entries,
                    // then the RequestFindFile handlers. An empty result skips the entry.
                    if (!System.IO.File.Exists(fileName))
                    {
                        Uri baseUri = new Uri(basePath);
                        Uri absoluteUri = new Uri(baseUri, data[i].RelativePath);

                        fileName = absoluteUri.LocalPath;
                        if (!System.IO.File.Exists(fileName))
                        {
                            string f = System.IO.Path.GetFileName(fileName);
                            fileName = "";

                            for (int j = 0; j < dir.Count; j++)
                            {
                                if (System.IO.File.Exists(System.IO.Path.Combine(dir[j], f)))
                                {
                                    fileName = System.IO.Path.Combine(dir[j], f);
                                    break;
                                }
                            }

                            if (string.IsNullOrEmpty(fileName))
                            {
                                fileName = this.OnRequestFindFile(f);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // LoadSettingPrevLoad decides whether saved settings are applied before
                        // Load or only after Load succeeds.
                        if (input.LoadSettingPrevLoad)
                        {
                            input.LoadInnerData(data[i].InnerData);
                        }

                        // On failure the input is neither added nor disposed.
                        if (input.Load(fileName))
                        {
                            if (!input.LoadSettingPrevLoad)
                            {
                                input.LoadInnerData(data[i].InnerData);
                            }
                            
                            this.inp.Add(input);

                            string s = System.IO.Path.GetDirectoryName(fileName);
                            if (!dir.Contains(s))
                            {
                                dir.Add(s);
                            }

                            // Records the move so GetInputFromData, which still receives the old
                            // saved name, can find this input.
                            if (!data[i].FileName.Equals(fileName))
                            {
                                // If two saved entries share the same original file name and
                                // both get relocated, the later location is kept.
                                this.pathDictionary[data[i].FileName] = fileName;
                            }
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Returns the animatable text input, not the plain TextInput. Throws
        /// NullReferenceException if no such input is in the list.
        /// </summary>
        public InputChild GetText()
        {
            return this.inp.Find(delegate(InputBase x) { return x is Text.AnimatableTextInput; }).GetChildInput()[0];
        }

        public InputChild GetShape()
        {
            return this.inp.Find(delegate(InputBase x) { return x is Shape.ShapeInput; }).GetChildInput()[0];
        }

        /// <summary>
        /// Works like the three-argument overload but never returns null. The fallback compares the
        /// unmapped saved file name with existing placeholders. Otherwise it creates a placeholder
        /// from the given media flags and caches it, so repeated calls with the same data return
        /// the same object.
        /// </summary>
        public InputChild GetInputFromData(InputData data, int childCode, bool haveVideo, bool haveAudio, bool isImage)
        {
            string path = data.FileName;
            if (this.pathDictionary.ContainsKey(path))
            {
                path = this.pathDictionary[path];
            }

            for (int i = 0; i < this.inp.Count; i++)
            {
                if (this.inp[i].FileName.Equals(path) && this.inp[i].GetType().FullName == data.PluginName)
                {
                    InputChild[] child = this.inp[i].GetChildInput();
                    for (int j = 0; j < child.Length; j++)
                    {
                        if (child[j].ChildCode == childCode)
                        {
                            return child[j];
                        }
                    }
                }
            }

            for (int i = 0; i < this.unknown.Count; i++)
            {
                if (data.FileName.Equals(this.unknown[i].FileName) &&
                    data.PluginName.Equals(this.unknown[i].PluginTypeName) &&
                    childCode == this.unknown[i].ChildCode)
                {
                    return this.unknown[i];
                }
            }

            UnknownFileInput input = new UnknownFileInput(data, childCode, haveVideo, haveAudio, isImage);
            input.Initialize();
            
            this.unknown.Add(input);

            return input;
        }

        /// <summary>
        /// Each composition input is attached to the first composition with an equal ItemCode.
        /// Inputs with no match keep their previous InternalComposition, so this must run after
        /// LoadData has created them.
        /// </summary>
        public void LinkComposition(Composition[] composition)
        {
            for (int i = 0; i < this.inp.Count; i++)
            {
                if (this.inp[i] is CompositionInput)
                {
                    CompositionInput input = (CompositionInput)this.inp[i];
                    for (int j = 0; j < composition.Length; j++)
                    {
                        if (input.Data.ItemCode == composition[j].ItemCode)
                        {
                            input.InternalComposition = composition[j];
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares by reference with the attached composition. Returns null when no input wraps
        /// it.
        /// </summary>
        public InputBase GetComposition(Composition composition)
        {
            for (int i = 0; i < this.inp.Count; i++)
            {
                if ((this.inp[i] is CompositionInput) &&
                    (((CompositionInput)this.inp[i]).InternalComposition == composition))
                {
                    return this.inp[i];
                }
            }

            return null; 
        }

        public InputChild GetCamera()
        {
            return this.inp.Find(delegate(InputBase x) { return x is CameraInput; }).GetChildInput()[0];
        }

        public InputChild GetNullObject()
        {
            return this.inp.Find(delegate(InputBase x) { return x is NullObjectInput; }).GetChildInput()[0];
        }

        public InputChild GetLight()
        {
            return this.inp.Find(delegate(InputBase x) { return x is LightInput; }).GetChildInput()[0];
        }

        /// <summary>
        /// Returns an empty string when nobody subscribes. Otherwise it returns the handler's
        /// FindFile as set, and the caller treats null and empty alike.
        /// </summary>
        private string OnRequestFindFile(string fileName)
        {
            FindFileEventArgs e = new FindFileEventArgs(fileName);

            if (this.requestFindFile != null)
            {
                this.requestFindFile(this, e);
                return e.FindFile;
            }

            return "";
        }

        /// <summary>
        /// Disposes every input in the list but not the placeholders, and leaves the list
        /// unchanged.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < this.inp.Count; i++)
            {
                inp[i].Dispose();
            }
        }
    }
}

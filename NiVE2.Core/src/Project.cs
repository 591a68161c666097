/*
 * Loads the plugin registry once per process, and each Project instance holds compositions and
 * inputs on top of it. The static constructor scans the Plugins folder under the application start
 * path for effect, input, output and renderer types. It keeps each type that constructs and passes
 * CheckSupport, together with a snapshot of its metadata (PluginInfoData and its subclasses), in
 * read-only dictionaries keyed by full type name. Instances create, save and reload compositions
 * through those dictionaries and pass input work to an InputManager. A static event lets the
 * global expression switch clear every live project's composition caches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using NiVE2.Utils;
using NiVE2.Utils.Cache;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Core.Input;
using NiVE2.Data.Project;
using System.Windows.Forms;

namespace NiVE2.Core {
	/// <summary>
	/// Instances subscribe to the static GlobalSettingCanged event in the constructor and
	/// unsubscribe in Dispose, so Dispose must be called or the static event keeps the instance
	/// reachable.
	/// </summary>
	public class Project : IDisposable {
		private static bool				enableExpression	= false;
		private static bool				skipCheck			= false;

		/// <summary>
		/// Fixed when the type is first used; plugins added to the folder later are not seen until
		/// the process restarts.
		/// </summary>
		private static readonly string										pluginPath;

		private static readonly ReadOnlyDictionary<string, Type>			effectPlugin;
		private static readonly ReadOnlyDictionary<string, Type>			inputPlugin;
		private static readonly ReadOnlyDictionary<string, Type>			outputPlugin;
		private static readonly ReadOnlyDictionary<string, Type>			rendererPlugin;

		/// <summary>
		/// Metadata captured from a temporary instance of each accepted plugin, so names and
		/// descriptions can be read without creating the plugin again; keys match the plugin
		/// dictionaries above.
		/// </summary>
		private static readonly ReadOnlyDictionary<string, EffectInfoData>	effectInfo;
		private static readonly ReadOnlyDictionary<string, PluginInfoData>	inputInfo;
		private static readonly ReadOnlyDictionary<string, PluginInfoData>	outputInfo;
		private static readonly ReadOnlyDictionary<string, RendererInfoData>	rendererInfo;

		/// <summary>
		/// Collects every found type marked ObsoletePluginAttribute (inherited marks count), even
		/// if it later fails to construct or is not supported.
		/// </summary>
		private static readonly ReadOnlyCollection<Type>	obsoletePlugin;

		/// <summary>
		/// Any static member access, including Initialize, runs this scan first.
		/// </summary>
		static Project() {
			//パス指定
			pluginPath	= Path.Combine(Application.StartupPath, "Plugins");

			//プラグイン検索
			Dictionary<string, Type>			avE	= new Dictionary<string, Type>();
			Dictionary<string, Type>			avI	= new Dictionary<string, Type>();
			Dictionary<string, Type>			avO	= new Dictionary<string, Type>();
			Dictionary<string, Type>			avR	= new Dictionary<string, Type>();
			Dictionary<string, EffectInfoData>	ieI	= new Dictionary<string, EffectInfoData>();
			Dictionary<string, PluginInfoData>	paI	= new Dictionary<string, PluginInfoData>();
			Dictionary<string, PluginInfoData>	poI	= new Dictionary<string, PluginInfoData>();
			Dictionary<string, RendererInfoData>	prI	= new Dictionary<string, RendererInfoData>();

			List<Type>					ob	= new List<Type>();

			// A type whose CheckSupport returns false or throws is left out of both dictionaries.
			// A second type with the same FullName makes Add throw, and the catch drops it.
			Type[] av	= PluginSearch.Search(pluginPath, typeof(EffectBase));
			for(int i = 0; i < av.Length; i++) {
				if(av[i].IsDefined(typeof(ObsoletePluginAttribute), true)) {
					ob.Add(av[i]);
				}

				// The constructor runs in its own try, so a type whose constructor throws is skipped.
				EffectBase pl;
				try {
					pl	= (EffectBase)Activator.CreateInstance(av[i]);
				} catch {
					continue;
				}

				try {
					if(pl.CheckSupport()) {
						avE.Add(av[i].FullName, av[i]);

						ieI.Add(av[i].FullName, new EffectInfoData(pl));
					}
				} catch {
				}

				// Runs whether CheckSupport succeeded, returned false or threw, because the try
				// above swallows every exception.
				pl.Dispose();
			}

			av	= PluginSearch.Search(pluginPath, typeof(InputBase));
			// ProjectInput is appended to the search results, so the built-in project input goes
			// through the same obsolete check, construction and CheckSupport as found plugins.
			Array.Resize<Type>(ref av, av.Length + 1);
			av[av.Length - 1]	= typeof(ProjectInput);
			for(int i = 0; i < av.Length; i++) {
				if(av[i].IsDefined(typeof(ObsoletePluginAttribute), true)) {
					ob.Add(av[i]);
				}

				InputBase pl;
				try {
					pl	= (InputBase)Activator.CreateInstance(av[i]);
				} catch {
					continue;
				}

				try {
					if(pl.CheckSupport()) {
						avI.Add(av[i].FullName, av[i]);

						paI.Add(av[i].FullName, new PluginInfoData(pl));
					}
				} catch {
				}

				pl.Dispose();
			}
			
			av	= PluginSearch.Search(pluginPath, typeof(OutputBase));
			for(int i = 0; i < av.Length; i++) {
				if(av[i].IsDefined(typeof(ObsoletePluginAttribute), true)) {
					ob.Add(av[i]);
				}

				OutputBase pl;
				try {
					pl	= (OutputBase)Activator.CreateInstance(av[i]);
				} catch {
					continue;
				}

				try {
					if(pl.CheckSupport()) {
						avO.Add(av[i].FullName, av[i]);

						poI.Add(av[i].FullName, new PluginInfoData(pl));
					}
				} catch {
				}

				pl.Dispose();
			}

			av	= PluginSearch.Search(pluginPath, typeof(RendererBase));
			for(int i = 0; i < av.Length; i++) {
				if(av[i].IsDefined(typeof(ObsoletePluginAttribute), true)) {
					ob.Add(av[i]);
				}

				RendererBase pl;
				try {
					pl	= (RendererBase)Activator.CreateInstance(av[i]);
				} catch {
					continue;
				}

				try {
					if(pl.CheckSupport()) {
						avR.Add(av[i].FullName, av[i]);

						prI.Add(av[i].FullName, new RendererInfoData(pl));
					}
				} catch {
				}

				pl.Dispose();
			}

			// The working dictionaries are wrapped only after all four scans finish, so readers
			// see the complete registry.
			effectPlugin	= new ReadOnlyDictionary<string, Type>(avE);
			inputPlugin		= new ReadOnlyDictionary<string, Type>(avI);
			outputPlugin	= new ReadOnlyDictionary<string, Type>(avO);
			rendererPlugin	= new ReadOnlyDictionary<string, Type>(avR);
			effectInfo		= new ReadOnlyDictionary<string, EffectInfoData>(ieI);
			inputInfo		= new ReadOnlyDictionary<string, PluginInfoData>(paI);
			outputInfo		= new ReadOnlyDictionary<string, PluginInfoData>(poI);
			rendererInfo	= new ReadOnlyDictionary<string, RendererInfoData>(prI);
			
			obsoletePlugin	= new ReadOnlyCollection<Type>(ob);
		}

		/// <summary>
		/// Creates an empty project; ProjectCode stays 0 until LoadData sets it.
		/// </summary>
		public Project() {
			comp	= new List<Composition>();

			input	= new InputManager();

			GlobalSettingCanged += new EventHandler(Project_GlobalSettingCanged);
		}


		/// <summary>
		/// Raises the global event only on a real change, so setting the same value does not clear
		/// every project's caches.
		/// </summary>
		public static bool	EnableExpression {
			get { return enableExpression; }
			set {
				if(enableExpression != value) {
					enableExpression	= value;
					OnGlobalSettingCanged();
				}
			}
		}

		public static bool	SkipAssemblyCheck {
			get { return skipCheck; }
			set { skipCheck	= value; }
		}

		public static string	PluginPath {
			get { return pluginPath; }
		}

		public static ReadOnlyDictionary<string, Type>		EffectPlugin {
			get { return effectPlugin; }
		}
		public static ReadOnlyDictionary<string, Type>		InputPlugin	{
			get { return inputPlugin; }
		}
		public static ReadOnlyDictionary<string, Type>		OutputPlugin {
			get { return outputPlugin; }
		}
		public static ReadOnlyDictionary<string, Type>		RendererPlugin {
			get { return rendererPlugin; }
		}

		public static ReadOnlyDictionary<string, EffectInfoData>	EffectInfo {
			get { return effectInfo; }
		}
		public static ReadOnlyDictionary<string, PluginInfoData>	InputInfo {
			get { return inputInfo; }
		}
		public static ReadOnlyDictionary<string, PluginInfoData>	OutputInfo {
			get { return outputInfo; }
		}
		public static ReadOnlyDictionary<string, RendererInfoData>	RendererInfo {
			get { return rendererInfo; }
		}

		public static ReadOnlyCollection<Type>		ObsoletePlugin {
			get { return obsoletePlugin; }
		}

		/// <summary>保存情報</summary>
		private long				code;
		public long				ProjectCode {
			get { return code; }
		}

		private List<Composition>	comp;

		private InputManager		input;
		public IInputManager Input {
			get { return input; }
		}
		
		/// <summary>
		/// Forwards subscribers directly to the InputManager's event, so handlers are attached
		/// there and not to this object.
		/// </summary>
		public event EventHandler<FindFileEventArgs> RequestFindFile {
			add { input.RequestFindFile += value; }
			remove { input.RequestFindFile -= value; }
		}

		#region global member

		/// <summary>
		/// Besides returning the path, this call makes the static constructor run, so the plugin
		/// scan happens at that point.
		/// </summary>
		public static string Initialize() {
			return PluginPath;
		}

		/// <summary>
		/// Matches only the simple assembly name, not version or key. It searches effect, input,
		/// output, then renderer plugins and returns the first match, or null if none matches.
		/// </summary>
		public static Assembly FindAssembly(AssemblyName name) {
			Type[] ary	= effectPlugin.GetValueArray();
			for(int i = 0; i < ary.Length; i++) {
				if(name.Name.Equals(ary[i].Assembly.GetName().Name)) return ary[i].Assembly;
			}
			ary	= inputPlugin.GetValueArray();
			for(int i = 0; i < ary.Length; i++) {
				if(name.Name.Equals(ary[i].Assembly.GetName().Name)) return ary[i].Assembly;
			}
			ary	= outputPlugin.GetValueArray();
			for(int i = 0; i < ary.Length; i++) {
				if(name.Name.Equals(ary[i].Assembly.GetName().Name)) return ary[i].Assembly;
			}
			ary	= rendererPlugin.GetValueArray();
			for(int i = 0; i < ary.Length; i++) {
				if(name.Name.Equals(ary[i].Assembly.GetName().Name)) return ary[i].Assembly;
			}
			return null;
		}

		/// <summary>
		/// A static event, so one change reaches every Project that has subscribed and not been
		/// disposed.
		/// </summary>
		private static event EventHandler	GlobalSettingCanged;
		private static void OnGlobalSettingCanged() {
			if(null != GlobalSettingCanged) GlobalSettingCanged(null, EventArgs.Empty);
		}
		#endregion

		#region composition member
		/// <summary>
		/// プロジェクトにコンポジションプロパティーを追加します。
		/// </summary>
		/// <param name="compo">追加するコンポジション</param>
		public InputBase AddComposition(Type renderer, CompositionSetting setting) {
			// The new composition gets an item code that is unique among this project's
			// compositions; a new CompositionInput wrapper is returned each time.
			Composition	compo	= new Composition(renderer, this, setting, NewItemCode());
			comp.Add(compo);
			return new CompositionInput(compo);
		}
		public InputBase AddComposition(ICompositionProperty composition) {
			// The cast means only Composition instances are accepted; any other
			// ICompositionProperty implementation throws InvalidCastException here.
			comp.Add((Composition)composition);
			return new CompositionInput((Composition)composition);
		}

		/// <summary>
		/// プロジェクトからコンポジションを削除します。
		/// </summary>
		/// <param name="composiotion">追加したコンポジション</param>
		public void RemoveComposition(ICompositionProperty composiotion) {
			comp.Remove((Composition)composiotion);
		}

		/// <summary>
		/// プロジェクトが指定したコンポジションを保持しているかを返します。
		/// </summary>
		/// <param name="compo">探すコンポジション</param>
		/// <returns>オブジェクトが見つかればtrue,そうでなければfalse</returns>
		public bool ContainsComposition(ICompositionProperty composition) {
			return comp.Contains((Composition)composition);
		}

		/// <summary>
		/// プロジェクトに設定されたコンポジションを返します。
		/// </summary>
		/// <returns>プロジェクトに設定されたコンポジション</returns>
		public ICompositionProperty[] GetComposition() {
			// Copies into a new array, so callers can change the result without changing the
			// project's list.
			ICompositionProperty[]	ary	= new ICompositionProperty[comp.Count];
			for(int i = 0; i < ary.Length; i++) {
				ary[i]	= comp[i];
			}
			return ary;
		}
		#endregion

		#region input member

		public InputChild	GetInput(InputData data, int childCode) {
			return input.GetInputFromData(data, childCode);
		}

		public InputChild	GetInput(InputData data, int childCode, bool haveVideo, bool haveAudio, bool isImage) {
			return input.GetInputFromData(data, childCode, haveVideo, haveAudio, isImage);
		}
		#endregion

		#region Save/Load

		/// <summary>
		/// Composition data is written in list order; UIData is always saved as null.
		/// </summary>
		public ProjectData	SaveData(string basePath) {
			ProjectData	data				= new ProjectData();
			data.ProjectCode				= code;
			
			data.Input						= input.SaveData(basePath);

			data.UIData						= null;

			data.Composition				= new CompositionData[comp.Count];
			for(int i = 0; i < comp.Count; i++) {
				data.Composition[i]			= comp[i].SaveData();
			}

			return data;
		}
		/// <summary>
		/// Appends to the existing composition list instead of replacing it, and inputs are loaded
		/// before compositions.
		/// </summary>
		public void LoadData(ProjectData data, string basePath) {
			code	= data.ProjectCode;

			input.LoadData(data.Input, basePath);

			for(int i = 0; i < data.Composition.Length; i++) {
				// A composition whose renderer plugin is not in the registry is skipped silently,
				// so it disappears from the project on the next save.
				if(rendererPlugin.ContainsKey(data.Composition[i].RendererData.RendererPlugin)) {
					Composition		compo	= new Composition(rendererPlugin[data.Composition[i].RendererData.RendererPlugin], this);
					compo.LoadData(data.Composition[i]);
					comp.Add(compo);
				}
			}
			// Runs after all compositions are loaded, so inputs that refer to compositions can
			// find every one that survived loading.
			input.LinkComposition(comp.ToArray());
		}
		#endregion

		/// <summary>
		/// 新しいアイテムの識別番号を作ります
		/// </summary>
		/// <returns>識別番号</returns>
		private int NewItemCode() {
			// Draws non-negative random ints until one differs from the ItemCode of every current
			// composition; with no compositions, the first draw is used.
			Random	rand	= new Random();

			int	ran	= 0;
			bool	loop	= true;

			while(loop) {
				ran	= rand.Next();

				loop	= false;

				for(int i = 0; i < comp.Count; i++) {
					if(comp[i].ItemCode == ran) {
						loop	= true;
						break;
					}
				}
			}

			return ran;
		}

		/// <summary>
		/// Clears every composition's cache so that results rendered under the old expression
		/// setting are not reused.
		/// </summary>
		private void Project_GlobalSettingCanged(object sender, EventArgs e) {
			for(int i = 0; i < comp.Count; i++) {
				comp[i].ClearCache();
			}
		}



		#region IDisposable メンバ

		/// <summary>
		/// Unsubscribing with a new delegate works because delegates with the same target and
		/// method compare equal.
		/// </summary>
		public void Dispose() {
			GlobalSettingCanged	-= new EventHandler(Project_GlobalSettingCanged);

			for(int i = 0; i < comp.Count; i++) {
				comp[i].Dispose();
			}
			input.Dispose();

			// Also disposes the static CacheManager.Manager, which UnknownFileInput and other code
			// use for their cache entries.
			CacheManager.Manager.Dispose();
		}

		#endregion
	}

	/// <summary>
	/// Holds the four text values copied at construction; both constructors overwrite the
	/// empty-string defaults with whatever they are given.
	/// </summary>
	public class PluginInfoData {
		private string	name	= "";
		private string	auth	= "";
		private string	link	= "";
		private string	desc	= "";

		public PluginInfoData(PluginBase plugin) {
			name	= plugin.PluginName;
			auth	= plugin.Author;
			link	= plugin.InfoLink;
			desc	= plugin.Description;
		}

		public PluginInfoData(string pluginName, string author, string infoLink, string description) {
			name	= pluginName;
			auth	= author;
			link	= infoLink;
			desc	= description;
		}

		public string PluginName {
			get { return name; }
		}
		public string Author {
			get { return auth; }
		}
		public string InfoLink {
			get { return link; }
		}
		public string Description {
			get { return desc; }
		}
	}

	/// <summary>
	/// Adds the category and the video and audio flags, copied from the effect when it is
	/// constructed.
	/// </summary>
	public class EffectInfoData : PluginInfoData {
		private bool	video;
		private bool	audio;

		private string	cat	= "";

		public EffectInfoData(EffectBase plugin) : base(plugin) {
			cat			= plugin.Category;
			video		= plugin.IsVideoEffect;
			audio		= plugin.IsAudioEffect;
		}

		public EffectInfoData(string category, bool isVideo, bool isAudio, string pluginName, string author, string infoLink, string description) : base(pluginName, author, infoLink, description) {
			cat			= category;
			video		= isVideo;
			audio		= isAudio;
		}

		public string Category {
			get { return cat; }
		}
		public bool IsVideoEffect {
			get { return video; }
		}
		public bool IsAudioEffect {
			get { return audio; }
		}
	}

	/// <summary>
	/// Stores the renderer's size limits as given; the defaults are empty sizes.
	/// </summary>
	public class RendererInfoData : PluginInfoData {
		private System.Drawing.Size	max			= new System.Drawing.Size();
		private System.Drawing.Size	min			= new System.Drawing.Size();

		public RendererInfoData(RendererBase plugin) : base(plugin) {
			max		= plugin.MaxSize;
			min		= plugin.MinSize;
		}

		public RendererInfoData(
			System.Drawing.Size maxSize, 
			System.Drawing.Size minSize, 
			string pluginName, string author, string infoLink, string description) : base(pluginName, author, infoLink, description) {
			max		= maxSize;
			min		= minSize;
		}

		public System.Drawing.Size	MaxSize {
			get { return max; }
		}
		public System.Drawing.Size	MinSize {
			get { return min; }
		}
	}

	/// <summary>
	/// FileName is the name being searched for; FindFile starts as an empty string until a handler
	/// sets it.
	/// </summary>
	public class FindFileEventArgs : EventArgs {
		private string	file	= "";
		private string	find	= "";

		public FindFileEventArgs(string name) {
			file	= name;
		}

		public string	FileName {
			get { return file; }
		}

		public string	FindFile {
			get { return find; }
			set { find	= value; }
		}
	}
}

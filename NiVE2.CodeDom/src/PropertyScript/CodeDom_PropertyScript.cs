/*
 * Turns the tokens of a property script into a tree of delegates, then runs that tree against the
 * composition, layer and effect that own a property. TreeManager wraps a Lexer, and its CreateTree
 * walks the tokens with recursive-descent SyntaxTree classes (Block, If, Try, RightExpression,
 * Logic, Equality), each of which returns a DelegateTree node. During parsing, TreeManager keeps a
 * stack of declared names per block. Executer copies the manager's read-only values and holds the
 * runtime state: a stack of local dictionaries, the returned flag and the result. Initialize, then
 * SetItem and SetPropertyContainer, must run before a tree is executed with it; once a result is
 * set, later statements are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Data;
using NiVE2.Drawing;
using NiVE2.CodeDom;
using NiVE2.CodeDom.Expression;

#region PropertyScript
namespace NiVE2.CodeDom.PropertyScript
{
	#region ScriptException
	/// <summary>
	/// Exception that carries the Token at which the script problem was found, so the caller can
	/// report where it happened.
	/// </summary>
	public class ScriptException : Exception
	{
		Token t;

		public ScriptException(string message, Token token)
			:base(message)
		{
			this.t = token;
		}
		public ScriptException(string message, Exception exception, Token token)
			:base(message, exception)
		{
			this.t = token;
		}

		public Token Token
		{
			get
			{
				return t;
			}
		}
	}
	#endregion

	#region Executer
	/// <summary>
	/// 構文解析したスクリプトを保持し、
	/// プロパティに値を提供するクラス
	/// </summary>
	public class Executer
	{
		#region フィールド

		/// <summary>
		/// Seed shared by GetRandom and every Wiggle overload; it is set through SetSeed.
		/// </summary>
		int seed;
		/// <summary>
		/// Set by SetResult and cleared only by Initialize; while it is true, ActionDelegateTree,
		/// IfBlockDelegateTree and BlockDelegateTree stop running further statements.
		/// </summary>
		bool returned;
		object result;

		/// <summary>
		/// One dictionary per runtime block, innermost on top; it stays null until Initialize runs,
		/// so EnterBlock or AddLocal before then fails.
		/// </summary>
		Stack<Dictionary<string, object>> local;
		Dictionary<string, object> readonlyValue;

		IComposition comp;
		ILayer layer;
		IEffect effect;
		ExpressionPropertyContainer property;
		#endregion

		public Executer(TreeManager manager)
		{
			// The manager hands back a copy, so SetReadonly on this executer never changes the
			// manager's dictionary, and later manager changes are not seen here.
			this.readonlyValue = manager.GetReadonlyDictionary();
		}

		#region プロパティ
		public bool Returned
		{
			get
			{
				return returned;
			}
		}
		public object Result
		{
			get
			{
				return result;
			}
		}
		public IComposition Composition
		{
			get
			{
				return comp;
			}
			set
			{
				comp = value;
			}
		}
		public ILayer Layer
		{
			get
			{
				return layer;
			}
			set
			{
				layer = value;
			}
		}
		public IEffect Effect
		{
			get
			{
				return effect;
			}
			set
			{
				effect = value;
			}
		}

		#endregion

		#region メソッド
		public void SetReadonly(string name, object value)
		{
			// The indexer adds the name if it is absent and overwrites it otherwise.
			readonlyValue[name] = value;
		}

		/// <summary>
		/// 初期化
		/// </summary>
		public void Initialize()
		{
			// Resets all per-evaluation state, including the item references, so SetItem and
			// SetPropertyContainer must be called again afterwards.
			result = null;
			returned = false;

			comp = null;
			layer = null;
			effect = null;
			// A fresh stack drops any locals left over from a previous run.
			local = new Stack<Dictionary<string, object>>();
		}
		/// <summary>
		/// 使用するアイテムをセットします
		/// </summary>
		/// <param name="item"></param>
		public void SetItem(IExpressionItem item)
		{
			// An effect is checked first and must have a layer as its parent item, because the
			// layer's Composition is read straight away. A branch never clears fields it does not
			// assign, so a layer item leaves any earlier effect in place unless Initialize ran
			// first.
			if (item is IEffect)
			{
				effect = item as IEffect;
				layer = item.ParentItem as ILayer;
				comp = layer.Composition;
			}
			else if (item is ILayer)
			{
				layer = item as ILayer;
				comp = layer.Composition;
			}
			else
			{
				// Any other item is cast with 'as', so an item that is not a composition leaves
				// comp null.
				comp = item as IComposition;
			}
		}
		/// <summary>
		/// 使用するプロパティコンテナをセットします
		/// </summary>
		/// <param name="propertyContainer"></param>
		public void SetPropertyContainer(ExpressionPropertyContainer propertyContainer)
		{
			this.property = propertyContainer;
		}
		internal void EnterBlock()
		{
			local.Push(new Dictionary<string, object>());
		}
		internal void ExitBlock()
		{
			local.Pop();
		}
		internal void SetResult(object value)
		{
			this.result = value;
			returned = true;
		}
		internal void AddLocal(string name, object value)
		{
			// Names are unique across the whole stack: if an enclosing block already holds the
			// name, the call does nothing and keeps the old value rather than shadowing it.
			if (!ContainsLocal(name))
			{
				local.Peek().Add(name, value);
			}
		}
		internal void SetLocal(string name, object value)
		{
			if (ContainsLocal(name))
			{
				// Stack enumeration goes from the innermost block outward. Each dictionary holding
				// the name is updated; an undeclared name is silently ignored.
				foreach (var item in local)
				{
					if (item.ContainsKey(name))
					{
						item[name] = value;
					}
				}
			}
		}
		internal object GetLocal(string name)
		{
			if (ContainsLocal(name))
			{
				// Returns the innermost match. An absent name yields null, the same as a variable
				// that holds null.
				foreach (var item in local)
				{
					if (item.ContainsKey(name))
					{
						return item[name];
					}
				}
			}
			return null;
		}

		internal bool ContainsLocal(string name)
		{
			foreach (var item in local)
			{
				if (item.ContainsKey(name))
				{
					return true;
				}
			}
			return false;
		}
		internal object GetReadonly(string name)
		{
			// Unknown names give null rather than throwing.
			if (readonlyValue.ContainsKey(name))
			{
				return readonlyValue[name];
			}
			return null;
		}

		/// <summary>
		/// Resolution works like this. With no layer or effect name, the property is looked up on
		/// the current effect, or on the current layer when no effect is set. With only an effect
		/// name, it is looked up on the first effect of the current layer with that ItemName. With
		/// a layer name, the first layer of the composition with that ItemName is used, and then
		/// either that layer or its named effect.
		/// </summary>
		internal object GetProperty(string layerName, string effectName, string propertyName)
		{

			PropertyBase prop = null;

			if (string.IsNullOrEmpty(layerName))
			{
				if (string.IsNullOrEmpty(effectName))
				{
					if (effect == null)
					{
						prop = property.GetProperty(layer, propertyName);
					}
					else
					{
						prop = property.GetProperty(effect, propertyName);
					}
				}
				else
				{
					foreach (var eff in layer.GetEffect())
					{
						if (effectName.Equals(eff.ItemName))
						{
							prop = property.GetProperty(eff, propertyName);
							break;
						}
					}
				}
			}
			else
			{
				foreach (var lay in comp.GetLayer())
				{
					if (layerName.Equals(lay.ItemName))
					{
						if (string.IsNullOrEmpty(effectName))
						{
							prop = property.GetProperty(lay, propertyName);
							break;
						}
						foreach (var eff in lay.GetEffect())
						{
							if (effectName.Equals(eff.ItemName))
							{
								prop = property.GetProperty(eff, propertyName);
								break;
							}
						}
						// Stops after the first layer with the matching name even when its effect
						// was not found, so later layers sharing the name are never searched.
						break;
					}
				}
			}
			// A property that exists but has CanUseScript false gives null, the same as one that
			// was not found.
			if (prop != null && prop.CanUseScript)
			{
				return prop.ScriptValue;
			}
			return null;
		}
		/// <summary>
		/// Picks the effect the same way GetProperty does; a named layer with no effect name leaves
		/// eff null, so the call returns null.
		/// </summary>
		internal object GetEffectInfo(string layerName, string effectName, string infoName)
		{
			IEffect eff = null;
			if (string.IsNullOrEmpty(layerName))
			{
				if (string.IsNullOrEmpty(effectName))
				{
					eff = effect;
				}
				else
				{
					foreach (var ef in layer.GetEffect())
					{
						if (effectName.Equals(ef.ItemName))
						{
							eff = ef;
							break;
						}
					}
				}
			}
			else
			{
				foreach (var lay in comp.GetLayer())
				{
					if (layerName.Equals(lay.ItemName))
					{
						if (string.IsNullOrEmpty(effectName))
						{
							break;
						}
						foreach (var ef in lay.GetEffect())
						{
							if (effectName.Equals(ef.ItemName))
							{
								eff = ef;
								break;
							}
						}
						break;
					}
				}
			}

			if (eff != null)
			{
				// An unknown infoName falls through and returns null.
				switch (infoName)
				{
					case "effectName":
						return eff.EffectName;
					case "enable":
						return eff.EnableEffect;
					case "itemName":
						return eff.ItemName;
					case "turn":
						// Turn is converted to double so scripts get it as a double.
						return (double)((IExpressionItem)eff).Turn;
				}
			}

			return null;
		}
		internal object GetLayerInfo(string layerName, string infoName)
		{
			ILayer lay = null;
			if (string.IsNullOrEmpty(layerName))
			{
				// An empty layer name means the executer's current layer, which may itself be
				// null.
				lay = layer;
			}
			else
			{
				foreach (var l in comp.GetLayer())
				{
					if (layerName.Equals(l.ItemName))
					{
						lay = l;
						break;
					}
				}
			}
			if (lay == null)
			{
				return null;
			}
			switch (infoName)
			{
				case "sourceName":
					return lay.BaseItemName;
				case "itemName":
					return lay.ItemName;
				case "haveVideo":
					return lay.HaveVideo;
				case "haveAudio":
					return lay.HaveAudio;
				// "enable" is an alias for "enableVideo".
				case "enable":
				case "enableVideo":
					return lay.EnableVideo;
				case "enableAudio":
					return lay.EnableAudio;
				case "enableEffect":
					return lay.EnableEffect;
				case "enable3D":
					return lay.Enable3D;
				case "enableMB":
					return lay.EnableMotionBlur;
				case "enableHQ":
					return lay.EnableHighRenderingQuality;
				case "enableReverse":
					return lay.EnableReverse;
				case "duration":
					return lay.Duration;
				case "inPoint":
					return lay.InPoint;
				case "outPoint":
					return lay.OutPoint;
				case "position":
					return lay.Position;
				case "turn":
					return (double)lay.Turn;
			}

			return null;
		}
		internal object GetCompositionInfo(string infoName)
		{
			// Returns null when no composition is set or the infoName is unknown; width, height,
			// samplingMB and turn-like values are cast to double.
			if (comp != null)
			{
				switch (infoName)
				{
					case "itemName":
						return comp.Setting.Name;
					case "enableFB":
						return comp.EnableFrameBlend;
					case "enableMB":
						return comp.EnableMotionBlur;
					case "length":
						return comp.Length;
					case "frameRate":
						return comp.FrameRate;
					case "samplingMB":
						return (double)comp.MotionBlurSampling;
					case "shutterAngle":
						return comp.ShutterAngle;
					case "shutterPhase":
						return comp.ShutterPhase;
					case "width":
						return (double)(comp.Size.Width);
					case "height":
						return (double)(comp.Size.Height);
				}
			}
			return null;
		}

		internal void SetSeed(int randomSeed)
		{
			seed = randomSeed;
		}
		internal double GetRandom()
		{
			// A new XorShift is built from the stored seed on every call instead of one generator
			// being kept between calls.
			return new XorShift(this.seed).NextDouble();
		}
		internal double GetRandom(double min, double max)
		{
			return new XorShift(this.seed).NextDouble(min, max);
		}
		internal double Wiggle(double x, double oct, double value, double amp)
		{
			// x is narrowed to float and oct is truncated to int, so an oct of 2.9 gives 2
			// octaves.
			return ExpressionUtils.Wiggle(seed, (float)x, (int)oct, value, amp);
		}
		internal Vertex Wiggle(double x, double oct, Vertex value, Vertex amp)
		{
			return ExpressionUtils.Wiggle(seed, (float)x, (int)oct, value, amp);
		}
		internal Vertex Wiggle(double x, double oct, Vertex value, double amp)
		{
			// A scalar amplitude is spread into a Vertex with the same value on all three axes, so
			// the vertex version of ExpressionUtils.Wiggle can be reused.
			return ExpressionUtils.Wiggle(seed, (float)x, (int)oct, value, new Vertex(amp, amp, amp));
		}
		internal Vertex Wiggle(double x, double oct, double value, Vertex amp)
		{
			// Likewise, a scalar base value becomes a Vertex with equal components.
			return ExpressionUtils.Wiggle(seed, (float)x, (int)oct, new Vertex(value, value, value), amp);
		}
		#endregion
	}
	#endregion

	#region TreeManager
	/// <summary>
	/// DelegateTreeを生成し、構文要素の配置に指針を与える
	/// </summary>
	public class TreeManager
	{
		#region フィールド


		Lexer lex;
		/// <summary>
		/// Names declared in each block while parsing, innermost on top; it is created only in
		/// CreateTree, so the block methods are valid only during a build.
		/// </summary>
		Stack<List<string>> local;
		/// <summary>
		/// Read-only names known at parse time; executers receive a copy of this dictionary.
		/// </summary>
		Dictionary<string, object> readonlyValue;

		#endregion

		#region コンストラクタ

		/// <summary>
		/// TreeManagerのインスタンスを初期化します
		/// </summary>
		/// <param name="code">解析するコード</param>
		public TreeManager(string code)
		{
			lex = new Lexer(code);
			readonlyValue = new Dictionary<string, object>();
		}

		#endregion

		#region プロパティ

		internal int NestDepth
		{
			// Counts the open parse blocks: 1 inside the top-level block and 2 or more inside a
			// braced block, which Block uses to decide whether to expect braces.
			get { return local.Count; }
		}

		#endregion
		internal void EnterBlock()
		{
			local.Push(new List<string>());
		}
		internal void ExitBlock()
		{
			local.Pop();
		}
		/// <summary>
		/// As at run time, a name already visible in any enclosing block is not added again.
		/// </summary>
		internal void AddLocal(string name)
		{
			if (!ContainsLocal(name))
			{
				local.Peek().Add(name);
			}
		}
		internal bool ContainsLocal(string name)
		{
			foreach (var item in local)
			{
				foreach (var val in item)
				{
					if (val.Equals(name))
					{
						return true;
					}
				}
			}
			return false;
		}

		internal bool ContainsReadonly(string name)
		{
			return readonlyValue.ContainsKey(name);
		}

		internal Dictionary<string, object> GetReadonlyDictionary()
		{
			return new Dictionary<string, object>(readonlyValue);
		}

		#region クラスメソッド


		/// <summary>
		/// DelegateTreeを作成します
		/// </summary>
		/// <returns>DelegateTree</returns>
		public DelegateTree CreateTree()
		{
			// Each build starts with an empty scope stack. Empty code gives a tree that returns
			// null.
			local = new Stack<List<string>>();
			using (var e = lex.GetEnumerator())
			{
				if (e.MoveNext())
				{
					Block bt = new Block(this);

					// The top-level Block starts on the first token and, at depth 1, does not
					// expect an opening brace.
					return bt.CreateTree(e);
				}
				return new ActionDelegateTree(exe => null);
			}
		}

		public void SetReadonly(string name, object value)
		{
			// Adds the name or overwrites it. Executers built earlier keep their own copy and do
			// not see the change.
			if (readonlyValue.ContainsKey(name))
			{
				readonlyValue[name] = value;
			}
			else
			{
				readonlyValue.Add(name, value);
			}
		}

		#endregion
	}
	#endregion

	#region DelegateTree

	public abstract class DelegateTree
	{
		/// <summary>
		/// Runs one node with the executer's state and returns the node's value, or null for
		/// statements.
		/// </summary>
		public abstract object Execute(Executer executer);
	}

	class BlockDelegateTree : DelegateTree
	{
		List<DelegateTree> treeList;

		public BlockDelegateTree()
		{
			treeList = new List<DelegateTree>();
		}

		public void AddTree(DelegateTree tree)
		{
			treeList.Add(tree);
		}

		/// <summary>
		/// Pushes a runtime scope and runs the children in order, stopping after any child sets a
		/// result. The finally pops the scope even when a child throws, so the stack stays balanced
		/// when a TryBlockDelegateTree catches the error. It always returns null.
		/// </summary>
		public override object Execute(Executer executer)
		{
			executer.EnterBlock();
			try
			{
				foreach (var item in treeList)
				{
					item.Execute(executer);
					if (executer.Returned)
					{
						break;
					}
				}
			}
			finally
			{
				executer.ExitBlock();
			}
			return null;
		}
	}

	class ActionDelegateTree : DelegateTree
	{
		ExpressionDelegate method;

		public ActionDelegateTree(ExpressionDelegate expr)
		{
			method = expr;
		}

		public override object Execute(Executer executer)
		{
			// Once a result has been set, every later statement or expression node is a no-op that
			// returns null.
			if (executer.Returned)
			{
				return null;
			}
			return method(executer);
		}
	}

	class IfBlockDelegateTree : DelegateTree
	{
		DelegateTree cd;
		DelegateTree tt;
		DelegateTree et;

		public IfBlockDelegateTree(DelegateTree conditional, DelegateTree trueBlock, DelegateTree elseBlock)
		{
			cd = conditional;
			tt = trueBlock;
			et = elseBlock;
		}

		public override object Execute(Executer executer)
		{
			if (!executer.Returned)
			{
				// Convert.ToBoolean turns null into false and a nonzero number into true; neither
				// branch runs after a result has been set.
				var c = Convert.ToBoolean(cd.Execute(executer));
				if (c)
				{
					if (tt != null)
					{
						tt.Execute(executer);
					}
				}
				else
				{
					if (et != null)
					{
						et.Execute(executer);
					}
				}
			}
			return null;
		}
	}
	class TryBlockDelegateTree : DelegateTree
	{
		DelegateTree tr;
		DelegateTree ch;
		string err;

		public TryBlockDelegateTree(DelegateTree tryBlock, DelegateTree catchBlock, string error)
		{
			tr = tryBlock;
			ch = catchBlock;
			err = error;
		}

		public override object Execute(Executer executer)
		{
			try
			{
				// Only RuntimeException is caught; any other exception passes through. The try
				// block pops its own scope in its finally before the catch block runs.
				tr.Execute(executer);
			}
			catch (RuntimeException ex)
			{
				if (!string.IsNullOrEmpty(err))
				{
					string errMes = "";
					if (ex.InnerException == null)
					{
						errMes = string.Format("{0} 行: {1} 列: {2}", ex.Message, ex.Token.Line, ex.Token.Column);
					}
					else
					{
						errMes = string.Format("{0} {1} 行: {2} 列: {3}", ex.Message, ex.InnerException.Message, ex.Token.Line, ex.Token.Column);
					}

					// An extra scope holds the error text under the catch variable's name, which
					// matches the extra parse scope Try opens for that name.
					executer.EnterBlock();
					executer.AddLocal(err, errMes);
					ch.Execute(executer);
					executer.ExitBlock();
				}
				else
				{
					ch.Execute(executer);
				}
			}
			return null;
		}
	}

	#endregion

	#region Syntax
	abstract class SyntaxTree
	{
		/// <summary>
		/// Holds the result of the last MoveNext, that is, whether tokens remain after this node
		/// was parsed; parents read it to decide whether to continue.
		/// </summary>
		bool moved;
		TreeManager m;

		public abstract DelegateTree CreateTree(IEnumerator<Token> lex);

		public SyntaxTree(TreeManager manager)
		{
			m = manager;
		}

		public bool Moved
		{
			get
			{
				return moved;
			}
			set
			{
				moved = value;
			}
		}

		protected TreeManager Manager
		{
			get
			{
				return m;
			}
		}
	}
	class Try : SyntaxTree
	{
		public Try(TreeManager manager)
			: base(manager)
		{ }

		/// <summary>
		/// Parses "try stmt catch [ ( name ) ] stmt", where each stmt is either a braced block or a
		/// single statement. A token that is not 'try' yields a no-op node.
		/// </summary>
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			if (lex.Current.Type == TokenType.Try)
			{
				Moved = lex.MoveNext();
				if (!Moved || lex.Current.Type == TokenType.Catch)
				{
					// Rejects input that ends right after 'try' and a 'try' followed directly by
					// 'catch'.
					throw new SyntaxException("式が不正です", lex.Current);
				}
				SyntaxTree tryTree = null;
				SyntaxTree catchTree = null;
				DelegateTree tryBlock = null;
				DelegateTree catchBlock = null;
				if (lex.Current.Type == TokenType.LBrace)
				{
					tryTree = new Block(Manager);
					tryBlock = tryTree.CreateTree(lex);
				}
				else
				{
					// A single unbraced statement gets its own parse scope and is wrapped in a
					// BlockDelegateTree, so it also gets its own scope at run time.
					tryTree = new Substitution(Manager);
					Manager.EnterBlock();
					var temp = tryTree.CreateTree(lex);
					Manager.ExitBlock();
					tryBlock = new BlockDelegateTree();
					((BlockDelegateTree)tryBlock).AddTree(new ActionDelegateTree(exe => temp.Execute(exe)));
				}
				Moved = tryTree.Moved;

				if (!Moved || lex.Current.Type != TokenType.Catch)
				{
					throw new SyntaxException("catchが必要です", lex.Current);
				}

				Moved = lex.MoveNext();
				string errorName = null;
				if (lex.Current.Type == TokenType.LParenthesis)
				{
					Moved = lex.MoveNext();
					if (!Moved || lex.Current.Type != TokenType.Identifier)
					{
						throw new SyntaxException("式が不正です", lex.Current);
					}
					// The catch variable may not reuse a name visible in any enclosing block.
					if (Manager.ContainsLocal(lex.Current.Text))
					{
						throw new SyntaxException("変数 \"" + lex.Current.Text + "\" は既に定義されています", lex.Current);
					}
					errorName = lex.Current.Text;
					Moved = lex.MoveNext();
					if (!Moved || lex.Current.Type != TokenType.RParenthesis)
					{
						throw new SyntaxException("')'が必要です", lex.Current);
					}
					Moved = lex.MoveNext();
				}

				if (!Moved)
				{
					throw new SyntaxException("式が不正です", lex.Current);
				}
				if (!string.IsNullOrEmpty(errorName))
				{
					// The parse scope for the error name mirrors the runtime scope that
					// TryBlockDelegateTree pushes before running the catch block.
					Manager.EnterBlock();
					Manager.AddLocal(errorName);
				}
				if (lex.Current.Type == TokenType.LBrace)
				{
					catchTree = new Block(Manager);
					catchBlock = catchTree.CreateTree(lex);
				}
				else
				{
					catchTree = new Substitution(Manager);
					Manager.EnterBlock();
					var temp = catchTree.CreateTree(lex);
					Manager.ExitBlock();
					catchBlock = new BlockDelegateTree();
					((BlockDelegateTree)catchBlock).AddTree(new ActionDelegateTree(exe => temp.Execute(exe)));
				}
				if (!string.IsNullOrEmpty(errorName))
				{
					Manager.ExitBlock();
				}
				Moved = catchTree.Moved;
				return new TryBlockDelegateTree(tryBlock, catchBlock, errorName);
			}
			return new ActionDelegateTree(exe => null);
		}
	}
	class If : SyntaxTree
	{
		public If(TreeManager manager)
			: base(manager)
		{ }

		/// <summary>
		/// Parses "if ( expr ) stmt [ else stmt ]"; "else if" is handled by parsing the else branch
		/// as another If, so chains nest to the right.
		/// </summary>
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			if (lex.Current.Type == TokenType.If)
			{
				Token s = lex.Current;
				Moved = lex.MoveNext();
				if (!Moved || lex.Current.Type != TokenType.LParenthesis)
				{
					throw new SyntaxException("式が不正です", s);
				}
				Moved = lex.MoveNext();
				RightExpression rightTree = new RightExpression(Manager);
				var conditional = rightTree.CreateTree(lex);
				// The condition parser stops at the first token it cannot use, which must be ')'.
				if (lex.Current.Type != TokenType.RParenthesis)
				{
					throw new SyntaxException("')'が必要です", lex.Current);
				}

				Moved = lex.MoveNext();
				SyntaxTree trueTree = null;
				SyntaxTree elseTree = null;
				DelegateTree trueBlock = null;
				DelegateTree elseBlock = null;
				// Input that ends after ')' is rejected, and so is an 'else' with no true branch.
				if (!Moved || lex.Current.Type == TokenType.Else)
				{
					throw new SyntaxException("式が不正です", lex.Current);
				}
				if (lex.Current.Type == TokenType.LBrace)
				{
					trueTree = new Block(Manager);
					trueBlock = trueTree.CreateTree(lex);
				}
				else
				{
					trueTree = new Substitution(Manager);
					Manager.EnterBlock();
					var temp = trueTree.CreateTree(lex);
					Manager.ExitBlock();
					trueBlock = new BlockDelegateTree();
					((BlockDelegateTree)trueBlock).AddTree(new ActionDelegateTree(exe => temp.Execute(exe)));
				}
				Moved = trueTree.Moved;
				if (lex.Current.Type == TokenType.Else)
				{
					Moved = lex.MoveNext();
					if (!Moved)
					{
						throw new SyntaxException("式が不正です", lex.Current);
					}
					if (lex.Current.Type == TokenType.If)
					{
						elseTree = new If(Manager);
						elseBlock = elseTree.CreateTree(lex);
					}
					else if (lex.Current.Type == TokenType.LBrace)
					{
						elseTree = new Block(Manager);
						elseBlock = elseTree.CreateTree(lex);
					}
					else
					{
						elseTree = new Substitution(Manager);
						Manager.EnterBlock();
						var temp = elseTree.CreateTree(lex);
						Manager.ExitBlock();
						elseBlock = new BlockDelegateTree();
						((BlockDelegateTree)elseBlock).AddTree(new ActionDelegateTree(exe => temp.Execute(exe)));
					}
					Moved = elseTree.Moved;
				}
				return new IfBlockDelegateTree(conditional, trueBlock, elseBlock);
			}
			return new ActionDelegateTree(exe => null);
		}
	}
	class Block : SyntaxTree
	{
		public Block(TreeManager manager)
			: base(manager)
		{ }

		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			var bt = new BlockDelegateTree();
			Manager.EnterBlock();
			SyntaxTree syntax = null;
			Token startBrace = null;
			// After the push, a depth above 1 means this is a nested block whose current token is
			// '{', so it is recorded for error reporting and skipped.
			if (Manager.NestDepth > 1)
			{
				startBrace = lex.Current;

				Moved = lex.MoveNext();
			}
			// Statements are parsed while the previous one left tokens and the current token is
			// not '}'; the first pass runs because syntax is still null.
			while ((syntax == null || syntax.Moved) && lex.Current.Type != TokenType.RBrace)
			{
				if (lex.Current.Type == TokenType.If)
				{
					syntax = new If(Manager);
					bt.AddTree(syntax.CreateTree(lex));
				}
				else if (lex.Current.Type == TokenType.Try)
				{
					syntax = new Try(Manager);
					bt.AddTree(syntax.CreateTree(lex));
				}
				else if (lex.Current.Type == TokenType.LBrace)
				{
					syntax = new Block(Manager);
					var b = syntax.CreateTree(lex);

					bt.AddTree(b);
				}
				else
				{
					syntax = new Substitution(Manager);
					bt.AddTree(syntax.CreateTree(lex));
				}
				Moved = syntax.Moved;
			}
			if (startBrace != null)
			{
				// A braced block must still have tokens and end on '}', after which the enumerator
				// steps past it.
				if (!this.Moved || lex.Current == null || lex.Current.Type != TokenType.RBrace)
				{
					throw new SyntaxException("ブロックが閉じていません", startBrace);
				}
				Moved = lex.MoveNext();
			}
			Manager.ExitBlock();
			return bt;
		}
	}
	class RightExpression : SyntaxTree
	{
		public RightExpression(TreeManager manager)
			: base(manager)
		{ }

		/// <summary>
		/// Lowest-precedence level: left-associative short-circuit &amp;&amp; and || over Logic
		/// operands. For example, "a &amp;&amp; b || c" builds ((a &amp;&amp; b) || c), because
		/// both operators share one level.
		/// </summary>
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			Logic childTree = new Logic(Manager);
			DelegateTree left = childTree.CreateTree(lex);
			var childMoved = childTree.Moved;
			while (true)
			{
				if (!childMoved)
				{
					// When no tokens remain after an operand, the expression must have ended on a
					// statement end or separator token.
					if (lex.Current == null || (lex.Current.Type != TokenType.StatementEnd && lex.Current.Type != TokenType.Separator))
					{
						throw new SyntaxException("式の終わりが必要です", lex.Current);
					}
				}

				Token op = null;
				switch (lex.Current.Type)
				{
					case TokenType.AndCondition:
					case TokenType.OrCondition:
						op = lex.Current;
						childMoved = lex.MoveNext();
						break;
					case TokenType.Number:
					case TokenType.String:
					case TokenType.Boolean:
						// A literal directly after an operand, as in "a 1", is reported as a
						// missing operator.
						throw new SyntaxException("演算子がありません", lex.Current);
					default:
						Moved = childMoved;
						return left;
				}

				if (!childMoved)
				{
					throw new SyntaxException("式が不正です", op);
				}

				var syntax = new Logic(Manager);
				var right = syntax.CreateTree(lex);

				// Copies are captured because left is reassigned on the next loop pass, while each
				// lambda must keep the subtrees of its own pass.
				DelegateTree tempLeft = left;
				DelegateTree tempRight = right;

				if (op.Type == TokenType.AndCondition)
				{
					left = new ActionDelegateTree(exe =>
					{
						var lv = tempLeft.Execute(exe);
						if (lv is bool)
						{
							bool l = (bool)lv;
							if (l)
							{
								var rv = tempRight.Execute(exe);
								if (rv is bool)
								{
									// The right side runs only when the left side is true. A
									// non-bool on either side throws a RuntimeException at the
									// operator token, and a try block can catch it.
									return l & (bool)rv;
								}
								else
								{
									throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
								}
							}
							else
							{
								return l;
							}
						}
						else
						{
							throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
						}
					});
				}
				else
				{
					left = new ActionDelegateTree(exe =>
					{
						var lv = tempLeft.Execute(exe);
						if (lv is bool)
						{
							bool l = (bool)lv;
							if (!l)
							{
								var rv = tempRight.Execute(exe);
								if (rv is bool)
								{
									// The right side runs only when the left side is false; the
									// same type rule applies.
									return l | (bool)rv;
								}
								else
								{
									throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
								}
							}
							else
							{
								return l;
							}
						}
						else
						{
							throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
						}
					});
				}
			}
		}
	}
	class Logic : SyntaxTree
	{
		public Logic(TreeManager manager)
			: base(manager)
		{ }

		/// <summary>
		/// Middle level: left-associative &amp; and | over Equality operands. Unlike &amp;&amp;/||,
		/// both sides are evaluated before their types are checked.
		/// </summary>
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			Equality childTree = new Equality(Manager);
			DelegateTree left = childTree.CreateTree(lex);
			var childMoved = childTree.Moved;
			while (true)
			{
				var op = lex.Current;
				if (!childMoved)
				{
					if (lex.Current == null || (lex.Current.Type != TokenType.StatementEnd && lex.Current.Type != TokenType.Separator))
					{
						throw new SyntaxException("式の終わりが必要です", lex.Current);
					}
				}
				switch (lex.Current.Type)
				{
					case TokenType.And:
					case TokenType.Or:
						op = lex.Current;
						childMoved = lex.MoveNext();
						break;
					case TokenType.Number:
					case TokenType.String:
					case TokenType.Boolean:
					case TokenType.Null:
						// A null literal directly after an operand is rejected here as well.
						throw new SyntaxException("演算子がありません", lex.Current);
					default:
						Moved = childMoved;
						return left;
				}

				if (!childMoved)
				{
					throw new SyntaxException("式が不正です", op);
				}

				var syntax = new Equality(Manager);
				var right = syntax.CreateTree(lex);

				DelegateTree tempLeft = left;
				DelegateTree tempRight = right;

				if (op.Type == TokenType.And)
				{
					left = new ActionDelegateTree(exe =>
					{
						var lv = tempLeft.Execute(exe);
						var rv = tempRight.Execute(exe);
						if (lv is bool && rv is bool)
						{
							return (bool)lv & (bool)rv;
						}
						else
						{
							throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
						}
					});
				}
				else
				{
					left = new ActionDelegateTree(exe =>
					{
						var lv = tempLeft.Execute(exe);
						var rv = tempRight.Execute(exe);
						if (lv is bool && rv is bool)
						{
							return (bool)lv | (bool)rv;
						}
						else
						{
							throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
						}
					});
				}
			}
		}
	}
	class Equality : SyntaxTree
	{
		public Equality(TreeManager manager)
			: base(manager)
		{ }


		/// <summary>
		/// Highest level in this chain: takes at most one == or != over Innequality operands, so a
		/// second comparison operator is left for the caller.
		/// </summary>
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			var childTree = new Innequality(Manager);
			DelegateTree leftTree = childTree.CreateTree(lex);
			Moved = childTree.Moved;

			// With no tokens left there can be no operator, so the operand is returned as it is.
			if (!childTree.Moved)
			{
				return leftTree;
			}
			var op = lex.Current;
			var rightSyntax = new Innequality(Manager);
			DelegateTree rightTree = null;
			switch (op.Type)
			{
				case TokenType.Equal:
					lex.MoveNext();
					rightTree = rightSyntax.CreateTree(lex);
					Moved = rightSyntax.Moved;
					return new ActionDelegateTree(exe =>
					{
						var left = leftTree.Execute(exe);
						var right = rightTree.Execute(exe);
						if (left != null && right != null)
						{
							// Non-null values compare with Equals, so two boxed doubles with the
							// same value are equal, while a boxed double and a boxed int with the
							// same value are not, since Equals also compares types.
							return left.Equals(right);
						}
						// With a null on either side, reference comparison makes null == null true
						// and null == value false.
						return left == right;
					});
				case TokenType.NotEqual:
					lex.MoveNext();
					rightTree = rightSyntax.CreateTree(lex);
					Moved = rightSyntax.Moved;
					return new ActionDelegateTree(exe =>
					{
						var left = leftTree.Execute(exe);
						var right = rightTree.Execute(exe);
						if (left != null && right != null)
						{
							return !left.Equals(right);
						}
						return left != right;
					});
				default:
					return leftTree;
			}
		}
	}

	#endregion
}
#endregion

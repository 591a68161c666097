/*
 * Parses one statement of the property script into a DelegateTree. The statement can be a typed
 * variable declaration, an assignment or compound assignment to a local (optionally to one vector
 * component through [index]), a bare method call, a return, or a plain expression. Name checks and
 * Manager.AddLocal run during parsing, so later statements already see the variable; the returned
 * closures do the real work against the Executer when run. Every branch requires the statement
 * terminator and steps past it. The compound operators share Setter, which chooses a double or
 * Vertex operation from the runtime types of the current value and the right-hand value.
 */
using System;
using NiVE2.Drawing;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{		
	/// <summary>
	/// 代入演算子のSyntaxTreeクラスです
	/// </summary>
	internal class Substitution : SyntaxTree
	{		
		/// <summary>
		/// 構文木を作成するProviderを初期化します
		/// </summary>
		public Substitution(TreeManager manager):base(manager){}
		
		/// <summary>
		/// 構文木を作成し、返します
		/// </summary>
		/// <param name="lex">解析するTokenのenumerator</param>
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			// The first token decides the statement kind, so lex.Current must already sit on that
			// token when CreateTree is called.
			switch(lex.Current.Type)
			{
				case TokenType.Type://型名
					// Steps from the type name to the variable name; the type name's text is not
					// used any further.
					Moved = lex.MoveNext();
					if(lex.Current.Type == TokenType.Identifier)
					{//新しい変数定義
						string id = lex.Current.Text;
						// A name is rejected in this order: reserved keyword, then constant or
						// readonly name, then a local Manager already lists.
						if(Util.IsKeyword(id))throw new SyntaxException("\""+id+"\" はキーワードとして予約されているため、使用できません",lex.Current);
						if(Util.ContainsConst(id) || Manager.ContainsReadonly(id))throw new SyntaxException("定数 \""+id+"\" が定義されているため、 \""+id+"\" は使用できません",lex.Current);
						if(Manager.ContainsLocal(id))throw new SyntaxException("変数 \""+id+"\" は既に定義されています",lex.Current);
						Moved = lex.MoveNext();
						if(!Moved)throw new SyntaxException("式の終わりが必要です",lex.Current);
						// Without "=", only "Type name;" is accepted, and the new local holds
						// null.
						if(lex.Current.Type != TokenType.Substitution)
						{//=にイコールいないので初期値なしで定義
							if(lex.Current.Type == TokenType.StatementEnd)
							{
								Moved = lex.MoveNext();
								// Manager.AddLocal records the name at parse time so later
								// ContainsLocal checks find it; exe.AddLocal creates the slot each
								// time the statement runs.
								Manager.AddLocal(id);
								return new ActionDelegateTree(delegate(Executer exe)
								                              {
									exe.AddLocal(id,null);
									return null;
								});
							}
							else throw new SyntaxException("式が不正です",lex.Current);
						}
						Moved = lex.MoveNext();
						if(!Moved)throw new SyntaxException("式の終わりが必要です",lex.Current);
						RightExpression rexpression = new RightExpression(Manager);
						// AddLocal comes after the initializer is parsed, so Manager does not yet
						// list the new name while the initializer is being parsed.
						DelegateTree initialTree = rexpression.CreateTree(lex);
						Moved = rexpression.Moved;
						if(lex.Current.Type != TokenType.StatementEnd)throw new SyntaxException("式の終わりが必要です",lex.Current);
						Moved = lex.MoveNext();
						Manager.AddLocal(id);
						return new ActionDelegateTree(delegate(Executer exe)
						                              {
							// The initializer is evaluated on every run of the statement, and its
							// value becomes the local's starting value.
							exe.AddLocal(id,initialTree.Execute(exe));
							return null;
						});
					}
					else throw new SyntaxException("式が不正です",lex.Current);
				case TokenType.Identifier:
					string identifier = lex.Current.Text;
					// Constants and readonly names cannot be assigned to, with or without an
					// index.
					if(Util.ContainsConst(identifier) || Manager.ContainsReadonly(identifier))throw new SyntaxException("定数 \""+lex.Current.Text+"\" に値を代入することは出来ません",lex.Current);
					//無ければメソッド呼出へ
					if(!Manager.ContainsLocal(identifier))
					{
						// A name that is not a local is accepted only if a static or instance
						// method of that name is defined; the statement is then parsed as a call,
						// and the call's value is dropped.
						if(!(
							Util.DefinedStaticMethod(identifier, null) ||
							Util.DefinedInstanceMethod(identifier, null)
						))throw new SyntaxException("変数 \""+lex.Current.Text+"\" は定義されていません",lex.Current);
						//メソッド呼出SyntaxTree
						Method method = new Method(Manager);
						DelegateTree ret = method.CreateTree(lex);
						Moved = method.Moved;
						if(lex.Current.Type != TokenType.StatementEnd)throw new SyntaxException("式の終わりが必要です",lex.Current);
						Moved = lex.MoveNext();
						return ret;//代入式では無く、返り値を捨てている
					}

					//代入式
					Moved = lex.MoveNext();
					TokenType substitution = lex.Current.Type;
					Token substitutionToken = lex.Current;
					if(!Moved)throw new SyntaxException("式の終わりが必要です",lex.Current);
					DelegateTree accessor = null;
					Token accessorToken = null;
					// For "name[expr] op value", the index expression is stored in accessor and
					// the token after "]" becomes the operator; accessorToken keeps "[" so that
					// index errors point there.
					if(substitution == TokenType.LBracket)
					{
						accessorToken = lex.Current;
						Moved = lex.MoveNext();
						Expression ep = new Expression(Manager);
						accessor = ep.CreateTree(lex);
						if(!ep.Moved || lex.Current.Type != TokenType.RBracket)throw new SyntaxException("式が不正です",accessorToken);
						Moved = lex.MoveNext();
						substitutionToken = lex.Current;
						substitution = lex.Current.Type;
						if(!Moved)throw new SyntaxException("式の終わりが必要です",lex.Current);
					}
					// Only these eight assignment operators are allowed here; anything else, such
					// as "name + 1;", is a syntax error.
					if(
						substitution != TokenType.Substitution &&
						substitution != TokenType.SubstitutionAdd &&
						substitution != TokenType.SubstitutionSubtract &&
						substitution != TokenType.SubstitutionMultiple &&
						substitution != TokenType.SubstitutionDivide &&
						substitution != TokenType.SubstitutionReminder &&
						substitution != TokenType.SubstitutionAnd &&
						substitution != TokenType.SubstitutionOr
					) throw new SyntaxException("式が不正です",lex.Current);
					Moved = lex.MoveNext();
					if(!Moved)throw new SyntaxException("式の終わりが必要です",lex.Current);
					RightExpression expression = new RightExpression(Manager);
					// The right-hand side is parsed once; at run time tree is executed before the
					// current value of the local is read.
					var tree =  expression.CreateTree(lex);
					Moved = expression.Moved;
					if(lex.Current.Type != TokenType.StatementEnd)throw new SyntaxException("式の終わりが必要です",lex.Current);
					Moved = lex.MoveNext();
					switch(substitution)
					{
						case TokenType.SubstitutionAdd:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									// String concatenation is tried before any number or Vertex
									// math. With v "ab" and tv 3, the local becomes "ab3". A null
									// current value takes the string tv as it is, and a null tv
									// leaves the local unchanged.
									if(v is string || tv is string)
									{//文字列の連結代入
										if(v==null)exe.SetLocal(identifier,tv);
										else if(tv!=null)exe.SetLocal(identifier,v.ToString()+tv.ToString());
									}
									else if(accessor == null)
									{
										// For +=, Setter widens a lone number to (x,0,0) when it
										// meets a Vertex, so the number goes into X with zeros in
										// Y and Z before Vertex.Add.
										exe.SetLocal(identifier,
										             Setter(
										             	v, tv,
										             	(a,b)=>a+b,
										             	(a,b)=>Vertex.Add(a,b),
										             	(x)=>new Vertex(x,0,0),
										             	null,
										             	substitutionToken,
										             	null
										             )
										            );
									}
									else exe.SetLocal(identifier,
										              Setter(
										              	v, tv,
										              	(a,b)=>a+b,
										              	(a,b)=>Vertex.Add(a,b),
										              	(x)=>new Vertex(x,0,0),
										              	accessor.Execute(exe),
										              	substitutionToken,
										              	accessorToken
										              )
										             );
									return null;
								}
							);
						case TokenType.SubstitutionSubtract:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									if(accessor == null)
									{
										exe.SetLocal(identifier,
										             Setter(
										             	v,tv,
										             	(a,b)=>a-b,
										             	(a,b)=>Vertex.Subtract(a,b),
										             	(x)=>new Vertex(x,0,0),
										             	null,
										             	substitutionToken,
										             	null
										             )
										            );
									}
									else exe.SetLocal(identifier,
										              Setter(
										              	v,tv,
										              	(a,b)=>a-b,
										              	(a,b)=>Vertex.Subtract(a,b),
										              	(x)=>new Vertex(x,0,0),
										              	accessor.Execute(exe),
										              	substitutionToken,
										              	accessorToken
										              )
										             );
									return null;
								}
							);
						case TokenType.SubstitutionMultiple:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									if(accessor == null)
									{
										// For *=, /= and %=, a number used with a Vertex becomes
										// (x,x,x): for example, 2 becomes (2,2,2) before
										// Vertex.Multiple.
										exe.SetLocal(identifier,
										             Setter(
										             	v,tv,
										             	(a,b)=>a*b,
										             	(a,b)=>Vertex.Multiple(a,b),
										             	(x)=>new Vertex(x,x,x),
										             	null,
										             	substitutionToken,
										             	null
										             )
										            );
									}
									else exe.SetLocal(identifier,
										              Setter(
										              	v,tv,
										              	(a,b)=>a*b,
										              	(a,b)=>Vertex.Multiple(a,b),
										              	(x)=>new Vertex(x,x,x),
										              	accessor.Execute(exe),
										              	substitutionToken,
										              	accessorToken
										              )
										             );
									return null;
								}
							);
						case TokenType.SubstitutionDivide:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									if(accessor == null)
									{
										exe.SetLocal(identifier,
										             Setter(
										             	v,tv,
										             	delegate(double a,double b)
										             	{
															// A zero divisor throws DivideByZeroException,
															// wrapped in a RuntimeException at the operator
															// token, instead of producing infinity or NaN.
															if(b!=0)return a/b;
										             		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										             	},
										             	delegate(Vertex a,Vertex b)
										             	{
										             		// A Vertex divisor is refused if any one of its
										             		// components is zero, for example (1,0,2).
										             		if(b.X!=0 && b.Y!=0 && b.Z!=0)return Vertex.Divide(a,b);
										             		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										             	},
										             	(x)=>new Vertex(x,x,x),
										             	null,
										             	substitutionToken,
										             	null
										             )
										            );
									}
									else exe.SetLocal(identifier,
										              Setter(
										              	v,tv,
										              	delegate(double a,double b)
										              	{
										              		if(b!=0)return a/b;
										              		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										              	},
										              	delegate(Vertex a,Vertex b)
										              	{
										              		if(b.X!=0 && b.Y!=0 && b.Z!=0)return Vertex.Divide(a,b);
										              		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										              	},
										              	(x)=>new Vertex(x,x,x),
										              	accessor.Execute(exe),
										              	substitutionToken,
										              	accessorToken
										              )
										             );
									return null;
								}
							);
						case TokenType.SubstitutionReminder:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									if(accessor == null)
									{
										exe.SetLocal(identifier,
										             Setter(
										             	v,tv,
										             	delegate(double a,double b)
										             	{
															// As with /=, a zero divisor, or a Vertex divisor
															// with any zero component, throws before % is
															// applied.
															if(b!=0)return a%b;
										             		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										             	},
										             	delegate(Vertex a,Vertex b)
										             	{
										             		if(b.X!=0 && b.Y!=0 && b.Z!=0)return Vertex.Reminder(a,b);
										             		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										             	},
										             	(x)=>new Vertex(x,x,x),
										             	null,
										             	substitutionToken,
										             	null
										             )
										            );
									}
									else exe.SetLocal(identifier,
										              Setter(
										              	v,tv,
										              	delegate(double a,double b)
										              	{
										              		if(b!=0)return a%b;
										              		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										              	},
										              	delegate(Vertex a,Vertex b)
										              	{
										              		if(b.X!=0 && b.Y!=0 && b.Z!=0)return Vertex.Reminder(a,b);
										              		throw new RuntimeException(new DivideByZeroException(),substitutionToken);
										              	},
										              	(x)=>new Vertex(x,x,x),
										              	accessor.Execute(exe),
										              	substitutionToken,
										              	accessorToken
										              )
										             );
									return null;
								}
							);
						case TokenType.SubstitutionAnd:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									// &= and |= accept only bool values on both sides; numbers,
									// vectors, or a local declared without an initial value (null)
									// throw a RuntimeException.
									if(v is bool && tv is bool)
									{
										exe.SetLocal(identifier,(bool)v && (bool)tv);
									}
									else throw new RuntimeException(new InvalidOperationException("無効な演算子です"),substitutionToken);
									return null;
								}
							);
						case TokenType.SubstitutionOr:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									object tv = tree.Execute(exe);
									object v = exe.GetLocal(identifier);
									if(v is bool && tv is bool)
									{
										exe.SetLocal(identifier,(bool)v || (bool)tv);
									}
									else throw new RuntimeException(new InvalidOperationException("無効な演算子です"),substitutionToken);
									return null;
								}
							);
						// Plain "=" replaces the whole variable, or only the indexed vector
						// component when an index was given.
						default:
							return new ActionDelegateTree(
								delegate (Executer exe)
								{
									// Without an index, the right-hand value replaces the local
									// whatever its type.
									if(accessor == null)exe.SetLocal(identifier,tree.Execute(exe));
									else
									{
										object tv = tree.Execute(exe);
										// With an index, (a,b)=>b makes Setter overwrite just one
										// component: for v = (1,2,3), v[2] = 9 yields (1,2,9).
										exe.SetLocal(identifier,
										             Setter(
										             	exe.GetLocal(identifier),tv,
										             	(a,b)=>b,
										             	(a,b)=>b,
										             	(x)=>new Vertex(x,x,x),
										             	accessor.Execute(exe),
										             	substitutionToken,
										             	accessorToken
										             )
										            );
									}
									return null;
								}
							);
					}
				case TokenType.Return:
					ExpressionDelegate returnDelegate = null;
					// Steps past the return keyword, so the value expression starts at the next
					// token.
					lex.MoveNext();
					RightExpression returnExpression = new RightExpression(Manager);
					var returnTree = returnExpression.CreateTree(lex);
					Moved = returnExpression.Moved;
					if(lex.Current.Type != TokenType.StatementEnd)throw new SyntaxException("式の終わりが必要です",lex.Current);
					Moved = lex.MoveNext();
					if(returnDelegate == null)returnDelegate = delegate (Executer exe)
					{
						// Running the statement passes the evaluated value to exe.SetResult.
						exe.SetResult(returnTree.Execute(exe));
						return null;
					};
					return new ActionDelegateTree(returnDelegate);
				default://式
					ExpressionDelegate expressionDelegate = null;
					RightExpression expression2 = new RightExpression(Manager);
					var expResult = expression2.CreateTree(lex);
					Moved = expression2.Moved;
					// An expression statement may end with either the statement end token or "}",
					// and the terminator is consumed in both cases.
					if(lex.Current.Type != TokenType.StatementEnd && lex.Current.Type != TokenType.RBrace)throw new SyntaxException("式の終わりが必要です",lex.Current);
					Moved = lex.MoveNext();
					if(expressionDelegate == null)expressionDelegate = delegate (Executer exe)
					{
						// The expression runs only for its effects; its value is discarded.
						expResult.Execute(exe);
						return null;
					};
					return new ActionDelegateTree(expressionDelegate);
			}
		}

		/// <summary>
		/// 加算, 減算, 乗算, 除算, 余算代入の本体実行メソッド
		/// </summary>
		static object Setter(
			object v,
			object tv,
			NiVE2.Utils.Func<double,double,double> doubleMethod,
			NiVE2.Utils.Func<Vertex, Vertex, Vertex> vertexMethod,
			NiVE2.Utils.Func<double,Vertex> converter,
			object accessor,
			Token substitution,
			Token accessorToken
		)
		{
			// Two numbers go straight to doubleMethod, even when an index was given: 7 /= 2 gives
			// 3.5.
			if(Util.IsNumber(v) && Util.IsNumber(tv))
			{//両オペランドが数値なのでそのまま代入可能
				return doubleMethod((double)v,(double)tv);
			}
			else if(v is Vertex)
			{
				Vertex vv = (Vertex)v;
				// With an index, doubleMethod updates only the chosen component, and the whole
				// Vertex is returned to be stored back into the local.
				if(accessor!=null)
				{//v[n]+=tv演算結果はvの値を変更、代入
					if(Util.IsNumber(tv))
					{//accessor=tvがdoubleの条件
						if(Util.IsNumber(accessor))
						{
							double a = (double)accessor;
							// The index must be a number from 0 to 2 and is truncated to int, so
							// 1.9 selects Y, while 3 or -0.5 throws.
							if(a>=0 && a<=2)
							{
								switch((int)a)
								{
									case 1:
										vv.Y = doubleMethod(vv.Y,(double)tv);
										break;
									case 2:
										vv.Z = doubleMethod(vv.Z,(double)tv);
										break;
									// Index 0 lands here, along with any value in [0,1).
									default:
										vv.X = doubleMethod(vv.X,(double)tv);
										break;
								}
								return vv;
							}
							else throw new RuntimeException("ベクトル型の要素は0～2の間で指定しなければなりません",accessorToken);
						}
						else throw new RuntimeException("ベクトル型の要素は実数で指定しなければなりません",accessorToken);
					}
					else throw new RuntimeException(new InvalidOperationException("無効な演算子です"),substitution);
				}
				else if(tv is Vertex)
				{
					// Without an index, two vectors are combined directly by vertexMethod.
					return vertexMethod(vv,(Vertex)tv);
				}
				else if(Util.IsNumber(tv))
				{
					return vertexMethod(vv,converter((double)tv));
				}
				else throw new RuntimeException(new InvalidOperationException("無効な演算子です"),substitution);
			}
			else if(tv is Vertex && Util.IsNumber(v))
			{//v+=tvはvがdouble,tvがVertexの条件
				// A number on the left with a Vertex on the right is widened by converter first: 3
				// -= (1,1,1) calls Vertex.Subtract with (3,0,0) and (1,1,1).
				return vertexMethod(converter((double)v),(Vertex)tv);
			}
			else throw new RuntimeException(new InvalidOperationException("無効な演算子です"),substitution);
		}
	}
}

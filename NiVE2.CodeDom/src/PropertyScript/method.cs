/*
 * Resolves an identifier into either a method call or a variable read. For a call, the name is
 * checked against static methods first and instance methods second. The argument count is checked
 * at parse time and the actual argument types at run time, and the call goes through Util. For a
 * bare name, the lookup order is local, then constant, then read-only, so a local hides a constant
 * of the same name. Static calls run without the Executer, while instance calls, locals and
 * read-only values all use the Executer passed at run time.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{
    class Method : SyntaxTree 
    {
        public Method(TreeManager manager)
            : base(manager)
        {
        }

        public override DelegateTree CreateTree(IEnumerator<Token> lex)
        {
            switch (lex.Current.Type)
            {
                case TokenType.Identifier:
                    {
                        Token id = lex.Current;
                        Moved = lex.MoveNext();

                        if (lex.Current.Type == TokenType.LParenthesis)
                        {
                            // The name must be known as a static or, failing that, an instance
                            // method, otherwise a SyntaxException is raised before any argument is
                            // parsed. Once it is found static, the static path is used for the
                            // rest of the parse.
                            bool isStatic = Util.DefinedStaticMethod(id.Text, null);
                            if (!isStatic)
                            {
                                if (!Util.DefinedInstanceMethod(id.Text, null))
                                    throw new SyntaxException("メソッド \"" + id.Text + "\" は定義されていません", id);
                            }

                            Moved = lex.MoveNext();

                            List<DelegateTree> parameter = new List<DelegateTree>();
                            // Arguments are parsed until ')' with separators skipped. A statement
                            // end inside the list, or an argument that runs off the end of the
                            // tokens, is a SyntaxException naming the method token.
                            while (lex.Current.Type != TokenType.RParenthesis)
                            {
                                if (lex.Current.Type == TokenType.StatementEnd)
                                    throw new SyntaxException("式が不正です", id);

                                if (lex.Current.Type == TokenType.Separator)
                                    Moved = lex.MoveNext();

                                RightExpression expression = new RightExpression(Manager);
                                parameter.Add(expression.CreateTree(lex));

                                if (!expression.Moved)
                                    throw new SyntaxException("式が不正です", id);
                            }

                            if (isStatic)
                            {
                                // At parse time only the number of arguments is matched, so f(1,
                                // 2) needs an overload of f taking two arguments; the closing
                                // parenthesis is consumed after this check.
                                if (!Util.DefinedStaticMethod(id.Text, parameter.Count))
                                    throw new SyntaxException("引数を" + parameter.Count.ToString() + "個持つメソッド \"" + id.Text + "\" のオーバーロードは定義されていません", id);

                                Moved = lex.MoveNext();

                                ExpressionDelegate dg = delegate(Executer exe)
                                {
                                    object[] ps = new object[parameter.Count];
                                    for (int i = 0; i < ps.Length; i++)
                                    {
                                        ps[i] = parameter[i].Execute(exe);
                                        // Arguments are evaluated left to right. A null value
                                        // stops the call with an ArgumentNullException wrapped in
                                        // a RuntimeException, before the overload lookup by the
                                        // values' runtime types.
                                        if (ps[i] == null)
                                        {
                                            throw new RuntimeException(new ArgumentNullException(), id);
                                        }
                                    }

                                    if (!Util.DefinedStaticMethod(id.Text, ps))
                                        throw new RuntimeException(id.Text + "(" + string.Join(", ", Array.ConvertAll(ps, x => x.GetType().ToString())) + ")のオーバーロード持つメソッド \"" + id.Text + "\" は定義されていません", id);

                                    return Util.CallStaticMethod(id.Text, ps);
                                };

                                return new ActionDelegateTree(dg);
                            }
                            else
                            {
                                if (!Util.DefinedInstanceMethod(id.Text, parameter.Count))
                                    throw new SyntaxException("引数を" + parameter.Count.ToString() + "個持つメソッド \"" + id.Text + "\" のオーバーロードは定義されていません", id);

                                Moved = lex.MoveNext();
                                ExpressionDelegate dg = delegate(Executer exe)
                                {
                                    object[] ps = new object[parameter.Count];
                                    for (int i = 0; i < ps.Length; i++)
                                    {
                                        ps[i] = parameter[i].Execute(exe);
                                        if (ps[i] == null)
                                        {
                                            throw new RuntimeException(new ArgumentNullException(), id);
                                        }
                                    }

                                    if (!Util.DefinedInstanceMethod(id.Text, ps))
                                        throw new RuntimeException(id.Text + "(" + string.Join(", ", Array.ConvertAll(ps, x => x.GetType().ToString())) + ")のオーバーロード持つメソッド \"" + id.Text + "\" は定義されていません", id);

                                    // Instance calls also receive the Executer, unlike static
                                    // calls.
                                    return Util.CallInstanceMethod(id.Text, ps, exe);
                                };

                                return new ActionDelegateTree(dg);
                            }
                        }
                        else
                        {
                            // No parenthesis follows, so the identifier is a variable, and the
                            // token after it is left current for the caller.
                            if (Manager.ContainsLocal(id.Text))
                            {
                                ExpressionDelegate dg = delegate(Executer exe)
                                {
                                    return exe.GetLocal(id.Text);
                                };

                                return new ActionDelegateTree(dg);
                            }
                            else if (Util.ContainsConst(id.Text))
                            {
                                // A constant is read once at parse time and baked into the node,
                                // whereas locals and read-only values are fetched from the
                                // Executer on every evaluation.
                                object tmp = Util.ConstValue[id.Text];
                                ExpressionDelegate dg = delegate(Executer exe)
                                {
                                    return tmp;
                                };

                                return new ActionDelegateTree(dg);
                            }
                            else if (Manager.ContainsReadonly(id.Text))
                            {
                                ExpressionDelegate dg = delegate(Executer exe)
                                {
                                    return exe.GetReadonly(id.Text);
                                };

                                return new ActionDelegateTree(dg);
                            }
                            else
                                throw new SyntaxException("変数 \"" + id.Text + "\" は定義されていません", id);
                        }
                    }

                // Any token other than an identifier yields a node that returns null, without
                // moving the enumerator.
                default:
                    {
                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            return null;
                        };
                        return new ActionDelegateTree(dg);
                    }
            }

        }
    }
}

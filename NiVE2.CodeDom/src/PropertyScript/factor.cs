/*
 * Parses the innermost level of the grammar: parenthesized sub-expressions, unary sign and
 * negation, literals, vector literals in square brackets, and identifiers, returning a
 * DelegateTree for each. Literal operands of - and ! are folded at parse time into constant nodes,
 * while other operands are wrapped in closures that are checked when executed. Identifiers are
 * handed to Method, parentheses to RightExpression, vector elements to Expression, and signed
 * non-literals to VertexAccessor. Closing tokens and statement ends are not consumed; they produce
 * a node that yields null and leave the token for the caller.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{
    class Factor : SyntaxTree
    {
        public Factor(TreeManager manager)
            : base(manager)
        {
        }

        public override DelegateTree CreateTree(IEnumerator<Token> lex)
        {

            switch (lex.Current.Type)
            {
                case TokenType.LParenthesis:
                    {
                        // After the opening parenthesis is skipped, the inner expression must stop
                        // on ')', which is then consumed.
                        lex.MoveNext();
                        RightExpression expression = new RightExpression(Manager);
                        DelegateTree tree = expression.CreateTree(lex);

                        if (lex.Current.Type != TokenType.RParenthesis)
                            throw new SyntaxException("')'が必要です", lex.Current);

                        Moved = lex.MoveNext();
                        return tree;
                    }

                case TokenType.Add:
                case TokenType.Subtract:
                    {
                        double sign = 1;
                        if (lex.Current.Type == TokenType.Subtract)
                        {
                            sign = -1;
                        }

                        Token op = lex.Current;
                        Moved = lex.MoveNext();

                        // A signed number literal is folded now, so -3 becomes the constant -3
                        // with no work at run time.
                        if (lex.Current.Type == TokenType.Number)
                        {
                            double tmp = lex.Current.Number * sign;
                            Moved = lex.MoveNext();

                            ExpressionDelegate dg = delegate(Executer exe)
                            {
                                return tmp;
                            };

                            return new ActionDelegateTree(dg);
                        }
                        else
                        {
                            // Any other operand is parsed at VertexAccessor level, so -v[0]
                            // negates the indexed element. At run time a number is multiplied by
                            // the sign and a vertex goes through Vertex.Multiple, so + only checks
                            // the operand's type.
                            VertexAccessor acs = new VertexAccessor(Manager);
                            DelegateTree tree = acs.CreateTree(lex);

                            ExpressionDelegate dg = delegate(Executer exe)
                            {
                                object tmp = tree.Execute(exe);
                                if (Util.IsNumber(tmp))
                                    return (double)tmp * sign;
                                else if (tmp is NiVE2.Drawing.Vertex)
                                    return Drawing.Vertex.Multiple((NiVE2.Drawing.Vertex)tmp, sign);
                                else
                                    throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                            };

                            return new ActionDelegateTree(dg);
                        }
                    }


                case TokenType.Not:
                    {
                        Moved = lex.MoveNext();
                        // ! before a Boolean literal is folded in the same way. Any other operand
                        // is a recursive Factor whose value must be a bool at run time, so !!x and
                        // !(a) both parse.
                        if (lex.Current.Type == TokenType.Boolean)
                        {
                            bool tmp = !lex.Current.Boolean;
                            Moved = lex.MoveNext();

                            ExpressionDelegate dg = delegate(Executer exe)
                            {
                                return tmp;
                            };

                            return new ActionDelegateTree(dg);
                        }
                        else
                        {
                            Token op = lex.Current;
                            Factor factor = new Factor(Manager);
                            DelegateTree tree = factor.CreateTree(lex);

                            ExpressionDelegate dg = delegate(Executer exe)
                            {
                                object tmp = tree.Execute(exe);
                                if (tmp is bool)
                                {
                                    return !(bool)tmp;
                                }
                                else
                                {
                                    throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                                }
                            };

                            return new ActionDelegateTree(dg);
                        }
                    }

                case TokenType.Number:
                case TokenType.String:
                case TokenType.Boolean:
                case TokenType.Null:
                    {
                        // The token's value is captured once here, and the same object is returned
                        // on every evaluation.
                        object tempValue = lex.Current.Value;
                        Moved = lex.MoveNext();

                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            return tempValue;
                        };

                        return new ActionDelegateTree(dg);
                    }

                case TokenType.LBracket:
                    {
                        Token vec = lex.Current;
                        Moved = lex.MoveNext();

                        List<DelegateTree> parameter = new List<DelegateTree>();
                        // Elements are parsed until ']', skipping separators. Reaching a statement
                        // end first, or an element that runs off the end of the tokens, is a
                        // SyntaxException.
                        while (lex.Current.Type != TokenType.RBracket)
                        {
                            if (lex.Current.Type == TokenType.StatementEnd)
                                throw new SyntaxException("式が不正です", vec);

                            if (lex.Current.Type == TokenType.Separator)
                                Moved = lex.MoveNext();


                            Expression expression = new Expression(Manager);
                            parameter.Add(expression.CreateTree(lex));

                            if (!expression.Moved)
                                throw new SyntaxException("式が不正です", vec);
                        }

                        Moved = lex.MoveNext();

                        // The count is checked only after the closing bracket is consumed; four or
                        // more elements are rejected.
                        if (parameter.Count > 3)
                            throw new SyntaxException("ベクトル型では、3つ以上のパラメータを指定することは出来ません", vec);

                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            double[] ps = new double[parameter.Count];
                            for (int i = 0; i < ps.Length; i++)
                            {
                                object tm = parameter[i].Execute(exe);
                                // Every element must evaluate to a number; this check runs each
                                // time the node executes, not at parse time.
                                if (!Util.IsNumber(tm))
                                    throw new RuntimeException("ベクトル型の要素には実数のみ代入可能です", vec);
                                else
                                {
                                    ps[i] = (double)tm;
                                }
                            }

                            // Missing components are zero: [4] gives (4, 0, 0) and [4, 5] gives
                            // (4, 5, 0), while [] has no elements and gives the default Vertex.
                            switch (ps.Length)
                            {
                                case 1:
                                    return new Drawing.Vertex(ps[0], 0, 0);

                                case 2:
                                    return new Drawing.Vertex(ps[0], ps[1], 0);

                                case 3:
                                    return new Drawing.Vertex(ps[0], ps[1], ps[2]);

                                default:
                                    return new Drawing.Vertex();
                            }
                        };

                        return new ActionDelegateTree(dg);
                    }

                case TokenType.Identifier:
                    {
                        // Method decides between a call and a variable reference and reports its
                        // own Moved.
                        Method method = new Method(Manager);
                        DelegateTree tree = method.CreateTree(lex);

                        Moved = method.Moved;

                        return tree;
                    }

                case TokenType.Invalid:
                    throw new SyntaxException("無効な文字です", lex.Current);

                case TokenType.InvalidString:
                    throw new SyntaxException("無効な文字列です", lex.Current);

                // The closing token is left current with Moved set to true, and the node yields
                // null, so an empty operand position evaluates to null instead of failing here.
                case TokenType.RParenthesis:
                case TokenType.RBrace:
                    Moved = true;
                    {
                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            return null;
                        };

                        return new ActionDelegateTree(dg);
                    }

                case TokenType.StatementEnd:
                    Moved = true;
                    {
                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            return null;
                        };

                        return new ActionDelegateTree(dg);
                    }

                // ++ and -- tokens are rejected outright.
                case TokenType.Increment:
                case TokenType.Decrement:
                    throw new SyntaxException("インクリメント、デクリメントには対応していません", lex.Current);

                default:
                    throw new SyntaxException("式が不正です", lex.Current);
            }
        }
    }
}

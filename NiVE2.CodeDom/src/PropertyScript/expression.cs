/*
 * Parses the additive level of the property script grammar: one or more Term operands joined by +
 * or -, folded left to right into ActionDelegateTree nodes. Parsing and evaluation are split.
 * CreateTree walks the shared token enumerator and builds closures, and each closure later runs
 * its operands against the Executer it is given. Moved records whether the last MoveNext
 * succeeded, which callers use to tell whether the token stream ran out.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{
    class Expression : SyntaxTree
    {
        public Expression(TreeManager manager)
            : base(manager)
        {
        }

        public override DelegateTree CreateTree(IEnumerator<Token> lex)
        {
            Term term = new Term(Manager);
            DelegateTree left = term.CreateTree(lex);
            bool moved = term.Moved;
            while (true)
            {
                // moved is false once the token stream has run out. In that state the last token
                // must be a statement end or separator, otherwise a SyntaxException is thrown.
                if (!moved)
                {
                    if (lex.Current == null || lex.Current.Type != TokenType.StatementEnd && lex.Current.Type != TokenType.Separator)
                        throw new SyntaxException("式の終わりが必要です", lex.Current);
                }

                Token op = null;
                switch (lex.Current.Type)
                {
                    case TokenType.Add:
                    case TokenType.Subtract:
                        op = lex.Current;
                        moved = lex.MoveNext();
                        break;

                    // An operand token straight after a term, as in 1 2, means the operator
                    // between them is missing.
                    case TokenType.Number:
                    case TokenType.String:
                    case TokenType.Boolean:
                    case TokenType.Null:
                    case TokenType.Identifier:
                        throw new SyntaxException("演算子がありません", lex.Current);

                    // Any other token ends the expression and is left current for the caller, for
                    // example the ']' that VertexAccessor expects after an index.
                    default:
                        Moved = moved;
                        return left;
                }

                if (!moved)
                    throw new SyntaxException("式が不正です", op);

                Term tempRightTerm = new Term(Manager);
                DelegateTree temprRight = tempRightTerm.CreateTree(lex);

                // Fresh per-iteration copies are captured because left is reassigned below;
                // capturing left itself would make the new node call itself. Each pass wraps the
                // previous node, so 5 - 3 - 1 runs as (5 - 3) - 1 = 1.
                DelegateTree tempLeft = left;
                DelegateTree tempRight = temprRight;

                if (op.Type == TokenType.Add)
                {
                    ExpressionDelegate dg = delegate(Executer exe)
                    {
                        object tl = tempLeft.Execute(exe);
                        object tr = tempRight.Execute(exe);

                        // A string on either side means concatenation. A null side returns the
                        // other operand unchanged; otherwise both ToString results are joined, so
                        // "a" + 1 gives "a1".
                        if (tl is string || tr is string)
                        {
                            if (tl == null)
                                return tr;
                            else if (tr == null)
                                return tl;
                            else
                                return tl.ToString() + tr.ToString();
                        }
                        else if (Util.IsNumber(tl) && Util.IsNumber(tr))
                        {
                            return (double)tl + (double)tr;
                        }
                        else if (tl is Drawing.Vertex)
                        {
                            // A number is widened to the vertex (n, 0, 0) before Vertex.Add, on
                            // whichever side it appears.
                            if (Util.IsNumber(tr))
                                return Drawing.Vertex.Add((Drawing.Vertex)tl, new Drawing.Vertex((double)tr, 0, 0));
                            else if (tr is Drawing.Vertex)
                                return Drawing.Vertex.Add((Drawing.Vertex)tl, (Drawing.Vertex)tr);
                            else
                                throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                        }
                        else if (tr is Drawing.Vertex && Util.IsNumber(tl))
                        {
                            return Drawing.Vertex.Add(new Drawing.Vertex((double)tl, 0, 0), (Drawing.Vertex)tr);
                        }
                        else
                            throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                    };

                    left = new ActionDelegateTree(dg);
                }
                else
                {
                    ExpressionDelegate dg = delegate(Executer exe)
                    {
                        object tl = tempLeft.Execute(exe);
                        object tr = tempRight.Execute(exe);

                        // Subtraction has no string case, so strings fall through to the
                        // invalid-operator RuntimeException, which points at the operator token.
                        if (Util.IsNumber(tl) && Util.IsNumber(tr))
                        {
                            return (double)tl - (double)tr;
                        }
                        else if (tl is Drawing.Vertex)
                        {
                            if (Util.IsNumber(tr))
                                return Drawing.Vertex.Subtract((Drawing.Vertex)tl, new Drawing.Vertex((double)tr, 0, 0));
                            else if (tr is Drawing.Vertex)
                                return Drawing.Vertex.Subtract((Drawing.Vertex)tl, (Drawing.Vertex)tr);
                            else
                                throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                        }
                        else if (tr is Drawing.Vertex && Util.IsNumber(tl))
                        {
                            return Drawing.Vertex.Subtract(new Drawing.Vertex((double)tl, 0, 0), (Drawing.Vertex)tr);
                        }
                        else
                            throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                    };

                    left = new ActionDelegateTree(dg);
                }
            }
        }
    }
}

/*
 * Parses the multiplicative level of the grammar: VertexAccessor operands joined by *, / or %,
 * folded left to right so a / b * c runs as (a / b) * c. Each operator becomes an
 * ActionDelegateTree whose closure evaluates both sides at run time and chooses number or Vertex
 * arithmetic by the operand types. Failures are wrapped in a RuntimeException that points at the
 * operator token. Expression calls this for each of its operands and reads Moved to know whether
 * tokens remain.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{
    class Term : SyntaxTree
    {
        public Term(TreeManager manager)
            : base(manager)
        {
        }

        public override DelegateTree CreateTree(IEnumerator<Token> lex)
        {
            VertexAccessor factor = new VertexAccessor(Manager);

            DelegateTree left = factor.CreateTree(lex);

            // If the first operand already used up the tokens, it is returned alone without
            // looking for an operator.
            if (!factor.Moved)
            {
                Moved = factor.Moved;
                return left;
            }

            bool moved = factor.Moved;

            while (true)
            {
                // Once the tokens have run out, the last token must be a statement end or
                // separator, otherwise a SyntaxException is raised.
                if (!moved)
                {
                    if (lex.Current == null || lex.Current.Type != TokenType.StatementEnd && lex.Current.Type != TokenType.Separator)
                        throw new SyntaxException("式の終わりが必要です", lex.Current);
                }
                {
                    Token op = null;
                    switch (lex.Current.Type)
                    {
                        case TokenType.Multiple:
                        case TokenType.Divide:
                        case TokenType.Reminder:
                            op = lex.Current;
                            moved = lex.MoveNext();
                            break;

                        // Any other token, including + and -, ends the term and is left for
                        // Expression.
                        default:
                            Moved = moved;
                            return left;
                    }

                    if (!moved)
                        throw new SyntaxException("式が不正です", op);

                    VertexAccessor tempRightFactor = new VertexAccessor(Manager);
                    DelegateTree temprRight = tempRightFactor.CreateTree(lex);
                    // moved is taken from the right operand, so the next pass knows whether tokens
                    // remain.
                    moved = tempRightFactor.Moved;

                    if (op == null)
                        throw new SyntaxException("無効な式です", lex.Current);

                    // Per-iteration copies are captured because left is reassigned at the end of
                    // each pass; capturing left would make the new node call itself.
                    DelegateTree tempLeft = left;
                    DelegateTree tempRight = temprRight;

                    if (op.Type == TokenType.Multiple)
                    {
                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            object tl = tempLeft.Execute(exe);
                            object tr = tempRight.Execute(exe);


                            // Number times number is plain multiplication. With a vertex on the
                            // left, a vertex right operand uses the vertex overload of
                            // Vertex.Multiple and a number uses the scalar overload.
                            if (Util.IsNumber(tl) && Util.IsNumber(tr))
                            {
                                return (double)tl * (double)tr;
                            }
                            else if (tl is Drawing.Vertex)
                            {
                                if (tr is Drawing.Vertex)
                                    return Drawing.Vertex.Multiple((Drawing.Vertex)tl, (Drawing.Vertex)tr);
                                else if (Util.IsNumber(tr))
                                    return Drawing.Vertex.Multiple((Drawing.Vertex)tl, (double)tr);
                                else
                                    throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                            }
                            else if (tr is Drawing.Vertex && Util.IsNumber(tl))
                            {
                                return Drawing.Vertex.Multiple(new Drawing.Vertex((double)tl, 0, 0), (Drawing.Vertex)tr);
                            }
                            else
                                throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                        };

                        left = new ActionDelegateTree(dg);
                    }
                    else if (op.Type == TokenType.Divide)
                    {
                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            object tl = tempLeft.Execute(exe);
                            object tr = tempRight.Execute(exe);

                            // Division by a number checks for zero first, so 1 / 0 raises a
                            // DivideByZeroException wrapped in a RuntimeException instead of
                            // yielding infinity.
                            if (Util.IsNumber(tl) && Util.IsNumber(tr))
                            {
                                double trn = (double)tr;
                                if (trn == 0)
                                    throw new RuntimeException(new DivideByZeroException(), op);
                                return (double)tl / trn;
                            }
                            else if (tl is Drawing.Vertex)
                            {
                                if (tr is Drawing.Vertex)
                                {
                                    Drawing.Vertex trv = (Drawing.Vertex)tr;
                                    // A vertex divisor is rejected if any single component is
                                    // zero, so v / [1, 0, 1] fails even though only Y is zero.
                                    if (trv.X == 0 || trv.Y == 0 || trv.Z == 0)
                                        throw new RuntimeException(new DivideByZeroException(), op);
                                    return Drawing.Vertex.Divide((Drawing.Vertex)tl, (Drawing.Vertex)tr);
                                }
                                else if (Util.IsNumber(tr))
                                {
                                    double trn = (double)tr;
                                    if (trn == 0)
                                        throw new RuntimeException(new DivideByZeroException(), op);
                                    return Drawing.Vertex.Divide((Drawing.Vertex)tl, trn);
                                }
                                else
                                    throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                            }
                            else if (tr is Drawing.Vertex && Util.IsNumber(tl))
                            {
                                // A number divided by a vertex widens the number to (n, 0, 0) and
                                // applies the same any-component zero check to the divisor.
                                Drawing.Vertex trv = (Drawing.Vertex)tr;
                                if (trv.X == 0 || trv.Y == 0 || trv.Z == 0)
                                    throw new RuntimeException(new DivideByZeroException(), op);

                                return Drawing.Vertex.Divide(new Drawing.Vertex((double)tl, 0, 0), (Drawing.Vertex)tr);
                            }
                            else
                                throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                        };

                        left = new ActionDelegateTree(dg);
                    }
                    else
                    {
                        // The remaining operator is %, which follows the division rules exactly:
                        // the same zero checks and the same widening of a left-hand number, with
                        // Vertex.Reminder in place of Vertex.Divide.
                        ExpressionDelegate dg = delegate(Executer exe)
                        {
                            object tl = tempLeft.Execute(exe);
                            object tr = tempRight.Execute(exe);

                            if (Util.IsNumber(tl) && Util.IsNumber(tr))
                            {
                                double trn = (double)tr;
                                if (trn == 0)
                                    throw new RuntimeException(new DivideByZeroException(), op);
                                // The double remainder keeps the sign of the left operand, so -7 %
                                // 3 gives -1.
                                return (double)tl % trn;
                            }
                            else if (tl is Drawing.Vertex)
                            {
                                if (tr is Drawing.Vertex)
                                {
                                    Drawing.Vertex trv = (Drawing.Vertex)tr;
                                    if (trv.X == 0 || trv.Y == 0 || trv.Z == 0)
                                        throw new RuntimeException(new DivideByZeroException(), op);
                                    return Drawing.Vertex.Reminder((Drawing.Vertex)tl, (Drawing.Vertex)tr);
                                }
                                else if (Util.IsNumber(tr))
                                {
                                    double trn = (double)tr;
                                    if (trn == 0)
                                        throw new RuntimeException(new DivideByZeroException(), op);
                                    return Drawing.Vertex.Reminder((Drawing.Vertex)tl, trn);
                                }
                                else
                                    throw new RuntimeException(new InvalidOperationException("無効な演算子です"), op);
                            }
                            else if (tr is Drawing.Vertex && Util.IsNumber(tl))
                            {
                                Drawing.Vertex trv = (Drawing.Vertex)tr;
                                if (trv.X == 0 || trv.Y == 0 || trv.Z == 0)
                                    throw new RuntimeException(new DivideByZeroException(), op);

                                return Drawing.Vertex.Reminder(new Drawing.Vertex((double)tl, 0, 0), (Drawing.Vertex)tr);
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
}

/*
 * Parses a Factor followed by an optional index in square brackets and returns a node that reads
 * one component of a Vertex. Without a following '[', the factor's tree and Moved are passed
 * through unchanged. The index is a full Expression and must be closed by ']'.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{
    class VertexAccessor : SyntaxTree
    {
        public VertexAccessor(TreeManager manager)
            : base(manager)
        {
        }

        public override DelegateTree CreateTree(IEnumerator<Token> lex)
        {
            Factor factor = new Factor(Manager);
            DelegateTree factorTree = factor.CreateTree(lex);

            if (lex.Current.Type == TokenType.LBracket)
            {
                Token id = lex.Current;
                Moved = lex.MoveNext();

                Expression exp = new Expression(Manager);
                DelegateTree tree = exp.CreateTree(lex);

                if (!exp.Moved || lex.Current.Type != TokenType.RBracket)
                {
                    throw new SyntaxException("式が不正です", id);
                }

                Moved = lex.MoveNext();

                ExpressionDelegate dg = delegate(Executer exe)
                {
                    object fo = factorTree.Execute(exe);
                    // Both the target and the index are checked at run time: the target must be a
                    // Vertex, and the index a number from 0 to 2.
                    if (fo == null || !(fo is Drawing.Vertex))
                        throw new RuntimeException("変数 \"" + id.Text + "\" はベクトル型ではありません", id);

                    object o = tree.Execute(exe);

                    if (Util.IsNumber(o))
                    {
                        double n = (double)o;
                        if (n >= 0 && n <= 2)
                        {
                            // The index is truncated toward zero, so values from 0 up to 1 read X,
                            // 1.9 reads Y and exactly 2 reads Z. [1, 2, 3][1] therefore gives 2,
                            // while 2.5 or -1 fails the range check.
                            switch ((int)n)
                            {
                                case 1:
                                    Drawing.Vertex v1 = (Drawing.Vertex)fo;
                                    return v1.Y;

                                case 2:
                                    Drawing.Vertex v2 = (Drawing.Vertex)fo;
                                    return v2.Z;

                                default:
                                    return ((Drawing.Vertex)fo).X;
                            }
                        }
                        else
                            throw new RuntimeException("ベクトル型の要素は0～2の間で指定しなければなりません", id);
                    }
                    else
                        throw new RuntimeException("ベクトル型の要素は実数で指定しなければなりません", id);
                };

                return new ActionDelegateTree(dg);
            }
            else
            {
                Moved = factor.Moved;
                return factorTree;
            }
        }
    }
}

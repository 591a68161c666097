/*
 * Parses one ordered comparison (>, >=, <, <=) between two Expressions and returns a DelegateTree
 * that yields a bool when run. CreateTree parses the left operand first. If the current token is a
 * comparison operator, it consumes that token and parses the right operand. Any other token
 * returns the left tree unchanged and leaves that token for the caller.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.CodeDom.PropertyScript
{
	
	internal class Innequality : SyntaxTree
	{
		public Innequality(TreeManager manager):base(manager){}
		
		public override DelegateTree CreateTree(IEnumerator<Token> lex)
		{
			//入力解析
			Expression left = new Expression(Manager);
			DelegateTree leftTree = left.CreateTree(lex);
			Moved = left.Moved;
			// If the left parse used up every token, there is no operator to read, so lex.Current
			// is never examined.
			if(!left.Moved)return leftTree;
			
			//Tokenを解析
			Token operatorToken = lex.Current;
			// The right side is an Expression rather than another Innequality, so in "a < b < c"
			// only "a < b" is built here and the second "<" is left for the caller.
			Expression right = new Expression(Manager);
			DelegateTree rightTree = null;
			switch(operatorToken.Type)
			{
				case TokenType.GraterThan:
					lex.MoveNext();
					rightTree = right.CreateTree(lex);
					Moved = right.Moved;
					return new ActionDelegateTree(delegate(Executer exe)
					                              {
						object left2 =  leftTree.Execute(exe);
						object right2 = rightTree.Execute(exe);
						// Both values must pass Util.IsNumber: 3 > 2 yields true, while comparing
						// a string throws a RuntimeException that points at the operator token.
						if(Util.IsNumber(left2) && Util.IsNumber(right2)) return (double)left2 > (double)right2;
						throw new RuntimeException(new InvalidOperationException("無効な比較演算子です"),operatorToken);
					});
				case TokenType.GraterThanEqual:
					lex.MoveNext();
					rightTree = right.CreateTree(lex);
					Moved = right.Moved;
					return new ActionDelegateTree(delegate(Executer exe)
					                              {
						object left2 =  leftTree.Execute(exe);
						object right2 = rightTree.Execute(exe);
						if(Util.IsNumber(left2) && Util.IsNumber(right2)) return (double)left2 >= (double)right2;
						throw new RuntimeException(new InvalidOperationException("無効な比較演算子です"),operatorToken);
					});
				case TokenType.LessThan:
					lex.MoveNext();
					rightTree = right.CreateTree(lex);
					Moved = right.Moved;
					return new ActionDelegateTree(delegate(Executer exe)
					                              {
						object left2 =  leftTree.Execute(exe);
						object right2 = rightTree.Execute(exe);
						if(Util.IsNumber(left2) && Util.IsNumber(right2)) return (double)left2 < (double)right2;
						throw new RuntimeException(new InvalidOperationException("無効な比較演算子です"),operatorToken);
					});
				case TokenType.LessThanEquals:
					lex.MoveNext();
					rightTree = right.CreateTree(lex);
					Moved = right.Moved;
					return new ActionDelegateTree(delegate(Executer exe)
					                              {
						object left2 =  leftTree.Execute(exe);
						object right2 = rightTree.Execute(exe);
						if(Util.IsNumber(left2) && Util.IsNumber(right2)) return (double)left2 <= (double)right2;
						throw new RuntimeException(new InvalidOperationException("無効な比較演算子です"),operatorToken);
					});
				default:
					return leftTree;
			}
			
		}
	}
}
